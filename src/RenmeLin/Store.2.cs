using System.Text.Json;
using System.Security.Cryptography;

namespace RenmeLin;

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
    /// Changing these bytes makes every existing secrets.bin unreadable.
    /// </summary>
    static readonly byte[] Entropy = "RenmeLin/secrets/v1"u8.ToArray();
    static readonly JsonSerializerOptions Pretty = new() { WriteIndented = true };

    public static string DefaultDownloads => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        "Downloads", "RenmeLin");

    public static Prefs LoadPrefs()
    {
        // A missing, unreadable or malformed file, or a JSON null, all yield default Prefs.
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

    public static string LoadToken()
    {
        try
        {
            var p = Path.Combine(Dir, "secrets.bin");
            if (!File.Exists(p)) return "";
            // The entropy and CurrentUser scope must match SaveToken exactly, or unprotecting
            // fails and an empty token is returned.
            var bytes = ProtectedData.Unprotect(
                File.ReadAllBytes(p), Entropy, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<Secrets>(bytes)?.Token ?? "";
        }
        catch { return ""; }
    }

    public static void SaveToken(string token)
    {
        // Unlike WriteJson, exceptions here reach the caller, and the write is not atomic.
        Directory.CreateDirectory(Dir);
        var bytes = ProtectedData.Protect(
            JsonSerializer.SerializeToUtf8Bytes(new Secrets { Token = token ?? "" }),
            Entropy, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(Path.Combine(Dir, "secrets.bin"), bytes);
    }

    public static T LoadJson<T>(string name, T def)
    {
        try
        {
            var p = Path.Combine(Dir, name);
            return File.Exists(p) ? (JsonSerializer.Deserialize<T>(File.ReadAllText(p)) ?? def) : def;
        }
        catch { return def; }
    }

    public static void WriteJson(string name, object value)
    {
        try
        {
            var p = Path.Combine(Dir, name);
            Directory.CreateDirectory(Path.GetDirectoryName(p)!);
            var tmp = p + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(value, Pretty));
            // The temp file is written in full and then moved over the target with overwrite, so a
            // crash mid-write leaves the previous file intact rather than a truncated one.
            File.Move(tmp, p, true);
        }
        catch { }
    }
}

internal static class DemoDefaults
{
    internal const string Base = "https://demo-store.example/RenmeLin/store";
}
