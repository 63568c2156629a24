// The library's example: keeps a file host store with FileHostStore and serves it with StaticFileHost.
using System.Runtime.InteropServices;
using Ixritix.Distribution;

// With fewer than two arguments there is no store and verb, so usage is printed and the exit code
// is 2.
if (args.Length < 2) return Usage();
var store = new FileHostStore(args[0]);
try
{
    // Matching the verb together with the argument count sends a verb with the wrong number of
    // arguments to the default case. For example, "list" with an extra argument has a length of 3,
    // matches no case and prints usage instead of running.
    switch (args[1], args.Length)
    {
        case ("publish", 4):
            // Publish returns the published build id, which is printed after the name. Its
            // progress messages go straight to the console.
            Console.WriteLine($"{args[3]} -> {store.Publish(args[2], args[3], Console.WriteLine)}");
            break;
        case ("rollback", 3):
            store.Rollback(args[2]);
            // The name is read back to show which build the rollback now points it at.
            Console.WriteLine($"{args[2]} -> {store.ReadName(args[2]).Build}");
            break;
        case ("list", 2):
            var listing = store.List();
            foreach (var (name, record) in listing.Names) Console.WriteLine($"name  {name} -> {record.Build}, previous {record.Previous ?? "none"}");
            // Logical bytes count every file of the build, and exclusive bytes count only the
            // chunks no other build shares.
            foreach (var build in listing.Builds) Console.WriteLine($"build {build.Build}: {build.LogicalBytes} bytes, {build.ExclusiveBytes} exclusive");
            break;
        case ("prune", 2):
            store.Prune();
            break;
        case ("launcher", 4):
            var launcher = store.PublishLauncher(args[2], args[3]);
            Console.WriteLine($"{launcher.Path}: {launcher.Size} bytes, sha256 {launcher.Sha256}");
            break;
        case ("directory", >= 4):
            // Servers are NAME=ADDRESS pairs.
            var servers = args[4..].Select(pair => pair.Split('=', 2)).Select(pair => new DirectoryServer(pair[0], pair.ElementAtOrDefault(1) ?? "")).ToArray();
            // With exactly four arguments, args[4..] is empty and the directory has no servers.
            // Splitting with a limit of 2 keeps any later '=' in the address, and a pair with no
            // '=' gets an empty address.
            store.WriteDirectory(new LauncherDirectory(servers, args[2], args[3]));
            break;
        case ("serve", 3):
            // A port that is not a number throws FormatException, which the catch below turns into
            // exit code 1.
            await using (var host = new StaticFileHost(store.Root, int.Parse(args[2])))
            {
                var stopped = new TaskCompletionSource();
                // Setting Cancel stops the signal's default termination, so the await below ends
                // and the host is disposed normally. TrySetResult makes a second signal harmless.
                using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, signal => { signal.Cancel = true; stopped.TrySetResult(); });
                using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, signal => { signal.Cancel = true; stopped.TrySetResult(); });
                Console.WriteLine($"Serving {store.Root} at {host.Address} until Ctrl+C.");
                await stopped.Task;
            }
            break;
        default:
            return Usage();
    }
    return 0;
}
catch (Exception e) when (e is InvalidDataException or InvalidOperationException or IOException or ArgumentException or FormatException)
{
    // Only these exception kinds become a one-line error with exit code 1. Any other exception is
    // not caught here.
    Console.Error.WriteLine(e.Message);
    return 1;
}

static int Usage()
{
    Console.Error.WriteLine("""
        usage: FileHostExample STORE VERB ...
          publish BUILD_FOLDER NAME      publish a build folder under a name
          rollback NAME                  point a name back at its previous build
          list                           names, and builds with their logical and exclusive bytes
          prune                          remove builds and chunks no name needs
          launcher FILE linux|windows    publish a launcher binary
          directory FILES_URL LAUNCHER_URL NAME=HOST:PORT ...   write directory.json
          serve PORT                     serve the store on 127.0.0.1:PORT until Ctrl+C
        """);
    // Exit code 2 marks a misuse, apart from the 1 returned for a failed verb.
    return 2;
}
