/*
 * Downloads every item of a patch plan in parallel, writing each to a temporary file beside its
 * target, moving it into place and stamping its last-write time. A semaphore caps how many
 * downloads run at once, and the loop waits for a free slot before starting each task. Worker
 * tasks share byte and file counters that are updated atomically and published through a throttled
 * progress reporter. Each item runs under RetryPolicy, and a failed attempt's bytes are taken back
 * out of the shared total. Cancellation stops both the scheduling loop and the streaming of each
 * file.
 */
using System.Net.Http;
using FendeLin.Core.Patching;
using FendeLin.Core.Utils;

namespace FendeLin.Core.Download
{
    public sealed class HttpDownloader
    {
        private readonly HttpClient _http;

        private readonly int _maxConcurrency;
        private readonly int _bufferBytes;
        private readonly int _retryCount;

        public HttpDownloader(HttpClient http, int maxConcurrency, int bufferBytes, int retryCount)
        {
            _http = http;
            // Out-of-range settings are clamped rather than rejected: concurrency 0 becomes 1 and
            // 100 becomes 32, a 4 KB buffer becomes 16,384 bytes, and a retry count of -1 becomes
            // 0.
            _maxConcurrency = Math.Clamp(maxConcurrency, 1, 32);
            _bufferBytes = Math.Clamp(bufferBytes, 16 * 1024, 1024 * 1024);
            _retryCount = Math.Clamp(retryCount, 0, 20);
        }

        public async Task DownloadAndApplyAsync(
            List<PatchItem> plan,
            IProgress<DownloadProgress> progress,
            CancellationToken ct)
        {
            if (plan == null || plan.Count == 0)
                return;

            // The total is the sum of the declared sizes, with negative sizes counted as 0, so
            // BytesDone can end above or below it.
            long bytesTotal = 0;
            foreach (var p in plan)
                bytesTotal += Math.Max(0, p.SizeBytes);

            long bytesDone = 0;
            int filesDone = 0;

            DateTime lastReport = DateTime.UtcNow;

            // Reports are dropped unless 120 ms have passed since the last one; the forced calls
            // at the start and the end make sure the first and final states always reach the UI.
            void ReportStatus(bool force = false)
            {
                var now = DateTime.UtcNow;
                if (!force)
                {
                    // throttle UI updates
                    if ((now - lastReport).TotalMilliseconds < 120)
                        return;
                }
                lastReport = now;

                // The counters are read atomically because worker tasks change them concurrently.
                progress.Report(new DownloadProgress(
                    FilesDone: Volatile.Read(ref filesDone),
                    FilesTotal: plan.Count,
                    BytesDone: Interlocked.Read(ref bytesDone),
                    BytesTotal: bytesTotal));
            }

            using var sem = new SemaphoreSlim(_maxConcurrency, _maxConcurrency);
            var tasks = new List<Task>(plan.Count);

            ReportStatus(force: true);

            foreach (var item in plan)
            {
                ct.ThrowIfCancellationRequested();
                // Waiting here means a new task is created only when a running one frees its slot.
                await sem.WaitAsync(ct);

                tasks.Add(Task.Run(async () =>
                {
                    try
                    {
                        // For example, if a first attempt adds 40,000 bytes and then fails, the
                        // next attempt subtracts 40,000 before it starts streaming.
                        long itemBytes = 0;
                        await RetryPolicy.ExecuteAsync(
                            () =>
                            {
                                // a retry starts the file again, so the failed attempt's bytes no longer count
                                Interlocked.Add(ref bytesDone, -itemBytes);
                                itemBytes = 0;
                                return DownloadOneAsync(item, ct, delta =>
                                {
                                    itemBytes += delta;
                                    Interlocked.Add(ref bytesDone, delta);
                                    ReportStatus();
                                });
                            },
                            ct,
                            _retryCount,
                            300);

                        // A file counts as done only once the retry policy finishes without
                        // throwing.
                        Interlocked.Increment(ref filesDone);
                        ReportStatus();
                    }
                    finally
                    {
                        // The slot is freed even when the item fails after all its retries.
                        sem.Release();
                    }
                }, ct));
            }

            // WhenAll rethrows if any item failed; the final forced report runs only on success.
            await Task.WhenAll(tasks);
            ReportStatus(force: true);
        }

        private async Task DownloadOneAsync(PatchItem item, CancellationToken ct, Action<int> onBytes)
        {
            // The null-forgiving operator assumes LocalPath includes a directory part.
            Directory.CreateDirectory(Path.GetDirectoryName(item.LocalPath)!);

            // .ra_tmp never collides with the final path
            var tempPath = item.LocalPath + ".ra_tmp";
            // Clears a leftover temp file from an earlier attempt; FileMode.Create below also
            // truncates it.
            TryDeleteNoThrow(tempPath);

            using var req = new HttpRequestMessage(HttpMethod.Get, item.DownloadUrl);
            // ResponseHeadersRead returns once the headers arrive, so the body is streamed through
            // the buffer rather than held in memory whole.
            using var res = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
            res.EnsureSuccessStatusCode();

            await using var remote = await res.Content.ReadAsStreamAsync(ct);
            await using (var fs = new FileStream(
                tempPath,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None,
                bufferSize: _bufferBytes,
                useAsync: true))
            {
                var buffer = new byte[_bufferBytes];

                while (true)
                {
                    ct.ThrowIfCancellationRequested();

                    var read = await remote.ReadAsync(buffer.AsMemory(0, buffer.Length), ct);
                    // A read of 0 means the response body has ended.
                    if (read <= 0)
                        break;

                    await fs.WriteAsync(buffer.AsMemory(0, read), ct);
                    onBytes(read);
                }

                // The stream is flushed and closed before the move, so the file is complete when
                // it is renamed.
                await fs.FlushAsync(ct);
            }

            // The target appears only once the file is complete, replacing any existing copy.
            File.Move(tempPath, item.LocalPath, overwrite: true);
            // The timestamp is applied after the move so it lands on the final file.
            File.SetLastWriteTimeUtc(item.LocalPath, item.TimestampUtc);
        }

        private static void TryDeleteNoThrow(string path)
        {
            // Any failure is ignored; the later Create mode handles a file that is still present.
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }
    }

    /// <summary>
    /// Snapshot passed to IProgress; file counts and byte counts are tracked separately.
    /// </summary>
    public sealed record DownloadProgress(int FilesDone, int FilesTotal, long BytesDone, long BytesTotal);
}
