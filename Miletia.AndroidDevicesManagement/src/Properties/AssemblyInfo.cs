using System.Runtime.CompilerServices;

// The connectors are internal; the server logic tests call them against a local stand-in.
[assembly: InternalsVisibleTo("Miletia.Server.Logic.Tests")]
