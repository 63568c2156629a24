namespace Ixritix.Launcher;

/// <summary>How a server answered its status query; a server not asked yet is Unknown.</summary>
public enum ServerHealth
{
    Unknown,
    Up,
    NoAnswer,
}

/// <summary>What a server row's install column says about its build.</summary>
public enum BuildPlace
{
    Unknown,
    OnThisPc,
    Download,
    Downloading,
}

/// <summary>What the primary button does; Install until a build is known to be on this PC.</summary>
public enum PrimaryAction
{
    Install,
    Update,
    Play,
}

/// <summary>How a status or launcher line reads: plain, good news, a warning or a failure.</summary>
public enum StatusTone
{
    Info,
    Good,
    Warn,
    Fail,
}

/// <summary>The window's two tabs.</summary>
public enum LauncherTab
{
    Play,
    Host,
}
