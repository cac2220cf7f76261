using System.Collections.Generic;
using ZallaNix.MCP;
using ZallaNix.UIForm;

namespace ZallaNix.AI
{
    /// <summary>
    /// What to give each AI agent so that it reaches the add-in's MCP server on this computer:
    /// Claude Code takes the HTTP server directly; Claude Desktop and Codex start it through the
    /// mcp-remote bridge from their configuration file.
    /// </summary>
    public class AIConfigureAgentViewModel : ViewModelBase
    {
        public const string ClaudeDesktop = "Claude Desktop";
        public const string ClaudeCode = "Claude Code";
        public const string Codex = "Codex";

        private string _selectedAgent = ClaudeDesktop;

        public List<string> Agents { get; } = new List<string> { ClaudeDesktop, ClaudeCode, Codex };

        public string ServerUrl => $"http://127.0.0.1:{McpServerHost.Port}/mcp/";

        public string SelectedAgent
        {
            get => _selectedAgent;
            set
            {
                _selectedAgent = value;
                RaisePropertyChanged(nameof(SelectedAgent));
                RaisePropertyChanged(nameof(Instructions));
                RaisePropertyChanged(nameof(SetupText));
            }
        }

        public string Instructions
        {
            get
            {
                switch (SelectedAgent)
                {
                    case ClaudeCode: return "Run this command in a terminal:";
                    case Codex: return "Add this to %USERPROFILE%\\.codex\\config.toml, then restart Codex:";
                    default: return "Add this server to %APPDATA%\\Claude\\claude_desktop_config.json (under \"mcpServers\"), then restart Claude Desktop:";
                }
            }
        }

        public string SetupText
        {
            get
            {
                string name = McpServerHost.Product;
                switch (SelectedAgent)
                {
                    case ClaudeCode:
                        return $"claude mcp add --transport http {name} {ServerUrl}";
                    case Codex:
                        return $"[mcp_servers.{name}]\ncommand = \"npx\"\nargs = [\"-y\", \"mcp-remote\", \"{ServerUrl}\"]";
                    default:
                        return "{\n  \"mcpServers\": {\n    \"" + name + "\": {\n      \"command\": \"npx\",\n      \"args\": [\"-y\", \"mcp-remote\", \"" + ServerUrl + "\"]\n    }\n  }\n}";
                }
            }
        }
    }
}
