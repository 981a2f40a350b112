/*
 * Tests the rules under the jobs: how Api turns replies into errors, how Detect finds a store's
 * API, how the cart and the watcher handle failures, and how Downloads resumes, verifies, queues,
 * restores and extracts. Local Fake servers return chosen status codes and bodies for each path,
 * and Until polls until background work reaches a final state.
 */
using System.IO.Compression;
using System.Net;
using System.Text;

namespace RenmeLin.Tests;

/// <summary>The rules, branches and error paths that the jobs rest on.</summary>
public class RuleTests {
    /// <summary>
    /// Checks done every 50 ms and throws TimeoutException once 30 seconds have passed without it
    /// becoming true.
    /// </summary>
    static async Task Until(Func<bool> done) {
        for (var until = DateTime.UtcNow.AddSeconds(30); !done(); await Task.Delay(50))
            if (DateTime.UtcNow > until) throw new TimeoutException();
    }

    /// <summary>
    /// Asserts that Api.Get throws ApiError for path and returns the error, so its fields can be
    /// checked.
    /// </summary>
    static async Task<Api.ApiError> Fails(Api api, string path) => await Assert.ThrowsAsync<Api.ApiError>(() => api.Get(path));

    [Fact]
    public async Task ApiCall_ErrorsCarryMsgAndKind_PendingReturns_PagesGetWording() {
        // Each path gets a different reply shape: a JSON error with a message, ok:false with no
        // message, a pending reply, an HTML error page, and an HTML 404 for anything else.
        using var fake = new Fake(c => {
            switch (c.Request.Url!.AbsolutePath) {
                case "/api/v2/fail": Fake.Send(c, 400, """{"ok":false,"msg":"Nope","code":"x"}"""); break;
                case "/api/v2/soft": Fake.Send(c, 200, """{"ok":false}"""); break;
                case "/api/v2/pending": Fake.Send(c, 200, """{"ok":false,"pending":true}"""); break;
                case "/api/v2/page": Fake.Send(c, 500, Encoding.UTF8.GetBytes("<html>oops</html>"), "text/html"); break;
                default: Fake.Send(c, 404, Encoding.UTF8.GetBytes("<html>no</html>"), "text/html"); break;
            }
        });
        // The base ends in a slash and the paths below are given both with and without a leading
        // slash, so both forms must reach the same API path.
        var api = new Api(fake.Base + "/", null);
        var e = await Fails(api, "/fail");
        // The HTTP status, the reply's msg and its code are carried as Code, Message and Kind.
        Assert.Equal((400, "Nope", "x"), (e.Code, e.Message, e.Kind));
        // ok:false with no msg still fails, even with status 200, and the wording names the
        // status.
        Assert.Equal("Request failed (200).", (await Fails(api, "soft")).Message);
        // A pending reply is returned instead of thrown, so callers can keep polling.
        Assert.True((bool)(await api.Get("pending"))["pending"]!);
        Assert.Equal("Request failed (500).", (await Fails(api, "page")).Message);
        // A 404 is worded as the address not offering the app API.
        Assert.Equal("This address doesn't offer the store app API.", (await Fails(api, "none")).Message);
        Assert.StartsWith("No store is set", (await Fails(new Api("", null), "store")).Message);
    }

    [Fact]
    public async Task ApiDetect_ChecksInput_TriesCandidates_SkipsApiBelow2() {
        Assert.StartsWith("Enter your store's address", (await Api.Detect("  ")).Error);
        Assert.StartsWith("That isn't a web address", (await Api.Detect("not an address")).Error);
        // The /shop candidate answers with api 1 and every other path answers with api 2 and the
        // name Root.
        using var old = new Fake(c => Fake.Send(c, 200, c.Request.Url!.AbsolutePath == "/shop/api/v2/store" ? """{"api":1}""" : """{"ok":true,"api":2,"name":"Root"}"""));
        var found = await Api.Detect(old.Base + "/shop/api/v2/products");
        // Detect is given a deep URL under /shop; it skips the /shop candidate for being below api
        // 2 and settles on the root.
        Assert.Equal(old.Base, found.Base);
        Assert.Equal("Root", found.Info!["name"]!.ToString());
        using var none = new Fake(c => Fake.Send(c, 404, "{}"));
        var err = (await Api.Detect(none.Base + "/shop/index.php")).Error!;
        // When no candidate answers, the error lists each one it tried, the deeper path first.
        Assert.Contains("(tried 127.0.0.1/shop, 127.0.0.1).", err);
        Assert.EndsWith("This address doesn't offer the store app API.", err);
    }

