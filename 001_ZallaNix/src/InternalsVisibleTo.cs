using System.Runtime.CompilerServices;

// The tests reach the add-in's internal classes (the user options, the commands' helpers).
[assembly: InternalsVisibleTo("ZallaNix.Tests")]
