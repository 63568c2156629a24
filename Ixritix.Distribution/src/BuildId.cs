/*
 * Extracts a 40-character lowercase hex commit id from a build's informational version, either
 * from a plain .NET assembly or from one named assembly inside a single-file server bundle.
 * FromServer finds a fixed byte signature, reads the bundle header offset stored just before it,
 * walks the entry table to the server dll, and copies that entry into memory, inflating it when
 * compressed. The in-memory copy goes to the stream-based FromAssembly, which reads the
 * informational version attribute from the metadata and hands it to FromInformationalVersion to
 * strip the prefix and validate the id.
 */
using System.Collections.Immutable;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Runtime.InteropServices;
using System.Text;

namespace Ixritix.Distribution;

public static class BuildId
{
    /// <summary>
    /// Byte pattern searched for by FindSignature; the bundle header offset is stored in the 8
    /// bytes right before its first occurrence.
    /// </summary>
    static readonly byte[] BundleSignature = Convert.FromHexString("8b1202b96a612038727b930214d7a03213f5b9e6efae3318ee3b2dce24b36aae");

    /// <summary>
    /// Only the exact prefix "1.0.0+" is accepted; the rest is lowercased before validation, so
    /// uppercase hex is normalised, while any extra suffix breaks the 40-character length and
    /// throws.
    /// </summary>
    public static string FromInformationalVersion(string version)
    {
        if (version == null || !version.StartsWith("1.0.0+", StringComparison.Ordinal)) throw new InvalidDataException("Expected informational version 1.0.0+<40 hex>.");
        var id = version[6..].ToLowerInvariant();
        Validate(id);
        return id;
    }

    /// <summary>
    /// Rejects null, any length other than 40, non-hex characters and uppercase hex digits.
    /// </summary>
    public static void Validate(string id)
    {
        if (id == null || id.Length != 40 || id.Any(c => !char.IsAsciiHexDigit(c) || char.IsUpper(c))) throw new InvalidDataException("Expected a lowercase 40-hex commit build id.");
    }

    public static string FromAssembly(string path)
    {
        using var stream = File.OpenRead(path);
        return FromAssembly(stream);
    }

    /// <summary>
    /// Only attributes whose constructor is a member reference on a type reference are checked; the
    /// first one named System.Reflection.AssemblyInformationalVersionAttribute decides the result.
    /// </summary>
    static string FromAssembly(Stream stream)
    {
        // LeaveOpen leaves the stream to its caller, which owns and disposes it.
        using var pe = new PEReader(stream, PEStreamOptions.LeaveOpen);
        var reader = pe.GetMetadataReader();
        foreach (var handle in reader.GetAssemblyDefinition().GetCustomAttributes())
        {
            var attr = reader.GetCustomAttribute(handle);
            if (attr.Constructor.Kind != HandleKind.MemberReference) continue;
            var ctor = reader.GetMemberReference((MemberReferenceHandle)attr.Constructor);
            if (ctor.Parent.Kind != HandleKind.TypeReference) continue;
            var parent = reader.GetTypeReference((TypeReferenceHandle)ctor.Parent);
            if (reader.GetString(parent.Name) != "AssemblyInformationalVersionAttribute" || reader.GetString(parent.Namespace) != "System.Reflection") continue;
            var br = reader.GetBlobReader(attr.Value);
            // A custom attribute blob starts with the ECMA-335 prolog value 1, followed by the
            // string argument; a null string reaches FromInformationalVersion and throws there.
            if (br.ReadUInt16() != 1) throw new InvalidDataException("Invalid informational version attribute.");
            return FromInformationalVersion(br.ReadSerializedString()!);
        }
        throw new InvalidDataException("Assembly has no informational version.");
    }

