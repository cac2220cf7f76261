// The tests call the add-in's internal classes.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("ZallaNix.Tests")]
