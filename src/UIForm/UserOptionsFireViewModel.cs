namespace ZallaNix.UIForm
{
    /// <summary>
    /// Binds the User Options dialog to its model; nothing is stored until the caller saves the
    /// model after OK.
    /// </summary>
    public class UserOptionsFireViewModel : ViewModelBase
    {
        public UserOptionsFireViewModel(UserOptionsFireModel model)
        {
            Model = model;
        }

        public UserOptionsFireModel Model { get; }

        public bool OneLineIgnoreScale
        {
            get => Model.OneLineIgnoreScale;
            set { Model.OneLineIgnoreScale = value; RaisePropertyChanged(nameof(OneLineIgnoreScale)); }
        }

        public bool McpReadOnly
        {
            get => Model.McpReadOnly;
            set { Model.McpReadOnly = value; RaisePropertyChanged(nameof(McpReadOnly)); }
        }
    }
}
