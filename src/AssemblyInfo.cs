[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("FateDiagnostics.Tests")]
