[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("MelreRia.Tests")]
