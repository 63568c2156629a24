/*
 * Holds everything the launcher window binds to and hands every press to an ILauncherActions, so
 * the window state itself changes only through its own setters and SyncRows. Each setter stores a
 * value and, when Set reports a change, raises the properties computed from it and refreshes the
 * commands whose conditions read it. SyncRows copies the selected row, the transfer row, Checking
 * and Transfer onto every row in Servers and HostServers. It runs after each of those values
 * changes and after either collection changes. The local row joins HostServers while
 * LocalServerRunning is true and leaves it when that turns false.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;

namespace Ixritix.Launcher.ViewModels;

/// <summary>
/// The launcher window: what it shows and what a press asks for. Every press goes to its
/// <see cref="ILauncherActions"/>; what is only shown is worked out from the state, never kept twice.
/// </summary>
public sealed class MainViewModel : ViewModelBase
{
    /// <summary>The port a server answers on unless its address says otherwise.</summary>
    private const string DefaultPort = "24872";

    /// <summary>
    /// Set once in the constructor; every command that asks for work goes through it, while picking
    /// a row, a tab or a test pilot is handled here.
    /// </summary>
    private readonly ILauncherActions actions;
    /// <summary>The server this PC runs, listed under Host while it runs.</summary>
    private readonly ServerRowViewModel localRow = new() { Name = "This PC", Address = "127.0.0.1:" + DefaultPort, IsLocal = true, Health = ServerHealth.Up, Pilots = 0 };
    /// <summary>
    /// May point at a row from Servers or at the local row; SyncRows marks exactly the row equal to
    /// it as Picked.
    /// </summary>
    private ServerRowViewModel? selectedServer;
    /// <summary>
    /// Only the row equal to this one gets Downloading, Checking and Transfer from SyncRows; every
    /// other row is cleared.
    /// </summary>
    private ServerRowViewModel? transferServer;
    private string? installedBuild;
    /// <summary>
    /// Together with transferring, decides whether Check files can be pressed and which hint
    /// explains why not.
    /// </summary>
    private bool installed;
    private PrimaryAction primary;
    private string status = "";
    private StatusTone statusTone;
    private string? launcherBuild;
    private string launcherNotice = "";
    private StatusTone launcherNoticeTone;
    private bool launcherUpdateOffered;
    private bool launcherUpdating;
    private double? launcherUpdateFraction;
    private bool launcherDownloadOffered;
    private bool serverListMissing;
    private bool transferring;
    private string transferLabel = "";
    private string? transferBuild;
    private Transfer? transfer;
    private bool checking;
    private bool muted;
    private bool windowed;
    private bool localOnly;
    private bool startAfterUpdate;
    private LauncherTab tab;
    /// <summary>
    /// Starts true, so the local server toggle is enabled until the actions say this launcher
    /// cannot host.
    /// </summary>
    private bool localServerAvailable = true;
    private bool localServerRunning;
    private string? localBuild;
    private int localPilots;
    /// <summary>
    /// Starts true, so Send logs is enabled until the actions turn it off.
    /// </summary>
    private bool sendLogsAvailable = true;
    private string noteText = "";
    private string newServerText = "";

    /// <summary>With no actions given, presses are answered by <see cref="SampleActions"/>.</summary>
    public MainViewModel(ILauncherActions? ops)
    {
        // A null ops gives sample answers, so the window can be shown with no live controller
        // behind it.
        actions = ops ?? new SampleActions();

        // The execute delegates read properties at press time; AddServerCommand, for example,
        // passes whatever NewServerText holds when pressed.
        PrimaryCommand = new Command(_ => actions.Primary(this));
        CancelDownloadCommand = new Command(_ => actions.CancelTransfer(this));
        RecheckCommand = new Command(_ => actions.RefreshServers(this));
        AddServerCommand = new Command(_ => actions.AddServer(this, NewServerText));
        // The condition accepts only a ServerRowViewModel parameter, matching the cast the action
        // makes.
        RemoveServerCommand = new Command(p => actions.RemoveServer(this, (ServerRowViewModel)p!), p => p is ServerRowViewModel);
        // Picking a row asks the actions for nothing; the SelectedServer setter then marks rows
        // and raises the detail text.
        SelectServerCommand = new Command(p => SelectedServer = (ServerRowViewModel)p!, p => p is ServerRowViewModel);
        // One command both starts and stops the server. Its condition stays true while the server
        // runs even if LocalServerAvailable is false, so a running server can still be stopped.
        ToggleLocalCommand = new Command(
            _ => { if (LocalServerRunning) actions.StopLocalServer(this); else actions.StartLocalServer(this); },
            _ => LocalServerRunning || LocalServerAvailable);
        // Both Installed and Transferring call Refresh on this command when they change, since its
        // condition reads them.
        CheckFilesCommand = new Command(_ => actions.CheckFiles(this), _ => Installed && !Transferring);
        SendLogsCommand = new Command(_ => actions.SendLogs(this, NoteText), _ => SendLogsAvailable);
        OpenLogsCommand = new Command(_ => actions.OpenLogFolder(this));
        // Disabled while the launcher update runs; the LauncherUpdating setter refreshes it.
        RestartLauncherCommand = new Command(_ => actions.UpdateLauncher(this), _ => !LauncherUpdating);
        DownloadLauncherCommand = new Command(_ => actions.DownloadLauncher(this));
        PickPlay = new Command(_ => Tab = LauncherTab.Play);
        PickHost = new Command(_ => Tab = LauncherTab.Host);
        AddTestPilotCommand = new Command(_ => AddTestPilot());
        // Test pilots are removed from the list directly; no action is asked for.
        RemoveTestPilotCommand = new Command(p => TestPilots.Remove((PilotViewModel)p!), p => p is PilotViewModel);

        // OldItems and NewItems are null for events that carry none, such as a clear, so each loop
        // falls back to an empty array.
        Servers.CollectionChanged += (_, e) =>
        {
            // A row's own changes can move it between the lists or change what the picked row says.
            // A moved row comes in both lists, so it stays subscribed once.
            foreach (ServerRowViewModel row in e.OldItems ?? Array.Empty<ServerRowViewModel>())
                row.PropertyChanged -= OnRowChanged;
            foreach (ServerRowViewModel row in e.NewItems ?? Array.Empty<ServerRowViewModel>())
                row.PropertyChanged += OnRowChanged;
            // New rows get their Picked and transfer flags at once; a removed row keeps the flags
            // it had last.
            SyncRows();
            // OwnedRows and AddedRows build new lists on every read, so they are raised here for
            // the view to read them again.
            Raise(nameof(OwnedRows), nameof(AddedRows), nameof(HasRows), nameof(HasAddedRows), nameof(IsEmpty));
        };
        // Only the local row enters HostServers, and its PropertyChanged is subscribed once below
        // rather than on every add.
        HostServers.CollectionChanged += (_, _) =>
        {
            SyncRows();
            Raise(nameof(HasHostRows));
        };
        // Stays subscribed for the view model's whole life, so changes to the local row reach
        // OnRowChanged whether or not it is listed.
        localRow.PropertyChanged += OnRowChanged;
    }

    /// <summary>
    /// Rows added here are subscribed and synced by the handler set up in the constructor.
    /// </summary>
    public ObservableCollection<ServerRowViewModel> Servers { get; } = new();

    /// <summary>The servers this PC hosts: the local server while it runs.</summary>
    public ObservableCollection<ServerRowViewModel> HostServers { get; } = new();

    public ObservableCollection<PilotViewModel> TestPilots { get; } = new();

    /// <summary>The pilot at this PC, in slot 1.</summary>
    public PilotViewModel Pilot { get; } = new(1);

    /// <summary>The servers from the server list, shown as cards.</summary>
    public IReadOnlyList<ServerRowViewModel> OwnedRows => Servers.Where(r => r.IsDefault).ToList();

    /// <summary>The servers the pilot added by address.</summary>
    public IReadOnlyList<ServerRowViewModel> AddedRows => Servers.Where(r => !r.IsDefault).ToList();

    /// <summary>
    /// Counts directory rows only, while IsEmpty counts all rows: a list holding only player-added
    /// servers has HasRows false and IsEmpty false.
    /// </summary>
    public bool HasRows => Servers.Any(r => r.IsDefault);

    public bool HasAddedRows => Servers.Any(r => !r.IsDefault);

    public bool HasHostRows => HostServers.Count > 0;

    public bool IsEmpty => Servers.Count == 0;

    /// <summary>The row the primary button acts on.</summary>
    public ServerRowViewModel? SelectedServer
    {
        get => selectedServer;
        set
        {
            // Picked flags and the detail line change only when the value really changes.
            if (Set(ref selectedServer, value))
            {
                SyncRows();
                Raise(nameof(IsUnstable), nameof(PlayDetailText));
            }
        }
    }

    /// <summary>The row whose build is downloading or being checked.</summary>
    public ServerRowViewModel? TransferServer
    {
        get => transferServer;
        set
        {
            // Only the rows' flags depend on the transfer row, so nothing else is raised.
            if (Set(ref transferServer, value))
            {
                SyncRows();
            }
        }
    }

    public string? InstalledBuild
    {
        get => installedBuild;
        set => Set(ref installedBuild, value);
    }

    public bool Installed
    {
        get => installed;
        set
        {
            // Check files depends on this, so its command and hint are refreshed together.
            if (Set(ref installed, value))
            {
                CheckFilesCommand.Refresh();
                Raise(nameof(CheckFilesHint));
            }
        }
    }

    public PrimaryAction Primary
    {
        get => primary;
        set
        {
            // The label, the offer line and whether it shows all derive from this value.
            if (Set(ref primary, value))
            {
                Raise(nameof(PrimaryLabel), nameof(OfferVisible), nameof(OfferLineText));
            }
        }
    }

    /// <summary>
    /// Any value other than Install or Update reads Play.
    /// </summary>
    public string PrimaryLabel => Primary switch
    {
        PrimaryAction.Install => "Install",
        PrimaryAction.Update => "Update",
        _ => "Play",
    };

    /// <summary>Under the primary button: the running transfer, else the picked server and its build.</summary>
    public string PlayDetailText =>
        Transferring ? Transfer?.Text ?? TransferLabel + "…"
        : SelectedServer is { } row ? $"{row.Name} · build {row.BuildText}"
        : "";

    /// <summary>The picked server may break: the primary button wears the tape.</summary>
    public bool IsUnstable => SelectedServer?.Unstable == true;

    /// <summary>Start the game once the download is done; asked only when there is one to do.</summary>
    public bool StartAfterUpdate
    {
        get => startAfterUpdate;
        set => Set(ref startAfterUpdate, value);
    }

    /// <summary>
    /// Shown for Install and Update; OfferLineText then picks between "Play once installed" and
    /// "Play once updated".
    /// </summary>
    public bool OfferVisible => Primary != PrimaryAction.Play;

    public string OfferLineText => Primary == PrimaryAction.Install ? "Play once installed" : "Play once updated";

    public string Status
    {
        get => status;
        set
        {
            if (Set(ref status, value))
            {
                Raise(nameof(HasStatus));
            }
        }
    }

    public StatusTone StatusTone
    {
        get => statusTone;
        set
        {
            if (Set(ref statusTone, value))
            {
                Raise(nameof(IsStatusWarning), nameof(IsStatusFailure));
            }
        }
    }

    /// <summary>
    /// An empty Status counts as no status, so clearing the text hides it.
    /// </summary>
    public bool HasStatus => Status.Length > 0;

    public bool IsStatusWarning => StatusTone == StatusTone.Warn;

    public bool IsStatusFailure => StatusTone == StatusTone.Fail;

    public bool Muted
    {
        get => muted;
        set => Set(ref muted, value);
    }

    public bool Windowed
    {
        get => windowed;
        set => Set(ref windowed, value);
    }

    public bool LocalOnly
    {
        get => localOnly;
        set => Set(ref localOnly, value);
    }

    /// <summary>The server list did not load, so Refresh is a Retry.</summary>
    public bool ServerListMissing
    {
        get => serverListMissing;
        set
        {
            if (Set(ref serverListMissing, value))
            {
                Raise(nameof(RecheckLabel));
            }
        }
    }

    public string RecheckLabel => ServerListMissing ? "Retry" : "Refresh";

    public bool Transferring
    {
        get => transferring;
        set
        {
            // Starting or ending a transfer switches the detail line between the transfer's text
            // and the picked row, and changes whether Check files can be pressed.
            if (Set(ref transferring, value))
            {
                CheckFilesCommand.Refresh();
                Raise(nameof(PlayDetailText), nameof(CheckFilesHint));
            }
        }
    }

    /// <summary>Installing, Updating or Checking.</summary>
    public string TransferLabel
    {
        get => transferLabel;
        set
        {
            if (Set(ref transferLabel, value))
            {
                Raise(nameof(PlayDetailText));
            }
        }
    }

    public string? TransferBuild
    {
        get => transferBuild;
        set => Set(ref transferBuild, value);
    }

    public Transfer? Transfer
    {
        get => transfer;
        set
        {
            // SyncRows hands the new transfer to the transfer row only; every other row gets null.
            if (Set(ref transfer, value))
            {
                SyncRows();
                Raise(nameof(PlayDetailText));
            }
        }
    }

    /// <summary>The transfer reads the installed files rather than downloading.</summary>
    public bool Checking
    {
        get => checking;
        set
        {
            // Only the transfer row shows Checking, and only while this is true.
            if (Set(ref checking, value))
            {
                SyncRows();
            }
        }
    }

    /// <summary>Why Check files cannot be pressed now; nothing while it can.</summary>
    public string? CheckFilesHint =>
        !Installed ? "Nothing is installed to check yet."
        : Transferring ? "Wait for the running transfer to end."
        : null;

    public string? LauncherBuild
    {
        get => launcherBuild;
        set
        {
            if (Set(ref launcherBuild, value))
            {
                Raise(nameof(BuildLabel));
            }
        }
    }

    /// <summary>
    /// With no launcher build known, the label is just "Launcher".
    /// </summary>
    public string BuildLabel => LauncherBuild is { } build ? "Launcher " + Figures.ShortBuild(build) : "Launcher";

    public string LauncherNotice
    {
        get => launcherNotice;
        set
        {
            if (Set(ref launcherNotice, value))
            {
                Raise(nameof(HasLauncherNotice));
            }
        }
    }

    public StatusTone LauncherNoticeTone
    {
        get => launcherNoticeTone;
        set
        {
            if (Set(ref launcherNoticeTone, value))
            {
                Raise(nameof(LauncherNoticeIsGood), nameof(LauncherNoticeIsWarning), nameof(LauncherNoticeIsProblem));
            }
        }
    }

    public bool HasLauncherNotice => LauncherNotice.Length > 0;

    public bool LauncherNoticeIsGood => LauncherNoticeTone == StatusTone.Good;

    public bool LauncherNoticeIsWarning => LauncherNoticeTone == StatusTone.Warn;

    public bool LauncherNoticeIsProblem => LauncherNoticeTone == StatusTone.Fail;

    public bool LauncherUpdateOffered
    {
        get => launcherUpdateOffered;
        set => Set(ref launcherUpdateOffered, value);
    }

    public bool LauncherUpdating
    {
        get => launcherUpdating;
        set
        {
            if (Set(ref launcherUpdating, value))
            {
                RestartLauncherCommand.Refresh();
                Raise(nameof(LauncherUpdateIndeterminate));
            }
        }
    }

    /// <summary>How much of the new launcher has arrived, 0 to 1; null while its size is unknown.</summary>
    public double? LauncherUpdateFraction
    {
        get => launcherUpdateFraction;
        set
        {
            if (Set(ref launcherUpdateFraction, value))
            {
                // The percent and the indeterminate flag both come from this value: 0.25 gives 25,
                // and null gives 0 with the bar indeterminate while updating.
                Raise(nameof(LauncherUpdatePercent), nameof(LauncherUpdateIndeterminate));
            }
        }
    }

    public double LauncherUpdatePercent => (LauncherUpdateFraction ?? 0) * 100;

    /// <summary>
    /// True only while an update runs and its size is unknown; a fraction of 0 is not
    /// indeterminate.
    /// </summary>
    public bool LauncherUpdateIndeterminate => LauncherUpdating && LauncherUpdateFraction == null;

    public bool LauncherDownloadOffered
    {
        get => launcherDownloadOffered;
        set => Set(ref launcherDownloadOffered, value);
    }

    public LauncherTab Tab
    {
        get => tab;
        set
        {
            if (Set(ref tab, value))
            {
                Raise(nameof(IsPlay), nameof(IsHost));
            }
        }
    }

    public bool IsPlay => Tab == LauncherTab.Play;

    public bool IsHost => Tab == LauncherTab.Host;

    /// <summary>The Host tab wears a badge while the local server runs.</summary>
    public bool HasAttention => LocalServerRunning;

    public string HostBadgeText => "Running";

    public bool LocalServerAvailable
    {
        get => localServerAvailable;
        set
        {
            if (Set(ref localServerAvailable, value))
            {
                ToggleLocalCommand.Refresh();
                Raise(nameof(LocalStartReason), nameof(HasLocalStartReason));
            }
        }
    }

    public bool LocalServerRunning
    {
        get => localServerRunning;
        set
        {
            // No change means nothing is raised, and the local row is never added to HostServers
            // twice.
            if (!Set(ref localServerRunning, value))
            {
                return;
            }

            ToggleLocalCommand.Refresh();
            Raise(nameof(CanStartLocal), nameof(CanStopLocal), nameof(LocalTargetText), nameof(HasAttention));
            if (value)
            {
                // Adding the row fires the HostServers handler, which syncs rows and raises
                // HasHostRows.
                HostServers.Add(localRow);
                return;
            }

            HostServers.Remove(localRow);
            // A picked local row that stops running leaves the pick on the first listed server, or
            // on nothing when Servers is empty.
            if (SelectedServer == localRow)
            {
                SelectedServer = Servers.FirstOrDefault();
            }
        }
    }

    /// <summary>The build the local server runs.</summary>
    public string? LocalBuild
    {
        get => localBuild;
        set
        {
            // The local row mirrors the build: it counts as installed whenever a build is named.
            if (Set(ref localBuild, value))
            {
                // The local server runs from a build on this PC.
                localRow.Build = value;
                localRow.Installed = value != null;
                Raise(nameof(LocalBuildText));
            }
        }
    }

    public int LocalPilots
    {
        get => localPilots;
        set
        {
            if (Set(ref localPilots, value))
            {
                // The row shows the same count; the caption reads "pilot" only for 1, so 0 and 2
                // read "pilots".
                localRow.Pilots = value;
                Raise(nameof(LocalTargetText), nameof(LocalTargetCaption));
            }
        }
    }

    public bool CanStartLocal => !LocalServerRunning;

    public bool CanStopLocal => LocalServerRunning;

    /// <summary>Why the local server cannot be started here; empty when it can.</summary>
    public string LocalStartReason => LocalServerAvailable ? "" : "Not offered by this launcher";

    public bool HasLocalStartReason => !LocalServerAvailable;

    /// <summary>
    /// While stopped, the count is shown as a dash whatever LocalPilots holds.
    /// </summary>
    public string LocalTargetText => LocalServerRunning ? LocalPilots.ToString(CultureInfo.InvariantCulture) : "—";

    public string LocalTargetCaption => LocalPilots == 1 ? "pilot" : "pilots";

    public string LocalBuildText => LocalBuild == null ? "—" : Figures.ShortBuild(LocalBuild);

    /// <summary>
    /// The constant port, which is also the port in the local row's starting address.
    /// </summary>
    public string LocalPortText => DefaultPort;

    public string LocalHost => localRow.Address;

    /// <summary>
    /// These folder properties raise no change, so the view sees only values set before it binds.
    /// </summary>
    public string DataFolder { get; set; } = "";

    public string WorldFolder { get; set; } = "";

    public string LogsFolder { get; set; } = "";

    public bool SendLogsAvailable
    {
        get => sendLogsAvailable;
        set
        {
            if (Set(ref sendLogsAvailable, value))
            {
                SendLogsCommand.Refresh();
                Raise(nameof(SendLogsHint));
            }
        }
    }

    /// <summary>Why Send logs cannot be pressed; nothing while it can.</summary>
    public string? SendLogsHint => SendLogsAvailable ? null : "Not offered by this launcher. Press Open log folder and send the newest files.";

    /// <summary>What went wrong, in the pilot's words, sent with the logs.</summary>
    public string NoteText
    {
        get => noteText;
        set => Set(ref noteText, value);
    }

    public string NewServerText
    {
        get => newServerText;
        set => Set(ref newServerText, value);
    }

    public string TitleLabel => "Founders Reach Launcher";

    public string WordmarkLabel => "FOUNDERS REACH";

    public Command PrimaryCommand { get; }

    public Command CancelDownloadCommand { get; }

    public Command RecheckCommand { get; }

    public Command AddServerCommand { get; }

    public Command RemoveServerCommand { get; }

    public Command SelectServerCommand { get; }

    public Command ToggleLocalCommand { get; }

    public Command CheckFilesCommand { get; }

    public Command SendLogsCommand { get; }

    public Command OpenLogsCommand { get; }

    public Command RestartLauncherCommand { get; }

    public Command DownloadLauncherCommand { get; }

    public Command PickPlay { get; }

    public Command PickHost { get; }

    public Command AddTestPilotCommand { get; }

    public Command RemoveTestPilotCommand { get; }

    /// <summary>A new test pilot takes the lowest slot no pilot holds; slot 1 is the pilot's own.</summary>
    private void AddTestPilot()
    {
        // Slot 1 is the pilot's own, so the search starts at 2. With slots 2 and 4 held, the new
        // pilot takes 3, and the next one takes 5.
        int slot = 2;
        while (TestPilots.Any(p => p.Slot == slot))
        {
            slot++;
        }

        TestPilots.Add(new PilotViewModel(slot));
    }

    /// <summary>Every row says whether it is picked and whether its build is moving now.</summary>
    private void SyncRows()
    {
        // The local row is reached through HostServers, so it is synced only while it is listed
        // there.
        foreach (var row in Servers.Concat(HostServers))
        {
            // One comparison drives all three transfer flags, so Checking shows only on the row
            // that is moving.
            bool moving = row == TransferServer;
            row.Picked = row == SelectedServer;
            row.Downloading = moving;
            row.Checking = moving && Checking;
            row.Transfer = moving ? Transfer : null;
        }
    }

    private void OnRowChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A row whose IsDefault changes moves between the owned and added lists, so both lists and
        // their flags are raised.
        if (e.PropertyName == nameof(ServerRowViewModel.IsDefault))
        {
            Raise(nameof(OwnedRows), nameof(AddedRows), nameof(HasRows), nameof(HasAddedRows));
        }

        // Changes to any other row cannot touch IsUnstable or the detail line, since both read
        // only the selected row.
        if (sender == SelectedServer)
        {
            Raise(nameof(IsUnstable), nameof(PlayDetailText));
        }
    }
}
