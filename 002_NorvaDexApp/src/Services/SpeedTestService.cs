using System.Diagnostics;

namespace NorvaDex.App.Services;

/// <summary>
/// A basic bandwidth test run against the gateway's test HTTP listener
/// (port 8790), which is reached through the tunnel itself.
///
/// The server exposes two endpoints:
/// - /download?size_mb=N          - streams N MiB.
/// - /upload             (POST)    - reads and discards the request body.
///
/// Each direction runs several parallel streams (<see cref="ParallelStreams"/>)
/// for <see cref="TestDuration"/>, and their throughput is added up into one
/// number per direction. Download is measured first, then upload.
/// </summary>
public class SpeedTestService
{
    /// <summary>
    /// Streams per direction. Throughput from all of them is summed into one counter, updated with
    /// Interlocked because streams add concurrently.
    /// </summary>
    private const int ParallelStreams = 4;

    /// <summary>
    /// Size requested per download stream. The test deadline, not this size,
    /// is what normally ends each stream.
    /// </summary>
    private const int StreamCapMb = 500;

    /// <summary>
    /// Size of the body sent with each upload request.
    /// </summary>
    private const int UploadChunkMb = 4;

    // One HttpClient for the whole test, shared by every parallel stream and
    // both directions.
    private static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };
    private static readonly TimeSpan TestDuration = TimeSpan.FromSeconds(8);

    public async Task<SpeedTestResult> RunAsync(string gatewayIp, CancellationToken ct = default)
    {
        // The directions run one after the other so they don't compete for the link; total run
        // time is about twice TestDuration.
        double downloadMbps = await MeasureDownloadAsync(gatewayIp, ct);
        double uploadMbps = await MeasureUploadAsync(gatewayIp, ct);
        return new SpeedTestResult(downloadMbps, uploadMbps);
    }

    private static async Task<double> MeasureDownloadAsync(string gatewayIp, CancellationToken ct)
    {
        long totalBytes = 0;
        using var timeCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeCts.CancelAfter(TestDuration);
        var timeToken = timeCts.Token;

        var sw = Stopwatch.StartNew();
        await Task.WhenAll(Enumerable.Range(0, ParallelStreams).Select(async _ =>
        {
            try
            {
                // Each stream reads until the test deadline fires or the
                // response ends.
                using var response = await Http.GetAsync(
                    $"http://{gatewayIp}:8790/download?size_mb={StreamCapMb}",
                    HttpCompletionOption.ResponseHeadersRead,
                    timeToken);
                response.EnsureSuccessStatusCode();

                using var stream = await response.Content.ReadAsStreamAsync(timeToken);
                var buffer = new byte[64 * 1024];
                while (true)
                {
                    int read;
                    try
                    {
                        read = await stream.ReadAsync(buffer, timeToken);
                    }
                    catch (Exception) when (timeToken.IsCancellationRequested)
                    {
                        break; // The operation was canceled - time is up, not an error.
                    }
                    // A zero read means the server ended the response before the deadline; the
                    // stream stops early and the others keep running.
                    if (read <= 0) break;
                    Interlocked.Add(ref totalBytes, read);
                }
            }
            catch (Exception) when (timeToken.IsCancellationRequested)
            {
                // The deadline fired outside the read loop (e.g. mid-connect) -
                // that ends the stream, it isn't a test failure.
            }
        }));
        sw.Stop();

        // A caller cancellation also cancels the linked deadline token, so the stream catches
        // swallow it; this rethrows it rather than report a partial result.
        ct.ThrowIfCancellationRequested();
        // The clock includes connection setup and the tail after the deadline, so the rate is
        // bytes over wall time across all streams together; 100,000,000 bytes in 8 s gives 100
        // Mbps.
        return BytesToMbps(totalBytes, sw.Elapsed);
    }

    private static async Task<double> MeasureUploadAsync(string gatewayIp, CancellationToken ct)
    {
        long totalBytes = 0;
        using var timeCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeCts.CancelAfter(TestDuration);
        var timeToken = timeCts.Token;

        // One random buffer is reused by every POST on every stream; it is only read, never
        // written, after filling.
        var chunk = new byte[UploadChunkMb * 1024 * 1024];
        Random.Shared.NextBytes(chunk);

        var sw = Stopwatch.StartNew();
        await Task.WhenAll(Enumerable.Range(0, ParallelStreams).Select(async _ =>
        {
            // Each iteration is a separate POST; its body counts as it is sent, so a POST cut off
            // by the deadline still counts what went out. Every response is disposed immediately.
            try
            {
                while (!timeToken.IsCancellationRequested)
                {
                    using var content = new SentCountingContent(chunk, sent => Interlocked.Add(ref totalBytes, sent));
                    using var response = await Http.PostAsync(
                        $"http://{gatewayIp}:8790/upload",
                        content,
                        timeToken);
                    response.EnsureSuccessStatusCode();
                }
            }
            catch (Exception) when (timeToken.IsCancellationRequested)
            {
            }
        }));
        sw.Stop();

        // A caller cancellation also fires the deadline token, so the per-stream catch swallows
        // it; this rethrows it instead of returning a partial figure.
        ct.ThrowIfCancellationRequested();
        return BytesToMbps(totalBytes, sw.Elapsed);
    }

    /// <summary>An upload body written in 64 KiB pieces, each reported once the connection took it.</summary>
    private sealed class SentCountingContent(byte[] body, Action<int> sent) : HttpContent
    {
        protected override async Task SerializeToStreamAsync(Stream stream, System.Net.TransportContext? context)
        {
            for (var offset = 0; offset < body.Length; offset += 64 * 1024)
            {
                var count = Math.Min(64 * 1024, body.Length - offset);
                await stream.WriteAsync(body.AsMemory(offset, count));
                sent(count);
            }
        }

        protected override bool TryComputeLength(out long length)
        {
            length = body.Length;
            return true;
        }
    }

    private static double BytesToMbps(long bytes, TimeSpan elapsed)
    {
        // Guards the division when no time elapsed; a zero total also yields 0.
        if (elapsed.TotalSeconds <= 0) return 0;
        // Megabits are decimal (10^6) while sizes sent are in MiB: 4 MiB is 33.55 megabits.
        return (bytes * 8.0) / elapsed.TotalSeconds / 1_000_000.0;
    }
}
