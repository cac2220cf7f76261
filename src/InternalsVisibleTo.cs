using System.Runtime.CompilerServices;

// The tests reach the add-in's internal classes (the user options, the commands' helpers);
// the example host starts the add-in's MCP server.
[assembly: InternalsVisibleTo("ZallaNix.Tests")]
[assembly: InternalsVisibleTo("RevitHost")]
