/*
 * Supplies two WPF pieces for grid views: a checkbox item model that raises a change notification
 * each time its name or checked state is set, and a DataGrid that exposes its selected rows as a
 * bindable list. Selection flows one way only, from the grid into SelectedItemsList on every
 * selection change.
 */
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace ZallaNix.UIForm.Custom
{
    public class CheckBoxModel : ViewModelBase
    {
        public CheckBoxModel(string name = "", bool isChecked = false)
        {
            IsChecked = isChecked;
            Name = name;
        }

        private bool _isChecked;
        public bool IsChecked
        {
            get => _isChecked;
            set
            {
                // Notifies on every set, even when the new value equals the old one.
                _isChecked = value;
                RaisePropertyChanged("IsChecked");
            }
        }

        private string _name;
        public string Name
        {
            get => _name;
            set
            {
                _name = value;
                RaisePropertyChanged("Name");
            }
        }
    }
    public class DataGridDM : DataGrid
    {
        public DataGridDM() : base()
        {
            SelectionChanged += new SelectionChangedEventHandler(OnSelectionChanged);
        }

        public IList SelectedItemsList
        {
            get => (IList)GetValue(SelectedItemsListProperty);
            set => SetValue(SelectedItemsListProperty, value);
        }

        /// <summary>
        /// The default is null, so the property stays null until the first selection change.
        /// </summary>
        public static readonly DependencyProperty SelectedItemsListProperty = DependencyProperty.Register("SelectedItemsList", typeof(IList), typeof(DataGridDM), new PropertyMetadata(null));

        private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SetCurrentValue keeps any binding on the property, so a bound view model receives
            // the grid's SelectedItems collection. Assigning the property does not change the
            // grid's selection.
            SetCurrentValue(SelectedItemsListProperty, SelectedItems);
        }
    }
}
