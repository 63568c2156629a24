using Ixritix.Distribution;
namespace Ixritix.Launcher.Work;
/// <summary>
/// A game to start, packaged for StartGame so its delegate takes one value.
/// </summary>
public sealed record GameLaunch(string BuildPath, string Part, ServerStatusResult Observed,
    string PilotName, int Slot, LaunchSwitches Switches, string LogFile, StatusClient Status,
    string? ServerName = null, string? ServerAddress = null);
