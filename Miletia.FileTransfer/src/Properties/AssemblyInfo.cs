using System.Runtime.CompilerServices;

// DownloadProvider is internal; the tests serve a range through it.
[assembly: InternalsVisibleTo("Miletia.FileTransfer.Tests")]
