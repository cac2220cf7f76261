// The tests call the add-in's internal classes; the example host starts its MCP server.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("ZallaNix.Tests")]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("RevitHost")]
