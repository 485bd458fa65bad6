/*
 * Runs VerifiedRangeDownload against a local HttpListener that serves a fixed three-chunk random
 * body and records every Range header it receives. Tests seed a partial file and its ".ranges"
 * stamp, then check which range is requested and that the result matches the SHA-256. They also
 * check that an http redirect, a wrong hash and a full answer to a resumed request are refused. A
 * stamp written for the same hash means a later call sends no request at all.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace VideoToObsidian.Setup.Tests;

public sealed class VerifiedRangeDownloadTests : IDisposable
{
    private const int Chunk = VerifiedRangeDownload.ChunkBytes;
    private readonly byte[] _body = new byte[3 * Chunk];
    private readonly List<string?> _ranges = [];
    private readonly HttpListener _listener = new();
    private readonly Uri _root;
    private readonly string _destination;
    private readonly string _sha;
    private bool _ignoreRange;

    public VerifiedRangeDownloadTests()
    {
        // Seed 7 gives the same body on every run; _sha is its uppercase hex SHA-256.
        new Random(7).NextBytes(_body);
        _sha = Convert.ToHexString(SHA256.HashData(_body));
        // Binding a TcpListener to port 0 lets the OS pick a free port, which is released before
        // HttpListener takes it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _root = new Uri($"http://127.0.0.1:{port}/");
        _listener.Prefixes.Add(_root.ToString());
        _listener.Start();
        // The serve loop runs unawaited for the life of the test. It ends when Close makes
        // GetContextAsync throw.
        _ = ServeAsync();
        _destination = Path.Combine(Directory.CreateTempSubdirectory().FullName, "c.bin");
    }

    public void Dispose() => _listener.Close();

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); } catch { return; }
            var response = context.Response;
            try
            {
                var range = context.Request.Headers["Range"];
                // Every request is logged, redirects included, so tests can count requests through
                // _ranges. The lock guards against the serve loop running alongside the test
                // thread.
                lock (_ranges) _ranges.Add(range);
                if (context.Request.Url!.AbsolutePath == "/away")
                {
                    // The redirect points at plain http, so following it would leave HTTPS.
                    response.StatusCode = 302;
                    response.RedirectLocation = _root + "c.bin";
                    response.Close();
                    continue;
                }
                var from = 0;
                if (range is not null && !_ignoreRange)
                {
                    // Only open-ended ranges such as "bytes=1048576-" are parsed. That example
                    // gives from = 1048576 and a 206 covering the last two chunks.
                    from = int.Parse(range["bytes=".Length..].TrimEnd('-'));
                    response.StatusCode = 206;
                    response.AddHeader("Content-Range", $"bytes {from}-{_body.Length - 1}/{_body.Length}");
                }
                // With _ignoreRange set, a ranged request still gets the whole body with the
                // default status.
                response.ContentLength64 = _body.Length - from;
                await response.OutputStream.WriteAsync(_body.AsMemory(from));
                response.Close();
            }
            catch (Exception ex) when (ex is HttpListenerException or IOException or ObjectDisposedException)
            {
                // Abort drops the connection when the client goes away mid-write.
                response.Abort();
            }
        }
    }

    /// <summary>
    /// reports may be null, and messages are then discarded.
    /// </summary>
    private Task Download(string sha, string path = "c.bin", List<string>? reports = null) =>
        VerifiedRangeDownload.DownloadAsync(new Uri(_root, path), _destination, sha, m => reports?.Add(m));

    private void Partial(int bytes)
    {
        File.WriteAllBytes(_destination, _body[..bytes]);
        // The stamp line is "hash:chunkSize" and ties the partial file to this hash and chunk
        // size.
        File.WriteAllText(_destination + ".ranges", $"{_sha}:{Chunk}\n");
    }

    [Fact]
    public async Task DownloadsVerifiesAndThenSendsNoRequestForTheSameHash()
    {
        var reports = new List<string>();
        // A lowercase hash is accepted and is written into the stamp in that same form.
        await Download(_sha.ToLowerInvariant(), reports: reports);

        Assert.Equal(_body, File.ReadAllBytes(_destination));
        Assert.Equal(["组件校验完成。"], reports);
        Assert.Equal($"{_sha.ToLowerInvariant()}:1048576\n", File.ReadAllText(_destination + ".ranges"));

        await Download(_sha.ToLowerInvariant());
        // The second call finds the file and a matching stamp, so only the first call's request is
        // logged.
        Assert.Single(_ranges);
    }

    /// <summary>
    /// A partial of exactly one chunk resumes at byte 1048576. A partial of 1.5 chunks (1572864
    /// bytes) is not resumed and restarts at byte 0.
    /// </summary>
    [Theory]
    [InlineData(Chunk, "bytes=1048576-")]
    [InlineData(Chunk + Chunk / 2, "bytes=0-")]
    public async Task ResumesOnlyAWholeNumberOfChunks(int partial, string expectedRange)
    {
        Partial(partial);

        await Download(_sha);

        Assert.Equal([expectedRange], _ranges);
        Assert.Equal(_body, File.ReadAllBytes(_destination));
    }

    [Fact]
    public async Task WrongHashDeletesFileAndStamp()
    {
        var wrong = new string('0', 64);

        // A failed hash check removes both the file and the stamp, so the next attempt starts from
        // nothing.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => Download(wrong));

        Assert.Equal("下载内容没有通过 SHA-256 校验。", error.Message);
        Assert.False(File.Exists(_destination));
        Assert.False(File.Exists(_destination + ".ranges"));
    }

    [Fact]
    public async Task RefusesAnHttpRedirectAndAFullAnswerToAResumedRequest()
    {
        var redirect = await Assert.ThrowsAsync<InvalidOperationException>(() => Download(_sha, "away"));
        Assert.Equal("组件下载跳转到了非 HTTPS 地址。", redirect.Message);
        // The redirect is refused instead of followed, so only the /away request reaches the
        // server.
        Assert.Single(_ranges);

        // A one-chunk partial makes the download send a Range header, which the server now ignores
        // by answering with the whole body.
        Partial(Chunk);
        _ignoreRange = true;
        var full = await Assert.ThrowsAsync<InvalidOperationException>(() => Download(_sha));
        Assert.Equal("下载源未返回有效的断点数据段。", full.Message);
    }
}
