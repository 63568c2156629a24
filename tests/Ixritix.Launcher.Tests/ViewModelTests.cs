/*
 * Drives MainViewModel and its rows directly, with no controller. It checks derived members and
 * their change notifications, and that each command forwards to ILauncherActions only when it may
 * be pressed. Test-pilot slot numbering is checked too.
 */
using Ixritix.Launcher.ViewModels;

namespace Ixritix.Launcher.Tests;

public class ViewModelTests
{
    [Fact]
    public void Rows_follow_the_pick_the_transfer_and_their_kind()
    {
        // With no actions object, only the view's own state is under test.
        MainViewModel view = new(null);
        // IsDefault decides whether a row goes in OwnedRows or AddedRows.
        ServerRowViewModel listed = new() { Name = "Listed", Address = "listed.test", IsDefault = true };
        ServerRowViewModel added = new() { Name = "Added", Address = "added.test" };
        view.Servers.Add(listed);
        view.Servers.Add(added);

        // Picked follows SelectedServer, so exactly one row is marked.
        view.SelectedServer = added;
        Assert.Equal((false, true), (listed.Picked, added.Picked));
        Assert.Equal([listed], view.OwnedRows);
        Assert.Equal([added], view.AddedRows);

        Transfer moving = new(100, 400, 0);
        view.Transfer = moving;
        view.Checking = true;
        // Only the transfer's row shows the download state; with Checking set, its cancel button
        // reads as a file check.
        view.TransferServer = listed;
        Assert.True(listed.Downloading && listed.Checking);
        Assert.Same(moving, listed.Transfer);
        Assert.Equal("Cancel file check", listed.CancelName);
        Assert.False(added.Downloading || added.Checking || added.Transfer != null);

        // A row shown during the transfer says so at once; the end of the transfer clears every row.
        ServerRowViewModel late = new() { Name = "Late", Address = "late.test" };
        // Set before the row joins the list; adding the row must still mark it, and it unmarks the
        // earlier row.
        view.TransferServer = late;
        view.Servers.Add(late);
        Assert.True(late.Downloading && !listed.Downloading);
        view.TransferServer = null;
        view.Transfer = null;
        Assert.False(late.Downloading || late.Checking || late.Transfer != null);

        List<string?> raised = new();
        view.PropertyChanged += (_, e) => raised.Add(e.PropertyName);
        // Changing a row's kind after it was added moves it into OwnedRows and raises the view's
        // notification.
        added.IsDefault = true;
        Assert.Equal([listed, added], view.OwnedRows);
        Assert.Contains(nameof(MainViewModel.OwnedRows), raised);
        // One unstable row is enough to make the view unstable.
        added.Unstable = true;
        Assert.True(view.IsUnstable);
        Assert.Contains(nameof(MainViewModel.IsUnstable), raised);
    }

    [Fact]
    public void Shown_members_follow_what_they_are_worked_out_from()
    {
        MainViewModel view = new(null);
        List<string?> raised = new();
        view.PropertyChanged += (_, e) => raised.Add(e.PropertyName);

        view.StatusTone = StatusTone.Warn;
        view.ServerListMissing = true;
        view.Primary = PrimaryAction.Update;
        view.LauncherUpdating = true;
        // The Warn tone, a missing list, Update as primary and an update without a fraction give
        // these derived values.
        Assert.Equal((true, false, "Retry", "Update", true), (view.IsStatusWarning, view.IsStatusFailure, view.RecheckLabel, view.PrimaryLabel, view.OfferVisible));
        Assert.True(view.LauncherUpdateIndeterminate);
        // A fraction of 0.25 shows as 25 percent and ends the indeterminate state.
        view.LauncherUpdateFraction = 0.25;
        Assert.Equal((25.0, false), (view.LauncherUpdatePercent, view.LauncherUpdateIndeterminate));
        Assert.Superset(new HashSet<string?> { nameof(view.IsStatusWarning), nameof(view.RecheckLabel), nameof(view.PrimaryLabel), nameof(view.LauncherUpdatePercent) }, raised.ToHashSet());

        // A disabled button says why; an enabled one says nothing.
        Assert.False(view.CheckFilesCommand.CanExecute(null));
        Assert.NotNull(view.CheckFilesHint);
        view.Installed = true;
        Assert.True(view.CheckFilesCommand.CanExecute(null));
        Assert.Null(view.CheckFilesHint);
        view.SendLogsAvailable = false;
        view.LocalServerAvailable = false;
        Assert.False(view.SendLogsCommand.CanExecute(null) || view.ToggleLocalCommand.CanExecute(null));
        Assert.NotNull(view.SendLogsHint);
        Assert.True(view.HasLocalStartReason);

        // The running local server is a host row of its own build.
        view.LocalBuild = "3fbb1352c0a4e8d19b7f6e2a5c3d4b1e0f9a8c7d";
        view.LocalServerRunning = true;
        Assert.Equal(("3fbb135", true), (view.HostServers.Single().BuildText, view.HasHostRows));
        view.SelectedServer = view.HostServers[0];
        // Stopping the local server removes its host row and clears the selection that pointed at
        // it.
        view.LocalServerRunning = false;
        Assert.Empty(view.HostServers);
        Assert.Null(view.SelectedServer);
    }

