using System.Runtime.CompilerServices;

// The tests read the registry values a handler writes through its internal setters.
[assembly: InternalsVisibleTo("Miletia.Adapters.Windows.Tests")]
