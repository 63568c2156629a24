using System.Globalization;

using Ixritix.Launcher;

namespace Ixritix.Launcher.ViewModels;

/// <summary>
/// One row of the server list: a place on the internet, and what it said.
/// </summary>
public sealed class ServerRowViewModel : ViewModelBase
{
    private string name = "";
    private string address = "";
    private ServerHealth health;
    private int? pilots;
    private string? build;
    private bool plainHttp;
    private bool isDefault;
    private bool isLocal;
    private bool unstable;
    private bool installed;
    private bool picked;
    private bool downloading;
    private bool checking;
    private long? downloadSize;
    private Transfer? transfer;

    public string Name
    {
        get => name;
        set => Set(ref name, value);
    }

    /// <summary>Where it is asked. Not always what is shown.</summary>
    public string Address
    {
        get => address;
        set => Set(ref address, value);
    }

    public ServerHealth Health
    {
        get => health;
        set
        {
            // Health gates the pilot count and the place flags, so all of them are raised with it.
            if (Set(ref health, value))
            {
                Raise(nameof(HealthText), nameof(IsUp), nameof(IsDown),
                      nameof(PilotsText), nameof(PilotsFigure), nameof(PilotsUnit));
                RaisePlace();
            }
        }
    }

    public int? Pilots
    {
        get => pilots;
        set
        {
            if (Set(ref pilots, value))
            {
                Raise(nameof(PilotsText), nameof(PilotsFigure), nameof(PilotsUnit));
            }
        }
    }

    /// <summary>The build this server publishes.</summary>
    public string? Build
    {
        get => build;
        set
        {
            // Setting the same build again keeps the install state and size already known.
            if (!Set(ref build, value))
            {
                return;
            }

            // What is true of the previous build says nothing of this one, so
            // nothing is claimed in the meantime: not "On this PC", not a size.
            Installed = false;
            // These two setters raise the place properties themselves; the RaisePlace below
            // repeats that.
            DownloadSize = null;

            Raise(nameof(BuildText), nameof(HasBuild));
            RaisePlace();
        }
    }

    public bool PlainHttp
    {
        get => plainHttp;
        set => Set(ref plainHttp, value);
    }

    /// <summary>One of the servers on the list from the start, and it cannot be removed.</summary>
    public bool IsDefault
    {
        get => isDefault;
        set
        {
            if (Set(ref isDefault, value))
            {
                Raise(nameof(CanRemove));
            }
        }
    }

    /// <summary>Runs on this machine, and cannot be removed.</summary>
    public bool IsLocal
    {
        get => isLocal;
        set
        {
            if (Set(ref isLocal, value))
            {
                Raise(nameof(CanRemove));
            }
        }
    }

    public bool Unstable
    {
        get => unstable;
        set => Set(ref unstable, value);
    }

    /// <summary>Its build is already on this PC, so nothing needs to move.</summary>
    public bool Installed
    {
        get => installed;
        set
        {
            if (Set(ref installed, value))
            {
                RaisePlace();
            }
        }
    }

    /// <summary>What is to be downloaded, in bytes.</summary>
    public long? DownloadSize
    {
        get => downloadSize;
        set
        {
            if (Set(ref downloadSize, value))
            {
                RaisePlace();
            }
        }
    }

    /// <summary>A download of this server's build is in flight right now.</summary>
    public bool Downloading
    {
        get => downloading;
        set
        {
            if (Set(ref downloading, value))
            {
                RaisePlace();
            }
        }
    }

    /// <summary>The build is being read from the disk rather than being downloaded.</summary>
    public bool Checking
    {
        get => checking;
        set
        {
            if (Set(ref checking, value))
            {
                // Checking changes only the cancel label, not the place column.
                Raise(nameof(CancelName));
            }
        }
    }

    /// <summary>What stopping is called, because stopping this is not stopping that.</summary>
    public string CancelName => Checking ? "Cancel file check" : "Cancel download";

