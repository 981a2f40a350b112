// Stand-in for the store's server, for running and testing RenmeLin here:
// what lives in memory only — sign-in codes, devices with their tokens, orders and reviews.
using System.Security.Cryptography;

namespace Store;

public sealed record Device(string Id, string Token, string Name, string Os, string App, string Version);
public sealed record Review(string Name, int Stars, string Text, long At);
public sealed record Order(string Id, List<Line> Lines, decimal Total) { public bool Delivered { get; set; } }

// All of it behind one lock: plenty for a test server.
public sealed class State
{
    sealed record Pending(string Secret, Device Dev, long Expires) { public bool Approved { get; set; } }

    readonly object _gate = new();
    readonly Dictionary<string, Pending> _pending = [];
    readonly List<Device> _devices = [];
    readonly Dictionary<string, Order> _orders = [];
    readonly Dictionary<string, List<Review>> _reviews = [];
    int _next = 1000;

    public static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    static string Hex(int bytes) => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(bytes));

    // The device behind the request's bearer token, or a 401.
    public Device Auth(HttpRequest q)
    {
        var h = q.Headers.Authorization.ToString();
        var tok = h.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? h[7..].Trim() : "";
        lock (_gate)
            return _devices.FirstOrDefault(d => tok != "" && d.Token == tok) ?? throw new Fail(401, "signin", "Sign in again.");
    }

    public (string Code, string Secret) Start(string device, string os, string app, string version)
    {
        // Letters and digits that can't be mistaken for each other, easy to read off a page.
        var code = RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 8);
        var secret = Hex(16);
        lock (_gate) _pending[code] = new Pending(secret, new Device(Hex(6), Hex(24), device, os, app, version), Now + 600);
        return (code, secret);
    }

    public bool Approve(string code)
    {
        lock (_gate)
        {
            if (!_pending.TryGetValue(code, out var p) || p.Expires <= Now) return false;
            return p.Approved = true;
        }
    }

    // Null while the code waits; once approved, the new device (a code signs in only once).
    public Device? Poll(string code, string secret)
    {
        lock (_gate)
        {
            if (!_pending.TryGetValue(code, out var p) || p.Expires <= Now || p.Secret != secret)
                throw new Fail(400, "expired", "This sign-in code is wrong or has expired. Start again.");
            if (!p.Approved) return null;
            _pending.Remove(code);
            _devices.Add(p.Dev);
            return p.Dev;
        }
    }

    public List<object> Devices(Device me)
    {
        lock (_gate) return [.. _devices.Select(d => new { d.Id, device = d.Name, d.Os, d.App, d.Version, current = d == me })];
    }

    // Revoking a device or signing out drops the device, and its token with it.
    public void Revoke(string id)
    {
        lock (_gate) if (_devices.RemoveAll(d => d.Id == id) == 0) throw new Fail(404, "notfound", "No such device.");
    }

    public void SignOut(Device d) { lock (_gate) _devices.Remove(d); }

    // A free order is delivered at once; a paid one waits for POST /stub/orders/{id}/paid.
    public Order AddOrder(Quote q)
    {
        lock (_gate)
        {
            var o = new Order("R" + ++_next, q.Lines, q.Total) { Delivered = q.Free };
            return _orders[o.Id] = o;
        }
    }

    public Order? Find(string id) { lock (_gate) return _orders.GetValueOrDefault(id); }

    public void Pay(string id)
    {
        lock (_gate) (_orders.GetValueOrDefault(id) ?? throw new Fail(404, "notfound", "No such order.")).Delivered = true;
    }

    public List<Order> Delivered() { lock (_gate) return [.. _orders.Values.Where(o => o.Delivered)]; }
    public bool Owns(string product) => Delivered().Any(o => o.Lines.Any(l => l.Product == product));

    public void AddReview(string product, Review r)
    {
        lock (_gate)
        {
            if (!_reviews.TryGetValue(product, out var list)) _reviews[product] = list = [];
            list.Add(r);
        }
    }

    public List<Review> Reviews(string product) { lock (_gate) return [.. _reviews.GetValueOrDefault(product) ?? []]; }
}
