using ZallaNix.Customization;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// The per-user options of the User Options command, read from UserOptions when created and
    /// written back by Save.
    /// </summary>
    public class UserOptionsFireModel
    {
        public UserOptionsFireModel()
        {
            OneLineIgnoreScale = UserOptions.OneLineIgnoreScale;
            McpReadOnly = UserOptions.McpReadOnly;
        }

        public bool OneLineIgnoreScale { get; set; }
        public bool McpReadOnly { get; set; }

        public void Save()
        {
            UserOptions.OneLineIgnoreScale = OneLineIgnoreScale;
            UserOptions.McpReadOnly = McpReadOnly;
        }
    }
}
