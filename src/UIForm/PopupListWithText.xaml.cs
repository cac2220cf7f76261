/*
 * A labelled editable drop-down. Label and ItemsSource are registered for this control, while Text
 * reuses EditBox's Text dependency property, so host bindings write the typed or picked text back
 * to their source.
 */
using System.Collections;
using System.Windows;
using System.Windows.Controls;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// A labelled drop-down whose text can also be typed. Text is EditBox's Text property, so a
    /// window handles both controls' bindings through EditBox.TextProperty.
    /// </summary>
    public partial class PopupListWithText : UserControl
    {
        /// <summary>
        /// AddOwner shares one property identifier with EditBox but gives this owner its own
        /// metadata: a null default, two-way binding by default, and a source that updates only
        /// when focus leaves rather than on each keystroke.
        /// </summary>
        public static readonly DependencyProperty TextProperty = EditBox.TextProperty.AddOwner(
            typeof(PopupListWithText),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault)
            {
                DefaultUpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.LostFocus
            });

        public static readonly DependencyProperty LabelProperty = DependencyProperty.Register(
            "Label", typeof(string), typeof(PopupListWithText), new PropertyMetadata(null));

        public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register(
            "ItemsSource", typeof(IEnumerable), typeof(PopupListWithText), new PropertyMetadata(null));

        public PopupListWithText()
        {
            InitializeComponent();
        }

        public string Text
        {
            get => (string)GetValue(TextProperty);
            set => SetValue(TextProperty, value);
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

        public new bool Focus()
        {
            // As in PopupList, this new Focus applies only to calls made through this type, and it
            // moves focus to the inner combo box.
            return comboBox.Focus();
        }
    }
}
