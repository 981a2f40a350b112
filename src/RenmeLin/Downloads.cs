using System.Diagnostics;
using System.IO.Compression;
using System.Net;

namespace RenmeLin;

/// <summary>A file being downloaded, or one that already finished.</summary>
public sealed class DlJob
{
    public string id { get; set; } = Guid.NewGuid().ToString("N")[..10];
    public string order { get; set; } = "";
    public string product { get; set; } = "";
    public string name { get; set; } = "";
    public string version { get; set; } = "";
    public string url { get; set; } = "";
    public string file { get; set; } = "";
    public string path { get; set; } = "";
    public string sha256 { get; set; } = "";
    public long size { get; set; }
    public long done { get; set; }
    /// <summary>queued · running · paused · verifying · done · failed</summary>
    public string state { get; set; } = "queued";
    public bool verified { get; set; }
    public string error { get; set; } = "";
    public long started { get; set; } = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    public long finished { get; set; }
    public double speed { get; set; }
    /// <summary>Where an extracted zip was unpacked.</summary>
    public string extracted { get; set; } = "";
    public string color { get; set; } = "";
    public string thumb { get; set; } = "";
}

/// <summary>
/// The download manager — the part that stops you having to re-download a 2 GB operating system.
///
/// Every transfer is a resumable .part file: if the app closes mid-way, or your connection drops,
/// the next attempt continues from where it stopped instead of starting over. Finished files are
/// checked against the SHA-256 the store publishes for them; if the hash is wrong the file is
/// deleted rather than handed over looking fine. Two run at a time — more just fights itself for
/// bandwidth — and you can pause, resume or remove any of them.
/// </summary>
public sealed class Downloads
{
    /// <summary>
    /// No timeout, because a large file can take longer than any fixed limit; cancellation goes
    /// through the per-job tokens instead.
    /// </summary>
    static readonly HttpClient Http = new(new HttpClientHandler { AutomaticDecompression = DecompressionMethods.None, AllowAutoRedirect = true })
    {
        Timeout = Timeout.InfiniteTimeSpan,
    };
    static Downloads() => Http.DefaultRequestHeaders.UserAgent.ParseAdd("RenmeLinDesktop/" + Program.Version + " (Windows)");

    readonly List<DlJob> _jobs;
    readonly bool _persist;
    readonly Dictionary<string, CancellationTokenSource> _run = new();
    readonly object _gate = new();

    public Downloads(bool persist = true)
    {
        _persist = persist;
        _jobs = persist ? Store.LoadJson("downloads.json", new List<DlJob>()) : new();
        // Nothing was actually running if the app died — show those as paused, so Resume works.
        foreach (var j in _jobs) if (j.state is "running" or "verifying") j.state = "paused";
    }

    /// <summary>Where finished downloads go — set by the shell once it knows the folder setting.</summary>
    public Func<string>? Folder;
    public event Action? Changed;
    public event Action<DlJob>? Finished;

    public List<DlJob> List() { lock (_gate) return _jobs.OrderByDescending(j => j.started).ToList(); }
    public DlJob? Get(string id) { lock (_gate) return _jobs.FirstOrDefault(j => j.id == id); }
    public DlJob? ForOrder(string order)
    {
        lock (_gate) return _jobs.Where(j => j.order == order).OrderByDescending(j => j.started).FirstOrDefault();
    }
    void Save()
    {
        if (!_persist) return;
        // Only the newest 200 jobs are written; the oldest beyond that are not kept across
        // restarts.
        lock (_gate) Store.WriteJson("downloads.json", _jobs.Skip(_jobs.Count - 200).ToList());
    }

    void Fire() { Save(); Changed?.Invoke(); }

    static string Safe(string s)
    {
        foreach (var c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '-');
        // A name that is empty or all spaces becomes "download" so the path still has a file or
        // folder name.
        return string.IsNullOrWhiteSpace(s) ? "download" : s.Trim();
    }

