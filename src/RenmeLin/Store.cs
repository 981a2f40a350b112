/*
 * Data types persisted as JSON, and the Store helpers that read and write them under the user's
 * local app-data folder. Prefs holds settings, window bounds, cart, wishlist, notices and
 * bookkeeping maps, and is saved whole through WriteJson. The account token is kept separately in
 * secrets.bin, encrypted with Windows DPAPI for the current user. Loads never throw: missing or
 * unreadable files yield defaults.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Security.Cryptography;

namespace RenmeLin;

public sealed class CartLine {
    public string product { get; set; } = "";
    public string tier { get; set; } = "";
    public string name { get; set; } = "";
}

public sealed class WishItem {
    public string id { get; set; } = "";
    public string slug { get; set; } = "";
    public string name { get; set; } = "";
    public string? thumb { get; set; }
    public string? image { get; set; }
    public string color { get; set; } = "";
    public double price { get; set; }
    public double low { get; set; }
    public long added { get; set; }
}

public sealed class Notice {
    /// <summary>
    /// A new Notice gets the first 10 hex characters of a fresh GUID and the current Unix time in
    /// seconds; deserialized notices keep their stored values.
    /// </summary>
    public string id { get; set; } = Guid.NewGuid().ToString("N")[..10];
    public string kind { get; set; } = "";
    public string title { get; set; } = "";
    public string text { get; set; } = "";
    public long at { get; set; } = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    public bool read { get; set; }
    public string go { get; set; } = "";
}

/// <summary>
/// Defaults apply when a property is missing from prefs.json. X and Y of -1 mark a position never
/// saved, which MainForm answers by centring the window.
/// </summary>
public sealed class Prefs {
    public string? Base { get; set; }
    /// <summary>
    /// MainForm checks only for dark and light; any other value follows the system theme.
    /// </summary>
    public string Theme { get; set; } = "auto";
    public string DownloadDir { get; set; } = "";
    public bool KeepInTray { get; set; } = true;
    public bool StartWithWindows { get; set; }
    public int CheckMinutes { get; set; } = 30;
    public bool NotifyFlash { get; set; } = true;
    public bool NotifyPrice { get; set; } = true;
    public bool NotifyUpdates { get; set; } = true;
    public bool AutoExtract { get; set; } = false;
    public List<CartLine> Cart { get; set; } = new();
    public List<WishItem> Wishlist { get; set; } = new();
    public List<Notice> Notices { get; set; } = new();
    public Dictionary<string, string> Installed { get; set; } = new();
    public string SeenFlash { get; set; } = "";
    public Dictionary<string, string> UpdateNotified { get; set; } = new();
    public string Account { get; set; } = "";
    public string AccountName { get; set; } = "";
    public int X { get; set; } = -1;
    public int Y { get; set; } = -1;
    public int W { get; set; } = 1280;
    public int H { get; set; } = 820;
    public bool Maximized { get; set; }
    public bool TrayHintShown { get; set; }
}

internal sealed class Secrets {
    public string Token { get; set; } = "";
}

/// <summary>
/// Windows-style storage: per-user folders, no hardcoded paths.
/// </summary>
public static class Store
{
    // %LOCALAPPDATA%\RenmeLin — user data.
    public static readonly string Dir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "RenmeLin");

    /// <summary>
    /// Secondary entropy passed to DPAPI; Protect and Unprotect must receive the same bytes, so
    /// changing them makes an existing secrets.bin unreadable and LoadToken returns empty.
    /// </summary>
    static readonly byte[] Entropy = "RenmeLin/secrets/v1"u8.ToArray();
    static readonly JsonSerializerOptions Pretty = new() { WriteIndented = true };

    public static string DefaultDownloads => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        "Downloads", "RenmeLin");

    /// <summary>
    /// A missing file, unreadable JSON or a literal null all give a fresh Prefs with defaults.
    /// </summary>
    public static Prefs LoadPrefs()
    {
        try
        {
            var p = Path.Combine(Dir, "prefs.json");
            if (File.Exists(p))
                return JsonSerializer.Deserialize<Prefs>(File.ReadAllText(p)) ?? new Prefs();
        }
        catch { }
        return new Prefs();
    }

    public static void SavePrefs(Prefs p) => WriteJson("prefs.json", p);

    /// <summary>
    /// Any failure, including a file encrypted by another Windows user, returns an empty string.
    /// </summary>
    public static string LoadToken()
    {
        try
        {
            var p = Path.Combine(Dir, "secrets.bin");
            if (!File.Exists(p)) return "";
            var bytes = ProtectedData.Unprotect(
                File.ReadAllBytes(p), Entropy, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<Secrets>(bytes)?.Token ?? "";
        }
        catch { return ""; }
    }

    /// <summary>
    /// A null token is stored as empty. Errors here reach the caller, and the file is written
    /// directly rather than through a temp file.
    /// </summary>
    public static void SaveToken(string token)
    {
        Directory.CreateDirectory(Dir);
        var bytes = ProtectedData.Protect(
            JsonSerializer.SerializeToUtf8Bytes(new Secrets { Token = token ?? "" }),
            Entropy, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(Path.Combine(Dir, "secrets.bin"), bytes);
    }

    /// <summary>
    /// Returns def when the file is missing, fails to parse or holds JSON null.
    /// </summary>
    public static T LoadJson<T>(string name, T def)
    {
        try
        {
            var p = Path.Combine(Dir, name);
            return File.Exists(p) ? (JsonSerializer.Deserialize<T>(File.ReadAllText(p)) ?? def) : def;
        }
        catch { return def; }
    }

    /// <summary>
    /// Writes indented JSON to a .tmp file, then moves it over the target, so a failed write leaves
    /// the previous file in place. A name with subfolders gets those folders created. All errors
    /// are swallowed.
    /// </summary>
    public static void WriteJson(string name, object value)
    {
        try
        {
            var p = Path.Combine(Dir, name);
            Directory.CreateDirectory(Path.GetDirectoryName(p)!);
            var tmp = p + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(value, Pretty));
            File.Move(tmp, p, true);
        }
        catch { }
    }
}

internal static class DemoDefaults
{
    internal const string Base = "https://demo-store.example/RenmeLin/store";
}
