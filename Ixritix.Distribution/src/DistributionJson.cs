using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace Ixritix.Distribution;

/// <summary>The four parts a build can carry, in the order a build lists them.</summary>
public static class Defaults
{
    public static readonly IReadOnlyList<string> Parts = ["client-linux", "client-windows", "server-linux", "server-windows"];
}

public static class Parts
{
    public static void Validate(string part)
    {
        if (!Defaults.Parts.Contains(part)) throw new ArgumentException("Unknown part " + part + ".", nameof(part));
    }
}

/// <summary>What a file host publishes about itself: its servers, where builds and launchers are downloaded.</summary>
public sealed record LauncherDirectory(IReadOnlyList<DirectoryServer> Servers, string Files, string Launcher)
{
    /// <summary>
    /// Every server needs a name and an address; both file addresses must be HTTP(S) folders.
    /// </summary>
    public static LauncherDirectory Validate(LauncherDirectory? directory)
    {
        if (directory?.Servers == null || directory.Files == null || directory.Launcher == null) throw new InvalidDataException("Incomplete server directory.");
        foreach (var server in directory.Servers)
        {
            if (server == null || string.IsNullOrWhiteSpace(server.Name)) throw new InvalidDataException("A directory server has no name.");
            try { ServerAddress.Parse(server.Address); }
            catch (ArgumentException e) { throw new InvalidDataException("Invalid directory server address " + server.Address + ".", e); }
        }
        StatusClient.ValidateFilesBase(directory.Files);
        StatusClient.ValidateFilesBase(directory.Launcher);
        return directory;
    }
}

public sealed record DirectoryServer(string Name, string Address);

/// <summary>The directory and whether it came from the file host (Fetched) or from the saved copy, with the fetch's error.</summary>
public sealed record DirectoryFetchResult(LauncherDirectory Directory, bool Fetched, string FetchError);

/// <summary>One row of the server list. Status is the last answer, kept across rebuilds of the list.</summary>
public sealed class ServerEntry(string name, string address, bool isDefault, LauncherState state)
{
    public string Name { get; } = name;
    public string Address { get; } = address;
    /// <summary>Listed by the directory; a player-added server is not default.</summary>
    public bool IsDefault { get; } = isDefault;
    public LauncherState State { get; } = state;
    public ServerStatusResult? Status { get; set; }
}

/// <summary>A published name's build, and the build it replaced, for rollback.</summary>
public sealed record NameRecord(string Build, string? Previous);

public sealed record BuildRecord(string Build, string Encoding, Dictionary<string, string> Parts);

public sealed record Manifest(string Build, string Part, IReadOnlyList<ManifestFile> Files);

public sealed record StoreListing(IReadOnlyDictionary<string, NameRecord> Names, IReadOnlyList<BuildUsage> Builds);

/// <summary>LogicalBytes is the size of every file; ExclusiveBytes the chunks no other build shares.</summary>
public sealed record BuildUsage(string Build, long LogicalBytes, long ExclusiveBytes);

/// <summary>A published launcher binary: its path under the store, size and SHA-256.</summary>
public sealed record LauncherRecord(string Path, long Size, string Sha256);

public static class DistributionJson
{
    public static T Read<T>(string path)
    {
        try
        {
            return Deserialize<T>(File.ReadAllText(path));
        }
        catch (JsonException e)
        {
            throw new InvalidDataException("Cannot read " + path + ": " + e.Message, e);
        }
    }

    public static string Serialize<T>(T value) => JsonSerializer.Serialize(value, Info<T>());

    internal static T Deserialize<T>(string text)
        => JsonSerializer.Deserialize(text, Info<T>()) ?? throw new InvalidDataException("Empty " + typeof(T).Name + ".");

    private static JsonTypeInfo<T> Info<T>()
        => (JsonTypeInfo<T>)DistributionJsonContext.Default.GetTypeInfo(typeof(T))!;

    public static void Validate(Manifest manifest)
    {
        if (manifest?.Files == null) throw new InvalidDataException("Incomplete manifest.");
        BuildId.Validate(manifest.Build);
        if (!Defaults.Parts.Contains(manifest.Part)) throw new InvalidDataException("Unknown manifest part.");
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in manifest.Files)
        {
            if (file?.Chunks == null) throw new InvalidDataException("Incomplete manifest file.");
            ValidateRelativePath(file.Path);
            // Case-insensitive, so a manifest installs the same on Windows as on Linux.
            if (!paths.Add(file.Path)) throw new InvalidDataException("Duplicate manifest path " + file.Path + ".");
            ValidateHash(file.Sha256);
            long total = 0;
            foreach (var chunk in file.Chunks)
            {
                if (chunk == null || chunk.Size <= 0) throw new InvalidDataException("Invalid chunk in " + file.Path + ".");
                ValidateHash(chunk.Hash);
                total = checked(total + chunk.Size);
            }
            if (file.Size < 0 || total != file.Size) throw new InvalidDataException("Chunks of " + file.Path + " do not add up to its size.");
        }
    }

    public static void ValidateHash(string hash)
    {
        if (hash == null || hash.Length != 64 || hash.Any(c => !char.IsAsciiHexDigit(c) || char.IsUpper(c))) throw new InvalidDataException("Expected a lowercase SHA-256 hash.");
    }

    /// <summary>
    /// A relative path with '/' separators: no root, drive, backslash, empty, "." or ".." segment
    /// and no control character, so it stays inside whatever folder it is joined to.
    /// </summary>
    public static void ValidateRelativePath(string path)
    {
        if (string.IsNullOrEmpty(path) || path.Any(c => char.IsControl(c) || c is '\\' or ':')
            || path.Split('/').Any(segment => segment is "" or "." or ".."))
            throw new InvalidDataException("Invalid relative path: " + path);
    }

    public static Task<LauncherDirectory> ParseLauncherDirectoryAsync(string text, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        try
        {
            return Task.FromResult(LauncherDirectory.Validate(Deserialize<LauncherDirectory>(text)));
        }
        catch (JsonException e)
        {
            throw new InvalidDataException("The server directory is not valid: " + e.Message, e);
        }
    }

    /// <summary>The saved copy, or null when there is none or it cannot be read.</summary>
    public static async Task<LauncherDirectory?> ReadLauncherDirectoryAsync(string path, CancellationToken ct = default)
    {
        try
        {
            return await ParseLauncherDirectoryAsync(await File.ReadAllTextAsync(path, ct), ct);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            return null;
        }
    }
}

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, WriteIndented = true)]
[JsonSerializable(typeof(LauncherDirectory))]
[JsonSerializable(typeof(NameRecord))]
[JsonSerializable(typeof(BuildRecord))]
[JsonSerializable(typeof(Manifest))]
[JsonSerializable(typeof(LauncherRecord))]
[JsonSerializable(typeof(LauncherState))]
[JsonSerializable(typeof(LauncherSettings.PlayerSettings))]
[JsonSerializable(typeof(LauncherUpdate.Replacement))]
internal partial class DistributionJsonContext : JsonSerializerContext;