    public DlJob Add(string order, string product, string name, string version,
                     string url, string file, long size, string sha, string color, string thumb)
    {
        lock (_gate)
        {
            // Same build already queued or done — hand back the existing job instead of doubling up.
            var existing = _jobs.FirstOrDefault(j => j.order == order && j.product == product && j.version == version && j.state != "failed");
            if (existing is not null)
            {
                // Resume takes the same lock again from inside this one; the lock object allows
                // re-entry on the same thread.
                if (existing.state is "paused" or "queued") { Resume(existing.id); }
                return existing;
            }
            var dir = Path.Combine(Folder?.Invoke() ?? Store.DefaultDownloads, Safe(name));
            var job = new DlJob
            {
                order = order, product = product, name = name, version = version, url = url,
                file = Safe(file), size = size, sha256 = (sha ?? "").ToLowerInvariant(),
                color = color, thumb = thumb,
                path = Path.Combine(dir, Safe(file))
            };
            _jobs.Add(job);
            Fire();
            Pump();
            return job;
        }
    }

    /// <summary>
    /// Start queued jobs until two are running.
    /// </summary>
    void Pump()
    {
        lock (_gate)
        {
            // At most two transfers run at once; a job counts as running from the moment its token
            // is registered here, before any bytes arrive.
            while (_run.Count < 2)
            {
                var j = _jobs.Where(j => j.state == "queued").OrderBy(j => j.started).FirstOrDefault();
                if (j is null) return;
                var cts = new CancellationTokenSource();
                _run[j.id] = cts;
                // Saved now, so a restart finds it running and shows it paused.
                j.state = "running"; j.error = ""; Save();
                // Not awaited: the lock is held only to pick and register jobs, and Run reports
                // back through its finally block.
                _ = Run(j, cts.Token);
            }
        }
    }
    public void Pause(string id)
    {
        lock (_gate)
        {
            // A running job is only signalled here; its state becomes paused when Run catches the
            // cancellation.
            if (_run.TryGetValue(id, out var cts)) cts.Cancel();
            else { var j = Get(id); if (j is not null && j.state == "queued") j.state = "paused"; }
        }
        Fire();
    }
    public void Resume(string id)
    {
        var j = Get(id);
        // Paused, queued and failed jobs can be requeued; the others are left alone.
        if (j is null || j.state is "running" or "done" or "verifying") return;
        j.state = "queued"; j.error = ""; Fire(); Pump();
    }
    public void Remove(string id, bool deleteFile)
    {
        // Cancels any live transfer first so its handle on the .part file is closing before the
        // delete is attempted.
        Pause(id);
        lock (_gate)
        {
            var j = _jobs.FirstOrDefault(x => x.id == id);
            if (j is null) return;
            try { File.Delete(j.path + ".part"); } catch { }
            if (deleteFile) try { File.Delete(j.path); } catch { }
            _jobs.Remove(j);
        }
        Fire();
    }

    async Task Run(DlJob j, CancellationToken ct)
    {
        var part = j.path + ".part";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(j.path)!);
            long have = File.Exists(part) ? new FileInfo(part).Length : 0;
            using var req = new HttpRequestMessage(HttpMethod.Get, j.url);
            if (have > 0) req.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(have, null);

            using var res = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
            // 416 means the held offset lies past the end of what the server now serves, so the
            // partial file cannot be continued and is discarded before failing.
            if (res.StatusCode == System.Net.HttpStatusCode.RequestedRangeNotSatisfiable)
            { have = 0; File.Delete(part); throw new IOException("The file changed on the store — starting over."); }
            if (!res.IsSuccessStatusCode)
                throw new IOException(res.StatusCode == System.Net.HttpStatusCode.NotFound
                    ? "The store no longer offers this download — open the order page for a current link."
                    : $"The store answered {(int)res.StatusCode}.");
            // An HTML page with a success code would otherwise be saved and, when no hash is
            // known, renamed as the finished file.
            if (res.Content.Headers.ContentType?.MediaType == "text/html")
                throw new IOException("The store sent a page instead of the file — the link may have expired. Refresh the library and try again.");

            // A server may ignore the Range header and answer 200 with the whole file; only a 206
            // with bytes already on disk means appending, otherwise the .part is rewritten from
            // zero.
            bool appending = res.StatusCode == System.Net.HttpStatusCode.PartialContent && have > 0;
            if (!appending) have = 0;
            // Content-Range carries the full length on a 206; on a 200 the body length is the
            // whole file. For a 206 without it, a 300-byte body after 700 held bytes gives 1000.
            long total = res.Content.Headers.ContentRange?.Length ?? (res.Content.Headers.ContentLength ?? 0) + have;
            if (total > 0) j.size = total;
            j.done = have;

