/*
 * Reports an install stopped by a full disk, keeping the byte shortfall and wrapping the
 * underlying IO error in a message given in decimal gigabytes.
 */
using System.Globalization;

namespace Ixritix.Distribution;

public sealed class InstallDiskFullException : IOException
{
    internal InstallDiskFullException(long bytesToFree, IOException cause)
        : base(FormatMessage(bytesToFree), cause)
    {
        BytesToFree = bytesToFree;
    }

    public long BytesToFree { get; }

    private static string FormatMessage(long bytesToFree)
    {
        // Round up, so we always ask the user to free "at least" X GB.
        var bytes = Math.Max(1L, bytesToFree);
        // Counts hundredths of a GB: 1,234,567,890 bytes gives 123.46, ceiling 124, shown as 1.24.
        var gigabytes = Math.Ceiling(bytes / 10_000_000.0) / 100.0;
        return string.Concat(
            "The disk is full: free ",
            gigabytes.ToString("0.00", CultureInfo.InvariantCulture),
            " GB and press Install to carry on. Downloaded progress is kept.");
    }
}
