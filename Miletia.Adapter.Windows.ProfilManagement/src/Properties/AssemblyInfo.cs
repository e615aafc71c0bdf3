using System.Runtime.CompilerServices;

// The tests supply their own adapter factory through the internal constructor.
[assembly: InternalsVisibleTo("Miletia.Adapters.Windows.Tests")]
