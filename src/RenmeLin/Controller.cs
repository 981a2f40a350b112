/*
 * Runs the desktop store client from UI messages. Handle takes a request id, an operation name and
 * a JSON argument, turns them into store API calls or changes to Prefs, and answers through the
 * Post event with a "reply" that carries the same id. After saved state changes, the code writes
 * Prefs to disk and pushes a full "state" snapshot, so every view redraws from one object. Start
 * starts a Windows Forms timer that drives Watch, which turns flash sales, wishlist price drops
 * and newer library versions into notices; Notify records these and raises Toast. Sign-in and
 * delivery checks run as background polling loops that share the token, the cart and the
 * known-order set.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RenmeLin;

/// <summary>
/// Everything the app does, driven by UI messages, so the window, the tray and the
/// settings page all hang off one place.
/// </summary>
public sealed class Controller
{
    // A live snapshot of the store, shipped with every state push so the UI can use it from
    // first paint instead of asking again.
    private JsonObject? _store;
    /// <summary>
    /// The token is read once at construction, and an empty string means signed out. Every Api
    /// instance reads it through a closure, so a later sign-in or sign-out applies to the next
    /// request.
    /// </summary>
    private string _token = Store.LoadToken();
    /// <summary>
    /// Cancellation source for the running sign-in poll. SignIn cancels the previous one before it
    /// makes a new one, so only the latest loop keeps polling.
    /// </summary>
    private CancellationTokenSource? _signin;
    /// <summary>
    /// Sign-in status shown to the UI: the code and link while waiting, or an error. Null means no
    /// sign-in is in progress.
    /// </summary>
    private object? _signinState;
    /// <summary>
    /// Held only in memory and never saved with Prefs, so it is lost on restart. Checkout,
    /// cart.clear and a server switch reset it to empty.
    /// </summary>
    private string _code = "";  // discount code being built in the cart
    /// <summary>
    /// Order ids in the library just before checkout. Null means no baseline could be read, and
    /// WatchDelivery then builds one on its first poll.
    /// </summary>
    private HashSet<string>? _knownOrders;

    /// <summary>
    /// Every outgoing message goes through here: snapshots, replies, notices and download lists.
    /// With no subscriber they are dropped.
    /// </summary>
    public event Action<object>? Post;
    public event Action<Notice>? Toast; // short note for the tray balloon

    /// <summary>
    /// Loaded once and read by the snapshot. Nearly every change below ends with Store.SavePrefs so
    /// the disk copy stays in step with this object.
    /// </summary>
    public readonly Prefs Prefs = Store.LoadPrefs();
    public readonly Downloads Dl = new(true);
    /// <summary>
    /// Returns null or empty when nothing is picked, and the pickFolder case treats either as no
    /// change.
    /// </summary>
    public Func<string>? PickFolder;    // asks the window to show a folder picker

    /// <summary>
    /// A new Api is built on each access from the current Prefs.Base, so a server change applies to
    /// the next call without rebuilding anything.
    /// </summary>
    private Api StoreApi => new(Prefs.Base, () => _token);
    public bool SignedIn => _token.Length > 0;

    /// <summary>
    /// Fills in defaults and wires the download events before any UI exists. The timer handler is
    /// attached here, but the timer only starts in Start.
    /// </summary>
    public Controller()
    {
        // An empty base falls back to Api.DefaultBase, so StoreApi always has an address to use.
        if (string.IsNullOrEmpty(Prefs.Base)) Prefs.Base = Api.DefaultBase;
        // Resolved on every call, so a new DownloadDir applies to the next download. A blank or
        // whitespace value means the default folder.
        Dl.Folder = () => string.IsNullOrWhiteSpace(Prefs.DownloadDir) ? Store.DefaultDownloads : Prefs.DownloadDir;
        // Download changes send only the list, not a whole snapshot.
        Dl.Changed += () => Emit(new { type = "downloads", list = Dl.List() });
        Dl.Finished += (j) =>
        {
            // Records the finished version for each product, replacing any earlier one. Watch
            // compares this map with library versions to raise update notices.
            Prefs.Installed[j.product] = j.version;
            Store.SavePrefs(Prefs);
            // Unpack if asked, and say so — nobody wants to guess where a zip went.
            string opened = j.path;
            if (Prefs.AutoExtract && j.path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            {
                // If extraction throws, opened stays the zip path, so the notice names the zip
                // instead of the folder.
                try { opened = Dl.Extract(j.id); } catch { /* extraction can fail; the zip is still fine */ }
            }
            // The notice mentions the hash only when the job reports it verified, then names the
            // file or folder that was produced.
            Notify(new Notice
            {
                kind = "download",
                title = $"{j.name} downloaded",
                text = (j.verified ? "SHA-256 verified · " : "") + Path.GetFileName(opened),
                go = "downloads",
            }, true);
        };
        // The timer ticks on the UI thread. If a tick lands while a pass is still running, Watch
        // sees its _watching flag and returns at once.
        _watch.Tick += async (s, e) => await Watch();
    }

    // ---------------------------------------------------------------- messaging

    private void Emit(object o) => Post?.Invoke(o);

    /// <summary>Everything the library page needs, in one object.</summary>
    public object Snapshot() => new
    {
        type = "state",
        version = Program.Version,
        store = Prefs.Base,
        storeInfo = _store,
        account = SignedIn ? new { email = Prefs.Account, name = Prefs.AccountName } : (object?)null,
        signin = _signinState,
        cart = Prefs.Cart,
        code = _code,
        wishlist = Prefs.Wishlist,
        notices = Prefs.Notices.OrderByDescending(n => n.at).Take(60),
        unread = Prefs.Notices.Count(n => !n.read),
        installed = Prefs.Installed,
        downloads = Dl.List(),
        settings = new
        {
            theme = Prefs.Theme,
            downloadDir = string.IsNullOrWhiteSpace(Prefs.DownloadDir) ? Store.DefaultDownloads : Prefs.DownloadDir,
            keepInTray = Prefs.KeepInTray,
            startWithWindows = Prefs.StartWithWindows,
            checkMinutes = Prefs.CheckMinutes,
            notifyFlash = Prefs.NotifyFlash,
            notifyPrice = Prefs.NotifyPrice,
            notifyUpdates = Prefs.NotifyUpdates,
            autoExtract = Prefs.AutoExtract,
        },
    };

    /// <summary>
    /// Always sends the complete state rather than changes, so any caller that wants a change shown
    /// just calls Push afterwards.
    /// </summary>
    public void Push() => Emit(Snapshot());

    /// <summary>
    /// Called once when the window is ready. It shows cached state at once, then refreshes store
    /// info and the account, then starts the timer.
    /// </summary>
    public async Task Start()
    {
        // The first push shows cached prefs before any network work happens.
        Push();
        if (StoreApi.Configured)
        {
            // A failure is sent as its own "storeError" message rather than a reply, since no
            // request id exists here.
            try { _store = await StoreApi.Get("store"); Push(); }
            catch (Api.ApiError e) { Emit(new { type = "storeError", message = e.Message }); }
        }
        if (SignedIn)
        {
            try
            {
                var me = await StoreApi.Get("me");
                // The email keeps its cached value if the server omits it, but the name falls back
                // to empty.
                Prefs.Account = me["account"]?["email"]?.ToString() ?? Prefs.Account;
                Prefs.AccountName = me["account"]?["name"]?.ToString() ?? "";
                Store.SavePrefs(Prefs);
            }
            catch (Api.ApiError e) when (e.Code == 401) { SignedOutByServer(); }
            catch { /* offline — keep the cached account */ }
        }
        // This second push carries the refreshed store info and account.
        Push();
        // Stored minutes are clamped to 5–720, then converted to milliseconds. For example, 60
        // gives 3,600,000 ms and 2 becomes 5, giving 300,000 ms.
        _watch.Interval = Math.Clamp(Prefs.CheckMinutes, 5, 720) * 60 * 1000;
        _watch.Start();
        // Not awaited, so Start returns without waiting for the delayed first check.
        _ = FirstWatch();
    }

    private async Task FirstWatch()
    {
        await Task.Delay(8000); // let the window come up before going to the network
        await Watch();
    }

    /// <summary>
    /// Used when the server rejects the session. It clears the token and account both in memory and
    /// on disk, while the cart and wishlist stay. The notice links to the account page.
    /// </summary>
    private void SignedOutByServer()
    {
        _token = "";
        Store.SaveToken("");
        Prefs.Account = "";
        Prefs.AccountName = "";
        Store.SavePrefs(Prefs);
        Notify(new Notice { kind = "info", title = "Signed out", text = "This device was disconnected from your account. Sign in again to see your library.", go = "account" }, true);
    }

    /// <summary>
    /// Appends and saves the notice, sends the notice and a fresh snapshot so the unread count
    /// updates, then raises Toast if asked.
    /// </summary>
    public void Notify(Notice n, bool toast = true)
    {
        Prefs.Notices.Add(n);
        // Notices are appended in order, so this trims the oldest from the front and keeps the
        // newest 120. With 121 entries, one is removed. The snapshot shows only the 60 newest by
        // time.
        if (Prefs.Notices.Count > 120) Prefs.Notices.RemoveRange(0, Prefs.Notices.Count - 120);
        Store.SavePrefs(Prefs);
        Emit(new { type = "notice", notice = n });
        Push();
        if (toast) Toast?.Invoke(n);
    }

    // ---------------------------------------------------------------- commands

    public async Task Handle(string? id, string? op, JsonElement a)
    {
        // S returns "" for a missing key, a non-object argument or a non-string value, so callers
        // cannot tell an absent value from an empty one.
        string S(string k) => a.ValueKind == JsonValueKind.Object && a.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
        int I(string k, int d)
        {
            // Returns d when the key is missing or not a number. GetInt32 throws on a fractional
            // or out-of-range number, and the outer catch turns that into a failed reply.
            if (a.ValueKind != JsonValueKind.Object || !a.TryGetProperty(k, out var v) || v.ValueKind != JsonValueKind.Number) return d;
            return v.GetInt32();
        }
        bool B(string k)
        {
            if (a.ValueKind != JsonValueKind.Object || !a.TryGetProperty(k, out var v)) return false;
            // B is true only for a JSON true; "true" as a string or the number 1 both read as
            // false.
            return v.ValueKind == JsonValueKind.True;
        }
        // Every reply echoes the request id so the UI can match it to the call that made it.
        void Reply(object? data) => Emit(new { type = "reply", id, ok = true, data });
        void Fail(string msg, string? kind = null) => Emit(new { type = "reply", id, ok = false, error = msg, kind = kind ?? "" });

        try
        {
            // Cases answer with Reply or Fail, and anything they throw lands in the catches below,
            // which also answer with Fail.
            switch (op)
            {
                case "store":
                    // Also refreshes the cached store info that snapshots and Money read.
                    _store = await StoreApi.Get("store");
                    Push();
                    Reply(_store);
                    break;
                case "home":
                    Reply(await StoreApi.Get("home"));
                    break;
                case "browse":
                {
                    var qs = new List<string>();
                    // Only non-empty text filters go into the query, each one escaped. For
                    // example, q "space sim", sort "new" and free true give
                    // products?q=space%20sim&sort=new&free=1&page=1&per=24.
                    foreach (var k in new[] { "q", "cat", "sub", "sort" })
                        if (S(k) != "") qs.Add($"{k}={Uri.EscapeDataString(S(k))}");
                    if (B("free")) qs.Add("free=1");
                    if (B("sale")) qs.Add("sale=1");
                    // Page and per are always sent, with defaults of 1 and 24.
                    qs.Add("page=" + I("page", 1));
                    qs.Add("per=" + I("per", 24));
                    Reply(await StoreApi.Get("products?" + string.Join("&", qs)));
                    break;
                }
                case "product":
                    // The slug is escaped, so a slash or space cannot add path segments. An empty
                    // slug requests "products/".
                    Reply(await StoreApi.Get("products/" + Uri.EscapeDataString(S("slug"))));
                    break;
                case "bundles":
                    Reply(await StoreApi.Get("bundles"));
                    break;
                case "collection":
                    Reply(await StoreApi.Get("collections/" + Uri.EscapeDataString(S("slug"))));
                    break;

                // ---------------------------------------------------------- cart
                case "cart.add":
                {
                    var product = S("product");
                    var tier = S("tier");
                    // One tier per game in the cart — buying a game twice makes no sense.
                    if (!Prefs.Cart.Any(c => c.product == product && c.tier == tier))
                    {
                        // Removing other tiers of the product first keeps at most one line per
                        // product. Adding an owned product with another tier swaps the tier;
                        // adding the same tier again changes nothing.
                        Prefs.Cart.RemoveAll(c => c.product == product);
                        Prefs.Cart.Add(new CartLine { product = product, tier = tier, name = S("name") });
                    }
                    Store.SavePrefs(Prefs);
                    Push();
                    // Every cart change replies with a fresh quote from the server, not a total
                    // computed here.
                    Reply(await Quote());
                    break;
                }
                case "cart.remove":
                    // Removes every line for that product, whatever its tier.
                    Prefs.Cart.RemoveAll(c => c.product == S("product"));
                    Store.SavePrefs(Prefs);
                    Push();
                    Reply(await Quote());
                    break;
                case "cart.tier":
                    // Changes the tier of the existing line in place and adds nothing if the
                    // product isn't in the cart.
                    foreach (var c in Prefs.Cart) if (c.product == S("product")) c.tier = S("tier");
                    Store.SavePrefs(Prefs);
                    Push();
                    Reply(await Quote());
                    break;
                case "cart.code":
                    // Normalized, so " save10 " and "SAVE10" send the same code.
                    _code = S("code").Trim().ToUpperInvariant();
                    Push();
                    Reply(await Quote());
                    break;
                case "cart.quote":
                    Reply(await Quote());
                    break;
                case "cart.clear":
                    Prefs.Cart.Clear();
                    _code = "";
                    Store.SavePrefs(Prefs);
                    Push();
                    Reply(await Quote());
                    break;
                case "checkout":
                {
                    // The kind "signin" lets the UI send the user to sign in instead of only
                    // showing the error.
                    if (!SignedIn) { Fail("Sign in to check out — your keys and downloads go to your account.", "signin"); break; }
                    if (Prefs.Cart.Count == 0) { Fail("Your cart is empty."); break; }
                    // The order ids present before checkout become the baseline, since a free order
                    // is delivered at once. WatchDelivery treats any order missing from this set as
                    // the new purchase.
                    _knownOrders = await OrderIds();
                    var res = await StoreApi.Post("checkout", new
                    {
                        items = Prefs.Cart.Select(c => new { product = c.product, tier = c.tier }),
                        code = _code,
                    });
                    // A missing "free" flag counts as a paid order.
                    var free = res["free"]?.GetValue<bool>() ?? false;
                    var url = res["url"]?.ToString() ?? "";
                    // Free orders are already delivered — skip the browser. Paid ones go
                    // to checkout.
                    Prefs.Cart.Clear();
                    _code = "";
                    Store.SavePrefs(Prefs);
                    Push();
                    // Only an https link is opened in the browser. Any other link is skipped, but
                    // delivery watching still starts.
                    if (!free && url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                        MainForm.Open(url);
                    // Sets the watch window: 1 minute for a free order, 30 for a paid one. At one
                    // poll per 5 seconds, that is about 12 or 360 polls.
                    _watchUntilDelivered = DateTime.UtcNow.AddMinutes(free ? 1 : 30);
                    // Not awaited, so the reply goes out at once while polling continues in the
                    // background.
                    _ = WatchDelivery();
                    Reply(res);
                    break;
                }

                case "wish.toggle":
                {
                    var pid = S("id");
                    // The wishlist is matched by id. A present item is removed and an absent one
                    // is added, so one operation does both.
                    var existing = Prefs.Wishlist.FirstOrDefault(w => w.id == pid);
                    if (existing != null) Prefs.Wishlist.Remove(existing);
                    else
                    {
                        // Price falls back to 0 when it is absent or not a number. This calls
                        // TryGetProperty on a directly, which throws for a non-object argument,
                        // and the catch below reports that.
                        var price = a.TryGetProperty("price", out var pp) && pp.ValueKind == JsonValueKind.Number ? pp.GetDouble() : 0;
                        // low starts at the price when the item is added. Watch only ever lowers
                        // it, when it reports a drop.
                        Prefs.Wishlist.Add(new WishItem
                        {
                            id = pid,
                            slug = S("slug"),
                            name = S("name"),
                            thumb = S("thumb"),
                            image = S("image"),
                            color = S("color"),
                            price = price,
                            low = price,
                            added = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                        });
                    }
                    Store.SavePrefs(Prefs);
                    Push();
                    // wished is true when this call added the item and false when it removed it.
                    Reply(new { wished = existing == null });
                    break;
                }

                // ---------------------------------------------------------- account
                case "library":
                    if (!SignedIn) { Fail("Sign in to see your library.", "signin"); break; }
                    Reply(await StoreApi.Get("library"));
                    break;
                case "me":
                    if (!SignedIn) { Fail("Not signed in.", "signin"); break; }
                    Reply(await StoreApi.Get("me"));
                    break;
                case "revoke":
                    // The device id is escaped into the path, so it cannot change which endpoint
                    // is called.
                    Reply(await StoreApi.Post("me/devices/" + Uri.EscapeDataString(S("id")) + "/revoke", null));
                    break;
                case "release":
                    Reply(await StoreApi.Post("licences/release", new { key = S("key"), fp = S("fp") }));
                    break;
                case "review":
                    Reply(await StoreApi.Post("reviews", new { product = S("product"), stars = I("stars", 5), text = S("text") }));
                    break;
                case "signin":
                    // Replies at once. Progress reaches the UI through the sign-in state in
                    // snapshots and a final "signedIn" message.
                    _ = SignIn();
                    Reply(new { });
                    break;
                case "signin.cancel":
                    // Cancelling ends the loop through an OperationCanceledException that SignIn
                    // swallows, so clearing the state here is what updates the UI.
                    _signin?.Cancel();
                    _signinState = null;
                    Push();
                    Reply(new { });
                    break;
                case "signout":
                    // Signing out on the server is best effort. Any failure is ignored, and the
                    // local token and account are cleared anyway.
                    try { if (SignedIn) await StoreApi.Post("auth/signout", null); } catch { }
                    _token = "";
                    Store.SaveToken("");
                    Prefs.Account = "";
                    Prefs.AccountName = "";
                    Store.SavePrefs(Prefs);
                    Push();
                    Reply(new { });
                    break;

                // ---------------------------------------------------------- downloads
                case "dl.start":
                {
                    // GetProperty throws when item or download is missing, and the catch turns
                    // that into a failed reply.
                    var item = a.GetProperty("item");
                    var dl = item.GetProperty("download");
                    // Size falls back to 0 when it is absent or not a number; other fields fall
                    // back to "" through Str.
                    var job = Dl.Add(
                        Str(item, "order"), Str(item, "product"), Str(item, "name"), Str(item, "version"),
                        Str(dl, "url"), Str(dl, "name"),
                        dl.TryGetProperty("size", out var s) && s.ValueKind == JsonValueKind.Number ? s.GetInt64() : 0,
                        Str(dl, "sha256"), Str(item, "color"), Str(item, "thumb"));
                    Reply(job);
                    break;
                }
                case "dl.pause": Dl.Pause(S("id")); Reply(new { }); break;
                case "dl.resume": Dl.Resume(S("id")); Reply(new { }); break;
                case "dl.remove": Dl.Remove(S("id"), B("delete")); Reply(new { }); break;
                case "dl.open":
                {
                    var j = Dl.Get(S("id"));
                    if (j == null) { Fail("Not found."); break; }
                    // Prefer the folder an extract made — that's what somebody actually wants
                    // to see, with the zip itself right next to it.
                    var path = j.extracted != "" && Directory.Exists(j.extracted) ? j.extracted : j.path;
                    // /select opens the containing folder with the file highlighted; a directory
                    // path opens that directory itself.
                    if (File.Exists(path)) Process.Start("explorer.exe", $"/select,\"{path}\"");
                    else if (Directory.Exists(path)) Process.Start("explorer.exe", $"\"{path}\"");
                    else { Fail("The file isn't on this PC any more."); break; }
                    Reply(new { });
                    break;
                }
                case "dl.extract":
                    Reply(new { folder = Dl.Extract(S("id")) });
                    break;
                case "dl.folder":
                {
                    var dir = Dl.Folder();
                    // Creating the folder first means Explorer opens a real folder even before any
                    // download has made it.
                    Directory.CreateDirectory(dir);
                    Process.Start("explorer.exe", $"\"{dir}\"");
                    Reply(new { });
                    break;
                }

                // ---------------------------------------------------------- config
                case "server":
                {
                    // Point this install at a different store without reinstalling — useful
                    // for someone testing their own build of the store.
                    var (baseUrl, info, err) = await Api.Detect(S("address"));
                    if (err != null) { Fail(err); break; }
                    // Only a different base resets the token, account and cart. Entering the same
                    // address again keeps them.
                    if (baseUrl != Prefs.Base)
                    {
                        try { if (SignedIn) await StoreApi.Post("auth/signout", null); } catch { }
                        _token = ""; Store.SaveToken("");
                        Prefs.Account = ""; Prefs.Cart.Clear(); _code = "";
                    }
                    Prefs.Base = baseUrl;
                    _store = info;
                    Store.SavePrefs(Prefs);
                    Push();
                    Reply(info);
                    break;
                }
                case "settings":
                {
                    // Any value other than "light" or "dark" becomes "auto".
                    if (a.TryGetProperty("theme", out var th)) Prefs.Theme = th.GetString() is "light" or "dark" ? th.GetString()! : "auto";
                    // Each setting changes only if its key is present, so the UI can send just
                    // what changed. A present value that isn't JSON true means off.
                    if (a.TryGetProperty("keepInTray", out var kit)) Prefs.KeepInTray = kit.ValueKind == JsonValueKind.True;
                    if (a.TryGetProperty("startWithWindows", out var sww))
                    {
                        Prefs.StartWithWindows = sww.ValueKind == JsonValueKind.True;
                        // The registry is updated right away, not on the next launch.
                        SetAutostart(Prefs.StartWithWindows);
                    }
                    if (a.TryGetProperty("checkMinutes", out var cm) && cm.ValueKind == JsonValueKind.Number)
                    {
                        // Clamped like in Start: 1 becomes 5 minutes (300,000 ms) and 1000 becomes
                        // 720 (43,200,000 ms). The new interval applies to the running timer.
                        Prefs.CheckMinutes = Math.Clamp(cm.GetInt32(), 5, 720);
                        _watch.Interval = Prefs.CheckMinutes * 60 * 1000;
                    }
                    if (a.TryGetProperty("notifyFlash", out var nf)) Prefs.NotifyFlash = nf.ValueKind == JsonValueKind.True;
                    if (a.TryGetProperty("notifyPrice", out var np)) Prefs.NotifyPrice = np.ValueKind == JsonValueKind.True;
                    if (a.TryGetProperty("notifyUpdates", out var nu)) Prefs.NotifyUpdates = nu.ValueKind == JsonValueKind.True;
                    if (a.TryGetProperty("autoExtract", out var ae)) Prefs.AutoExtract = ae.ValueKind == JsonValueKind.True;
                    Store.SavePrefs(Prefs);
                    Push();
                    Reply(new { });
                    break;
                }
                case "pickFolder":
                {
                    // picked is null when no picker handler is set.
                    var picked = PickFolder?.Invoke();
                    if (!string.IsNullOrEmpty(picked)) { Prefs.DownloadDir = picked; Store.SavePrefs(Prefs); Push(); }
                    Reply(new { folder = picked });
                    break;
                }
                case "notices.read":
                    foreach (var n in Prefs.Notices) n.read = true;
                    Store.SavePrefs(Prefs);
                    Push();
                    Reply(new { });
                    break;
                case "notices.clear":
                    Prefs.Notices.Clear();
                    Store.SavePrefs(Prefs);
                    Push();
                    Reply(new { });
                    break;
                case "checkNow":
                    // manual makes Watch report its outcome as a toast message, whether it
                    // succeeds or fails.
                    await Watch(manual: true);
                    Reply(new { });
                    break;
                default:
                    Fail("Unknown request: " + op);
                    break;
            }
        }
        catch (Api.ApiError e)
        {
            // An expired session mid-use shouldn't just be a red box — quietly put them
            // back at the sign-in screen with an explanation.
            if (e.Code == 401 && SignedIn && e.Kind == "signin") { SignedOutByServer(); Fail("You were signed out on the store — sign in again.", "signin"); return; }
            // Other API errors pass their message and kind straight through to the UI.
            Fail(e.Message, e.Kind);
        }
        catch (Exception e) { Fail(e.Message); }
    }

    /// <summary>
    /// An empty cart gets a local zero-total, free quote without any network call. An API error
    /// becomes a quote with an "error" field instead of a failed request; other exceptions reach
    /// the caller.
    /// </summary>
    private async Task<JsonObject> Quote()
    {
        if (Prefs.Cart.Count == 0) return new JsonObject { ["lines"] = new JsonArray(), ["total"] = 0, ["sub"] = 0, ["free"] = true };
        try
        {
            return await StoreApi.Post("cart/quote", new
            {
                items = Prefs.Cart.Select(c => new { product = c.product, tier = c.tier }),
                code = _code,
            });
        }
        catch (Api.ApiError e) { return new JsonObject { ["lines"] = new JsonArray(), ["error"] = e.Message }; }
    }

    private async Task SignIn()
    {
        // Cancels any earlier attempt, so its loop stops before this one starts polling.
        _signin?.Cancel();
        var cts = _signin = new CancellationTokenSource();
        try
        {
            var host = Environment.MachineName;
            // Build 22000 or higher is reported as Windows 11. For example, build 22631 gives 11
            // and 19045 gives 10.
            var os = $"Windows {(Environment.OSVersion.Version.Build >= 22000 ? 11 : 10)}";
            var start = await StoreApi.Post("auth/start", new { device = host, os = os, app = "RenmeLin Desktop", version = Program.Version }, cts.Token);
            var code = start["code"]!.ToString();
            var secret = start["secret"]!.ToString();
            var url = start["url"]!.ToString();
            // Shows the code and link so the user can confirm in the browser that was just opened.
            _signinState = new { code, url, waiting = true };
            Push();
            MainForm.Open(url);

            // The link's lifetime comes from the server and defaults to 600 seconds.
            var expires = DateTime.UtcNow.AddSeconds(start["expires_in"]?.GetValue<int>() ?? 600);
            while (DateTime.UtcNow < expires)
            {
                // Waits 2 seconds before each poll, so 600 seconds allows about 300 polls. Passing
                // the token to the delay makes cancelling take effect at once.
                await Task.Delay(2000, cts.Token);
                var poll = await StoreApi.Post("auth/poll", new { code, secret }, cts.Token);
                // Any poll response without "pending" is treated as success and read as carrying
                // the token.
                if (poll["pending"] == null)
                {
                    _token = poll["token"]!.ToString();
                    Store.SaveToken(_token);
                    Prefs.Account = poll["account"]?["email"]?.ToString() ?? "";
                    Prefs.AccountName = poll["account"]?["name"]?.ToString() ?? "";
                    Store.SavePrefs(Prefs);
                    _signinState = null;
                    Push();
                    // toast is false, so this notice goes to the list without a tray balloon.
                    Notify(new Notice { kind = "info", title = "Signed in", text = "Welcome" + (Prefs.AccountName != "" ? ", " + Prefs.AccountName : "") + " — your library is ready.", go = "library" }, false);
                    Emit(new { type = "signedIn" });
                    return;
                }
            }
            // Reached only when the deadline passes and every poll was still pending.
            _signinState = new { error = "The sign-in link expired. Try again." };
            Push();
        }
        catch (OperationCanceledException) { }
        catch (Api.ApiError e) { _signinState = new { error = e.Message }; Push(); }
    }

    // ---------------------------------------------------------------- notifications

    private readonly System.Windows.Forms.Timer _watch = new();
    /// <summary>
    /// Guard that keeps timer ticks, "check now" and the first delayed check from running two
    /// passes at once.
    /// </summary>
    private bool _watching;
    /// <summary>
    /// Deadline that WatchDelivery checks on each loop. Setting it to MinValue stops that loop on
    /// its next check.
    /// </summary>
    private DateTime _watchUntilDelivered = DateTime.MinValue;

    /// <summary>
    /// Collects the order id of each library item; an item without one maps to "". Null on any
    /// failure.
    /// </summary>
    private async Task<HashSet<string>?> OrderIds()
    {
        try
        {
            var lib = await StoreApi.Get("library");
            return (lib["items"] as JsonArray ?? new JsonArray()).Select(x => x?["order"]?.ToString() ?? "").ToHashSet();
        }
        // No baseline rather than an empty one, which would make every owned item look fresh.
        catch { return null; }
    }

    /// <summary>
    /// Polls every 5 seconds while the deadline is ahead and the user is signed in. It stops after
    /// the first new order by resetting the deadline. Errors are swallowed and the next poll tries
    /// again.
    /// </summary>
    private async Task WatchDelivery()
    {
        while (DateTime.UtcNow < _watchUntilDelivered && SignedIn)
        {
            await Task.Delay(5000);
            try
            {
                // With no baseline yet, this poll's orders become it.
                if (_knownOrders is null) { _knownOrders = await OrderIds(); continue; }
                var lib = await StoreApi.Get("library");
                var items = lib["items"] as JsonArray ?? new JsonArray();
                // An item is fresh when its order id is not in the baseline taken at checkout.
                var fresh = items.Where(x => !(_knownOrders ?? new HashSet<string>()).Contains(x?["order"]?.ToString() ?? "")).ToList();
                if (fresh.Count > 0)
                {
                    _watchUntilDelivered = DateTime.MinValue;
                    Notify(new Notice
                    {
                        kind = "delivered",
                        title = "Purchase delivered",
                        text = string.Join(", ", fresh.Select(f => f?["name"]?.ToString())) + " — keys and downloads are in your library.",
                        go = "library",
                    }, true);
                    Emit(new { type = "delivered" });
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// One pass over everything the user asked us to watch — flash sales, their wishlist
    /// and their installed games — turned into notices. Runs on a timer and whenever they
    /// press "check now", so a sale that ends tonight is flagged the moment it's seen.
    /// </summary>
    public async Task Watch(bool manual = false)
    {
        // Skips the pass if one is already running or no store is configured.
        if (_watching || !StoreApi.Configured) return;
        _watching = true;
        try
        {
            var store = await StoreApi.Get("home");

            // A flash sale we haven't told them about.
            if (store["flash"] is JsonObject f)
            {
                // A sale is identified by its name and end time. The same sale seen again is not
                // announced twice, but a new end time counts as a new sale.
                var id = $"{f["name"]}|{f["ends"]}";
                if (id != Prefs.SeenFlash)
                {
                    // The sale is marked seen even when NotifyFlash is off, so turning that
                    // setting on later does not announce a sale already seen.
                    Prefs.SeenFlash = id;
                    Store.SavePrefs(Prefs);
                    if (Prefs.NotifyFlash)
                        Notify(new Notice
                        {
                            kind = "flash",
                            title = (f["badge"]?.ToString() is { Length: > 0 } b ? b : "Flash sale") + ": " + f["headline"],
                            text = f["label"] + " on " + (f["products"] as JsonArray)?.Count + " products" +
                                (f["code"]?.ToString() is { Length: > 0 } c ? " with code " + c : "") + ".",
                            go = "home",
                        }, true);
                }
            }

            // Wishlist price drops, remembering the best price ever seen so the same drop
            // doesn't ping every few hours.
            if (Prefs.NotifyPrice)
                foreach (var w in Prefs.Wishlist.ToList())
                {
                    // Each wishlist item has its own try, so one failing product does not stop the
                    // checks for the others.
                    try
                    {
                        var det = await StoreApi.Get("products/" + Uri.EscapeDataString(w.slug));
                        var p = det["product"];
                        var now = p?["price"]?.GetValue<double>() ?? w.price;
                        // The 0.004 margin ignores rounding noise below half a cent. With low at
                        // 19.99, a price of 14.99 notifies but 19.988 does not.
                        if (now < w.low - 0.004)
                        {
                            Notify(new Notice
                            {
                                kind = "price",
                                title = $"Price drop: {w.name}",
                                text = $"{Money(w.low)} → {Money(now)}" + (p?["flash"] is JsonObject pf ? " · " + pf["label"] : "") + ".",
                                go = "product:" + w.slug,
                            }, true);
                            // Saving the new low means only a further drop notifies again.
                            w.low = now;
                            Store.SavePrefs(Prefs);
                        }
                    }
                    catch { }
                }

            // New downloads for games already on this PC.
            if (SignedIn && Prefs.NotifyUpdates)
            {
                var lib = await StoreApi.Get("library");
                foreach (var item in (lib["items"] as JsonArray ?? new JsonArray()))
                {
                    var pid = item?["product"]?.ToString() ?? "";
                    var ver = item?["version"]?.ToString() ?? "";
                    // Only products installed on this PC whose installed version differs from the
                    // library version can notify.
                    if (pid == "" || !Prefs.Installed.TryGetValue(pid, out var have) || have == ver) continue;
                    // UpdateNotified stores the last version announced for each product, so each
                    // new version is announced once.
                    if (Prefs.UpdateNotified.TryGetValue(pid, out var told) && told == ver) continue;
                    Prefs.UpdateNotified[pid] = ver;
                    Store.SavePrefs(Prefs);
                    Notify(new Notice
                    {
                        kind = "update",
                        title = "Update: " + item?["name"] + " " + ver,
                        text = $"You have {have}. Download the new version from your library.",
                        go = "updates",
                    }, true);
                }
            }

            // A successful manual check confirms with a toast even when it found nothing.
            if (manual) Emit(new { type = "toast", text = "Checked — you're up to date.", kind = "ok" });
        }
        catch (Api.ApiError e) when (e.Code == 401 && SignedIn)
        {
            // A rejected session during a pass signs the user out, whether the check was manual or
            // not.
            SignedOutByServer();
        }
        catch (Exception e)
        {
            // Failures in timer-driven passes stay silent; only a manual check reports them.
            if (manual) Emit(new { type = "toast", text = "Couldn't check: " + e.Message, kind = "err" });
        }
        finally { _watching = false; }
    }

    /// <summary>
    /// Uses the store's symbol, or "$" if none. For example, 12.5 gives "$12.50" with the current
    /// culture's decimal separator.
    /// </summary>
    private string Money(double v) => (_store?["symbol"]?.ToString() ?? "$") + v.ToString("0.00");

    /// <summary>
    /// Returns "" when the key is missing or its value is not a string.
    /// </summary>
    internal static string Str(JsonElement e, string k) => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    private static void SetAutostart(bool on)
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true);
            // The executable path is quoted so paths with spaces work, and --tray is passed on
            // autostart.
            if (on) key?.SetValue("RenmeLin", $"\"{Environment.ProcessPath}\" --tray");
            else key?.DeleteValue("RenmeLin", false);
        }
        catch { /* not fatal */ }
    }

    /// <summary>
    /// Stops the timer, ends any sign-in poll and cancels all downloads.
    /// </summary>
    public void Shutdown()
    {
        _watch.Stop();
        _signin?.Cancel();
        Dl.CancelAll();
    }
}
