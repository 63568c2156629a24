namespace Ixritix.Launcher.ViewModels;

/// <summary>
/// What a press in the window asks for. The controller does it live; the samples answer with
/// <see cref="SampleActions"/>.
/// </summary>
public interface ILauncherActions
{
    void Primary(MainViewModel vm);

    void CancelTransfer(MainViewModel vm);

    void RefreshServers(MainViewModel vm);

    void AddServer(MainViewModel vm, string address);

    void RemoveServer(MainViewModel vm, ServerRowViewModel server);

    void StartLocalServer(MainViewModel vm);

    void StopLocalServer(MainViewModel vm);

    void CheckFiles(MainViewModel vm);

    void SendLogs(MainViewModel vm, string note);

    void OpenLogFolder(MainViewModel vm);

    void UpdateLauncher(MainViewModel vm);

    void DownloadLauncher(MainViewModel vm);
}