    [Fact]
    public async Task Cart_EmptyQuotedLocally_StoreErrorInQuote() {
        // Every request to this store fails with 400 and a message.
        using var fake = new Fake(c => Fake.Send(c, 400, """{"ok":false,"msg":"No such product."}"""));
        using var s = new Session();
        s.C.Prefs.Base = fake.Base;
        // The empty cart is quoted as free even though the store fails every call, so no request
        // is needed for it.
        var empty = await s.Ok("cart.quote");
        Assert.True(empty.GetProperty("free").GetBoolean());
        var q = await s.Ok("cart.add", new { product = "gone", tier = "", name = "Gone" });
        // The store's error goes into the quote's error field instead of failing cart.add.
        Assert.Equal("No such product.", q.GetProperty("error").GetString());
    }

    [Fact]
    public async Task Watch_PriceDropOnceThenOnlyLower_401SignsOut() {
        using var store = new StoreServer();
        using var s = new Session();
        await s.Connect(store);
        await s.Ok("wish.toggle", new { id = "p4", slug = "tangram-tides", name = "Tangram Tides", color = "", price = 4.99 });
        int Drops() => s.C.Prefs.Notices.Count(n => n.kind == "price");
        // Prices traced in order: 4.99 to 2.99 raises one notice; 2.99 again adds none; a rise to
        // 3.49 adds none; 1.99, below the last noticed price, raises a second one.
        foreach (var (price, drops) in new[] { ("2.99", 1), ("2.99", 1), ("3.49", 1), ("1.99", 2) }) {
            // The lazy, single-line match runs from "p4" to the first price after it, so only that
            // product's price is changed.
            store.Edit(c => System.Text.RegularExpressions.Regex.Replace(c, "(\"p4\".*?\"price\": )[0-9.]+", "${1}" + price, System.Text.RegularExpressions.RegexOptions.Singleline));
            await s.C.Watch();
            Assert.Equal(drops, Drops());
        }
        await s.SignIn();
        // The token is ended on the store directly, without the client knowing.
        var revoke = new HttpRequestMessage(HttpMethod.Post, store.Base + "/api/v2/auth/signout");
        revoke.Headers.Authorization = new("Bearer", Store.LoadToken());
        (await StoreServer.Http.SendAsync(revoke)).EnsureSuccessStatusCode();
        // The next watch gets 401 with the stale token, signs the client out and adds a Signed out
        // notice.
        await s.C.Watch();
        Assert.False(s.C.SignedIn);
        Assert.Contains(s.C.Prefs.Notices, n => n.title == "Signed out");
    }

    // ------------------------------------------------------------------ downloads

    static readonly byte[] Data = Enumerable.Range(0, 200_000).Select(i => (byte)(i * 7)).ToArray();
    /// <summary>
    /// Lowercase hex SHA-256 of Data, the digest a correct download must match.
    /// </summary>
    static readonly string Sha = string.Concat(System.Security.Cryptography.SHA256.Create().ComputeHash(Data).Select(b => b.ToString("x2")));

    /// <summary>
    /// Serves Data and records each request's Range header; with ranges on, a "bytes=N-" header
    /// gets a 206 from byte N with a matching Content-Range, and otherwise the whole file is sent
    /// with 200.
    /// </summary>
    static Fake Files(bool ranges, List<string?> seen) => new(c => {
        var range = c.Request.Headers["Range"];
        lock (seen) seen.Add(range);
        if (!ranges || range == null) { Fake.Send(c, 200, Data, "application/zip"); return; }
        // Substring(6) drops the "bytes=" prefix and TrimEnd removes the trailing dash, leaving
        // the start offset.
        var from = int.Parse(range.Substring(6).TrimEnd('-'));
        c.Response.AddHeader("Content-Range", $"bytes {from}-{Data.Length - 1}/{Data.Length}");
        Fake.Send(c, 206, Data.Skip(from).ToArray(), "application/zip");
    });

    /// <summary>
    /// Each call uses a fresh folder under Env.Home so runs don't see each other's files.
    /// </summary>
    static (Downloads, string) Dl(bool persist = false) {
        var dir = Path.Combine(Env.Home, "rules-" + Guid.NewGuid().ToString("N"));
        return (new Downloads(persist) { Folder = () => dir }, dir);
    }

