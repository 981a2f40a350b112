/*
 * Wraps HTTP calls to a store's JSON API under /api/v2/, sharing one static HttpClient across all
 * instances with gzip/deflate decompression, cookies off, a 40-second timeout and fixed User-Agent
 * and Accept headers. Each instance holds a base URL and an optional token callback that is
 * invoked on every request, so the token current at send time is used. Get and Post both go
 * through Call, which turns network failures, timeouts and non-ok responses into ApiError but
 * returns responses flagged pending as normal results. Detect turns a typed address into candidate
 * base URLs and probes each with GET store until one reports an api version of 2 or more.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RenmeLin;

/// <summary>The store's app API: /api/v2/… with a bearer token and {ok,msg,…} responses.</summary>
public sealed class Api
{
    internal static readonly string DefaultBase = "https://demo.shopfront.example/store";
    private static readonly HttpClient Http;
    private readonly string _base;          // https://host/path — no trailing slash
    /// <summary>
    /// Called per request; a null callback or an empty result sends no Authorization header.
    /// </summary>
    private readonly Func<string>? _token;

    static Api()
    {
        Http = new HttpClient(new HttpClientHandler
        {
            AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate,
            UseCookies = false,
        })
        { Timeout = TimeSpan.FromSeconds(40) };
        Http.DefaultRequestHeaders.UserAgent.ParseAdd("RenmeLinDesktop/" + Program.Version + " (Windows)");
        Http.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
    }

    /// <summary>A request that failed (HTTP error, ok:false, network trouble or a timeout).</summary>
    public sealed class ApiError : Exception
    {
        public int Code { get; }
        public string Kind { get; }
        public ApiError(int code, string msg, string kind = "") : base(msg) { Code = code; Kind = kind; }
    }

    public Api(string baseUrl, Func<string>? token)
    {
        // Trailing slashes are stripped so Call can append "/api/v2/…" directly; a null URL
        // becomes empty, which makes Configured false and Call throw.
        _base = (baseUrl ?? "").TrimEnd('/');
        _token = token;
    }

    public string Base => _base;
    public bool Configured => _base.Length > 0;

    /// <summary>Low-level call. Throws ApiError on an error response (not for `pending`
    /// responses, which return with the flag set). `body` may be null (GET).</summary>
    public async Task<JsonObject> Call(string path, HttpMethod? method = null, object? body = null,
                                       CancellationToken ct = default)
    {
        if (_base.Length == 0) throw new ApiError(0, "No store is set — add one in Settings.");
        var req = new HttpRequestMessage(method ?? HttpMethod.Get, _base + "/api/v2/" + path.TrimStart('/'));
        try
        {
            var tok = _token?.Invoke() ?? "";
            if (tok.Length > 0) req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", tok);
            if (body != null)
                req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");

            HttpResponseMessage res;
            // A cancellation from the caller's token is rethrown unchanged; any other
            // TaskCanceledException is the client timeout and, like network failures, becomes
            // ApiError with code 0.
            try { res = await Http.SendAsync(req, ct); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (TaskCanceledException) { throw new ApiError(0, "The store didn't answer in time."); }
            catch (HttpRequestException e) { throw new ApiError(0, "Couldn't reach the store — " + e.Message); }

            using (res)
            {
                var text = await res.Content.ReadAsStringAsync(ct);
                JsonObject json;
                // A body that isn't valid JSON or isn't an object becomes an empty object, so the
                // checks below fall back to the HTTP status.
                try { json = JsonNode.Parse(text) as JsonObject ?? new JsonObject(); }
                catch { json = new JsonObject(); }

                // An explicit boolean ok overrides the status: a 200 with ok:false is a failure.
                // Without it, the status decides.
                var ok = json["ok"] is JsonValue jv && jv.TryGetValue<bool>(out var b) ? b : res.IsSuccessStatusCode;
                bool pend = false;
                // pending is only looked at when the request is not ok, so a 202 or even an error
                // status with {ok:false,pending:true} still returns the JSON.
                var hasPend = !ok && json["pending"] is JsonValue pv && pv.TryGetValue<bool>(out pend);
                if (hasPend && pend) return json;   // pending is a normal (non-error) outcome
                if (!res.IsSuccessStatusCode || !ok)
                {
                    // msg is preferred over error; with neither, a 404 gets the no-API message and
                    // anything else reads e.g. "Request failed (500)."
                    var msg = json["msg"]?.ToString() ?? json["error"]?.ToString();
                    if (string.IsNullOrEmpty(msg))
                        msg = res.StatusCode == System.Net.HttpStatusCode.NotFound
                            ? "This address doesn't offer the store app API."
                            : $"Request failed ({(int)res.StatusCode}).";
                    // Code carries the HTTP status and Kind the JSON code field, or empty.
                    throw new ApiError((int)res.StatusCode, msg!, json["code"]?.ToString() ?? "");
                }
                return json;
            }
        }
        finally { req.Dispose(); }
    }

    public Task<JsonObject> Get(string path, CancellationToken ct = default) => Call(path, HttpMethod.Get, null, ct);
    /// <summary>
    /// A null body is replaced by an empty object, so a POST always sends "{}".
    /// </summary>
    public Task<JsonObject> Post(string path, object body, CancellationToken ct = default) => Call(path, HttpMethod.Post, body ?? new { }, ct);

    /// <summary>Accepts whatever the user typed — "example.com", "example.com/store",
    /// a full URL to the store — and finds the API root by probing a few spots. Returns
    /// (base, storeInfo) on success, or an error message.</summary>
    public static async Task<(string? Base, JsonObject? Info, string? Error)> Detect(string input, CancellationToken ct = default)
    {
        var s = (input ?? "").Trim().TrimEnd('/');
        if (s.Length == 0) return (null, null, "Enter your store's address, e.g. example.com.");
        // Input without a scheme gets https; the host must contain a dot unless it is loopback, so
        // "localhost" passes but "myshop" fails.
        if (!s.Contains("://")) s = "https://" + s;
        if (!Uri.TryCreate(s, UriKind.Absolute, out var u) || u.Scheme is not ("https" or "http") ||
            (!u.Host.Contains('.') && !u.IsLoopback))
            return (null, null, "That isn't a web address. Enter your store, e.g. example.com.");

        // The origin is upgraded to https, except for local development hosts
        // (localhost / a LAN IP), which keep the scheme that was given.
        bool devHost = u.IsLoopback
            || (System.Net.IPAddress.TryParse(u.Host, out var ip)
                && ip.GetAddressBytes() is { Length: 4 } ipb
                && (ipb[0] == 10 || (ipb[0] == 172 && ipb[1] is >= 16 and <= 31) || (ipb[0] == 192 && ipb[1] == 168)));
        string origin = (devHost ? u.Scheme : "https") + "://" + u.Authority;
        string path = u.AbsolutePath.TrimEnd('/');
        // Everything from "/api/" on is dropped and a trailing .php segment is removed, so a
        // pasted endpoint such as /store/api/v2/store resolves to /store.
        int ai = path.IndexOf("/api/", StringComparison.OrdinalIgnoreCase); if (ai >= 0) path = path[..ai];
        if (path.EndsWith(".php", StringComparison.OrdinalIgnoreCase)) path = path[..path.LastIndexOf('/')];

        // Candidate API roots, most- to least-specific: whatever path was given, then
        // store.<host> (a sensible guess), then the origin itself.
        var cands = new List<string>();
        bool isIP = System.Net.IPAddress.TryParse(u.Host, out _);
        if (path.Length > 0) cands.Add(origin + path);
        // The store. guess is only made for a bare two-label host like example.com, never for IPs,
        // dev hosts or hosts already starting with store.
        if (!isIP && !devHost && !u.Host.StartsWith("store.", StringComparison.OrdinalIgnoreCase) && u.Host.Count(ch => ch == '.') == 1)
            cands.Add("https://store." + u.Host);
        cands.Add(origin);

        string? firstErr = null;
        // Candidates are tried in order and the first whose store info reports api >= 2 wins; an
        // answer with a lower or missing api is skipped without recording an error.
        foreach (var cand in cands.Distinct())
        {
            try
            {
                // No token callback, so each probe is unauthenticated.
                var api = new Api(cand, null);
                var info = await api.Get("store", ct);
                if (info["api"] is JsonValue v && v.TryGetValue<int>(out var ver) && ver >= 2)
                    return (cand, info, null);
            }
            catch (ApiError e) { firstErr ??= e.Message; }
        }
        // Only the first failure message is kept; it follows a list of each tried candidate as
        // host plus path.
        return (null, null, "No store answered at " + u.Host + " (tried " + string.Join(", ", cands.Distinct().Select(x => new Uri(x).Host + new Uri(x).AbsolutePath.TrimEnd('/'))) + ")." + (firstErr != null ? " " + firstErr : ""));
    }
}
