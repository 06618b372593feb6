namespace SarcSharp;

/// A file stored inside a <see cref="SarcFile" />.
/// <param name="Name">The file's name inside the archive.</param>
/// <param name="Data">The file's contents. The bytes are referenced, not copied.</param>
/// <param name="Alignment">How the file is aligned inside the archive.</param>
public sealed record SarcEntry(string Name, byte[] Data, int Alignment = SarcFile.DefaultAlignment);
