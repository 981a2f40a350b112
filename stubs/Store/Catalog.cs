// Stand-in for the store's server, for running and testing RenmeLin here:
// the catalogue file, cart pricing and the product zips built from it.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Store;

// A failed call: its status and {ok:false, msg, code}.
public sealed class Fail(int status, string kind, string msg) : Exception(msg)
{
    public int Status => status;
    public string Kind => kind;
}

public sealed record Account(string Email, string Name);
public sealed record Tier(string Id, string Name, decimal Price);
public sealed record Bundle(string Slug, string Name, decimal Price, List<string> Products);
public sealed record Collection(string Slug, string Name, List<string> Products);
public sealed record Discount(string Code, int Percent, string? Msg);
public sealed record Flash(string Name, long Ends, string Badge, string Headline, string Label, string Code, int Percent, List<string> Products);
public sealed record Line(string Product, string Tier, string Name, decimal Price);

public sealed record Product(string Id, string Slug, string Name, string Cat, string Sub, decimal Price, decimal? Was,
    string Color, string? Thumb, string Version, long Size, string Description, List<Tier>? Tiers)
{
    public List<Tier> Tiers { get; } = Tiers ?? [];
    // With tiers, a product costs its first tier's price.
    public decimal Now => Tiers.Count > 0 ? Tiers[0].Price : Price;
}

// The same numbers for cart/quote and checkout; Code is "" or {code, ok, msg}.
public sealed record Quote(List<Line> Lines, decimal Sub, decimal Discount, object Code)
{
    public bool Ok => true;
    public decimal Total => Sub - Discount;
    public bool Free => Total == 0;
}

public sealed class Catalog
{
    public string Name { get; set; } = "Store";
    public string Symbol { get; set; } = "$";
    public Account Account { get; set; } = new("", "");
    public JsonArray Cats { get; set; } = [];   // [{id, name, subs: [{id, name}]}], passed on as written
    public List<Product> Products { get; set; } = [];
    public List<string> Featured { get; set; } = [];
    public List<Bundle> Bundles { get; set; } = [];
    public List<Collection> Collections { get; set; } = [];
    public Flash? Flash { get; set; }
    public List<Discount> Codes { get; set; } = [];

    // Read on every request, so an edited price, version or sale shows on the next call.
    public static Catalog Load(string path)
    {
        try { return JsonSerializer.Deserialize<Catalog>(File.ReadAllText(path), JsonSerializerOptions.Web) ?? new(); }
        catch (Exception e) when (e is IOException or JsonException)
        { throw new Fail(500, "catalog", "The catalogue can't be read: " + e.Message); }
    }

    public Product? Find(string idOrSlug) => Products.FirstOrDefault(p => p.Id == idOrSlug || p.Slug == idOrSlug);
    public IEnumerable<Product> All(IEnumerable<string> ids) => ids.Select(Find).OfType<Product>();
    public Flash? LiveFlash => Flash is { } f && f.Ends > DateTimeOffset.UtcNow.ToUnixTimeSeconds() ? f : null;

