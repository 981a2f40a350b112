/*
 * Drives the real WinForms window through Window.Run, sending messages as the page would and
 * running form actions on the UI thread with Ui. One test checks that a second launch passes
 * "show" to a first instance hidden in the tray; the other covers copy, theme, closing to the
 * tray, the tray menu and quitting, checking the saved prefs after each step.
 */
using System.Reflection;
using System.Windows.Forms;

namespace RenmeLin.Tests;

public class WindowTests {
    // Mono's named mutexes are per process, so both launches run in this one: the second finds
    // the mutex taken and hands "show" over the named pipe to the first, hidden in the tray.
    [Fact]
    public async Task SecondLaunch_HandsShowOverThePipe_InOneProcessAsMonoMutexesArePerProcess() {
        new Session().Dispose();
        var first = Window.Run(new[] { "--tray" });
        Assert.False(first.Form.Visible);
        // Main is private, so it is reached through reflection; the second launch returns 0 once
        // it has handed "show" to the first.
        var main = typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)!;
        Assert.Equal(0, main.Invoke(null, new object[] { new string[0] }));
        // The show arrives asynchronously, so the form is polled for up to 10 seconds.
        for (var until = DateTime.UtcNow.AddSeconds(10); !first.Form.Visible && DateTime.UtcNow < until;) await Task.Delay(100);
        Assert.True(first.Form.Visible);
        first.Ui(() => Application.Exit());
    }

    [Fact]
    public async Task Window_CopyThemeTray_CloseHidesOnceHinted_QuitSavesPlace() {
        new Session().Dispose();
        var w = Window.Run();
        w.Send("""{"t":"theme"}""");
        w.Send("""{"t":"copy","text":"KEY-1"}""");
        Assert.Contains("Copied.", await Window.Next(l => l.StartsWith("{\"t\":\"toast\"")));
        // The tray icon is a private field, read through reflection to click its menu items.
        var tray = (NotifyIcon)typeof(MainForm).GetField("_tray", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(w.Form)!;
        // Closing hides the form instead of quitting and records that the tray hint was shown.
        w.Ui(() => w.Form.Close());
        Assert.False(w.Form.Visible);
        Assert.True(Store.LoadPrefs().TrayHintShown);
        // Tray menu item 1 shows the form and tells the page to open the library.
        w.Ui(() => tray.ContextMenuStrip!.Items[1].PerformClick());
        Assert.Equal("""{"t":"go","page":"library"}""", await Window.Next(l => l.Contains("\"go\"")));
        Assert.True(w.Form.Visible);
        // Moving the form and then clicking tray menu item 5 quits, and the position is saved to
        // prefs.
        w.Ui(() => { w.Form.Location = new System.Drawing.Point(33, 44); tray.ContextMenuStrip!.Items[5].PerformClick(); });
        var p = Store.LoadPrefs();
        Assert.Equal((33, 44), (p.X, p.Y));
    }
}
