using System.Text.Json;

namespace RenmeLin.Tests;

public class StartTests {
    [Fact]
    public async Task Ready_PushesStateFromSavedPrefs() {
        var home = Path.Combine(Env.Home, "start");
        var data = Path.Combine(home, ".local", "share", "RenmeLin");
        Directory.CreateDirectory(data);
        File.WriteAllText(Path.Combine(data, "prefs.json"), """{"Theme":"dark","Base":"http://127.0.0.1:9","Cart":[{"product":"p1","tier":"std","name":"Saved game"}]}""");
        using var app = new App(home);
        app.Send("""{"t":"ready"}""");
        var state = JsonDocument.Parse(await app.Next(l => l.StartsWith("{\"type\":\"state\""))).RootElement;
        Assert.Equal("dark", state.GetProperty("settings").GetProperty("theme").GetString());
        Assert.Equal("Saved game", state.GetProperty("cart")[0].GetProperty("name").GetString());
        Assert.Equal("http://127.0.0.1:9", state.GetProperty("store").GetString());
    }
}
