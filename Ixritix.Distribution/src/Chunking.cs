using System.Security.Cryptography;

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

public static class Chunker
{
    /// <summary>Plain fixed-size chunks: 4 MiB each, the last one shorter.</summary>
    public const int ChunkSize = 4 * 1024 * 1024;

    /// <summary>
    /// Cuts a stream into chunks and hands each one on with its bytes as soon as it is cut, so no
    /// more than one chunk is held in memory.
    /// </summary>
    public static IReadOnlyList<Chunk> Cut(Stream stream, Action<Chunk, ReadOnlyMemory<byte>> cut)
    {
        var chunks = new List<Chunk>();
        var buffer = new byte[ChunkSize];
        while (true)
        {
            int filled = 0, read;
            while (filled < buffer.Length && (read = stream.Read(buffer, filled, buffer.Length - filled)) > 0) filled += read;
            if (filled == 0) return chunks;
            var bytes = buffer.AsMemory(0, filled);
            var chunk = new Chunk(Convert.ToHexString(SHA256.HashData(bytes.Span)).ToLowerInvariant(), filled);
            cut(chunk, bytes);
            chunks.Add(chunk);
            if (filled < buffer.Length) return chunks;
        }
    }
}
