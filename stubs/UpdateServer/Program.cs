// STAND-IN: the game's update server is a host outside this repo and cannot be had here. This small
// program stands in for it: it publishes a folder the way that server lays out its static files
// (manifest.json, objects at files/xx/<sha256>, the full client zip) and serves it on 127.0.0.1.
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using Garvirio.Updater.Core;

namespace Garvirio.Updater.Stubs;

public static class UpdateServer
{
    public const int DefaultPort = 8765;

    /// <summary>UpdateServer ROOT [PORT]: publishes ROOT, then serves it until stopped.</summary>
    public static int Main(string[] args)
    {
        if (args.Length < 1)
        {
            Console.Error.WriteLine("usage: UpdateServer ROOT [PORT]");
            return 2;
        }
        var port = args.Length > 1 ? int.Parse(args[1]) : DefaultPort;
        var m = Publish(args[0]);
        using var listener = Serve(args[0], port);
        Console.WriteLine($"v{m.Version}: {m.Files.Count} file(s), serving {Path.GetFullPath(args[0])} at http://127.0.0.1:{port}/");
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }

    /// <summary>
    /// ROOT/client/ becomes the file list and the objects, and its zip the full client;
    /// ROOT/manifest.base.json gives the rest and ROOT/updater.bin the updater. Writes ROOT/manifest.json.
    /// </summary>
    public static Manifest Publish(string root)
    {
        var client = Path.Combine(root, "client");
        var baseFile = Path.Combine(root, "manifest.base.json");
        var m = File.Exists(baseFile) ? JsonSerializer.Deserialize<Manifest>(File.ReadAllText(baseFile), Manifest.Json)! : new Manifest();
        m.Published = DateTime.Today.ToString("yyyy-MM-dd");
        m.Files = Directory.GetFiles(client, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal)
            .Select(p => new ManifestFile { Path = Path.GetRelativePath(client, p).Replace('\\', '/'), Sha256 = Store(root, p), Size = new FileInfo(p).Length })
            .ToList();

        var zip = Path.Combine(root, "full", "client.zip");
        Directory.CreateDirectory(Path.GetDirectoryName(zip)!);
        File.Delete(zip);
        ZipFile.CreateFromDirectory(client, zip);
        m.Full = new FullClient { Version = m.Version, Url = "full/client.zip", Sha256 = Hash(zip), Size = new FileInfo(zip).Length, InstalledSize = m.Files.Sum(f => f.Size) };

        var updater = Path.Combine(root, "updater.bin");
        m.Updater = File.Exists(updater)
            ? new UpdaterInfo { Version = m.Updater?.Version ?? "", Sha256 = Store(root, updater), Size = new FileInfo(updater).Length }
            : null;
        File.WriteAllText(Path.Combine(root, "manifest.json"), m.ToJson());
        return m;
    }

    /// <summary>Serves GETs of ROOT's files at http://127.0.0.1:PORT/, 404 for anything else.</summary>
    public static HttpListener Serve(string root, int port)
    {
        root = Path.GetFullPath(root);
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await listener.GetContextAsync(); }
                catch { return; }
                _ = Task.Run(() => Answer(root, ctx));
            }
        });
        return listener;
    }

    private static void Answer(string root, HttpListenerContext ctx)
    {
        var url = ctx.Request.Url!.AbsolutePath;
        var path = Path.GetFullPath(Path.Combine(root, Uri.UnescapeDataString(url).TrimStart('/')));
        var found = ctx.Request.HttpMethod == "GET" && path.StartsWith(root + Path.DirectorySeparatorChar) && File.Exists(path);
        Console.WriteLine($"{ctx.Request.HttpMethod} {url} {(found ? 200 : 404)}");
        using var response = ctx.Response;
        try
        {
            if (!found)
            {
                response.StatusCode = 404;
                return;
            }
            using var file = File.OpenRead(path);
            response.ContentLength64 = file.Length;
            file.CopyTo(response.OutputStream);
        }
        catch (HttpListenerException) { /* the client went away */ }
    }

    /// <summary>Copies a file to its object path and returns its sha256.</summary>
    private static string Store(string root, string file)
    {
        var sha = Hash(file);
        var target = Path.Combine(root, Manifest.ObjectPath(sha));
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        File.Copy(file, target, overwrite: true);
        return sha;
    }

    private static string Hash(string file)
    {
        using var stream = File.OpenRead(file);
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }
}
