/*
 * Drives the app's user-facing jobs end to end: each test opens a Session, usually connects it to
 * a StoreServer, sends named actions through Ok or Call, and then checks the JSON reply, the saved
 * prefs, the snapshot or the pushed lines. Ok is used where the action must succeed and Call where
 * a refusal is expected. Some tests open a second Session with keep: true to show that the first
 * one wrote its state to disk.
 */
using System.Text.Json;

namespace RenmeLin.Tests;

/// <summary>One test a job, each through Controller.Handle against the store stand-in.</summary>
public class JobTests {
    /// <summary>
    /// Reads property k as text: a JSON string gives its value and any other kind gives its raw
    /// JSON text; a missing key throws, which fails the test.
    /// </summary>
    static string Str(JsonElement e, string k) => e.GetProperty(k).ToString();

    [Fact]
    public async Task ChooseStore_NewStoreDropsCartAndCode_BadAddressFails() {
        using var store = new StoreServer();
        using var s = new Session();
        await s.Ok("cart.add", new { product = "p4", tier = "", name = "Tangram Tides" });
        await s.Ok("cart.code", new { code = "welcome10" });
        // The cart line and code were added before any store was chosen, so connecting is what
        // clears them, as the next asserts show.
        var info = await s.Connect(store);
        Assert.Equal(2, info.GetProperty("api").GetInt32());
        Assert.Equal(store.Base, s.C.Prefs.Base);
        Assert.Empty(s.C.Prefs.Cart);
        Assert.Contains("\"code\":\"\"", JsonSerializer.Serialize(s.C.Snapshot()));
        // A malformed address is refused and the base set by the earlier connect stays in place.
        var bad = await s.Call("server", new { address = "not an address" });
        Assert.False(bad.GetProperty("ok").GetBoolean());
        Assert.Equal(store.Base, s.C.Prefs.Base);
    }

    [Fact]
    public async Task Shop_BrowseProductHomeBundlesCollection_FollowTheCatalogue() {
        using var store = new StoreServer();
        using var s = new Session();
        await s.Connect(store);
        // The search text is upper case while the expected slug is lower case, so the match must
        // ignore case.
        var found = await s.Ok("browse", new { q = "STAR", cat = "games", sort = "price" });
        Assert.Equal("starfall-drift", Str(found.GetProperty("items")[0], "slug"));
        var free = await s.Ok("browse", new { free = true });
        Assert.Equal("pebble-logic", Str(free.GetProperty("items")[0], "slug"));
        // Page 2 with three per page expects exactly three items, so the catalogue must hold at
        // least six matches.
        var paged = await s.Ok("browse", new { page = 2, per = 3 });
        Assert.Equal(3, paged.GetProperty("items").GetArrayLength());
        Assert.Equal("FLASH25", Str((await s.Ok("home")).GetProperty("flash"), "code"));
        Assert.NotEmpty((await s.Ok("bundles")).GetProperty("items").EnumerateArray());
        Assert.Equal(3, (await s.Ok("collection", new { slug = "editors-picks" })).GetProperty("collection").GetProperty("items").GetArrayLength());
        // Editing the served catalogue between calls shows that the product call reads the store
        // each time rather than a saved copy; the Replace changes every "price": 4.99 in it.
        store.Edit(c => c.Replace("\"price\": 4.99", "\"price\": 3.49"));
        var p = (await s.Ok("product", new { slug = "tangram-tides" })).GetProperty("product");
        Assert.Equal(3.49, p.GetProperty("price").GetDouble());
    }

    [Fact]
    public async Task Cart_OneTierPerGame_CodeNormalised_KeptInPrefs() {
        using var store = new StoreServer();
        using (var s = new Session()) {
            await s.Connect(store);
            await s.Ok("cart.add", new { product = "p1", tier = "standard", name = "Starfall Drift" });
            // Adding p1 again with another tier replaces the standard line, so the total is the
            // deluxe price alone, not the sum of both tiers.
            var q = await s.Ok("cart.add", new { product = "p1", tier = "deluxe", name = "Starfall Drift" });
            Assert.Equal(29.99, q.GetProperty("total").GetDouble());
            await s.Ok("cart.add", new { product = "p4", tier = "", name = "Tangram Tides" });
            // The code is sent with spaces and in lower case, and the snapshot below expects it
            // trimmed and upper cased.
            q = await s.Ok("cart.code", new { code = " flash25 " });
            Assert.Contains("\"code\":\"FLASH25\"", JsonSerializer.Serialize(s.C.Snapshot()));
            Assert.True(q.GetProperty("discount").GetDouble() > 0);
            q = await s.Ok("cart.tier", new { product = "p1", tier = "standard" });
            // After switching back to standard, the expected total takes 25% off only the 19.99
            // line and adds p4's 4.99 in full; it is compared to 2 decimal places.
            Assert.Equal(19.99 * 0.75 + 4.99, q.GetProperty("total").GetDouble(), 2);
            q = await s.Ok("cart.remove", new { product = "p4" });
            Assert.Single(q.GetProperty("lines").EnumerateArray());
        }
        // A new session that keeps the saved data must load the cart left by the first one, with
        // the tier change in place.
        using (var again = new Session(keep: true)) {
            Assert.Equal("standard", Assert.Single(again.C.Prefs.Cart).tier);
            var q = await again.Ok("cart.clear");
            // Clearing leaves nothing to pay for, so the quote reports the cart as free.
            Assert.True(q.GetProperty("free").GetBoolean());
            Assert.Empty(again.C.Prefs.Cart);
        }
    }

