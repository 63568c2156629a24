namespace Ixritix.Distribution.Tests;

/// <summary>A folder of its own for one test, removed afterwards.</summary>
public sealed class TempFolder : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("ixritix-test-").FullName;

    public void Dispose()
    {
        try { Directory.Delete(Path, true); } catch (IOException) { }
    }
}

/// <summary>An environment setting for the length of a test; tests that use one run one at a time.</summary>
public sealed class Setting : IDisposable
{
    private static readonly SemaphoreSlim Gate = new(1, 1);
    private readonly string name;
    private readonly string? before;

    public Setting(string name, string? value)
    {
        Gate.Wait();
        this.name = name;
        before = Environment.GetEnvironmentVariable(name);
        Environment.SetEnvironmentVariable(name, value);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable(name, before);
        Gate.Release();
    }
}
