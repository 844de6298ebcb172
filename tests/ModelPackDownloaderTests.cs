/*
 * Tests ModelPackDownloader against a local HttpListener that serves the bytes stored in _served
 * for each URL path and records every requested path in _requests. A free port comes from binding
 * a TcpListener to port 0 and releasing it. The base URL has no trailing slash, so the downloader
 * has to add one. The tests cover a full download with hash checks and progress reports, a hash
 * mismatch that is retried once, an unsafe file name refused before any file request, and plain
 * http refused for a non-loopback host. The log file is snapshotted because the downloader writes
 * to it.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace SottoVox.Tests;

[Collection("BaseDirectory")] // the downloader logs to SottoVox.log
public class ModelPackDownloaderTests : IDisposable
{
    readonly BaseDirSnapshot _log = new("SottoVox.log");
    readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
    readonly HttpListener _listener = new();
    readonly ConcurrentDictionary<string, byte[]> _served = new();
    readonly ConcurrentQueue<string> _requests = new();
    readonly string _baseUrl;

    public ModelPackDownloaderTests()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        // Port 0 lets the OS pick a free port, which is read back and then released for
        // HttpListener.
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        // No trailing slash: ValidateBaseUrl must add one so "packs/..." lands below "root/".
        _baseUrl = $"http://127.0.0.1:{port}/root";
        // The listener prefix is the host root, so requests under /root/ are served too.
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        // The serve loop runs in the background for the life of the test instance.
        _ = Task.Run(Serve);
    }

    async Task Serve()
    {
        for (int i = 0; i < 20; i++) // bounded: no test makes more than a few requests
        {
            HttpListenerContext context;
            // Once Stop is called, GetContextAsync throws and the loop ends.
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; } // listener stopped
            string path = context.Request.Url!.AbsolutePath;
            _requests.Enqueue(path);
            if (_served.TryGetValue(path, out var body))
            {
                context.Response.ContentLength64 = body.Length;
                await context.Response.OutputStream.WriteAsync(body, 0, body.Length);
            }
            else context.Response.StatusCode = 404;
            context.Response.Close();
        }
    }

    public void Dispose()
    {
        // Close, the folder delete and the log restore sit in finally, so they still run if Stop
        // throws.
        try { _listener.Stop(); }
        finally
        {
            _listener.Close();
            Directory.Delete(_dir, true);
            _log.Dispose();
        }
    }

    static string Sha(byte[] data)
    {
        using var sha = SHA256.Create();
        // Lower-case hex of the SHA-256 digest.
        return string.Concat(sha.ComputeHash(data).Select(b => b.ToString("x2")));
    }

    /// <summary>
    /// Serves the manifest at packs/tiny/v1/manifest.json under the base URL; the JSON is assembled
    /// by hand.
    /// </summary>
    void ServeManifest(params (string Name, long Bytes, string Sha)[] files) =>
        _served["/root/packs/tiny/v1/manifest.json"] = Encoding.UTF8.GetBytes(
            "{\"pack_id\":\"tiny\",\"files\":[" +
            string.Join(",", files.Select(f => $"{{\"name\":\"{f.Name}\",\"bytes\":{f.Bytes},\"sha256\":\"{f.Sha}\"}}")) + "]}");

    async Task Download(IProgress<PackDownloadProgress>? progress = null)
    {
        // UseProxy is false so loopback requests go straight to the listener; the timeout keeps a
        // hung test bounded.
        using var http = new HttpClient(new HttpClientHandler { UseProxy = false }) { Timeout = TimeSpan.FromSeconds(20) };
        await new ModelPackDownloader(http).DownloadPacksAsync(_baseUrl,
            new[] { new PackDownloadRequest("tiny", "Tiny", Path.Combine(_dir, "pack")) }, progress, CancellationToken.None);
    }

    sealed class Recorder : IProgress<PackDownloadProgress>
    {
        public readonly List<PackDownloadProgress> Reports = new();
        /// <summary>
        /// The lock guards the list in case reports arrive on other threads.
        /// </summary>
        public void Report(PackDownloadProgress value) { lock (Reports) Reports.Add(value); }
    }

    [Fact]
    public async Task DownloadPacksAsync_FetchesAndVerifiesEveryFile_ReachingHundredPercent()
    {
        byte[] a = Encoding.ASCII.GetBytes("model weights"), b = new byte[70_000];
        // 70 000 seeded random bytes make the download span more than one progress report.
        new Random(3).NextBytes(b);
        _served["/root/packs/tiny/v1/a.bin"] = a;
        // The file "b c.onnx" is requested with its space percent-encoded.
        _served["/root/packs/tiny/v1/b%20c.onnx"] = b;
        // The second hash has the surrounding spaces the manifest check allows.
        ServeManifest(("a.bin", a.Length, Sha(a)), ("b c.onnx", b.Length, " " + Sha(b).ToUpperInvariant() + " "));
        var progress = new Recorder();

        await Download(progress);

        Assert.Equal(a, File.ReadAllBytes(Path.Combine(_dir, "pack", "a.bin")));
        Assert.Equal(b, File.ReadAllBytes(Path.Combine(_dir, "pack", "b c.onnx")));
        // No .part leftovers may remain after a successful download.
        Assert.Empty(Directory.GetFiles(Path.Combine(_dir, "pack"), "*.part"));
        Assert.Equal(100, progress.Reports[^1].Percent);
        // The final report totals both files: 13 + 70 000 bytes.
        Assert.Equal(a.Length + b.Length, progress.Reports[^1].TotalBytes);
        Assert.All(progress.Reports, r => Assert.InRange(r.Percent, 0, 100));
    }

    [Fact]
    public async Task DownloadPacksAsync_HashMismatchRetriesOnceThenFails()
    {
        byte[] a = Encoding.ASCII.GetBytes("corrupted");
        _served["/root/packs/tiny/v1/a.bin"] = a;
        // A hash of 64 zeros never matches the served bytes.
        ServeManifest(("a.bin", a.Length, new string('0', 64)));

        var ex = await Assert.ThrowsAsync<ModelDownloadException>(() => Download());

        Assert.Equal("Tiny could not be verified.", ex.Message);
        // Two requests: the first attempt and one retry.
        Assert.Equal(2, _requests.Count(p => p == "/root/packs/tiny/v1/a.bin"));
        // A file that fails verification is not left in the pack folder.
        Assert.Empty(Directory.GetFiles(Path.Combine(_dir, "pack")));
    }

    [Fact]
    public async Task DownloadPacksAsync_RefusesUnsafeFileNameBeforeDownloading()
    {
        // "../x" would resolve outside the pack folder.
        ServeManifest(("../x", 1, new string('0', 64)));

        var ex = await Assert.ThrowsAsync<ModelDownloadException>(() => Download());

        Assert.Contains("unsafe file name: '../x'", ex.Message);
        // Only the manifest is fetched; the unsafe entry stops everything before any file request.
        Assert.Equal(new[] { "/root/packs/tiny/v1/manifest.json" }, _requests);
        // The pack folder is not even created.
        Assert.False(Directory.Exists(Path.Combine(_dir, "pack")));
    }

    sealed class CountingHandler : HttpMessageHandler
    {
        public int Calls;
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            // Interlocked keeps the count correct if requests arrive concurrently.
            Interlocked.Increment(ref Calls);
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.NotFound));
        }
    }

    [Fact]
    public async Task DownloadPacksAsync_RefusesPlainHttpOffLoopbackWithoutARequest()
    {
        var handler = new CountingHandler();
        var pack = new PackDownloadRequest("tiny", "Tiny", Path.Combine(_dir, "pack"));

        // A plain-http URL whose host is not loopback.
        var ex = await Assert.ThrowsAsync<ModelDownloadException>(() => new ModelPackDownloader(new HttpClient(handler))
            .DownloadPacksAsync("http://models.example/", new[] { pack }, null, CancellationToken.None));

        Assert.Equal("ModelBaseUrl in config.json must use https://.", ex.Message);
        // The refusal happens before any request reaches the handler.
        Assert.Equal(0, handler.Calls);
    }
}
