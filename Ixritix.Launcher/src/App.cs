// The app: Avalonia paints the window, the controller does what a sign means.
// This file only gathers the pieces and hands them over, the view gets a DataContext, the lifetime
// fills in the window's services, and everything after is the controller's work.
namespace Ixritix.Launcher;

using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Reflection;
using System.Runtime.Versioning;

using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Platform;
using Avalonia.Threading;

using Ixritix.Distribution;
using Ixritix.Launcher.Samples;
using Ixritix.Launcher.Views;
using Ixritix.Launcher.Work;

public sealed partial class App : Application
{
	static readonly TimeSpan StatusInterval = TimeSpan.FromSeconds(15);

	// Arguments from the command line, set before the app starts so they reach the restart even
	// as they were passed.
	internal static string[]	Args		= [];

	// A sample to open instead of the real window; when it is not set, the real launcher opens.
	internal static string?		StartSample;

	public override void OnFrameworkInitializationCompleted()
	{
		if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
		{
			if (StartSample is not null)
			{
				desktop.MainWindow = new MainWindow { DataContext = SampleStates.Create(StartSample) };
			}
			else
			{
				desktop.MainWindow = RealWindow(desktop);
			}
		}

		base.OnFrameworkInitializationCompleted();
	}

	// The real launcher: the controller gets its services, the window gets the controller's view,
	// and the window gets brought up. Live status is looked at when the window opens, and then
	// every so often while it stays open.
	static MainWindow RealWindow(IClassicDesktopStyleApplicationLifetime desktop)
	{
		LauncherPaths	paths	= new();
		DirectoryClient	client	= new(paths);
		Fetcher			fetch	= new();

		// On the single-file build every assembly is loaded in the background, and the updater
		// waits for that before it checks or settles.
		var bundle = RunsAsOneFile();
		// The preload starts at once and runs beside the window; only the update and settle steps
		// wait for it.
		Task loaded = bundle
			? Task.Run(LoadEveryAssembly)
			: Task.CompletedTask;

		LauncherUpdate update = new(fetch);

		MainWindow? window = null;
		LauncherController controller = new(new LauncherServices
		{
			Paths = paths,

			// The directory fetch: the launcher's own client does it off this thread, and the
			// controller reads the answer.
			FetchDirectory = ct => Task.Run(() => client.FetchAsync(ct), ct),

			Fetcher = fetch,

			// On the single-file build the download reports its size as it arrives, and anywhere
			// else there is no self-update.
			SelfUpdate = bundle
				? async (found, ct, received) =>
					{
						// Self-update waits for the preload, so every assembly the running build
						// needs is in memory before the check runs.
						await loaded;
						return await Task.Run(() => new LauncherUpdate(fetch)
							.CheckAsync(new Uri(found.Launcher), Environment.ProcessPath, Args, ct, received), ct);
					}
				: null,

			// The look, asked every load from the currently published directory, so the style may
			// change wherever it lives and nothing here holds a name to change.
			LookLauncher = bundle
				? (found, ct) => Task.Run(() => update.LookAsync(new Uri(found.Launcher),
					Environment.ProcessPath, Args, ct), ct)
				: null,

			// On the single-file build the preload must land before settling, and anywhere else
			// there is nothing to settle.
			SettleLauncher = bundle
				? async ct =>
					{
						await loaded;
						return await Task.Run(
							() => new LauncherUpdate(fetch).SettleAsync(Environment.ProcessPath, ct), ct);
					}
				: null,

			Restart = path =>
				{
					// The arguments go in one by one through ArgumentList, so each reaches the new
					// process as it was passed, spaces and quotes included.
					ProcessStartInfo info = new(path) { UseShellExecute = false };
					foreach (var arg in Args)
					{
						info.ArgumentList.Add(arg);
					}

					// The new process is started before this one shuts down; if no process comes
					// back, the launcher still shuts down.
					Process.Start(info)?.Dispose();
					desktop.Shutdown();
				},

			Post = action => Dispatcher.UIThread.Post(action),

			// Through the window's top level, so the desktop's own shell opens the default browser.
			OpenLink = link => window?.Launcher.LaunchUriAsync(link) ?? Task.FromResult(false),
		});

		window = new MainWindow { DataContext = controller.View };
		// The timer is created stopped and starts only when the window opens, so the first status
		// look comes from StartAsync and refreshes follow every 15 seconds.
		DispatcherTimer timer = new(StatusInterval, DispatcherPriority.Background, (_, _) => controller.RefreshStatusAsync());

		window.Opened += (_, _) =>
			{
				controller.StartAsync();
				timer.Start();
			};
		desktop.Exit += (_, _) =>
			{
				// The timer stops before the controller is disposed, so no refresh lands on a
				// disposed controller.
				timer.Stop();
				controller.Dispose();
				client.Dispose();
			};

		return window;
	}

	// Every assembly that can be loaded is forced to load, walking the references of what is
	// already loaded until the graph is closed. Assemblies that are missing or cannot be loaded
	// are skipped.
	[UnconditionalSuppressMessage("Trimming", "IL2026", Justification = "Preload only surviving assemblies before self-update; missing trimmed references are caught and ignored.")]
	static void LoadEveryAssembly()
	{
		Queue<Assembly> pending = new(AppDomain.CurrentDomain.GetAssemblies());
		// Names are compared ignoring case, and an assembly without a name counts under the empty
		// name, so only the first such reference is tried.
		HashSet<string> seen = new(pending.Select(a => a.GetName().Name ?? ""), StringComparer.OrdinalIgnoreCase);

		// Loaded assemblies join the queue, so their own references are walked in turn until
		// nothing new turns up.
		while (pending.TryDequeue(out var assembly))
		{
			foreach (var reference in assembly.GetReferencedAssemblies())
			{
				if (!seen.Add(reference.Name ?? ""))
				{
					continue;
				}

				try
				{
					// A reference that fails to load is marked seen all the same, so it is tried
					// only once.
					pending.Enqueue(Assembly.Load(reference));
				}
				catch (Exception ex) when (ex is FileNotFoundException or FileLoadException or BadImageFormatException)
				{
				}
			}
		}
	}

	// A single-file bundle reports an empty location for every assembly in it; a plain build
	// reports a real path.
	[UnconditionalSuppressMessage("SingleFile", "IL3000", Justification = "Bundled assemblies have an empty Location; that is the intended single-file signal.")]
	static bool RunsAsOneFile() =>
		string.IsNullOrEmpty(typeof(App).Assembly.Location) && Environment.ProcessPath is not null;
}