    /// <summary>What the active transfer is doing, present only while it is underway.</summary>
    public Transfer? Transfer
    {
        get => transfer;
        set
        {
            // Percent, time left and bar all read Transfer, so they follow it through RaisePlace.
            if (Set(ref transfer, value))
            {
                RaisePlace();
            }
        }
    }

    /// <summary>The row the play or download button acts on.</summary>
    public bool Picked
    {
        get => picked;
        set => Set(ref picked, value);
    }

    /// <summary>
    /// Only Up counts as up; a row still being asked is neither up nor down.
    /// </summary>
    public bool IsUp => Health == ServerHealth.Up;

    public bool IsDown => Health == ServerHealth.NoAnswer;

    /// <summary>The default and local servers cannot be taken off the list.</summary>
    public bool CanRemove => !IsDefault && !IsLocal;

    public bool HasBuild => Build != null;

    /// <summary>An unanswered server is still being asked.</summary>
    public string HealthText => Health switch
    {
        ServerHealth.Up => "Online",
        ServerHealth.NoAnswer => "No answer",
        _ => "Asking…",
    };

    /// <summary>The number on its own, so it can be set large.</summary>
    public string PilotsFigure =>
        Health == ServerHealth.Up && Pilots is { } count
            ? count.ToString(CultureInfo.InvariantCulture)
            : "—";

    /// <summary>Its noun on its own, so that a count of one is said one way.</summary>
    public string PilotsUnit => Health == ServerHealth.Up && Pilots == 1 ? "pilot" : "pilots";

    /// <summary>Nothing for a server that could not be asked, rather than a zero.</summary>
    public string PilotsText =>
        Health == ServerHealth.Up && Pilots is { } count
            ? (count == 1 ? "1 pilot" : $"{count} pilots")
            : "";

    public string BuildText => Build == null ? "—" : Figures.ShortBuild(Build);

    /// <summary>What the install column is to say, worked out in one place.</summary>
    public BuildPlace Place =>
        Build == null ? BuildPlace.Unknown
            : Downloading ? BuildPlace.Downloading
            : Installed ? BuildPlace.OnThisPc
            : BuildPlace.Download;

    public bool ShowsOnThisPc => Place == BuildPlace.OnThisPc && IsUp;

    /// <summary>
    /// An installed build stays shown on a server that is not up, apart from the one that is up.
    /// </summary>
    public bool KeptOnThisPc => Place == BuildPlace.OnThisPc && !IsUp;

    /// <summary>
    /// Download is offered only for a server that is up.
    /// </summary>
    public bool ShowsDownload => Place == BuildPlace.Download && IsUp;

    public bool ShowsDownloading => Place == BuildPlace.Downloading;

    /// <summary>
    /// Covers an unknown build and a download place on a server that is not up.
    /// </summary>
    public bool ShowsNoPlace =>
        !ShowsOnThisPc && !KeptOnThisPc && !ShowsDownload && !ShowsDownloading;

    /// <summary>What it costs to download, and a plain label while the size is unknown.</summary>
    public string DownloadText =>
        DownloadSize is { } size ? Figures.Bytes(size) : "Download";

    /// <summary>
    /// With no transfer this reads "0 %".
    /// </summary>
    public string PercentText => $"{Transfer?.Percent ?? 0} %";

    /// <summary>
    /// Without a positive rate no time left is worked out, so nothing is shown.
    /// </summary>
    public string TimeLeftText =>
        Transfer is { BytesPerSecond: > 0 } t ? Figures.TimeLeft(t.Left) : "";

    /// <summary>
    /// Fraction runs from 0 to 1; the bar takes 0 to 100, so 0.58 draws as 58.
    /// </summary>
    public double TransferPercent => (Transfer?.Fraction ?? 0) * 100;

    /// <summary>Everything a build's place column is drawn from.</summary>
    private void RaisePlace() => Raise(
        nameof(Place), nameof(ShowsOnThisPc), nameof(KeptOnThisPc),
        nameof(ShowsDownload), nameof(ShowsDownloading), nameof(ShowsNoPlace),
        nameof(DownloadText), nameof(PercentText), nameof(TimeLeftText), nameof(TransferPercent));
}
