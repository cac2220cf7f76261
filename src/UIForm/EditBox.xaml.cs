using System.Windows;
using System.Windows.Controls;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// A labelled text box. Text binds two-way and, like a TextBox, hands its value to the source
    /// when focus leaves; a window that wants it sooner updates the binding itself (Enter in
    /// CircuitTypesView).
    /// </summary>
    public partial class EditBox : UserControl
    {
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register(
            "Text", typeof(string), typeof(EditBox),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault)
            {
                DefaultUpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.LostFocus
            });

        public static readonly DependencyProperty LabelProperty = DependencyProperty.Register(
            "Label", typeof(string), typeof(EditBox), new PropertyMetadata(null));

        public EditBox()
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

        /// <summary>
        /// Focuses the text box inside.
        /// </summary>
        public new bool Focus()
        {
            return textBox.Focus();
        }

        public void SelectAll()
        {
            textBox.SelectAll();
        }
    }
}
