// Stand-in for the store's server, for running and testing RenmeLin here: the app API of
// shared/store-api.md under /api/v2, answered from catalog.json, with sign-in, payment and files.
//   dotnet run --project stubs/Store -- --urls http://127.0.0.1:5080 [--catalog FILE] [--rate N]
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Store;

var builder = WebApplication.CreateBuilder(args);
// --catalog: relative to the current directory; by default the copy next to the program.
var catalogPath = builder.Configuration["catalog"] is { Length: > 0 } cp
    ? Path.GetFullPath(cp) : Path.Combine(AppContext.BaseDirectory, "catalog.json");
// --rate N: at most N bytes a second on /files/, so a download can be paused by hand.
var rate = long.TryParse(builder.Configuration["rate"], out var r) && r > 0 ? r : 0;
// A line per request is noise in test output; "Now listening on" stays.
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var state = new State();
// Handlers get the catalogue, read afresh per request, and the signed-in Device as parameters:
// asking for a Device is what makes a call need a valid bearer token.
builder.Services.AddHttpContextAccessor();
builder.Services.AddScoped(_ => Catalog.Load(catalogPath));
builder.Services.AddScoped(sp => state.Auth(sp.GetRequiredService<IHttpContextAccessor>().HttpContext!.Request));
var app = builder.Build();

// The address the request came in on, so no address is fixed here.
string Base(HttpRequest q) => $"{q.Scheme}://{q.Host}{q.PathBase}";
string Str(JsonObject b, string k) => b[k] is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";
Fail NotFound(string msg) => new(404, "notfound", msg);

Dictionary<string, object?> Card(Product p) => new()
{
    ["id"] = p.Id, ["slug"] = p.Slug, ["name"] = p.Name, ["cat"] = p.Cat, ["sub"] = p.Sub,
    ["price"] = p.Now, ["was"] = p.Was, ["color"] = p.Color, ["thumb"] = p.Thumb, ["version"] = p.Version,
};

// An empty body counts as {}; anything else must be a JSON object.
async Task<JsonObject> Body(HttpRequest q)
{
    var text = await new StreamReader(q.Body).ReadToEndAsync();
    try { return text.Trim() == "" ? new() : JsonNode.Parse(text) as JsonObject ?? throw new JsonException(); }
    catch (JsonException) { throw new Fail(400, "invalid", "The request body isn't a JSON object."); }
}

IResult Page(int status, string title, string text) => Results.Content(
    $"<!doctype html><meta charset=utf-8><title>{title}</title><h1>{title}</h1><p>{WebUtility.HtmlEncode(text)}</p>",
    "text/html; charset=utf-8", statusCode: status);

// A Fail thrown by a handler becomes its status and {ok:false, msg, code}.
app.Use(async (ctx, next) =>
{
    try { await next(ctx); }
    catch (Fail f) when (!ctx.Response.HasStarted)
    {
        ctx.Response.StatusCode = f.Status;
        await ctx.Response.WriteAsJsonAsync(new { ok = false, msg = f.Message, code = f.Kind });
    }
});

var api = app.MapGroup("/api/v2");

api.MapGet("/store", (Catalog c) => new { ok = true, api = 2, c.Name, c.Symbol, c.Cats });

api.MapGet("/home", (Catalog c) => new
{
    ok = true,
    flash = c.LiveFlash is not { } f ? null
        : new { f.Name, f.Ends, f.Badge, f.Headline, f.Label, f.Code, products = c.All(f.Products).Select(Card) },
    featured = c.All(c.Featured).Select(Card),
    collections = c.Collections.Select(k => new { k.Slug, k.Name }),
});

api.MapGet("/products", (Catalog c, HttpRequest q) =>
{
    string Q(string k) => q.Query[k].ToString();
    var ps = c.Products.AsEnumerable();
    if (Q("q") != "") ps = ps.Where(p => p.Name.Contains(Q("q"), StringComparison.OrdinalIgnoreCase));
    if (Q("cat") != "") ps = ps.Where(p => p.Cat == Q("cat"));
    if (Q("sub") != "") ps = ps.Where(p => p.Sub == Q("sub"));
    if (Q("free") is "1" or "true") ps = ps.Where(p => p.Now == 0);
    if (Q("sale") is "1" or "true") ps = ps.Where(p => p.Was != null);
    // "new", the default, is catalogue order: the file lists the newest first.
    ps = Q("sort") switch
    {
        "price" => ps.OrderBy(p => p.Now),
        "-price" => ps.OrderByDescending(p => p.Now),
        "name" => ps.OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase),
        _ => ps,
    };
    var all = ps.ToList();
    var page = Math.Max(1, int.TryParse(Q("page"), out var pg) ? pg : 1);
    var per = Math.Clamp(int.TryParse(Q("per"), out var pp) ? pp : 24, 1, 100);
    return new { ok = true, items = all.Skip((page - 1) * per).Take(per).Select(Card), total = all.Count, page, per };
});

api.MapGet("/products/{slug}", (Catalog c, string slug) =>
{
    var p = c.Find(slug) ?? throw NotFound("No such product.");
    var d = Card(p);
    d["description"] = p.Description;
    d["tiers"] = p.Tiers;
    d["flash"] = c.LiveFlash is { } f && f.Products.Contains(p.Id) ? new { label = f.Label } : null;
    d["reviews"] = state.Reviews(p.Id);
    return new { ok = true, product = d };
});

