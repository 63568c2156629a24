using System.Reflection;
using Ixritix.Distribution;
namespace Ixritix.Launcher.Work;
public sealed partial class LauncherServices
{
    /// <summary>
    /// The running launcher's build id, from its informational version (1.0.0+&lt;40 hex&gt;); null
    /// for a build that carries no commit, so nothing claims a build it is not.
    /// </summary>
    static string? OwnBuild()
    {
        string? version = typeof(LauncherServices).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        try { return version == null ? null : BuildId.FromInformationalVersion(version); }
        catch (InvalidDataException) { return null; }
    }
}