    [Fact]
    public async Task Checkout_RefusedSignedOut_FreeDelivered_PaidWatchedUntilDelivered() {
        using var store = new StoreServer();
        using var s = new Session();
        await s.Connect(store);
        await s.Ok("cart.add", new { product = "p2", tier = "", name = "Pebble Logic" });
        // Call is used because the store refuses checkout while signed out; the reply's kind tells
        // the UI to ask for sign-in.
        var refused = await s.Call("checkout");
        Assert.Equal("signin", Str(refused, "kind"));
        await s.SignIn();
        // A cart holding only the free game checks out without payment and lands in the library at
        // once.
        Assert.True((await s.Ok("checkout")).GetProperty("free").GetBoolean());
        Assert.Contains("\"product\":\"p2\"", (await s.Ok("library")).ToString());
        // Notice lines only: later state lines still list the first notice.
        Func<string, bool> delivered = l => l.StartsWith("{\"type\":\"notice\"") && l.Contains("Purchase delivered");
        Assert.Contains("Pebble Logic", await s.Next(delivered));
        await s.Ok("cart.add", new { product = "p4", tier = "", name = "Tangram Tides" });
        var paid = await s.Ok("checkout");
        Assert.False(paid.GetProperty("free").GetBoolean());
        // The cart is emptied as soon as a paid checkout starts, before the order is paid.
        Assert.Empty(s.C.Prefs.Cart);
        (await StoreServer.Http.PostAsync(store.Base + "/stub/orders/" + Str(paid, "order") + "/paid", null)).EnsureSuccessStatusCode();
        // Marking the order paid through the stub endpoint lets the watch on the order report
        // delivery, this time for the paid game.
        Assert.Contains("Tangram Tides", await s.Next(delivered));
    }

    [Fact]
    public async Task SignIn_DeviceFlowSavesTokenEncrypted_CancelAndSignOut() {
        using var store = new StoreServer();
        using var s = new Session();
        await s.Connect(store);
        await s.Ok("signin");
        // Sign-in runs as a device flow: the state line marks it as waiting until the store
        // confirms or the user cancels.
        await s.Next(l => l.Contains("\"waiting\":true"));
        await s.Ok("signin.cancel");
        // Cancelling clears the pending sign-in from the snapshot.
        Assert.Contains("\"signin\":null", JsonSerializer.Serialize(s.C.Snapshot()));
        await s.SignIn();
        Assert.Equal("player@example.com", s.C.Prefs.Account);
        var token = Store.LoadToken();
        Assert.NotEqual("", token);
        // The token must not appear as plain text in secrets.bin.
        Assert.DoesNotContain(token, File.ReadAllText(Path.Combine(Store.Dir, "secrets.bin")));
        await s.Ok("signout");
        Assert.Equal("", Store.LoadToken());
        // Once signed out, account actions such as the library are refused with the sign-in kind.
        Assert.Equal("signin", Str(await s.Call("library"), "kind"));
        var raw = new HttpRequestMessage(HttpMethod.Get, store.Base + "/api/v2/me");
        raw.Headers.Authorization = new("Bearer", token);
        // The old token gets a 401 when used directly, so signing out also ended it on the store
        // and not only on disk.
        Assert.Equal(401, (int)(await StoreServer.Http.SendAsync(raw)).StatusCode);
    }

    [Fact]
    public async Task Account_LibraryDevicesReleaseReview_RevokeSignsOut() {
        using var store = new StoreServer();
        using var s = new Session();
        await s.Connect(store);
        await s.SignIn();
        // Reviewing a game the account doesn't own yet is refused.
        Assert.False((await s.Call("review", new { product = "p2", stars = 5, text = "Fun" })).GetProperty("ok").GetBoolean());
        await s.Ok("cart.add", new { product = "p2", tier = "", name = "Pebble Logic" });
        await s.Ok("checkout");
        var item = (await s.Ok("library")).GetProperty("items")[0];
        Assert.NotEqual("", Str(item, "key"));
        await s.Ok("review", new { product = "p2", stars = 4, text = "Calm and clever." });
        Assert.Contains("Calm and clever.", (await s.Ok("product", new { slug = "pebble-logic" })).ToString());
        // Releasing the key with this fp value is expected to be refused.
        var release = await s.Call("release", new { key = Str(item, "key"), fp = "abc" });
        Assert.False(release.GetProperty("ok").GetBoolean());
        var device = (await s.Ok("me")).GetProperty("devices")[0];
        Assert.Equal("Sam Player", Str((await s.Ok("me")).GetProperty("account"), "name"));
        // Revoking the session's own device ends the sign-in, so the next library call asks to
        // sign in and SignedIn turns false.
        await s.Ok("revoke", new { id = Str(device, "id") });
        Assert.Equal("signin", Str(await s.Call("library"), "kind"));
        Assert.False(s.C.SignedIn);
    }

