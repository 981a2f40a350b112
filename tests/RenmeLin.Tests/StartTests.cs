/*
 * Starts the app as a separate process with a made-up home folder and checks that, after a ready
 * message, it pushes a state line built from the prefs saved there. It then runs the app again on
 * its own Xvfb display with a screen smaller than the window's minimum size and checks that a
 * state line still arrives.
 */
using System.Diagnostics;
using System.Text.Json;

namespace RenmeLin.Tests;

public class StartTests {
    [Fact]
    public async Task Ready_PushesStateFromSavedPrefs_AlsoOnAScreenBelowTheMinimumSize() {
        var home = Path.Combine(Env.Home, "start");
        // Saved prefs go under .local/share/RenmeLin inside this home.
        var data = Path.Combine(home, ".local", "share", "RenmeLin");
        Directory.CreateDirectory(data);
        File.WriteAllText(Path.Combine(data, "prefs.json"), """{"Theme":"dark","Base":"http://127.0.0.1:9","Cart":[{"product":"p1","tier":"std","name":"Saved game"}]}""");
        using (var app = new App(home)) {
            app.Send("""{"t":"ready"}""");
            // The first pushed state line must carry the saved theme, cart and store address.
            var state = JsonDocument.Parse(await app.Next(l => l.StartsWith("{\"type\":\"state\""))).RootElement;
            Assert.Equal("dark", state.GetProperty("settings").GetProperty("theme").GetString());
            Assert.Equal("Saved game", state.GetProperty("cart")[0].GetProperty("name").GetString());
            Assert.Equal("http://127.0.0.1:9", state.GetProperty("store").GetString());
        }
        // An 800x600 screen, smaller than the window's minimum size, on a display of its own.
        var n = Enumerable.Range(300, 100).First(i => !File.Exists($"/tmp/.X{i}-lock"));
        // Picks the first display number from 300 to 399 that has no X lock file.
        using var xvfb = Process.Start("Xvfb", $":{n} -screen 0 800x600x24 -nolisten tcp")!;
        try {
            while (!File.Exists($"/tmp/.X11-unix/X{n}")) await Task.Delay(100);
            using var small = new App(home, ":" + n);
            small.Send("""{"t":"ready"}""");
            // Reaching a state line is enough: it shows the app starts on a screen below the
            // minimum size.
            await small.Next(l => l.StartsWith("{\"type\":\"state\""));
        } finally { xvfb.Kill(); }
    }
}
