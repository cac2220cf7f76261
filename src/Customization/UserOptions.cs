/*
 * Exposes user settings as static properties that read and write named values through DMUtil, with
 * fixed defaults on some reads, and resolves the customization folder path.
 */
namespace ZallaNix.Customization
{
    class UserOptions
    {
        public static bool OneLineIgnoreScale
        {
            set
            {
                DMUtil.RegPut("bOneLineIgnoreScaleFire", value);
            }
            get
            {
                return DMUtil.RegGetBool("bOneLineIgnoreScaleFire");
            }
        }

        public static bool McpReadOnly
        {
            set
            {
                DMUtil.RegPut("bMcpReadOnly", value);
            }
            get
            {
                return DMUtil.RegGetBool("bMcpReadOnly", false);
            }
        }

        public static bool McpFeedback
        {
            set
            {
                DMUtil.RegPut("McpFeedbackPrompt", value);
            }
            get
            {
                return DMUtil.RegGetBool("McpFeedbackPrompt", true);
            }
        }

        /// <summary>
        /// Read-only here: there is no setter, so the value can only change outside this class, and
        /// it reads as false when unset.
        /// </summary>
        public static bool McpDangerousTools
        {
            get
            {
                return DMUtil.RegGetBool("bMcpDangerousTools", false);
            }
        }

        // static function for the class that works like a global within the class
        public static string CustomizationPath()
        {
            string p = DMUtil.RegGetStr("sCustomizationPath");
            // An empty stored path means none was saved, so a folder is created and its path is
            // returned instead; nothing here writes that new path back.
            if (p == "")
            {
                p = DMUtil.CreateCustomizationFolder("FireBIM");
            }
            return p;
        }
    }
}
