using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace FenraVan.Tests;

// Plays the update server on 127.0.0.1: serves patch-data/latest.json and the archives it lists.
internal sealed class ReleaseServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Dictionary<string, byte[]> _files = new();

    public ReleaseServer()
    {
        BaseUrl = $"http://127.0.0.1:{FreePort()}/";
        _listener.Prefixes.Add(BaseUrl); _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public string BaseUrl { get; }

    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop(); return port;
    }

    public static byte[] Zip(params string[] namesAndTexts)
    {
        using var memory = new MemoryStream();
        using (var zip = new ZipArchive(memory, ZipArchiveMode.Create))
            for (var i = 0; i < namesAndTexts.Length; i += 2)
                using (var writer = new StreamWriter(zip.CreateEntry(namesAndTexts[i]).Open())) writer.Write(namesAndTexts[i + 1]);
        return memory.ToArray();
    }

    public ReleasePackage Add(string version, byte[] archive)
    {
        var url = "packages/" + version + ".zip"; _files[url] = archive;
        var sha = BitConverter.ToString(SHA256.Create().ComputeHash(archive)).Replace("-", "").ToLowerInvariant();
        return new() { Version = version, ArchiveUrl = "/" + url, ArchiveSha256 = sha, ArchiveSize = archive.Length };
    }

    public void Publish(ReleaseManifest manifest) => _files["patch-data/latest.json"] =
        Encoding.UTF8.GetBytes(JsonSerializer.Serialize(manifest, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower }));

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); } catch (Exception) { return; }
            if (_files.TryGetValue(context.Request.Url.AbsolutePath.TrimStart('/'), out var body))
            { context.Response.ContentLength64 = body.Length; await context.Response.OutputStream.WriteAsync(body, 0, body.Length); }
            else context.Response.StatusCode = 404;
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
