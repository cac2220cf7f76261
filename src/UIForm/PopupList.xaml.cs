/*
 * A reusable labelled drop-down. Label, ItemsSource and SelectedItem are dependency properties, so
 * a host window can bind them and the control's own XAML can bind to them; the CLR properties only
 * wrap GetValue and SetValue.
 */
using System.Collections;
using System.Windows;
using System.Windows.Controls;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// A labelled drop-down list; SelectedItem binds two-way.
    /// </summary>
    public partial class PopupList : UserControl
    {
        public static readonly DependencyProperty LabelProperty = DependencyProperty.Register(
            "Label", typeof(string), typeof(PopupList), new PropertyMetadata(null));

        public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register(
            "ItemsSource", typeof(IEnumerable), typeof(PopupList), new PropertyMetadata(null));

        /// <summary>
        /// BindsTwoWayByDefault lets a host's binding on SelectedItem write the picked item back to
        /// its source without declaring Mode=TwoWay, while Label and ItemsSource stay one-way by
        /// default.
        /// </summary>
        public static readonly DependencyProperty SelectedItemProperty = DependencyProperty.Register(
            "SelectedItem", typeof(object), typeof(PopupList),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public PopupList()
        {
            InitializeComponent();
        }

        public string Label
        {
            get => (string)GetValue(LabelProperty);
            set => SetValue(LabelProperty, value);
        }

        public IEnumerable ItemsSource
        {
            get => (IEnumerable)GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        public object SelectedItem
        {
            get => GetValue(SelectedItemProperty);
            set => SetValue(SelectedItemProperty, value);
        }

        /// <summary>
        /// Focuses the drop-down inside.
        /// </summary>
        public new bool Focus()
        {
            // This Focus hides UserControl.Focus with new, so only a call made through a PopupList
            // reference reaches the combo box; a call through a base-class reference focuses the
            // UserControl instead.
            return comboBox.Focus();
        }
    }
}
