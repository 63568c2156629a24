using System;
using System.Buffers.Binary;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Ixritix.Core.Net;

/// <summary>
/// The server's answer to a status query, and the query itself.
///
/// Every datagram starts with a header: a four-byte magic, the version byte and
/// an eight-byte little-endian nonce. A reply carries the status as JSON after
/// that header.
///
/// This assembly is the contract with the daemon, so the magics, the version and
/// the JSON key names live here.
/// </summary>
public sealed record ServerStatus(
    [property: JsonPropertyName("build")] string Build,
    [property: JsonPropertyName("protocol")] int Protocol,
    [property: JsonPropertyName("save")] int Save,
    [property: JsonPropertyName("pilots")] int Pilots,
    [property: JsonPropertyName("files")] string Files,
    [property: JsonPropertyName("unstable"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] bool Unstable = false)
{
    /// The wire version written after the magic.
    public const byte Version = 1;

    /// Magic, version and nonce.
    public const int HeaderSize = 13;

    /// A status query carrying `nonce`.
    public static byte[] EncodeQuery(ulong nonce)
    {
        // Thirteen bytes: a four-byte magic, one version byte and an eight-byte nonce, with no
        // payload.
        var q = new byte[HeaderSize];
        "RHSQ"u8.CopyTo(q);
        q[4] = Version;
        WriteNonce(q, nonce);
        return q;
    }

    /// True for a query this build speaks, and its nonce. A length other than the
    /// header's is not one of ours.
    public static bool TryDecodeQuery(ReadOnlySpan<byte> bytes, out ulong nonce)
    {
        nonce = 0;
        // The length must be exactly the header's, so a reply or a padded datagram is refused even
        // when its magic matches.
        if (bytes.Length != HeaderSize || !HasHeader(bytes, "RHSQ"u8)) return false;
        // The nonce follows the magic and the version, at offset 5.
        nonce = BinaryPrimitives.ReadUInt64LittleEndian(bytes[5..]);
        return true;
    }

    /// True for a reply this build speaks that echoes `nonce`, and its status. A reply
    /// whose JSON does not read, or names no build, is not one of ours.
    public static bool TryDecodeReply(ReadOnlySpan<byte> bytes, ulong nonce, out ServerStatus reply)
    {
        reply = null!;
        if (!HasHeader(bytes, "RHSR"u8) || BinaryPrimitives.ReadUInt64LittleEndian(bytes[5..]) != nonce) return false;
        try
        {
            if (JsonSerializer.Deserialize(bytes[HeaderSize..], ServerStatusJsonContext.Default.ServerStatus) is not { Build: not null } status) return false;
            reply = status;
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// A reply carrying this status as JSON, echoing `nonce`.
    public byte[] EncodeReply(ulong nonce = 0) {
        // Unstable is left out of the JSON while it is false.
        var json = JsonSerializer.SerializeToUtf8Bytes(this,
            ServerStatusJsonContext.Default.ServerStatus);
        // A 40-byte JSON body gives a 53-byte datagram.
        var r = new byte[HeaderSize + json.Length];
        "RHSR"u8.CopyTo(r);
        r[4] = Version;
        WriteNonce(r, nonce);
        json.CopyTo(r, HeaderSize);
        return r;
    }

    public static void WriteNonce(Span<byte> datagram, ulong nonce) {
        // The slice throws if the span is shorter than HeaderSize.
        BinaryPrimitives.WriteUInt64LittleEndian(datagram[5..HeaderSize], nonce);
    }

    /// <summary>
    /// The length check comes first, so short input returns false instead of throwing on the slice.
    /// </summary>
    private static bool HasHeader(ReadOnlySpan<byte> bytes, ReadOnlySpan<byte> magic) =>
        bytes.Length >= HeaderSize
        && bytes[..4].SequenceEqual(magic)
        && bytes[4] == Version;
}

[JsonSerializable(typeof(ServerStatus))]
internal partial class ServerStatusJsonContext : JsonSerializerContext;