    [Fact]
    public void Presses_go_to_the_actions_and_test_pilots_take_the_next_free_slot()
    {
        Recorder actions = new();
        // Installed is set so that CheckFiles may be pressed.
        MainViewModel view = new(actions) { NewServerText = "new.test:24900", NoteText = "it froze", Installed = true };
        ServerRowViewModel row = new() { Name = "Row", Address = "row.test" };
        view.Servers.Add(row);

        view.PrimaryCommand.Execute(null);
        view.CancelDownloadCommand.Execute(null);
        view.RecheckCommand.Execute(null);
        view.AddServerCommand.Execute(null);
        view.RemoveServerCommand.Execute(row);
        // Toggle starts the server when it is not running and stops it once LocalServerRunning is
        // true.
        view.ToggleLocalCommand.Execute(null);
        view.LocalServerRunning = true;
        view.ToggleLocalCommand.Execute(null);
        view.CheckFilesCommand.Execute(null);
        view.SendLogsCommand.Execute(null);
        view.OpenLogsCommand.Execute(null);
        view.RestartLauncherCommand.Execute(null);
        view.DownloadLauncherCommand.Execute(null);
        // What may not be pressed now is not handed on.
        view.SendLogsAvailable = false;
        view.SendLogsCommand.Execute(null);
        view.LauncherUpdating = true;
        view.RestartLauncherCommand.Execute(null);

        Assert.Equal(["Primary", "CancelTransfer", "RefreshServers", "AddServer new.test:24900", "RemoveServer Row",
            "StartLocalServer", "StopLocalServer", "CheckFiles", "SendLogs it froze", "OpenLogFolder",
            "UpdateLauncher", "DownloadLauncher"], actions.Calls);
        Assert.All(actions.Views, v => Assert.Same(view, v));

        // The two adds take slots 2 and 3. Removing the first frees slot 2, so the third add takes
        // 2, giving [3, 2].
        view.AddTestPilotCommand.Execute(null);
        view.AddTestPilotCommand.Execute(null);
        view.RemoveTestPilotCommand.Execute(view.TestPilots[0]);
        view.AddTestPilotCommand.Execute(null);
        Assert.Equal([3, 2], view.TestPilots.Select(p => p.Slot));
    }

    /// <summary>
    /// Records each call's name with its argument, and the view it was given, in order.
    /// </summary>
    private sealed class Recorder : ILauncherActions
    {
        public List<string> Calls { get; } = new();
        public List<MainViewModel> Views { get; } = new();

        private void Add(MainViewModel vm, string call)
        {
            Views.Add(vm);
            Calls.Add(call);
        }

        public void Primary(MainViewModel vm) => Add(vm, "Primary");
        public void CancelTransfer(MainViewModel vm) => Add(vm, "CancelTransfer");
        public void RefreshServers(MainViewModel vm) => Add(vm, "RefreshServers");
        public void AddServer(MainViewModel vm, string address) => Add(vm, "AddServer " + address);
        public void RemoveServer(MainViewModel vm, ServerRowViewModel server) => Add(vm, "RemoveServer " + server.Name);
        public void StartLocalServer(MainViewModel vm) => Add(vm, "StartLocalServer");
        public void StopLocalServer(MainViewModel vm) => Add(vm, "StopLocalServer");
        public void CheckFiles(MainViewModel vm) => Add(vm, "CheckFiles");
        public void SendLogs(MainViewModel vm, string note) => Add(vm, "SendLogs " + note);
        public void OpenLogFolder(MainViewModel vm) => Add(vm, "OpenLogFolder");
        public void UpdateLauncher(MainViewModel vm) => Add(vm, "UpdateLauncher");
        public void DownloadLauncher(MainViewModel vm) => Add(vm, "DownloadLauncher");
    }
}