    public static string FromServer(string path)
    {
        using var file = File.OpenRead(path);
        var signature = FindSignature(file);
        // A negative result means no signature was found, and a signature in the first 8 bytes
        // leaves no room for the offset before it.
        if (signature < 8) throw new InvalidDataException("Not a .NET single-file server: " + path);
        using var reader = new BinaryReader(file);
        file.Position = signature - 8;
        var offset = reader.ReadInt64();
        if (offset <= 0 || offset >= file.Length) throw new InvalidDataException("Invalid bundle header offset.");
        file.Position = offset;
        var major = reader.ReadUInt32();
        // The second 32-bit header field is read and ignored; only the first one decides the entry
        // layout.
        _ = reader.ReadUInt32();
        if (major is not (2 or 6)) throw new InvalidDataException($"Unsupported bundle version {major}.");
        var count = reader.ReadInt32();
        if (count < 0) throw new InvalidDataException("Invalid bundle file count.");
        // The length-prefixed string and the five 64-bit fields after it are skipped to reach the
        // entry table.
        _ = reader.ReadString();
        for (var i = 0; i < 5; i++) _ = reader.ReadInt64();
        for (var i = 0; i < count; i++)
        {
            var entryOffset = reader.ReadInt64();
            var size = reader.ReadInt64();
            // Only the newer layout has a compressed size; zero means the entry is stored as is,
            // so size is its stored length.
            var compressed = major >= 6 ? reader.ReadInt64() : 0;
            var type = reader.ReadByte();
            var name = reader.ReadString();
            if (type != 1 || name != "foundersreach-server.dll") continue;
            var packed = compressed == 0 ? size : compressed;
            // Written as entryOffset > Length - packed rather than entryOffset + packed > Length
            // so a large packed value cannot overflow.
            if (entryOffset < 0 || size < 0 || packed < 0 || entryOffset > file.Length - packed) throw new InvalidDataException("Invalid server bundle entry.");
            file.Position = entryOffset;
            using var payload = new MemoryStream();
            CopyExactly(file, payload, packed);
            payload.Position = 0;
            if (compressed == 0) return FromAssembly(payload);
            using var deflate = new System.IO.Compression.DeflateStream(payload, System.IO.Compression.CompressionMode.Decompress);
            using var assembly = new MemoryStream();
            // Exactly size bytes must come out of the deflate stream; a shorter stream throws
            // EndOfStreamException.
            CopyExactly(deflate, assembly, size);
            assembly.Position = 0;
            return FromAssembly(assembly);
        }
        throw new InvalidDataException("Single-file bundle has no foundersreach-server.dll.");
    }

    static long FindSignature(Stream stream)
    {
        // Each read fills 64 KiB after the carried bytes, leaving room for the signature length
        // minus one bytes kept from the previous chunk.
        var buffer = new byte[65536 + BundleSignature.Length - 1];
        var carried = 0;
        int read;
        long bufferStart = 0;
        while ((read = stream.Read(buffer, carried, buffer.Length - carried)) != 0)
        {
            var length = carried + read;
            var index = buffer.AsSpan(0, length).IndexOf(BundleSignature);
            // buffer[0] sits at stream offset bufferStart - carried: after a first read of 65536
            // bytes with k bytes carried, buffer[0] maps to offset 65536 - k.
            if (index >= 0) return bufferStart - carried + index;
            // Keeping the last signature length minus one bytes lets a signature split across two
            // reads still be found.
            carried = Math.Min(BundleSignature.Length - 1, length);
            buffer.AsSpan(length - carried, carried).CopyTo(buffer);
            bufferStart += read;
        }
        return -1;
    }

    /// <summary>
    /// Copies exactly count bytes and throws EndOfStreamException if the source ends first; a count
    /// of zero or less copies nothing.
    /// </summary>
    internal static void CopyExactly(Stream source, Stream target, long count)
    {
        var buffer = new byte[64 * 1024];
        while (count > 0)
        {
            // The cast is within range because the minimum never exceeds the 64 KiB buffer.
            var read = source.Read(buffer, 0, (int)Math.Min(buffer.Length, count));
            if (read == 0) throw new EndOfStreamException();
            target.Write(buffer, 0, read);
            count -= read;
        }
    }
}
