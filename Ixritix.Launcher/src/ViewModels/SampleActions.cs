/*
 * Implements the launcher actions with no backend behind them. Most actions do nothing, and the
 * server-list and local-server actions only change the view model directly. Adding a server
 * creates a row named after its address and selects it. Starting the local server marks it running
 * with the installed build and no pilots.
 */
namespace Ixritix.Launcher.ViewModels;

/// <summary>
/// The launcher with nothing behind it. Useful to see the launcher run without one server up.
/// </summary>
public sealed class SampleActions : ILauncherActions
{
    public void Primary(MainViewModel vm) { }

    public void CancelTransfer(MainViewModel vm) { }

    public void RefreshServers(MainViewModel vm) { }

    public void AddServer(MainViewModel vm, string address)
    {
        // Nothing here probes the address, so health stays Unknown.
        var row = new ServerRowViewModel { Name = address, Address = address, Health = ServerHealth.Unknown };
        vm.Servers.Add(row);
        vm.SelectedServer = row;
    }

    public void RemoveServer(MainViewModel vm, ServerRowViewModel server) => vm.Servers.Remove(server);

    public void StartLocalServer(MainViewModel vm)
    {
        vm.LocalBuild = vm.InstalledBuild;
        vm.LocalPilots = 0;
        vm.LocalServerRunning = true;
    }

    public void StopLocalServer(MainViewModel vm) => vm.LocalServerRunning = false;

    public void CheckFiles(MainViewModel vm) { }

    public void SendLogs(MainViewModel vm, string note) { }

    public void OpenLogFolder(MainViewModel vm) { }

    public void UpdateLauncher(MainViewModel vm) { }

    public void DownloadLauncher(MainViewModel vm) { }
}
