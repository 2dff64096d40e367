/*
 * Finds, downloads and installs newer releases. The installed version comes from the Windows
 * uninstall registry. CheckAsync asks the update API, whose base can be overridden in the
 * registry, and returns an UpdateInfo only for an available, newer release that carries a
 * 64-character digest. Skip, remind-later and pending-version choices live in a JSON file in
 * roaming application data, and each change loads, edits and saves it. DownloadAsync keeps the
 * installer only when its SHA-256 matches. WriteUpdaterScript writes a batch file that waits for
 * the host process to exit, runs msiexec, restarts the executable and deletes itself.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace GalnoNia.Updates;

/// <summary>
/// CheckAsync fills this from the server's answer. Sha256 is lower-cased, and DownloadUrl may have
/// been moved to https.
/// </summary>
public sealed class UpdateInfo
{
    public string Version { get; set; }
    public string FileName { get; set; }
    public string DownloadUrl { get; set; }
    public string Sha256 { get; set; }
    public string Notes { get; set; }
}

[SupportedOSPlatform("windows")]
public static class UpdateService
{
    public const string ToolSlug = "valnero-frames";
    public const string ProductName = "ValneRo Frames";
    public const string ProductDisplayName = "ValneRo Frames";

    public const string SiteBase = "https://tools.renranix.example";

    private const string WorkFolderName = "ValneRoFrames";

    /// <summary>
    /// The native view is searched before the WOW6432Node view, so when both hold an entry the
    /// native one wins.
    /// </summary>
    private static readonly string[] UninstallKeys =
    {
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
        @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
    };

    // The installed version is read from the uninstall entry whose DisplayName matches the product.
    public static string CurrentVersion()
    {
        foreach (string keyPath in UninstallKeys)
        {
            try
            {
                using var uninstall = Registry.LocalMachine.OpenSubKey(keyPath);
                if (uninstall is null) continue;
                foreach (var child in uninstall.GetSubKeyNames())
                {
                    using var key = uninstall.OpenSubKey(child);
                    if (key is null) continue;
                    // Entries without a string DisplayName compare as null and are skipped.
                    if (!string.Equals(key.GetValue("DisplayName") as string, ProductName, StringComparison.OrdinalIgnoreCase)) continue;
                    if (key.GetValue("DisplayVersion") is string v && !string.IsNullOrWhiteSpace(v))
                        return v;
                }
            }
            catch { }
        }
        // Returned when no entry matches or the registry can't be read. Any real release then
        // counts as newer, and this value also goes into the User-Agent.
        return "0.0.0.0";
    }

    // A policy machine carries it under HKLM.
    private static string ApiBase()
    {
        // CurrentUser is read first, so a per-user value overrides a machine-wide one. The
        // trailing slash is trimmed so the path added in CheckAsync doesn't produce "//".
        foreach (var hive in new[] { Registry.CurrentUser, Registry.LocalMachine })
        {
            try
            {
                using var key = hive.OpenSubKey(@"SOFTWARE\ValneRo\Frames");
                if (key?.GetValue("UpdateApiBase") is string s && !string.IsNullOrWhiteSpace(s))
                    return s.TrimEnd('/');
            }
            catch { }
        }
        return SiteBase;
    }

    /// <summary>
    /// Always returns four numbers. Missing or non-numeric segments stay 0, and anything after the
    /// fourth is ignored; for example, "v2.10.x" gives [2, 10, 0, 0].
    /// </summary>
    public static int[] ParseVersion(string value)
    {
        var parts = new int[4];
        if (string.IsNullOrWhiteSpace(value)) return parts;

        string[] pieces = value.Trim().TrimStart('v', 'V').Split('.');
        for (int i = 0; i < Math.Min(4, pieces.Length); i++)
            if (int.TryParse(pieces[i], out int n)) parts[i] = n;
        return parts;
    }

    // "2.4" and "2.4.0.0" are the same release: pad with zeros rather than comparing segment counts.
    public static bool IsNewer(string candidate, string current)
    {
        // The first differing segment decides. For "2.10" against "2.9.5", 2 equals 2, then 10 > 9
        // returns true; equal versions return false.
        int[] candidateParts = ParseVersion(candidate);
        int[] currentParts = ParseVersion(current);
        for (int i = 0; i < 4; i++)
            if (candidateParts[i] != currentParts[i]) return candidateParts[i] > currentParts[i];
        return false;
    }

    public static async Task<UpdateInfo> CheckAsync(int timeoutSeconds = 8)
    {
        string current = CurrentVersion();
        string url = ApiBase() + "/api/v1/tools/" + ToolSlug + "/latest?lang=en";
        try
        {
            // A new client is made and disposed on each call. The timeout covers the whole
            // request.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(timeoutSeconds) };
            http.DefaultRequestHeaders.Add("User-Agent", "ValneRoFrames/" + current);

            string body = await http.GetStringAsync(url).ConfigureAwait(false);
            var latest = JsonNode.Parse(body);
            // "available" must be the JSON value true. A non-boolean value throws, and the catch
            // turns that into null.
            if (latest is null || latest["available"]?.GetValue<bool>() != true) return null;

            string version = (string)latest["version"];
            if (string.IsNullOrWhiteSpace(version) || !UpdateService.IsNewer(version, current)) return null;

            string hash = (string)latest["sha256"];
            // A SHA-256 hex digest is 64 characters, so an answer without a usable digest never
            // reaches the download step.
            if (string.IsNullOrWhiteSpace(hash) || hash.Length != 64) return null;

            return new UpdateInfo
            {
                Version = version,
                FileName = (string)latest["file"],
                DownloadUrl = ForceHttps((string)latest["download_url"]),
                Sha256 = hash.ToLowerInvariant(),
                Notes = (string)latest["notes"]
            };
        }
        catch { return null; } // No network, no answer, nothing to offer: never an error
    }

    // A portal behind https:// may still hand out a plain http:// download link.
    private static string ForceHttps(string url)
    {
        if (!string.IsNullOrWhiteSpace(url)
            && url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            && ApiBase().StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return "https://" + url.Substring("http://".Length);
        return url;
    }

    private static readonly string PrefsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "ValneRo", "Frames", "update_prefs.json");

    private static JsonObject LoadPrefs()
    {
        try
        {
            // A missing, unreadable or non-object file yields an empty object, so callers always
            // have something to write into, and the next save replaces the bad file.
            if (File.Exists(PrefsPath) && JsonNode.Parse(File.ReadAllText(PrefsPath)) is JsonObject o) return o;
        }
        catch { }
        return new JsonObject();
    }

    private static void SavePrefs(JsonObject prefs)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PrefsPath));
            // Failures are swallowed, so a preference that can't be written is simply lost.
            File.WriteAllText(PrefsPath, prefs.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }

    public static void SkipVersion(string version)
    {
        var p = LoadPrefs();
        // Only one skipped version is remembered. ShouldPrompt compares against it exactly,
        // ignoring case, so any other version prompts again.
        p["skipped_version"] = version;
        SavePrefs(p);
    }

    public static void RemindLater(int days = 3)
    {
        var p = LoadPrefs();
        // Stored in round-trip UTC form so that ShouldPrompt can parse it back with RoundtripKind.
        p["remind_after"] = DateTime.UtcNow.AddDays(days).ToString("o");
        SavePrefs(p);
    }

    // The version about to be installed is remembered, so the next start-up can announce it.
    public static void MarkPendingUpdate(string version)
    {
        var p = LoadPrefs();
        p["pending_version"] = version;
        SavePrefs(p);
    }

    // Returns the remembered version and clears it.
    public static string TakePendingUpdate()
    {
        var p = LoadPrefs();
        // A missing key gives null. The file is rewritten only when there is something to remove.
        string pending = (string)p["pending_version"];
        if (!string.IsNullOrWhiteSpace(pending))
        {
            p.Remove("pending_version");
            SavePrefs(p);
        }
        return pending;
    }

    public static bool ShouldPrompt(UpdateInfo info)
    {
        if (info is null) return false;
        var p = LoadPrefs();
        if (string.Equals((string)p["skipped_version"], info.Version, StringComparison.OrdinalIgnoreCase))
            return false;
        string after = (string)p["remind_after"];
        // A value that can't be parsed is ignored, and the prompt is shown.
        if (!string.IsNullOrWhiteSpace(after)
            && DateTime.TryParse(after, null, System.Globalization.DateTimeStyles.RoundtripKind, out var when)
            && DateTime.UtcNow < when)
            return false;
        return true;
    }

    // The downloaded bytes must match the digest the server published beside the link;
    // otherwise the file is deleted and nothing runs.
    public static async Task<string> DownloadAsync(UpdateInfo info)
    {
        // The version prefix keeps different releases apart in the shared temp folder. A null
        // FileName falls back to "installer.msi".
        string target = Path.Combine(Path.GetTempPath(), WorkFolderName, info.Version + "_" + (info.FileName ?? "installer.msi"));
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
            // Reading after the headers streams the body to disk instead of buffering it in
            // memory.
            using var response = await http.GetAsync(info.DownloadUrl, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            using (var src = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
            using (var dst = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None))
                await src.CopyToAsync(dst).ConfigureAwait(false);

            // The hash is taken after the streams above are closed, so the file can be opened
            // again for reading.
            if (!string.Equals(ComputeSha256(target), info.Sha256, StringComparison.OrdinalIgnoreCase))
            { DeleteQuietly(target); return null; }
            return target;
        }
        catch { DeleteQuietly(target); return null; }
    }

    private static void DeleteQuietly(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }

    public static string ComputeSha256(string path)
    {
        using var fs = File.OpenRead(path);
        using var sha = SHA256.Create();
        // Gives lowercase hex with no separators, 64 characters for SHA-256.
        return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
    }

    public static string WriteUpdaterScript(string msiPath, int inventorPid, string inventorExe)
    {
        string dir = Path.Combine(Path.GetTempPath(), WorkFolderName);
        Directory.CreateDirectory(dir);
        string script = Path.Combine(dir, "update.cmd");

        // find sets errorlevel 1 when the PID no longer appears in the tasklist output, which the
        // script reads as the process having exited.
        string tasklist = "%SystemRoot%\\System32\\tasklist.exe /FI \"PID eq " + inventorPid + "\" /NH 2>nul | " +
                          "%SystemRoot%\\System32\\find.exe \"" + inventorPid + "\" >nul";

        // Each wait round pings three times, about two seconds, so 150 tries give up after roughly
        // five minutes and leave the MSI in place. If msiexec fails, the restart and MSI deletion
        // are skipped, but the script still deletes itself through "%~f0", its own full path.
        var lines = new[]
        {
            "@echo off",
            "setlocal",
            "set \"MSI=" + EscapeBatch(msiPath) + "\"",
            "set \"INV=" + EscapeBatch(inventorExe) + "\"",
            "set TRIES=0",
            // Inventor must be closed before the DLL can be replaced.
            ":wait",
            tasklist,
            "if errorlevel 1 goto install",
            "set /a TRIES+=1",
            "if %TRIES% GEQ 150 goto giveup",
            "%SystemRoot%\\System32\\ping.exe -n 3 127.0.0.1 >nul",
            "goto wait",
            ":install",
            "msiexec /i \"%MSI%\" /qb /norestart",
            "if errorlevel 1 goto done",
            "start \"\" \"%INV%\"",
            "del \"%MSI%\" >nul 2>&1",
            ":done",
            "endlocal",
            "del \"%~f0\" >nul 2>&1",
            "exit /b 0",
            ":giveup",
            "endlocal",
            "exit /b 1"
        };

        // cmd.exe reads a batch file in the console's own code page, so the file is written in it.
        File.WriteAllLines(script, lines, BatchEncoding());
        return script;
    }

    // A literal percent sign in a batch file is written as "%%", so paths are not expanded as variables.
    private static string EscapeBatch(string value) => (value ?? "").Replace("%", "%%");

    private static Encoding BatchEncoding()
    {
        try
        {
            // Uses the current culture's OEM code page. If that encoding can't be obtained, the
            // script is written as UTF-8 without a byte-order mark.
            return Encoding.GetEncoding(System.Globalization.CultureInfo.CurrentCulture.TextInfo.OEMCodePage);
        }
        catch { return new UTF8Encoding(false, false); }
    }
}