    [Fact]
    public async Task Wishlist_ToggleKeepsPrice_CheckNoticesTheDrop() {
        using var store = new StoreServer();
        using var s = new Session();
        await s.Connect(store);
        var wish = new { id = "p4", slug = "tangram-tides", name = "Tangram Tides", thumb = "", image = "", color = "#1098ad", price = 4.99 };
        Assert.True((await s.Ok("wish.toggle", wish)).GetProperty("wished").GetBoolean());
        // The wishlist keeps the price sent with the toggle, which is the baseline for later price
        // checks.
        Assert.Equal(4.99, Assert.Single(s.C.Prefs.Wishlist).price);
        store.Edit(c => c.Replace("\"price\": 4.99", "\"price\": 2.99"));
        await s.Ok("checkNow");
        // Pushed lines are raw JSON, so the arrow between the old and new price appears in its
        // escaped form.
        Assert.Contains("$4.99 \\u2192 $2.99", await s.Next(l => l.Contains("Price drop: Tangram Tides")));
        // Toggling the same item a second time removes it.
        Assert.False((await s.Ok("wish.toggle", wish)).GetProperty("wished").GetBoolean());
        Assert.Empty(s.C.Prefs.Wishlist);
    }

    [Fact]
    public async Task Downloads_StartVerifyExtractOpenRemove() {
        using var store = new StoreServer();
        using var s = new Session();
        var dir = Path.Combine(Env.Home, "dl-" + Guid.NewGuid().ToString("N"));
        // Replacing the folder picker with a function lets pickFolder run without a dialog and
        // return a fresh folder.
        s.C.PickFolder = () => dir;
        await s.Ok("pickFolder");
        await s.OwnFreeGame(store);
        var item = (await s.Ok("library")).GetProperty("items")[0];
        var job = await s.Ok("dl.start", new { item });
        Assert.Contains("SHA-256 verified", await s.Next(l => l.Contains("Pebble Logic downloaded")));
        // A verified download records the installed version for the product.
        Assert.Equal("0.9.1", s.C.Prefs.Installed["p2"]);
        var path = Str(job, "path");
        Assert.StartsWith(dir, path);
        var folder = Str(await s.Ok("dl.extract", new { id = Str(job, "id") }), "folder");
        Assert.Contains("0.9.1", File.ReadAllText(Path.Combine(folder, "readme.txt")));
        await s.Ok("dl.open", new { id = Str(job, "id") });
        await s.Ok("dl.folder");
        // With delete set, removing the job also deletes the file on disk.
        await s.Ok("dl.remove", new { id = Str(job, "id"), delete = true });
        Assert.False(File.Exists(path));
        Assert.Empty(s.C.Dl.List());
    }

    [Fact]
    public async Task Checks_FlashSaleAndUpdateNoticedOnce_NoticesReadAndCleared() {
        using var store = new StoreServer();
        using var s = new Session();
        await s.OwnFreeGame(store);
        // An installed version older than the store's 0.9.1 makes the check raise an update
        // notice.
        s.C.Prefs.Installed["p2"] = "0.9.0";
        await s.Ok("checkNow");
        // A second check runs on purpose: the Single asserts below show that flash and update
        // notices are not raised twice for the same thing.
        await s.Ok("checkNow");
        Assert.Single(s.C.Prefs.Notices, n => n.kind == "flash" && n.text.Contains("FLASH25"));
        Assert.Single(s.C.Prefs.Notices, n => n.kind == "update" && n.title.Contains("0.9.1"));
        await s.Ok("notices.read");
        Assert.Contains("\"unread\":0", JsonSerializer.Serialize(s.C.Snapshot()));
        await s.Ok("notices.clear");
        Assert.Empty(s.C.Prefs.Notices);
    }

    [Fact]
    public async Task Settings_SavedAndClamped() {
        using (var s = new Session()) {
            await s.Ok("settings", new { theme = "dark", keepInTray = false, checkMinutes = 1, notifyFlash = false, notifyPrice = false, notifyUpdates = false, autoExtract = true });
            // An unknown theme falls back to auto, and keys left out of the call keep their
            // earlier values, as the asserts after the session show.
            await s.Ok("settings", new { theme = "purple" });
            Assert.Equal("auto", s.C.Prefs.Theme);
            await s.Ok("settings", new { checkMinutes = 5000 });
        }
        // Prefs are read from disk after the session is disposed, so this checks what was saved.
        var p = Store.LoadPrefs();
        // 5000 minutes is cut down to the upper limit of 720.
        Assert.Equal(720, p.CheckMinutes);
        Assert.False(p.KeepInTray || p.NotifyFlash || p.NotifyPrice || p.NotifyUpdates);
        Assert.True(p.AutoExtract);
        using var low = new Session(keep: true);
        await low.Ok("settings", new { checkMinutes = 1 });
        // 1 minute is raised to the lower limit of 5.
        Assert.Equal(5, low.C.Prefs.CheckMinutes);
    }
}
