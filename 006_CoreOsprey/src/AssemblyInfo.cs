using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Shaim.Tests")]