api.MapGet("/bundles", (Catalog c) => new
{
    ok = true,
    items = c.Bundles.Select(b => new { b.Slug, b.Name, b.Price, products = c.All(b.Products).Select(Card) }),
});

api.MapGet("/collections/{slug}", (Catalog c, string slug) =>
{
    var k = c.Collections.FirstOrDefault(x => x.Slug == slug) ?? throw NotFound("No such collection.");
    return new { ok = true, collection = new { k.Slug, k.Name, items = c.All(k.Products).Select(Card) } };
});

api.MapPost("/cart/quote", async (Catalog c, HttpRequest q) => c.Price(await Body(q)));

api.MapPost("/checkout", async (Device me, Catalog c, HttpRequest q) =>
{
    var quote = c.Price(await Body(q));
    if (quote.Lines.Count == 0) throw new Fail(400, "invalid", "Your cart is empty.");
    var o = state.AddOrder(quote);
    return new { ok = true, order = o.Id, free = quote.Free, url = $"{Base(q)}/pay/{o.Id}" };
});

// One item per delivered order line; a product since taken out of the catalogue is skipped.
api.MapGet("/library", (Device me, Catalog c, HttpRequest q) => new
{
    ok = true,
    items = from o in state.Delivered() from l in o.Lines
            let p = c.Find(l.Product) where p != null let z = Files.Get(p)
            select new
            {
                order = o.Id, product = p.Id, p.Name, l.Tier, p.Version, p.Color, p.Thumb,
                key = "RNML-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(o.Id + "|" + l.Product)))[..12],
                download = new { url = $"{Base(q)}/files/{Uri.EscapeDataString(z.Name)}", z.Name, size = z.Bytes.LongLength, sha256 = z.Sha },
            },
});

api.MapGet("/me", (Device me, Catalog c) => new { ok = true, c.Account, devices = state.Devices(me) });

api.MapPost("/me/devices/{id}/revoke", (Device me, string id) => { state.Revoke(id); return new { ok = true }; });

// The licence server's stand-in never releases a key.
api.MapPost("/licences/release", (Device me) => { throw new Fail(403, "refused", "The test store's licence server releases no keys."); });

api.MapPost("/reviews", async (Device me, Catalog c, HttpRequest q) =>
{
    var b = await Body(q);
    var p = c.Find(Str(b, "product")) ?? throw NotFound("No such product.");
    if (!state.Owns(p.Id)) throw new Fail(403, "notowned", "Only what is in your library can be reviewed.");
    var stars = b["stars"] is JsonValue v && v.TryGetValue<int>(out var n) ? n : 0;
    var text = Str(b, "text").Trim();
    if (stars is < 1 or > 5 || text == "") throw new Fail(400, "invalid", "A review needs 1 to 5 stars and some text.");
    state.AddReview(p.Id, new Review(c.Account.Name, stars, text, State.Now));
    return new { ok = true };
});

api.MapPost("/auth/start", async (HttpRequest q) =>
{
    var b = await Body(q);
    var (code, secret) = state.Start(Str(b, "device"), Str(b, "os"), Str(b, "app"), Str(b, "version"));
    return new { ok = true, code, secret, url = $"{Base(q)}/activate?code={code}", expires_in = 600 };
});

// Still waiting is a 200 that the app tells apart by `pending`.
api.MapPost("/auth/poll", async (Catalog c, HttpRequest q) =>
{
    var b = await Body(q);
    var dev = state.Poll(Str(b, "code"), Str(b, "secret"));
    return dev == null ? (object)new { ok = false, pending = true } : new { ok = true, token = dev.Token, c.Account };
});

api.MapPost("/auth/signout", (Device me) => { state.SignOut(me); return new { ok = true }; });

api.Map("/{**rest}", () => { throw NotFound("No such call."); });

// The sign-in page: opening the link approves the code for the catalogue's one account.
app.MapGet("/activate", (Catalog c, string? code) => state.Approve(code ?? "")
    ? Page(200, "Signed in", $"{c.Account.Name} ({c.Account.Email}) is signed in on RenmeLin. You can close this page.")
    : Page(400, "Link expired", "This sign-in link is unknown or has expired. Sign in again from RenmeLin."));

// The payment page: no payment is taken here, so the order stays unpaid.
app.MapGet("/pay/{id}", (Catalog c, string id) => state.Find(id) switch
{
    null => Page(404, "No such order", $"There is no order {id}."),
    { Delivered: true } o => Page(200, "Order " + o.Id, "This order is paid and in your library."),
    var o => Page(200, "Order " + o.Id, $"Total {c.Symbol}{o.Total:0.00}. Payment can't be taken here, on the test store: the order stays unpaid."),
});

// A test's own call: marks the order paid, which delivers it to the library.
app.MapPost("/stub/orders/{id}/paid", (string id) => { state.Pay(id); return new { ok = true, order = id }; });

// No token needed: the app's downloader sends none. Range gives 206, or 416 past the end.
app.MapGet("/files/{name}", (Catalog c, string name) =>
{
    var p = c.Products.FirstOrDefault(x => Files.NameOf(x) == name) ?? throw NotFound("No such file.");
    var bytes = Files.Get(p).Bytes;
    return Results.Stream(rate > 0 ? new Throttled(bytes, rate) : new MemoryStream(bytes, false),
        "application/zip", enableRangeProcessing: true);
});

app.Run();
