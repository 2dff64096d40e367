// Stand-in for the add-in's update site (it cannot be reached from here): a small HTTP server on
// 127.0.0.1 that serves a folder of release files. GET /api/v1/tools/valnero-frames/latest answers,
// for the newest file by the version in its name (e.g. ValneRoFrames-1.2.0.msi), the JSON that
// UpdateService.CheckAsync reads; the notes are the text of a .txt file of the same name beside it.
// GET /files/NAME serves that file. Everything is read from the folder on each request.
// Usage: mono UpdateSite.exe FOLDER [PORT] [--register]; prints the base URL on its first line and
// serves until stopped; --register also stores that URL as the add-in's UpdateApiBase for this user.
// mono UpdateSite.exe --unregister removes that value again.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;

namespace UpdateSite;

public sealed class Server
{
    private readonly HttpListener _listener = new();
    private readonly string _folder;

    private Server(string folder, int port)
    {
        _folder = Path.GetFullPath(folder);
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        BaseUrl = "http://127.0.0.1:" + port;
        _listener.Prefixes.Add(BaseUrl + "/");
    }

    public string BaseUrl { get; }

    /// <summary>Serves the folder on the port (0: a free one) until Stop.</summary>
    public static Server Start(string folder, int port = 0)
    {
        var server = new Server(folder, port);
        server._listener.Start();
        new Thread(server.Serve) { IsBackground = true, Name = "UpdateSite" }.Start();
        return server;
    }

    public void Stop() => _listener.Close();

    private void Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = _listener.GetContext(); } catch { return; }
            try { Answer(context); } catch { } finally { context.Response.Close(); }
        }
    }

    private void Answer(HttpListenerContext context)
    {
        string path = context.Request.Url.AbsolutePath;
        if (path == "/api/v1/tools/valnero-frames/latest")
        {
            Write(context.Response, "application/json", Encoding.UTF8.GetBytes(Latest()));
            return;
        }
        string file = path.StartsWith("/files/") ? Path.Combine(_folder, Path.GetFileName(Uri.UnescapeDataString(path.Substring(7)))) : null;
        if (file != null && File.Exists(file))
            Write(context.Response, "application/octet-stream", File.ReadAllBytes(file));
        else
            context.Response.StatusCode = 404;
    }

    private static void Write(HttpListenerResponse response, string type, byte[] body)
    {
        response.ContentType = type;
        response.ContentLength64 = body.Length;
        response.OutputStream.Write(body, 0, body.Length);
    }

    private string Latest()
    {
        var newest = Directory.GetFiles(_folder)
            .Where(f => !f.EndsWith(".txt", StringComparison.OrdinalIgnoreCase))
            .Select(f => (File: f, Version: Regex.Match(Path.GetFileNameWithoutExtension(f), @"\d+(\.\d+)+").Value))
            .Where(r => r.Version != "")
            .OrderByDescending(r => string.Join(".", (r.Version + ".0.0.0").Split('.').Take(4).Select(n => n.PadLeft(10, '0'))))
            .FirstOrDefault();
        if (newest.File == null)
            return "{\"available\":false}";

        string name = Path.GetFileName(newest.File);
        string notes = Path.ChangeExtension(newest.File, ".txt");
        using var sha = SHA256.Create();
        string hash = BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(newest.File))).Replace("-", "").ToLowerInvariant();
        return "{\"available\":true,\"version\":" + Json(newest.Version) + ",\"sha256\":" + Json(hash) +
               ",\"file\":" + Json(name) + ",\"download_url\":" + Json(BaseUrl + "/files/" + Uri.EscapeDataString(name)) +
               ",\"notes\":" + (File.Exists(notes) ? Json(File.ReadAllText(notes)) : "null") + "}";
    }

    private static string Json(string s) =>
        "\"" + string.Concat(s.Select(c => c == '"' || c == '\\' ? "\\" + c : c < ' ' ? "\\u" + ((int)c).ToString("x4") : c.ToString())) + "\"";
}

public static class Program
{
    private static void Main(string[] args)
    {
        var plain = args.Where(a => !a.StartsWith("--")).ToArray();
        using var key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\ValneRo\Frames");
        if (args.Contains("--unregister"))
        {
            key.DeleteValue("UpdateApiBase", false);
            return;
        }
        if (plain.Length == 0)
        {
            Console.Error.WriteLine("Usage: mono UpdateSite.exe FOLDER [PORT] [--register]  |  mono UpdateSite.exe --unregister");
            Environment.Exit(2);
        }
        var server = Server.Start(plain[0], plain.Length > 1 ? int.Parse(plain[1]) : 0);
        Console.WriteLine(server.BaseUrl);
        if (args.Contains("--register"))
        {
            key.SetValue("UpdateApiBase", server.BaseUrl);
            key.Flush();
        }
        Thread.Sleep(Timeout.Infinite);
    }
}
