/*
 * Downloads a component over HTTPS into a file in whole 1 MiB chunks so an interrupted transfer
 * can resume, and accepts the file only if its SHA-256 matches the expected value. A sidecar file
 * next to the destination records the expected hash and chunk size. When that record differs, the
 * partial file is discarded. The public overload builds an HttpClient whose connections go through
 * ConnectAsync, which tries resolved addresses one by one, and it puts a 30-minute deadline on the
 * whole transfer. The uninstallation record and exception at the top are plain data and exception
 * types with no logic here.
 */
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace VideoToObsidian.Setup;

internal sealed record UninstallationResult(
    bool CoreRemoved,
    bool ManagedMcpRemoved,
    bool VaultPreserved,
    bool WorkspacePreserved,
    bool FirefoxProfilePreserved,
    bool PrivateDataRemoved);

/// <summary>
/// Adds nothing to Exception but its own type, so callers can catch it apart from other failures.
/// </summary>
internal sealed class UninstallationSafetyException : Exception
{
    public UninstallationSafetyException(string message, Exception? innerException = null)
        : base(message, innerException)
    {
    }
}

internal static class VerifiedRangeDownload
{
    /// <summary>
    /// Resume points and every accepted size are multiples of this chunk, and it is part of the
    /// sidecar stamp, so changing it discards any partial download.
    /// </summary>
    internal const int ChunkBytes = 1024 * 1024;
    /// <summary>
    /// Upper bound on declared lengths, on received bytes and on the file checked by MatchesAsync.
    /// </summary>
    private const long MaximumBytes = 300L * 1024 * 1024;

