using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows.Forms;
using GalnoNia.Core;
using GalnoNia.UI;

namespace GalnoNia.Updates;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class UpdateCheck
{
    private static UpdateInfo _pending;
    /// <summary>
    /// Volatile because it is written on a thread-pool thread and read by the UI-thread timer.
    /// </summary>
    private static volatile bool _checkDone;
    private static System.Windows.Forms.Timer _timer;
    private static int _ticks;
    private static bool _started;

    /// <summary>
    /// Starts the background update check once, and a timer on the UI thread that shows
    /// the result when it is ready.
    /// </summary>
    public static void Start()
    {
        if (_started) return;
        // Set before any early return, so Start never runs twice, even when Inventor is hidden.
        _started = true;
        try
        {
            if (AddInContext.App == null || !AddInContext.App.Visible) return;

            // Started on its own thread and discarded, never awaited. The check's own faults are
            // already caught inside UpdateService.
            _ = Task.Run(FetchAsync);

            // The timer ticks every 20 s. Six ticks give the check about 2 minutes before the
            // timer stops.
            _timer = new System.Windows.Forms.Timer { Interval = 20000 };
            _timer.Tick += OnTick;
            _timer.Start();
        }
        catch { }
    }

    // Stores the result for the timer to pick up, and always marks the check as done.
    private static async Task FetchAsync()
    {
        try
        {
            UpdateInfo found = await UpdateService.CheckAsync(8).ConfigureAwait(false);
            // The skip and remind-later choices are applied here, on the background thread, before
            // anything is queued for the UI.
            if (found is not null && UpdateService.ShouldPrompt(found))
                _pending = found;
        }
        finally
        {
            _checkDone = true;
        }
    }

    public static void Stop()
    {
        try
        {
            _timer?.Stop();
            _timer?.Dispose();
        }
        catch { }
        _timer = null;
    }

    private static void OnTick(object sender, EventArgs e)
    {
        try
        {
            _ticks++;
            // The first tick runs the just-updated notice, independently of the check's result; the
            // timer waits while the notice is open so no later tick opens the offer over it.
            if (_ticks == 1) { _timer.Stop(); NotifyIfJustUpdated(); _timer?.Start(); }

            // Nothing is shown until the check has completed, or the sixth tick has passed.
            if (!_checkDone && _ticks < 6) return; // check still in flight; try next tick

            // Stopped before Prompt, so a modal dialog cannot be re-entered by later ticks.
            _timer.Stop();
            if (_pending is null) return;
            UpdateInfo info = _pending; _pending = null;
            Prompt(info);
        }
        catch { try { _timer?.Stop(); } catch { } }
    }

    public static void CheckNow()
    {
        // Run the check on a background thread with a wait cursor.
        UpdateInfo info = null;
        var cursor = Cursor.Current;
        try
        {
            Cursor.Current = Cursors.WaitCursor;
            // Blocks the UI thread until the check finishes. Task.Run keeps the async work off the
            // UI synchronization context while that thread waits.
            info = Task.Run(() => UpdateService.CheckAsync(8)).GetAwaiter().GetResult();
        }
        catch { }
        finally { Cursor.Current = cursor; }

        if (info is null)
        {
            MessageBox.Show("You are running version " + UpdateService.CurrentVersion() + "." +
                Environment.NewLine + Environment.NewLine +
                "No newer version is available, or the update site could not be reached.",
                UpdateService.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // A manual check ignores skipped and remind-later versions, because ShouldPrompt is not
        // consulted.
        Prompt(info);
    }

    private static void Prompt(UpdateInfo info)
    {
        using var dlg = new UpdateAvailableForm(info);
        dlg.ShowDialog();
        switch (dlg.Choice)
        {
            case UpdateChoice.Skip: UpdateService.SkipVersion(info.Version); break;
            case UpdateChoice.Later: UpdateService.RemindLater(3); break;
            case UpdateChoice.Install: InstallUpdate(info); break;
        }
    }

    private static void InstallUpdate(UpdateInfo info)
    {
        string file;
        var cursor = Cursor.Current;
        try
        {
            Cursor.Current = Cursors.WaitCursor;
            // A null result covers both a failed download and a hash mismatch.
            file = Task.Run(() => UpdateService.DownloadAsync(info)).GetAwaiter().GetResult();
        }
        finally { Cursor.Current = cursor; }

        if (string.IsNullOrEmpty(file))
        {
            MessageBox.Show("The update could not be downloaded, or the downloaded file " +
                "does not match the one published on the website. Nothing was installed." +
                Environment.NewLine + Environment.NewLine + "Please try again later.",
                UpdateService.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        try
        {
            // Which version is about to land, recorded for the announcement on next start-up.
            UpdateService.MarkPendingUpdate(info.Version);

            var self = Process.GetCurrentProcess();
            // The script waits on this process ID and restarts this executable after installing.
            string script = UpdateService.WriteUpdaterScript(file, self.Id, self.MainModule.FileName);
            Process.Start(new ProcessStartInfo("cmd.exe")
            {
                Arguments = "/c \"\"" + script + "\"\"",
                UseShellExecute = true,
                WindowStyle = ProcessWindowStyle.Hidden
            });

            // Quitting Inventor is what lets the waiting script go on to install.
            GalnoNia.Core.AddInContext.App.Quit();
        }
        catch (Exception ex)
        {
            MessageBox.Show("The installer could not be started." + Environment.NewLine +
                ex.Message + Environment.NewLine + Environment.NewLine +
                "The file was downloaded to:" + Environment.NewLine + file,
                UpdateService.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    // Runs on the first tick; announces the update when the version recorded before the
    // installation is the one now installed.
    private static void NotifyIfJustUpdated()
    {
        try
        {
            string previous = UpdateService.TakePendingUpdate();
            // The pending value has already been cleared here. If the installation failed, the
            // versions differ and nothing is shown.
            if (string.IsNullOrWhiteSpace(previous)) return;

            string now = UpdateService.CurrentVersion();
            if (!string.Equals(previous, now, StringComparison.OrdinalIgnoreCase)) return;

            MessageBox.Show(
                "ValneRo Frames was updated to version " + now + ".",
                "Update complete", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch { }
    }
}