    /// <summary>
    /// When part is given it is written as Game/game.zip.part under dir before the job is added, so
    /// the job starts with partial data; the expected size is Data.Length.
    /// </summary>
    static async Task<DlJob> Fetch(Downloads d, string url, string sha, byte[]? part = null, string dir = "") {
        if (part != null) {
            Directory.CreateDirectory(Path.Combine(dir, "Game"));
            File.WriteAllBytes(Path.Combine(dir, "Game", "game.zip.part"), part);
        }
        var j = d.Add("o1", "p1", "Game", "1.0", url, "game.zip", Data.Length, sha, "", "");
        await Until(() => j.state is "done" or "failed");
        return j;
    }

    [Fact]
    public async Task Downloads_ResumeWithRange_OrRewriteWhenRangeIgnored() {
        // Both runs send exactly one request with "bytes=50000-"; only the server's answer
        // differs.
        foreach (var ranges in new[] { true, false }) {
            var seen = new List<string?>();
            using var fake = Files(ranges, seen);
            var (d, dir) = Dl();
            var part = Data.Take(50_000).ToArray();
            // Without range support the part file is zeros, so the final file only equals Data if
            // the full 200 reply rewrites the file instead of being appended to the part.
            if (!ranges) part = new byte[50_000];
            var j = await Fetch(d, fake.Base + "/f", Sha, part, dir);
            Assert.Equal(("done", true), (j.state, j.verified));
            Assert.Equal("bytes=50000-", seen.Single());
            Assert.Equal(Data, File.ReadAllBytes(j.path));
        }
    }

    [Fact]
    public async Task Downloads_ShortKeepsPart_ShaMismatchDeletes() {
        using var shortFake = new Fake(c => {
            // The server always claims bytes 0 to 999 of the full length and sends only those.
            c.Response.AddHeader("Content-Range", $"bytes 0-999/{Data.Length}");
            Fake.Send(c, 206, Data.Take(1000).ToArray(), "application/zip");
        });
        var (d, _) = Dl();
        var j = await Fetch(d, shortFake.Base + "/f", Sha);
        Assert.Contains("ended early", j.error);
        // A short download keeps its 1000 bytes in the part file so a later retry can resume.
        Assert.Equal(1000, new FileInfo(j.path + ".part").Length);
        using var fake = Files(true, new());
        (d, _) = Dl();
        // A digest that doesn't match Data fails verification, and both the part file and the
        // final file are removed.
        j = await Fetch(d, fake.Base + "/f", new string('0', 64));
        Assert.Contains("SHA-256", j.error);
        Assert.False(File.Exists(j.path + ".part") || File.Exists(j.path));
    }

    [Fact]
    public async Task Downloads_TwoAtATime_RestartPauses_ExtractStaysInItsFolder() {
        var gate = new ManualResetEventSlim();
        var zip = new MemoryStream();
        using (var a = new ZipArchive(zip, ZipArchiveMode.Create, true)) {
            using (var w = new StreamWriter(a.CreateEntry("ok.txt").Open())) w.Write("ok");
            using (var w = new StreamWriter(a.CreateEntry("../evil.txt").Open())) w.Write("evil");
        }
        // The gate holds every response until it is set, so the jobs stay in flight while their
        // states are checked.
        using var fake = new Fake(c => { gate.Wait(); Fake.Send(c, 200, zip.ToArray(), "application/zip"); });
        new Session().Dispose();
        // Two hundred older jobs already saved: the newest are the ones kept.
        Store.WriteJson("downloads.json", Enumerable.Range(0, 200).Select(i => new DlJob { order = "old" + i, state = "done" }).ToList());
        var (d, _) = Dl(persist: true);
        // One order of three games, as a cart checks out.
        var jobs = Enumerable.Range(0, 3).Select(i => d.Add("o", "p" + i, "Game" + i, "1", fake.Base + "/z", "g.zip", 0, "", "", "")).ToList();
        // Only two jobs run at once and the third waits in the queue.
        Assert.Equal(new[] { "running", "running", "queued" }, jobs.Select(j => j.state));
        // A fresh Downloads loading the saved list shows the running jobs as paused; the states
        // are sorted before comparing.
        Assert.Equal(new[] { "paused", "paused", "queued" }, new Downloads(true).List().Where(j => j.order == "o").Select(j => j.state).OrderBy(x => x));
        gate.Set();
        await Until(() => jobs.All(j => j.state == "done"));
        var into = d.Extract(jobs[0].id);
        Assert.True(File.Exists(Path.Combine(into, "ok.txt")));
        // The "../evil.txt" entry is not written outside the extract folder, while "ok.txt" is
        // written inside it.
        Assert.False(File.Exists(Path.Combine(into, "..", "evil.txt")));
    }
}