            using var src = await res.Content.ReadAsStreamAsync(ct);
            using (var dst = new FileStream(part, appending ? FileMode.Append : FileMode.Create,
                                                  FileAccess.Write, FileShare.None, 64 * 1024))
            {
                var buf = new byte[64 * 1024];
                var sw = Stopwatch.StartNew();
                long chunk = 0, lastMs = 0;
                int read;
                while ((read = await src.ReadAsync(buf, ct)) > 0)
                {
                    await dst.WriteAsync(buf.AsMemory(0, read), ct);
                    j.done += read;
                    chunk += read;
                    if (sw.ElapsedMilliseconds - lastMs > 400)
                    {
                        // Bytes per second over the last interval of just over 400 ms; the 0.4 s
                        // floor keeps the divisor from reaching zero.
                        j.speed = chunk / Math.Max(0.4, (sw.ElapsedMilliseconds - lastMs) / 1000.0);
                        chunk = 0; lastMs = sw.ElapsedMilliseconds;
                        Changed?.Invoke();
                    }
                }
            }

            // The store tells us exactly what the file should hash to. Check before calling it done.
            j.state = "verifying"; j.speed = 0; Changed?.Invoke();
            // Size is checked before hashing so a short file reads as resumable instead of being
            // deleted by a hash mismatch.
            if (j.size > 0 && new FileInfo(part).Length != j.size)
                throw new IOException("The download ended early — press Resume to continue.");
            // Only a full 64-character hex digest is checked; an empty or malformed hash leaves
            // the file unverified but still completes it.
            if (j.sha256.Length == 64)
            {
                string got;
                using (var fs = File.OpenRead(part))
                    got = Convert.ToHexString(await System.Security.Cryptography.SHA256.HashDataAsync(fs, ct)).ToLowerInvariant();
                if (got != j.sha256)
                { File.Delete(part); throw new IOException("The file failed its SHA-256 check and was deleted — download it again."); }
                j.verified = true;
            }

            // The .part name is kept until every check passes, so a file at the final path has
            // always passed the size and hash checks that applied.
            File.Move(part, j.path, overwrite: true);
            j.state = "done"; j.finished = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            Finished?.Invoke(j);
        }
        catch (OperationCanceledException) { j.state = "paused"; j.speed = 0; }
        catch (Exception e) { j.state = "failed"; j.speed = 0; j.error = e.Message; }
        finally
        {
            // The slot is freed before Pump runs, so the next queued job can take it. A job removed
            // while running deletes its .part here, once the file is closed.
            lock (_gate) { _run.Remove(j.id); if (!_jobs.Contains(j)) try { File.Delete(part); } catch { } }
            Fire();
            Pump();
        }
    }

    /// <summary>Unpack a finished zip next to itself, and return where it went.</summary>
    public string Extract(string id)
    {
        var j = Get(id);
        if (j is null || j.state != "done" || !File.Exists(j.path))
            throw new IOException("The file isn't on this PC any more.");
        if (!j.path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            throw new IOException("Only .zip files can be extracted here — open the folder instead.");
        // The archive is unpacked into a folder named from product name and version beside the
        // zip; existing files with the same names are overwritten.
        var dir = Path.Combine(Path.GetDirectoryName(j.path)!, Safe(j.name + " " + j.version));
        Directory.CreateDirectory(dir);
        // The trailing separator matters: without it a sibling folder whose name merely begins
        // with the same text would pass the prefix check.
        var wall = Path.GetFullPath(dir) + Path.DirectorySeparatorChar;
        using (var zip = System.IO.Compression.ZipFile.OpenRead(j.path))
            foreach (var e in zip.Entries)
            {
                // Each entry name is resolved against the extraction folder; any entry whose full
                // path does not start with that folder plus a separator (for example "../x" or an
                // absolute path) is skipped rather than written outside it.
                var dest = Path.GetFullPath(Path.Combine(dir, e.FullName));
                if (!dest.StartsWith(wall, StringComparison.OrdinalIgnoreCase)) continue;
                if (e.FullName.EndsWith('/') || e.FullName.EndsWith('\\')) Directory.CreateDirectory(dest);
                else { Directory.CreateDirectory(Path.GetDirectoryName(dest)!); e.ExtractToFile(dest, overwrite: true); }
            }
        j.extracted = dir;
        Fire();
        return dir;
    }

    public void CancelAll()
    {
        lock (_gate) { foreach (var cts in _run.Values) cts.Cancel(); }
    }
}
