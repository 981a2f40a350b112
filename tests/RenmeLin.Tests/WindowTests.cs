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
        var main = typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)!;
        Assert.Equal(0, main.Invoke(null, new object[] { new string[0] }));
        for (var until = DateTime.UtcNow.AddSeconds(10); !first.Form.Visible && DateTime.UtcNow < until;) await Task.Delay(100);
        Assert.True(first.Form.Visible);
        first.Ui(() => Application.Exit());
    }
}
