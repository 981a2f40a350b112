using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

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
    /// A 10-hex-character id taken from a new GUID.
    /// </summary>
    public string id { get; set; } = Guid.NewGuid().ToString("N")[..10];
    public string kind { get; set; } = "";
    public string title { get; set; } = "";
    public string text { get; set; } = "";
    /// <summary>
    /// Seconds since the Unix epoch, in UTC.
    /// </summary>
    public long at { get; set; } = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    public bool read { get; set; }
    public string go { get; set; } = "";
}

/// <summary>
/// Serialized as one preferences file; the defaults apply to any property missing from it.
/// </summary>
public sealed class Prefs {
    public string? Base { get; set; }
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
    /// <summary>
    /// -1 means no saved position, so the window is centred.
    /// </summary>
    public int X { get; set; } = -1;
    public int Y { get; set; } = -1;
    public int W { get; set; } = 1280;
    public int H { get; set; } = 820;
    public bool Maximized { get; set; }
    public bool TrayHintShown { get; set; }
}

/// <summary>
/// The token is kept in a separate class from Prefs.
/// </summary>
internal sealed class Secrets {
    public string Token { get; set; } = "";
}
