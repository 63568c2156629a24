namespace Ixritix.Distribution;

/// <summary>
/// Size is an int, so one chunk is below 2 GiB while a file's total is a long.
/// </summary>
public sealed record Chunk(string Hash, int Size);

public sealed record ManifestFile(
    string Path,
    long Size,
    string Sha256,
    bool Executable,
    IReadOnlyList<Chunk> Chunks);
