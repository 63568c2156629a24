namespace Ixritix.Distribution;

/// <summary>Sound, window and network mode. Each becomes exactly one game option.</summary>
public sealed record LaunchSwitches(bool Muted = false, bool Windowed = false, bool LocalOnly = false);