    // Items are {product: id (or slug), tier}. Tier "" or missing is the first tier, or the one
    // price of a product without tiers; any other tier must be the product's. The flash code takes
    // its percent off the sale's products while it runs; another code off the whole cart.
    public Quote Price(JsonObject body)
    {
        var lines = new List<Line>();
        foreach (var node in body["items"] as JsonArray ?? [])
        {
            var it = node as JsonObject;
            var p = Find(it?["product"]?.ToString() ?? "") ?? throw new Fail(400, "invalid", "No such product.");
            var want = it?["tier"]?.ToString() ?? "";
            var t = want == "" ? p.Tiers.FirstOrDefault()
                : p.Tiers.FirstOrDefault(x => x.Id == want) ?? throw new Fail(400, "invalid", $"{p.Name} has no tier \"{want}\".");
            lines.Add(new Line(p.Id, t?.Id ?? "", t == null ? p.Name : $"{p.Name} ({t.Name})", t?.Price ?? p.Price));
        }
        var sub = lines.Sum(l => l.Price);
        var code = (body["code"]?.ToString() ?? "").Trim().ToUpperInvariant();
        if (code == "") return new Quote(lines, sub, 0, "");

        // An unknown or unusable code is no error: the cart is priced without it.
        (decimal off, bool ok, string msg) = (0, true, "");
        if (Flash is { } f && f.Code.Equals(code, StringComparison.OrdinalIgnoreCase))
        {
            var hit = lines.Where(l => f.Products.Contains(l.Product)).Sum(l => l.Price);
            if (LiveFlash == null) (ok, msg) = (false, "This flash sale has ended.");
            else if (hit == 0) (ok, msg) = (false, $"{f.Code} is only for the flash sale's products.");
            else (off, msg) = (Cents(hit * f.Percent / 100m), $"{f.Label} on flash sale products.");
        }
        else if (Codes.FirstOrDefault(d => d.Code.Equals(code, StringComparison.OrdinalIgnoreCase)) is { } d)
            (off, msg) = (Cents(sub * d.Percent / 100m), d.Msg ?? $"{d.Percent}% off.");
        else (ok, msg) = (false, "That code isn't valid.");
        return new Quote(lines, sub, off, new { code, ok, msg });
    }

    static decimal Cents(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);
}

public sealed record Zip(string Name, byte[] Bytes, string Sha);

// Product downloads: a zip made from the catalogue, byte for byte the same every time.
public static class Files
{
    static readonly Dictionary<string, Zip> Cache = [];

    public static string NameOf(Product p) => $"{p.Slug}-{p.Version}.zip";

    public static Zip Get(Product p)
    {
        var key = $"{p.Slug}|{p.Name}|{p.Version}|{p.Size}";
        lock (Cache) if (Cache.TryGetValue(key, out var z)) return z;
        var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
        {
            Add(zip, "readme.txt", Encoding.UTF8.GetBytes($"{p.Name} {p.Version}\nA stand-in download from the test store.\n"));
            Add(zip, "data.bin", Data(p));
        }
        var made = new Zip(NameOf(p), ms.ToArray(), Convert.ToHexStringLower(SHA256.HashData(ms.ToArray())));
        lock (Cache) Cache[key] = made;
        return made;
    }

    // Stored, not deflated, so the zip is about `size` bytes; a fixed date keeps it identical.
    static void Add(ZipArchive zip, string name, byte[] bytes)
    {
        var e = zip.CreateEntry(name, CompressionLevel.NoCompression);
        e.LastWriteTime = new DateTimeOffset(2024, 1, 1, 0, 0, 0, TimeSpan.Zero);
        using var s = e.Open();
        s.Write(bytes);
    }

    // Pseudo-random bytes (xorshift) seeded from slug and version: new bytes for a new version.
    static byte[] Data(Product p)
    {
        var data = new byte[Math.Max(0, p.Size)];
        var x = BitConverter.ToUInt64(SHA256.HashData(Encoding.UTF8.GetBytes(p.Slug + "|" + p.Version))) | 1;
        for (int i = 0; i < data.Length; i++)
        {
            x ^= x << 13; x ^= x >> 7; x ^= x << 17;
            data[i] = (byte)x;
        }
        return data;
    }
}

// --rate: a seekable stream, so Range still works, that gives out at most `rate` bytes a second,
// a tenth of that at a time so the flow stays even. ASP.NET copies files with ReadAsync.
public sealed class Throttled(byte[] data, long rate) : MemoryStream(data, false)
{
    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default)
    {
        var n = (int)Math.Min(buffer.Length, Math.Max(1, rate / 10));
        if (Position < Length) await Task.Delay((int)(n * 1000L / rate), ct);
        return Read(buffer.Span[..n]);
    }
}
