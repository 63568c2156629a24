/*
 * Publishes game builds into a content-addressed file store and reads them back. Publish cuts each
 * file of every part into hashed chunks, stores each chunk under chunks/, then writes per-part
 * manifests and a build record under builds/<id> and points a name at that id. A name keeps its
 * current and previous build, which Rollback swaps and Prune protects. Every mutating call first
 * takes WriteLease, which holds a lock file open and creates the format marker and top-level
 * folders. Each file write goes through a temporary file and a replacing move.
 */
using System.IO.Compression;
using System.Formats.Tar;
using System.Security.Cryptography;

namespace Ixritix.Distribution;

public sealed class FileHostStore
{
    public FileHostStore(string root) => Root = Path.GetFullPath(root);
    public string Root { get; }

    /// <summary>
    /// Chunks are sharded by the first two hash characters, so a hash starting "ab" lives at
    /// chunks/ab/&lt;hash&gt;.
    /// </summary>
    public string ChunkPath(string hash)
    {
        DistributionJson.ValidateHash(hash);
        return Path.Combine(Root,"chunks",hash[..2],hash);
    }
    public NameRecord ReadName(string name)
    {
        CheckFormat(); ValidateName(name);
        var record=DistributionJson.Read<NameRecord>(Path.Combine(Root,"names",name+".json"));
        // Both ids are checked here so every caller of ReadName, including Rollback and Prune,
        // gets only well-formed ids.
        BuildId.Validate(record.Build); if(record.Previous!=null)BuildId.Validate(record.Previous);
        return record;
    }
    public BuildRecord ReadBuild(string id)
    {
        CheckFormat(); BuildId.Validate(id);
        return ValidateBuild(DistributionJson.Read<BuildRecord>(Path.Combine(Root,"builds",id,"build.json")),id);
    }
    internal static BuildRecord ValidateBuild(BuildRecord build,string id)
    {
        // A build is accepted only when its stored id matches the directory it was read from, its
        // encoding is "none" and it lists at least one part.
        if(build.Build!=id||build.Encoding!="none"||build.Parts==null||build.Parts.Count==0)throw new InvalidDataException("Invalid or unsupported build record.");
        // Ties each manifest file name to its part, so a part "x" can only be described by x.json
        // in the build's own folder.
        foreach(var (part,manifestPath) in build.Parts) if(!Defaults.Parts.Contains(part)||manifestPath!=part+".json")throw new InvalidDataException("Invalid part manifest path.");
        return build;
    }
    public Manifest ReadManifest(string id,string part)
    {
        var build=ReadBuild(id);
        if(!build.Parts.TryGetValue(part,out var manifestPath))throw new InvalidDataException("Build has no "+part+" part.");
        return ValidateManifest(DistributionJson.Read<Manifest>(Path.Combine(Root,"builds",id,manifestPath)),id,part);
    }
    internal static Manifest ValidateManifest(Manifest manifest,string id,string part)
    {
        DistributionJson.Validate(manifest);
        // Guards against a manifest copied in from another build or part.
        if(manifest.Build!=id||manifest.Part!=part)throw new InvalidDataException("Manifest identity differs from build.");
        return manifest;
    }
    public string Publish(string buildDirectory,string name,Action<string>? message=null)
    {
        ValidateName(name);
        var parts=FindParts(Path.GetFullPath(buildDirectory),message);
        var id=parts[0].Id;
        // All parts must share one id because they are stored together under builds/<id>.
        if(parts.Any(p=>p.Id!=id))throw new InvalidDataException("Build parts carry different commits; export all parts from one commit.");
        // Held until Publish returns, so chunk, build and name writes from other writers cannot
        // interleave with this one.
        using var lease=WriteLease();
        var manifests=new SortedDictionary<string,Manifest>(StringComparer.Ordinal);
        foreach(var part in parts)
        {
            var files=new List<ManifestFile>();
            // Store a chunk the moment it is cut, so a build never buffers
            // payload in memory.
            foreach(var file in part.Files)
            {
                // Manifest paths always use forward slashes relative to the part root, so a
                // Windows publish yields the same manifest as a Linux one.
                var relative=Path.GetRelativePath(part.Root,file).Replace('\\','/');
                DistributionJson.ValidateRelativePath(relative);
                using var stream=File.OpenRead(file);
                using var hash=IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                long size=0;
                // The whole-file hash and size are built from the same bytes passed to each chunk,
                // so no second read of the file is needed.
                var chunks=Chunker.Cut(stream,(chunk,bytes)=>
                {
                    hash.AppendData(bytes.Span);size+=bytes.Length;
                    var path=ChunkPath(chunk.Hash);
                    if(File.Exists(path))
                    {
                        using var existing=File.OpenRead(path);
                        // A chunk file that already exists is kept only if its length and SHA-256
                        // match; otherwise it is rewritten, which replaces a truncated or damaged
                        // copy.
                        if(existing.Length==chunk.Size&&Convert.ToHexString(SHA256.HashData(existing)).ToLowerInvariant()==chunk.Hash)return;
                    }
                    AtomicBytes(path,bytes.Span);
                });
                bool executable=!OperatingSystem.IsWindows()&&(File.GetUnixFileMode(file)&(UnixFileMode.UserExecute|UnixFileMode.GroupExecute|UnixFileMode.OtherExecute))!=0;
                // On Windows the mode bits are not read, so the Linux client program and every
                // server-linux file are marked executable by name.
                executable|=(part.Name=="client-linux"&&relative=="foundersreach.x86_64")||part.Name=="server-linux";
                files.Add(new(relative,size,Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant(),executable,chunks));
            }
            var manifest=new Manifest(id,part.Name,files);
            DistributionJson.Validate(manifest);manifests.Add(part.Name,manifest);
        }
        // Ids are read again after all bytes were hashed; a differing id means the folder changed
        // while it was being chunked.
        if(parts.Any(p=>p.ReadId()!=id))throw new InvalidDataException("Build changed during publish.");
        // Each manifest name is the part name plus ".json", matching the rule ValidateBuild
        // enforces on read.
        var build=new BuildRecord(id,"none",manifests.Keys.ToDictionary(k=>k,k=>k+".json"));
        var buildDirectoryPath=Path.Combine(Root,"builds",id);
        if(Directory.Exists(buildDirectoryPath))
        {
            // A build directory is immutable: changing its files would alter what
            // its name promised. Rebuilds of one commit are byte-identical, which
            // is what makes republishing safe.
            bool same=DistributionJson.Serialize(ReadBuild(id))==DistributionJson.Serialize(build)&&
                manifests.All(pair=>DistributionJson.Serialize(ReadManifest(id,pair.Key))==DistributionJson.Serialize(pair.Value));
            if(!same)throw new InvalidDataException("Build "+id+" already exists with different files. Rebuilds of one commit must be identical.");
        }
        else
        {
            // Staging sits directly under Root, not under builds, so ReadAllChunks never sees a
            // half-written build.
            var staging=Path.Combine(Root,".publishing-"+Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(staging);
            try
            {
                foreach(var (part,manifest) in manifests)File.WriteAllText(Path.Combine(staging,part+".json"),DistributionJson.Serialize(manifest));
                File.WriteAllText(Path.Combine(staging,"build.json"),DistributionJson.Serialize(build));
                // The move publishes all manifests and build.json at once: builds/<id> either
                // exists complete or not at all.
                Directory.Move(staging,buildDirectoryPath);
            }finally{if(Directory.Exists(staging))Directory.Delete(staging,true);}
        }
        // Name records are written last, after chunks and the build folder exist, so a name never
        // points at content still being written.
        var previous=File.Exists(NamePath(name))?ReadName(name):null;
        // With no old record, or the old record on this id, the comparison decides: none gives
        // (id, null), current B gives (id, B), and current equal to id writes nothing, keeping its
        // previous build.
        if(previous?.Build!=id)AtomicJson(NamePath(name),new NameRecord(id,previous?.Build));
        return id;
    }
    public void Rollback(string name)
    {
        ValidateName(name);
        using var lease=WriteLease();
        var current=ReadName(name);
        if(current.Previous==null)throw new InvalidOperationException("Name "+name+" has no previous build.");
        // Both builds are read first so a missing or invalid build fails before the name is
        // rewritten.
        ReadBuild(current.Previous);ReadBuild(current.Build);
        // Swaps current and previous, so a second rollback returns to the original build.
        AtomicJson(NamePath(name),new NameRecord(current.Previous,current.Build));
    }
    public StoreListing List()
    {
        // A missing root yields an empty listing without creating anything; List takes no lease.
        if(!Directory.Exists(Root))return new(new SortedDictionary<string,NameRecord>(),Array.Empty<BuildUsage>());
        CheckFormat();var names=ReadNames();var builds=ReadAllChunks();
        var owners=new Dictionary<string,int>(StringComparer.Ordinal);
        // Counts how many builds reference each chunk hash.
        foreach(var build in builds)foreach(var hash in build.Value.Chunks.Keys)owners[hash]=owners.GetValueOrDefault(hash)+1;
        // Unique bytes are the sizes of chunks only this build uses; a chunk shared by builds A
        // and B counts for neither.
        return new(names,builds.Select(build=>new BuildUsage(build.Key,build.Value.LogicalBytes,build.Value.Chunks.Where(pair=>owners[pair.Key]==1).Sum(pair=>(long)pair.Value))).ToArray());
    }
    public void Prune()
    {
        using var lease=WriteLease();
        // Protect every name's target and previous build.
        var referenced=ReadNames().Values.SelectMany(n=>n.Previous==null?new[]{n.Build}:new[]{n.Build,n.Previous}).ToHashSet(StringComparer.Ordinal);
        var builds=ReadAllChunks();
        // Refusing here avoids deleting chunks that a name still expects.
        if(referenced.Any(id=>!builds.ContainsKey(id)))throw new InvalidDataException("A name references a missing build; prune refused.");
        var keep=referenced.SelectMany(id=>builds[id].Chunks.Keys).ToHashSet(StringComparer.Ordinal);
        var sets=Directory.GetDirectories(Path.Combine(Root,"chunks"));
        // All chunk folders are checked for links before anything is deleted.
        foreach(var set in sets)RejectLink(set);
        foreach(var id in builds.Keys.Except(referenced))Directory.Delete(Path.Combine(Root,"builds",id),true);
        foreach(var set in sets)
        {
            var prefix=Path.GetFileName(set);
            // Only two-character lowercase hex folders are treated as chunk shards; any other
            // folder is left untouched.
            if(prefix.Length!=2||prefix.Any(c=>!char.IsAsciiHexDigit(c)||char.IsUpper(c)))continue;
            foreach(var file in Directory.GetFiles(set))
            {
                var name=Path.GetFileName(file);
                // Deletes only files named as 64 lowercase hex characters that match their shard
                // prefix, so temporary files and other entries survive.
                if(name.Length==64&&name.StartsWith(prefix,StringComparison.Ordinal)&&name.All(c=>char.IsAsciiHexDigit(c)&&!char.IsUpper(c))&&!keep.Contains(name))File.Delete(file);
            }
            // Shards emptied by this pass are removed.
            if(!Directory.EnumerateFileSystemEntries(set).Any())Directory.Delete(set);
        }
    }
    public void WriteDirectory(LauncherDirectory directory)
    {
        // The validated value, not the caller's argument, is what gets written.
        directory=LauncherDirectory.Validate(directory);
        using var lease=WriteLease();
        AtomicJson(Path.Combine(Root,"directory.json"),directory);
    }
    public LauncherRecord PublishLauncher(string binary,string os)
    {
        if(os!="linux"&&os!="windows")throw new ArgumentException("Launcher OS must be linux or windows.");
        using var lease=WriteLease();
        var name=os=="linux"?"foundersreach-launcher":"foundersreach-launcher.exe";
        var directory=Path.Combine(Root,"launcher");var file=Path.Combine(directory,name);
        // The copy is staged beside the target so the final move stays within one folder.
        var temporary=file+"."+Guid.NewGuid().ToString("N")+".tmp";
        try{File.Copy(binary,temporary);
            // Mode 0755 is set on the staged copy so the hash and the published file describe the
            // same bytes and permissions.
            if(os=="linux"&&!OperatingSystem.IsWindows())File.SetUnixFileMode(temporary,UnixFileMode.UserRead|UnixFileMode.UserWrite|UnixFileMode.UserExecute|UnixFileMode.GroupRead|UnixFileMode.GroupExecute|UnixFileMode.OtherRead|UnixFileMode.OtherExecute);
            using var stream=File.OpenRead(temporary);
            var record=new LauncherRecord("launcher/"+name,stream.Length,Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant());
            // The hashing stream must be closed before the move, since an open handle can block it
            // on Windows.
            stream.Dispose();File.Move(temporary,file,true);
            if(os=="linux")
            {
                // Reassigning temporary lets the finally block clean up the archive's staging
                // file, since the binary's one has already been moved.
                var archive=file+".tar.gz";temporary=archive+"."+Guid.NewGuid().ToString("N")+".tmp";
                using(var output=File.Create(temporary))using(var gzip=new GZipStream(output,CompressionLevel.Optimal))using(var tar=new TarWriter(gzip))
                using(var content=File.OpenRead(file))tar.WriteEntry(new PaxTarEntry(TarEntryType.RegularFile,name){DataStream=content,Mode=UnixFileMode.UserRead|UnixFileMode.UserWrite|UnixFileMode.UserExecute|UnixFileMode.GroupRead|UnixFileMode.GroupExecute|UnixFileMode.OtherRead|UnixFileMode.OtherExecute});
                File.Move(temporary,archive,true);
            }
            // The record is written after the binary and archive are in place.
            AtomicJson(Path.Combine(directory,os+".json"),record);return record;}
        finally{if(File.Exists(temporary))File.Delete(temporary);}    
    }
    private static List<Part> FindParts(string root,Action<string>? message)
    {
        var parts=new List<Part>();
        // Each tuple is OS folder, data folder and program name; both clients are required.
        var clients=new[]{("linux","data_FoundersReach_linuxbsd_x86_64","foundersreach.x86_64"),("windows","data_FoundersReach_windows_x86_64","FoundersReach.exe")};
        for(int index=0;index<clients.Length;index++)
        {
            var(os,data,program)=clients[index];var directory=Path.Combine(root,os);var payload=Path.Combine(directory,data);var binary=Path.Combine(directory,program);var companion=Path.ChangeExtension(binary,".pck");
            // Fail closed: a client binary without its adjacent data is half a
            // client, never a part to publish.
            if(!File.Exists(binary)||!File.Exists(companion)||!Directory.Exists(payload))throw new InvalidDataException($"Missing {os} client program, adjacent {Path.GetFileName(companion)} or {data}.");
            RejectLink(directory);
            // Ordinal ordering keeps the file list, and so the manifest, the same on every
            // machine.
            var files=new[]{binary,companion}.Concat(SafeFiles(payload)).Order(StringComparer.Ordinal).ToArray();
            foreach(var file in files)RejectLink(file);
            var assemblies=files.Where(p=>Path.GetFileName(p)=="FoundersReach.Core.dll"||Path.GetFileName(p)=="FoundersReach.dll").ToArray();
            // Both assemblies must be present because the build id is read from them.
            if(!assemblies.Any(p=>Path.GetFileName(p)=="FoundersReach.Core.dll")||!assemblies.Any(p=>Path.GetFileName(p)=="FoundersReach.dll"))throw new InvalidDataException("Invalid "+os+" client assembly folder.");
            // A part carries one commit. Two different assemblies in one folder
            // (a half-updated aggregate) and silently picking one would publish
            // under whichever name happened to sort first.
            Func<string> readId=()=>{var found=BuildId.FromAssembly(assemblies[0]);foreach(var other in assemblies.Skip(1))if(BuildId.FromAssembly(other)!=found)throw new InvalidDataException($"Mixed commits in client-{os}: {Path.GetFileName(other)} differs from the part's commit.");return found;};
            // readId is stored so Publish can re-read it after hashing; the eager call fixes the
            // id used for chunking.
            parts.Add(new("client-"+os,directory,files,readId,readId()));
        }
        // Linux is required; Windows is best-effort and may be absent.
        foreach(var (os,binaryName) in new[]{("linux","foundersreach-server"),("windows","foundersreach-server.exe")})
        {
            var directory=Path.Combine(root,"core","server");var binary=Path.Combine(directory,binaryName);
            // A missing Windows server only logs a message and is left out of the build.
            if(os=="windows"&&!File.Exists(binary)){message?.Invoke("Skipping missing server-windows part.");continue;}
            // Directories are checked too: a symlinked core folder beside a plain
            // binary is rejected as well.
            if(!File.Exists(binary))throw new InvalidDataException("Missing server-linux part.");
            // Each level from core down to the binary is checked.
            RejectLink(Path.Combine(root,"core"));RejectLink(directory);RejectLink(binary);
            Func<string> readId=()=>BuildId.FromServer(binary);
            parts.Add(new("server-"+os,directory,new[]{binary},readId,readId()));
        }
        return parts;
    }
    private static IEnumerable<string> SafeFiles(string path)
    {
        // Recursion checks every entry before descending, so a linked folder anywhere in the tree
        // fails the whole part.
        RejectLink(path);
        foreach(var child in Directory.EnumerateFileSystemEntries(path).Order(StringComparer.Ordinal))
        {
            RejectLink(child);
            if(Directory.Exists(child))foreach(var file in SafeFiles(child))yield return file;
            else yield return child;
        }
    }
    internal static void RejectLink(string path)
    {
        // Links show up as reparse points on both Windows and Unix, so one attribute test covers
        // both.
        if((File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0)throw new InvalidDataException("Symlinks are not part of the distribution format: "+path);
    }
    private SortedDictionary<string,NameRecord> ReadNames()
    {
        var result=new SortedDictionary<string,NameRecord>(StringComparer.Ordinal);
        // Each name file goes through ReadName, so one malformed name record makes the whole
        // listing fail.
        foreach(var file in Directory.GetFiles(Path.Combine(Root,"names"),"*.json").Order(StringComparer.Ordinal))result.Add(Path.GetFileNameWithoutExtension(file),ReadName(Path.GetFileNameWithoutExtension(file)));
        return result;
    }
    /// <summary>
    /// Maps each build id to its chunk sizes by hash and the total size of all its files.
    /// </summary>
    private SortedDictionary<string,(Dictionary<string,int> Chunks,long LogicalBytes)> ReadAllChunks()
    {
        var result=new SortedDictionary<string,(Dictionary<string,int>,long)>(StringComparer.Ordinal);
        foreach(var directory in Directory.GetDirectories(Path.Combine(Root,"builds")).Order(StringComparer.Ordinal))
        {
            RejectLink(directory);
            var id=Path.GetFileName(directory);var build=ReadBuild(id);long total=0;var chunks=new Dictionary<string,int>(StringComparer.Ordinal);
            foreach(var part in build.Parts.Keys)foreach(var entry in ReadManifest(id,part).Files)
            {
                // Checked arithmetic turns an overflowing total into an exception instead of a
                // wrapped size.
                total=checked(total+entry.Size);
                foreach(var chunk in entry.Chunks)
                {
                    // One hash with two sizes means inconsistent manifests, which would make the
                    // size sums in List wrong.
                    if(chunks.TryGetValue(chunk.Hash,out int size)&&size!=chunk.Size)throw new InvalidDataException("Conflicting chunk sizes.");
                    chunks[chunk.Hash]=chunk.Size;
                }
            }
            result.Add(id,(chunks,total));
        }
        return result;
    }
    private FileStream WriteLease()
    {
        Directory.CreateDirectory(Root);RejectLink(Root);
        // FileShare.None means a second open of this lock file fails while the returned stream
        // stays open.
        var stream=new FileStream(Path.Combine(Root,".store.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
        try{
            var path=Path.Combine(Root,"format");
            // A new store gets format "1"; an existing one must already be at that format.
            if(File.Exists(path))CheckFormat();else AtomicBytes(path,"1\n"u8);
            foreach(var child in new[]{"names","builds","chunks","launcher"}){var directory=Path.Combine(Root,child);Directory.CreateDirectory(directory);RejectLink(directory);}
            return stream;
        }catch{stream.Dispose();throw;}
    }
    private void CheckFormat()
    {
        // A missing format file throws from ReadAllText, so readers fail on a store that was never
        // initialised.
        if(File.ReadAllText(Path.Combine(Root,"format")).Trim()!="1")throw new InvalidDataException("Unsupported file-host format.");
    }
    private string NamePath(string name)
    {
        return Path.Combine(Root,"names",name+".json");
    }
    private static void ValidateName(string name)
    {
        // A name must be one path component because it becomes a file directly under names/.
        DistributionJson.ValidateRelativePath(name);if(name.Contains('/'))throw new InvalidDataException("Name must be one path component.");
    }
    private static void AtomicJson<T>(string path,T record)=>AtomicBytes(path,System.Text.Encoding.UTF8.GetBytes(DistributionJson.Serialize(record)));
    private static void AtomicBytes(string path,ReadOnlySpan<byte> bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporary=path+"."+Guid.NewGuid().ToString("N")+".tmp";
        // CreateNew with a fresh GUID name never overwrites a file; Flush(true) pushes bytes to
        // disk before the replacing move makes them visible.
        try{using(var output=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None)){output.Write(bytes);output.Flush(true);}File.Move(temporary,path,true);}
        finally{if(File.Exists(temporary))File.Delete(temporary);}    
    }
    /// <summary>
    /// Files holds absolute paths below Root; Id is the value read at discovery, and ReadId reads
    /// it again.
    /// </summary>
    private sealed record Part(string Name,string Root,IReadOnlyList<string> Files,Func<string> ReadId,string Id);
}
