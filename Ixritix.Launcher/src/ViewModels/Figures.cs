using System.Globalization;

namespace Ixritix.Launcher.ViewModels;

/// <summary>How sizes and speeds look to a pilot. Plain and testable.</summary>
public static class Figures
{
    /// <summary>
    /// Invariant culture keeps "1.5 MB" with a point whatever the system language.
    /// </summary>
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    /// <summary>A git commit, short, the way people read it.</summary>
    public static string ShortBuild(string commit) => commit.Length > 7 ? commit[..7] : commit;

    /// <summary>
    /// Decimal units, 1000 not 1024: 1_500_000 gives "1.5 MB", 15_000_000 gives "15 MB",
    /// 2_340_000_000 gives "2.34 GB".
    /// </summary>
    public static string Bytes(long bytes) => bytes switch
    {
        >= 1_000_000_000 => (bytes / 1e9).ToString("0.00", Invariant) + " GB",
        >= 10_000_000 => (bytes / 1e6).ToString("0", Invariant) + " MB",
        >= 1_000_000 => (bytes / 1e6).ToString("0.0", Invariant) + " MB",
        >= 1000 => (bytes / 1000.0).ToString("0", Invariant) + " kB",
        _ => bytes.ToString(Invariant) + " B",
    };

    /// <summary>Like <see cref="Bytes"/> but never wrapped: a non-breaking space keeps "340 MB" together.</summary>
    public static string KeptBytes(long bytes) => Bytes(bytes).Replace(' ', '\u00A0');

    /// <summary>
    /// Below 1 MB/s whole kB/s, as 640_000 gives "640 kB/s"; above it one decimal, as 2_500_000
    /// gives "2.5 MB/s".
    /// </summary>
    public static string Speed(double bytesPerSecond) =>
        bytesPerSecond < 1_000_000
            ? (bytesPerSecond / 1000).ToString("0", Invariant) + " kB/s"
            : (bytesPerSecond / 1e6).ToString("0.0", Invariant) + " MB/s";

    /// <summary>
    /// Rounds up, so 0.2 s reads "1 s left" and 61 s reads "2 min left"; from an hour on, hours are
    /// truncated: 5400 s reads "1 h 30 min left".
    /// </summary>
    public static string TimeLeft(TimeSpan left) => left.TotalSeconds switch
    {
        < 60 => $"{Math.Max(1, (int)Math.Ceiling(left.TotalSeconds))} s left",
        < 3600 => $"{(int)Math.Ceiling(left.TotalMinutes)} min left",
        _ => $"{(int)left.TotalHours} h {left.Minutes} min left",
    };
}

/// <summary>One transfer, with the sum known: a number between nothing and done.</summary>
public sealed record Transfer(long Done, long Total, double BytesPerSecond)
{
    /// <summary>
    /// A zero or negative total gives 0 rather than dividing by it; Done past Total stays at 1.
    /// </summary>
    public double Fraction => Total > 0 ? Math.Clamp((double)Done / Total, 0, 1) : 0;

    /// <summary>
    /// Floored in whole bytes, so 100 shows only once Done reaches Total, and 29 of 100 shows 29.
    /// </summary>
    public int Percent => Total > 0 ? (int)(Math.Clamp(Done, 0, Total) * 100 / Total) : 0;

    /// <summary>
    /// No known speed gives zero time left.
    /// </summary>
    public TimeSpan Left => BytesPerSecond > 0 ? TimeSpan.FromSeconds((Total - Done) / BytesPerSecond) : TimeSpan.Zero;

    public string Text
    {
        get
        {
            var amounts = Figures.Bytes(Done) + " of " + Figures.Bytes(Total);
            // Without a speed only the amounts show, as "340 MB of 1.20 GB".
            return BytesPerSecond <= 0 ? amounts : $"{amounts} · {Figures.Speed(BytesPerSecond)} · {Figures.TimeLeft(Left)}";
        }
    }
}