    internal static async Task DownloadAsync(Uri source, string destination, string sha256, Action<string> report)
    {
        // Redirects are followed by hand in the inner overload so that each hop can be checked for
        // HTTPS, and every connection is routed through ConnectAsync.
        using var handler = new SocketsHttpHandler
        {
            UseCookies = false,
            ConnectTimeout = TimeSpan.FromSeconds(15),
            AllowAutoRedirect = false,
            ConnectCallback = ConnectAsync
        };
        // The per-request timeout is off; the 30-minute token below bounds the whole transfer
        // instead, including redirects and hash checks.
        using var client = new HttpClient(handler) { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
        using var deadline = new CancellationTokenSource(TimeSpan.FromMinutes(30));
        try
        {
            await DownloadAsync(client, source, destination, sha256, report, deadline.Token);
        }
        catch (OperationCanceledException) when (deadline.IsCancellationRequested)
        {
            // Only cancellation caused by the deadline becomes a timeout, and aligned chunks
            // already on disk stay there for the next call.
            throw new TimeoutException("组件下载超过 30 分钟，已停止；下次重试将继续已完成的分段。");
        }
    }

    internal static async Task DownloadAsync(
        HttpClient client,
        Uri source,
        string destination,
        string sha256,
        Action<string> report,
        CancellationToken cancellation = default)
    {
        // The stamp, such as "<hash>:1048576\n", ties the partial file to this hash and this chunk
        // size.
        var ranges = destination + ".ranges";
        var expectedStamp = $"{sha256}:{ChunkBytes}\n";
        // An already finished, stamped file with a matching hash is reused without any network
        // request.
        if (File.Exists(destination) && File.Exists(ranges) &&
            File.ReadAllText(ranges, Encoding.UTF8) == expectedStamp &&
            await MatchesAsync(destination, sha256, cancellation))
        {
            return;
        }
        // A missing or different stamp means the bytes on disk belong to another download, so they
        // are deleted before the new stamp is written.
        if (!File.Exists(ranges) || File.ReadAllText(ranges, Encoding.UTF8) != expectedStamp)
        {
            try { File.Delete(destination); } catch (FileNotFoundException) { }
            File.WriteAllText(ranges, expectedStamp, new UTF8Encoding(false));
        }
        try
        {
            FileStream? file = null;
            try
            {
                long? total = null;
                file = new FileStream(destination, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None, ChunkBytes, FileOptions.Asynchronous);
                var position = file.Length;
                // Only a non-empty, chunk-aligned length within the limit is kept: 3,145,728 bytes
                // (3 chunks) resumes at that offset, while 3,000,000 bytes left by a dropped
                // connection restarts from zero.
                if (position == 0 || position % ChunkBytes != 0 || position > MaximumBytes)
                {
                    position = 0;
                    file.SetLength(0);
                }
                file.Position = position;
                var buffer = new byte[ChunkBytes];
                var target = source;
                // Each redirect uses up one of five passes, and any other response either
                // completes the file or throws.
                for (int redirects = 0; redirects < 5; redirects++)
                {
                    using var request = new HttpRequestMessage(HttpMethod.Get, target);
                    // Requests an open-ended range from the resume offset; at offset 0 the server
                    // may instead answer 200 with the whole body.
                    request.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(position, null);
                    using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellation);
                    if ((int)response.StatusCode is 301 or 302 or 303 or 307 or 308)
                    {
                        // A relative Location is resolved against the original source URI, and any
                        // hop that is not HTTPS aborts the download.
                        target = response.Headers.Location!.IsAbsoluteUri ? response.Headers.Location : new Uri(source, response.Headers.Location);
                        if (target.Scheme != Uri.UriSchemeHttps)
                        {
                            throw new InvalidOperationException("组件下载跳转到了非 HTTPS 地址。");
                        }
                        continue;
                    }
                    // Resuming needs 206, because a 200 would resend the file from its start and
                    // that data would be appended after the existing chunks.
                    if (position > 0 && response.StatusCode != System.Net.HttpStatusCode.PartialContent)
                    {
                        throw new InvalidOperationException("下载源未返回有效的断点数据段。");
                    }
                    long? remaining = response.Content.Headers.ContentLength;
                    if (response.StatusCode == System.Net.HttpStatusCode.PartialContent)
                    {
                        var range = response.Content.Headers.ContentRange;
                        // The returned range must start exactly at the resume offset and must
                        // state the full length.
                        if (range == null || range.Unit != "bytes" || !range.HasRange || range.From != position || !range.HasLength)
                        {
                            throw new InvalidOperationException("下载源返回了无法验证的数据范围。");
                        }
                        // The total must be between 1 byte and 300 MiB. A range that ends at the
                        // last byte needs a total that is a chunk multiple, and a range that ends
                        // earlier must end on a chunk boundary, so whatever gets written leaves
                        // the file aligned.
                        if (range.Length == 0 || range.Length > MaximumBytes || (range.To == range.Length - 1 && range.Length % ChunkBytes != 0) || (range.To != range.Length - 1 && (range.To + 1) % ChunkBytes != 0))
                        {
                            throw new InvalidOperationException("下载源返回的数据范围不符合完整性边界。");
                        }
                        total = range.Length;
                    }
                    else if (remaining == null || remaining <= 0 || remaining > MaximumBytes || remaining.Value % ChunkBytes != 0)
                    {
                        // Without 206 the body is the whole file, so its Content-Length must
                        // itself be a positive chunk multiple within the limit.
                        throw new InvalidOperationException("下载源未返回有效的完整性数据段。");
                    }
                    await using var content = await response.Content.ReadAsStreamAsync(cancellation);
                    int read;
                    while ((read = await content.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellation)) > 0)
                    {
                        // When no Content-Length was sent, remaining is null and the first
                        // comparison is false, so only the size limit applies.
                        if (remaining < read || position + read > MaximumBytes)
                        {
                            throw new InvalidOperationException("下载内容超过已声明的接收范围或安全大小限制。");
                        }
                        await file.WriteAsync(buffer.AsMemory(0, read), cancellation);
                        position += read;
                        remaining -= read;
                        // With a Content-Range, completion is judged against the total length, and
                        // a short partial range falls out of the loop to the early-close error
                        // below.
                        if (total != null)
                        {
                            if (position < total.Value)
                            {
                                continue;
                            }
                            if (position % ChunkBytes != 0 && position != total.Value || remaining != 0)
                            {
                                throw new InvalidOperationException("下载内容与完整性数据段大小不一致。");
                            }
                            // The stream is flushed and closed before hashing because MatchesAsync
                            // reopens the file, and file is set to null so that finally does not
                            // dispose it again.
                            await file.FlushAsync(cancellation);
                            await file.DisposeAsync();
                            file = null;
                            cancellation.ThrowIfCancellationRequested();
                            if (!await MatchesAsync(destination, sha256, cancellation))
                            {
                                // On a hash mismatch both the file and the stamp are removed, so
                                // the next call starts from scratch.
                                try { File.Delete(destination); } catch (FileNotFoundException) { }
                                try { File.Delete(ranges); } catch (FileNotFoundException) { }
                                throw new InvalidOperationException("下载内容没有通过 SHA-256 校验。");
                            }
                            report("组件校验完成。");
                            return;
                        }
                        // For a 200 response, using up the declared length finishes the file and
                        // runs the same verification.
                        if (remaining == 0)
                        {
                            if (position % ChunkBytes != 0)
                            {
                                throw new InvalidOperationException("下载内容与完整性数据段大小不一致。");
                            }
                            await file.FlushAsync(cancellation);
                            await file.DisposeAsync();
                            file = null;
                            cancellation.ThrowIfCancellationRequested();
                            if (!await MatchesAsync(destination, sha256, cancellation))
                            {
                                try { File.Delete(destination); } catch (FileNotFoundException) { }
                                try { File.Delete(ranges); } catch (FileNotFoundException) { }
                                throw new InvalidOperationException("下载内容没有通过 SHA-256 校验。");
                            }
                            report("组件校验完成。");
                            return;
                        }
                    }
                    // The body ended before the expected length, and the aligned chunks written so
                    // far are kept for a resume.
                    throw new InvalidOperationException("下载连接提前关闭；下次重试将从已校验的数据段继续。");
                }
                throw new InvalidOperationException("下载重定向次数过多；下次重试将继续已校验的完整分段。");
            }
            finally
            {
                if (file != null)
                {
                    await file.DisposeAsync();
                }
            }

        }
        catch (IOException exception)
        {
            // Disk errors are rewrapped with advice about permissions and free space.
            throw new InvalidOperationException("无法写入断点续传的临时组件；请检查磁盘权限和剩余空间。", exception);
        }
    }

    /// <summary>
    /// Empty or over-limit files fail without being hashed, and the hex comparison ignores case.
    /// </summary>
    private static async Task<bool> MatchesAsync(string path, string expected, CancellationToken token)
    {
        await using var file = File.OpenRead(path);
        var length = file.Length;
        if (length <= 0 || length > MaximumBytes)
        {
            return false;
        }
        var hash = await SHA256.HashDataAsync(file, token);
        return Convert.ToHexString(hash).Equals(expected, StringComparison.OrdinalIgnoreCase);
    }

    private static async ValueTask<Stream> ConnectAsync(SocketsHttpConnectionContext context, CancellationToken cancellation)
    {
        var addresses = await System.Net.Dns.GetHostAddressesAsync(context.DnsEndPoint.Host, cancellation);
        // Addresses are tried with IPv4 first, because OrderBy puts false keys before true and
        // keeps ties in resolver order.
        var ordered = addresses.OrderBy(a => a.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork);
        Exception? failure = null;
        foreach (var address in ordered)
        {
            var socket = new System.Net.Sockets.Socket(address.AddressFamily, System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp);
            using var attempt = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            // Each address gets its own 10 seconds, linked to the caller's token.
            attempt.CancelAfter(TimeSpan.FromSeconds(10));
            try
            {
                try
                {
                    await socket.ConnectAsync(address, context.DnsEndPoint.Port, attempt.Token);
                }
                catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
                {
                    // A per-address timeout becomes a TimeoutException so that it is recorded and
                    // the next address is tried, while caller cancellation passes through
                    // unchanged.
                    throw new TimeoutException($"连接候选地址 {address} 超时。");
                }
                return new System.Net.Sockets.NetworkStream(socket, ownsSocket: true);
            }
            catch (Exception exception)
            {
                failure = exception;
                socket.Dispose();
                // Caller cancellation stops the search, and any other failure moves on to the next
                // address.
                if (cancellation.IsCancellationRequested)
                {
                    throw;
                }
            }
        }
        // Rethrows the last address failure, or reports that DNS returned no addresses.
        throw failure ?? new InvalidOperationException($"没有可用的 DNS 地址可以连接目标 {context.DnsEndPoint.Host}。");
    }
}
