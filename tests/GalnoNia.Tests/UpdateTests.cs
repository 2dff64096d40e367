/*
 * Exercises the update check end to end. Each test gets a fresh temp folder served over HTTP by
 * UpdateSite.Server, an uninstall entry at version 1.0.0, and a per-user registry value that
 * points the update API base at that server. UI tests drive either the About dialog
 * (CheckFromAbout) or add-in startup (Start), answer each dialog with callbacks and assert on the
 * texts returned. The rest call UpdateService directly for version parsing, response filtering,
 * hash-checked downloads and the skip, remind and pending preferences. The registry keys and prefs
 * file are shared state, so the constructor and Dispose reset them around every test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using GalnoNia.Updates;
using Inventor;
using Microsoft.Win32;
using Xunit;

namespace GalnoNia.Tests;

/// <summary>
/// The update check against the stand-in site (stubs/UpdateSite) started in-process on a temp
/// folder; the installed version is the uninstall entry an installer would leave (1.0.0).
/// </summary>
public class UpdateTests : IDisposable
{
    /// <summary>
    /// The constructor writes this key under HKEY_LOCAL_MACHINE, so the tests need rights to write
    /// there.
    /// </summary>
    private const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\GalnoNia.Tests";
    /// <summary>
    /// Deleted before and after every test so that skip, remind and pending choices from one test
    /// never leak into the next.
    /// </summary>
    private static readonly string Prefs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "ValneRo", "Frames", "update_prefs.json");
    /// <summary>
    /// A GUID in "N" format is 32 hex digits without dashes, so parallel or repeated runs never
    /// share a folder.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "galnonia-tests", Guid.NewGuid().ToString("N"));
    private readonly UpdateSite.Server _site;

    public UpdateTests()
    {
        Directory.CreateDirectory(_folder);
        File.Delete(Prefs);
        using (var key = Registry.LocalMachine.CreateSubKey(Uninstall))
        {
            key.SetValue("DisplayName", "ValneRo Frames");
            key.SetValue("DisplayVersion", "1.0.0");
        }
        // The site must be running before its BaseUrl exists, which is why the API base is written
        // only after Start.
        _site = UpdateSite.Server.Start(_folder);
        SetApiBase(_site.BaseUrl);
    }

    public void Dispose()
    {
        _site.Stop();
        // Passing false makes both deletions tolerate a key or value that is already gone, so
        // Dispose also works after a failed constructor step.
        Registry.LocalMachine.DeleteSubKeyTree(Uninstall, false);
        using (var key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\ValneRo\Frames"))
            key.DeleteValue("UpdateApiBase", false);
        File.Delete(Prefs);
        Directory.Delete(_folder, true);
    }

    private static void SetApiBase(string url)
    {
        using var key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\ValneRo\Frames");
        key.SetValue("UpdateApiBase", url);
    }

    /// <summary>
    /// Notes go next to the release under the same name with a .txt extension; the returned full
    /// path lets a test compute a hash or tamper with the file later.
    /// </summary>
    private string Release(string name, string bytes, string notes = null)
    {
        File.WriteAllText(Path.Combine(_folder, name), bytes);
        if (notes != null)
            File.WriteAllText(Path.Combine(_folder, Path.ChangeExtension(name, ".txt")), notes);
        return Path.Combine(_folder, name);
    }

    /// <summary>Clicks About, then its "Check for updates" button; returns the dialogs shown.</summary>
    private static List<string> CheckFromAbout(Host host, params Func<Form, bool>[] answers) =>
        host.Click("About", new Func<Form, bool>[] { about =>
        {
            // The click is queued with BeginInvoke so this callback can return before the check
            // runs; it then runs from the About dialog's own message loop.
            about.BeginInvoke(new Action(Ui.Find<Button>(about, "Check for updates").PerformClick));
            // Skip(1) drops the About dialog itself, leaving only the dialogs the check produced.
            return true;
        } }.Concat(answers).ToArray()).Skip(1).ToList();

    /// <summary>Answers the offer with one of its buttons, after looking at it.</summary>
    private static Func<Form, bool> Choose(string button, Action<Form> look = null) => form =>
    {
        // The look callback runs before the click, while the form and its controls are still open.
        look?.Invoke(form);
        Ui.Find<Button>(form, button).PerformClick();
        return true;
    };

    /// <summary>
    /// Starts as the example does (the application visible, then the add-in loaded) and pumps the UI
    /// thread until the background check's timer has stopped; returns the dialogs it showed.
    /// </summary>
    private static List<string> Start(params Func<Form, bool>[] answers) => Ui.Answering(() =>
    {
        // Resets UpdateCheck's private statics to their defaults (zero for value types, null
        // otherwise), so every Start behaves like a first launch.
        foreach (string name in new[] { "_started", "_checkDone", "_ticks", "_pending" })
        {
            FieldInfo field = typeof(UpdateCheck).GetField(name, BindingFlags.NonPublic | BindingFlags.Static)!;
            field.SetValue(null, field.FieldType.IsValueType ? Activator.CreateInstance(field.FieldType) : null);
        }
        var app = new Inventor.Application { Visible = true };
        var server = new StandardAddInServer();
        server.Activate(new ApplicationAddInSite(app), true);
        var timer = (System.Windows.Forms.Timer)typeof(UpdateCheck).GetField("_timer", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null);
        // At most 3000 passes of 20 ms, about a minute, are allowed for the check's timer to
        // finish.
        for (int i = 0; i < 3000 && timer.Enabled; i++)
        {
            System.Windows.Forms.Application.DoEvents();
            Thread.Sleep(20);
        }
        Assert.False(timer.Enabled);
        server.Deactivate();
        app.MainWindow.Dispose();
    }, answers);

    [Fact]
    public void AboutOffersTheNewerReleaseAndInstallNowReachesTheInstaller()
    {
        using var host = new Host();
        // The notes are written with markdown asterisks; the offer is expected to show them as
        // plain "Faster bolts".
        string file = Release("ValneRoFrames-1.2.0.msi", "release 1.2.0", "Faster **bolts**");
        Release("ValneRoFrames-1.1.5.msi", "older");
        // The expected download path is the version, an underscore and the file name, inside a
        // ValneRoFrames folder under temp.
        string downloaded = Path.Combine(Path.GetTempPath(), "ValneRoFrames", "1.2.0_ValneRoFrames-1.2.0.msi");
        string offer = null, notes = null;

        List<string> shown = CheckFromAbout(host, Choose("Install now", form =>
        {
            offer = Ui.Message(form);
            notes = Ui.Controls(form).OfType<TextBox>().Single().Text;
        }));
        Assert.Contains("Installed: 1.0.0" + Environment.NewLine + "Available: 1.2.0", offer);
        Assert.Equal("Faster bolts", notes);
        Assert.Equal(2, shown.Count);
        // In the test environment the installer cannot start, so the second dialog expected is
        // that error, ending with the download path.
        Assert.StartsWith("ValneRo Frames: The installer could not be started.", shown[1]);
        Assert.EndsWith(downloaded, shown[1]);
        Assert.Equal("release 1.2.0", File.ReadAllText(downloaded));
        // Choosing Install now records 1.2.0 as pending, and this call consumes it.
        Assert.Equal("1.2.0", UpdateService.TakePendingUpdate());

        // The file changes after the site published its hash: the download is deleted, nothing runs.
        shown = CheckFromAbout(host, Choose("Install now", _ => File.WriteAllText(file, "tampered")));
        Assert.StartsWith("ValneRo Frames: The update could not be downloaded, or the downloaded file does not match", shown.Last());
        Assert.False(File.Exists(downloaded));
        Assert.Null(UpdateService.TakePendingUpdate());
    }

    [Fact]
    public void AboutSaysSoWhenNothingIsNewerOrTheSiteIsStopped()
    {
        using var host = new Host();
        Release("ValneRoFrames-1.0.0.msi", "the installed one");
        const string NoUpdate = "ValneRo Frames: You are running version 1.0.0.\n\n"
                                + "No newer version is available, or the update site could not be reached.";
        // Newlines are normalized so the comparison holds whatever Environment.NewLine is.
        Assert.Equal(new[] { NoUpdate }, CheckFromAbout(host).Select(s => s.Replace(Environment.NewLine, "\n")));
        _site.Stop();
        Assert.Equal(new[] { NoUpdate }, CheckFromAbout(host).Select(s => s.Replace(Environment.NewLine, "\n")));
    }

    [Fact]
    public void StartOffersTheNewerReleaseOnceTheCheckIsDoneUnlessSkippedOrDeferred()
    {
        Release("ValneRoFrames-1.1.0.msi", "release 1.1.0");
        // Marking 1.0.0 as pending makes the first startup tick show the update-complete notice.
        UpdateService.MarkPendingUpdate("1.0.0");

        // First tick: the notice for the version installed last time; then the offer.
        List<string> shown = Start(f => { f.Close(); return true; }, Choose("Skip this version"));
        Assert.Equal("Update complete: ValneRo Frames was updated to version 1.0.0.", shown[0]);
        Assert.StartsWith("ValneRo Frames: A new version is available Installed: 1.0.0", shown[1]);
        Assert.Equal(2, shown.Count);

        // A skipped version is not offered by itself again; About still offers it, and Remind me later defers any.
        Assert.Empty(Start());
        using (var host = new Host())
            Assert.Single(CheckFromAbout(host, Choose("Remind me later")));
        Release("ValneRoFrames-1.2.0.msi", "release 1.2.0");
        // Even the newer 1.2.0 stays silent at startup while the deferral lasts.
        Assert.Empty(Start());
    }

    [Fact]
    public void VersionsParseToFourNumbersAndCompareSegmentBySegment()
    {
        // "v2.4.1" loses its v and is padded to four numbers; "1-beta.2" gives 0 for its
        // non-numeric first segment; " V1.2.3.4.5 " is trimmed and its fifth number dropped; null
        // gives all zeros.
        Assert.Equal(new[] { 2, 4, 1, 0 }, UpdateService.ParseVersion("v2.4.1"));
        Assert.Equal(new[] { 0, 2, 0, 0 }, UpdateService.ParseVersion("1-beta.2"));
        Assert.Equal(new[] { 1, 2, 3, 4 }, UpdateService.ParseVersion(" V1.2.3.4.5 "));
        Assert.Equal(new[] { 0, 0, 0, 0 }, UpdateService.ParseVersion(null));
        Assert.True(UpdateService.IsNewer("1.10", "1.9.9"));
        Assert.False(UpdateService.IsNewer("2.4", "2.4.0.0"));
        Assert.False(UpdateService.IsNewer("1.0", "1.0.1"));
    }

    [Fact]
    public void OnlyAnAvailableNewerReleaseWithAFullHashIsOffered()
    {
        // 64 hex characters is the full length of a SHA-256 digest.
        string hash = new string('A', 64);
        // Rejected in turn: available false, available missing, same version, older version, and a
        // 63-character hash.
        Assert.Null(CheckAgainst("{\"available\":false,\"version\":\"2.0\",\"sha256\":\"" + hash + "\"}"));
        Assert.Null(CheckAgainst("{\"version\":\"2.0\",\"sha256\":\"" + hash + "\"}"));
        Assert.Null(CheckAgainst("{\"available\":true,\"version\":\"1.0.0.0\",\"sha256\":\"" + hash + "\"}"));
        Assert.Null(CheckAgainst("{\"available\":true,\"version\":\"0.9\",\"sha256\":\"" + hash + "\"}"));
        Assert.Null(CheckAgainst("{\"available\":true,\"version\":\"2.0\",\"sha256\":\"" + hash.Substring(1) + "\"}"));
        UpdateInfo info = CheckAgainst("{\"available\":true,\"version\":\"2.0\",\"sha256\":\"" + hash + "\",\"file\":\"f.msi\"}");
        // The accepted hash comes back lowercased.
        Assert.Equal(("2.0", "f.msi", hash.ToLowerInvariant()), (info.Version, info.FileName, info.Sha256));
    }

    /// <summary>Runs the check against a one-request server that answers json.</summary>
    private static UpdateInfo CheckAgainst(string json)
    {
        // Port 0 lets the system pick a free port; the probe is stopped right away so HttpListener
        // can bind to it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        string url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var listener = new HttpListener();
        listener.Prefixes.Add(url + "/");
        listener.Start();
        SetApiBase(url);
        var check = UpdateService.CheckAsync(8);
        // The check is started before GetContext blocks, so the single request it sends is the one
        // answered here.
        HttpListenerContext context = listener.GetContext();
        byte[] body = Encoding.UTF8.GetBytes(json);
        context.Response.OutputStream.Write(body, 0, body.Length);
        context.Response.Close();
        return check.GetAwaiter().GetResult();
    }

    [Fact]
    public async System.Threading.Tasks.Task ADownloadIsKeptOnlyWhenItsBytesMatchThePublishedHash()
    {
        string file = Release("ValneRoFrames-3.0.msi", "bytes of 3.0");
        // FileName differs from the served name; only DownloadUrl decides which bytes arrive, and
        // the hash is taken from the served file.
        var info = new UpdateInfo { Version = "3.0", FileName = "x.msi", DownloadUrl = _site.BaseUrl + "/files/ValneRoFrames-3.0.msi",
            Sha256 = UpdateService.ComputeSha256(file) };
        string kept = await UpdateService.DownloadAsync(info);
        Assert.Equal("bytes of 3.0", File.ReadAllText(kept));

        // With a published hash that no longer matches the bytes, the download returns null and
        // the file kept earlier is deleted.
        info.Sha256 = new string('0', 64);
        Assert.Null(await UpdateService.DownloadAsync(info));
        Assert.False(File.Exists(kept));
    }

    [Fact]
    public void SkipAndRemindLaterHoldBackTheOfferAndThePendingVersionIsTakenOnce()
    {
        var info = new UpdateInfo { Version = "1.5" };
        Assert.True(UpdateService.ShouldPrompt(info));
        // The skip covers only 1.5; 1.6 is still offered.
        UpdateService.SkipVersion("1.5");
        Assert.False(UpdateService.ShouldPrompt(info));
        Assert.True(UpdateService.ShouldPrompt(new UpdateInfo { Version = "1.6" }));
        UpdateService.RemindLater(3);
        Assert.False(UpdateService.ShouldPrompt(new UpdateInfo { Version = "1.6" }));
        // A negative count ends the deferral, as the next assertion shows.
        UpdateService.RemindLater(-1);
        Assert.True(UpdateService.ShouldPrompt(new UpdateInfo { Version = "1.6" }));

        UpdateService.MarkPendingUpdate("1.6");
        Assert.Equal("1.6", UpdateService.TakePendingUpdate());
        // Taking the pending version clears it, so a second take gives null.
        Assert.Null(UpdateService.TakePendingUpdate());
    }
}
