/*
 * Runs the built OverlayHost under dotnet as a child process and checks the JSON lines it prints,
 * its exit codes and the call log the library writes into a per-test temp folder. Each test
 * describes the windows it wants by writing lines to a file in that folder. A sleeping process
 * supplies the game pid the host watches, and Dispose kills it.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

// Each test starts the built OverlayHost as its parent app does, against the user32 stand-in in stubs/user32.
public class OverlayHostTests : IDisposable
{
    readonly string folder = Directory.CreateTempSubdirectory().FullName;
    /// <summary>
    /// Its Id goes into the window lines so they match the pid the host is told to watch.
    /// </summary>
    readonly Process game = Process.Start("sleep", "60");
    /// <summary>
    /// Not readonly because the fallback test points it at a library it builds in the temp folder;
    /// Start reads it at launch, so it must be reassigned first.
    /// </summary>
    string library = Path.GetFullPath(AppContext.BaseDirectory + "../../../../stubs/user32");

    /// <summary>
    /// Gives "" until the library has written anything.
    /// </summary>
    string Log => File.Exists(folder + "/log") ? File.ReadAllText(folder + "/log") : "";
    /// <summary>
    /// Fields are read by the tests as handle, pid, parent, x, y, width, height, visible,
    /// minimized; the default is a visible 640x480 window 7 at (10,20) owned by the game.
    /// </summary>
    string Shown(int window = 7, int visible = 1) => $"{window} {game.Id} 0 10 20 640 480 {visible} 0";

    void Windows(params string[] lines) {
        File.WriteAllLines(folder + "/new", lines);
        // Writing a side file and moving it over keeps the host from reading a half-written list.
        File.Move(folder + "/new", folder + "/windows", true);
    }

    Process Start(params string[] arguments) {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(AppContext.BaseDirectory + "OverlayHost.dll");
        foreach (string argument in arguments) start.ArgumentList.Add(argument);
        start.Environment["LD_LIBRARY_PATH"] = library;
        start.Environment["USER32_WINDOWS"] = folder + "/windows";
        start.Environment["USER32_LOG"] = folder + "/log";
        return Process.Start(start);
    }

    /// <summary>
    /// Watches the game with overlay handle 900, naming this test process as parent so the parent
    /// stays alive for the whole test.
    /// </summary>
    Process Start() => Start(game.Id.ToString(), "900", Environment.ProcessId.ToString());

    static string Line(Process host) {
        var line = host.StandardOutput.ReadLineAsync();
        // A 10 second bound makes a silent host fail the test instead of hanging it.
        Assert.True(line.Wait(10000), "no line");
        return line.Result;
    }

    static void Ends(Process host, int code) {
        Assert.True(host.WaitForExit(10000), "still running");
        Assert.Equal(code, host.ExitCode);
    }

    public void Dispose() => game.Kill();

    [Fact]
    public void WrongArgumentCountPrintsNothingAndExits2() {
        var host = Start("1", "2");
        Ends(host, 2);
        Assert.Equal("", host.StandardOutput.ReadToEnd());
    }

    [Fact]
    public void AsksForPerMonitorDpiAndReportsBadArguments() {
        foreach (string pid in new[] { "x", int.MaxValue.ToString() }) {
            var host = Start(pid, "900", "1");
            Ends(host, 1);
            Assert.NotEqual("", host.StandardError.ReadToEnd());
        }
        // Both runs write to one log, so its first line comes from the first run.
        Assert.StartsWith("SetProcessDpiAwarenessContext -4\n", Log);
    }

    [Fact]
    public void FallsBackToSetProcessDPIAwareWithoutTheDpiContextEntryPoint() {
        Process.Start("gcc", $"-shared -fPIC -DNO_DPI_CONTEXT -o {folder}/libuser32.dll.so {library}/user32.c").WaitForExit();
        library = folder;
        Windows(Shown());
        Line(Start());
        Assert.StartsWith("SetProcessDPIAware\nSetWindowLongPtrW", Log);
    }

    [Fact]
    public void PassesOverWindowsThatAreHiddenMinimizedOrSmall() {
        int pid = game.Id;
        Windows($"1 {pid} 0 0 0 800 600 0 0", $"2 {pid} 0 0 0 800 600 1 1", $"3 {pid} 0 0 0 127 600 1 0",
            $"4 {pid} 0 0 0 800 95 1 0", "5 1 0 0 0 800 600 1 0", $"6 {pid} 0 10 20 128 96 1 0");
        // Only window 6 qualifies: 127 wide or 95 tall is rejected, while 128 by 96 passes, and
        // window 5 belongs to pid 1; with no foreground window visible is false.
        Assert.Equal("{\"x\":10,\"y\":20,\"width\":128,\"height\":96,\"visible\":false,\"foregroundPid\":0,\"windowVisible\":true,\"minimized\":false}", Line(Start()));
    }

    [Fact]
    public void FocusedChildResolvesToItsTopLevelWindow() {
        int pid = game.Id;
        Windows("foreground 9", $"8 {pid} 0 0 0 800 600 1 0", Shown(), $"9 {pid} 7 50 50 200 200 1 0");
        Assert.StartsWith($"{{\"x\":10,\"y\":20,\"width\":640,\"height\":480,\"visible\":true,\"foregroundPid\":{pid},", Line(Start()));
    }

    [Fact]
    public void OwnsEachNewWindowOnceAndKeepsTheLastWhenNoneQualifies() {
        Windows(Shown());
        var host = Start();
        Line(host);
        Windows(Shown(7, 0));
        Assert.Contains("\"windowVisible\":false", Line(host));
        Windows(Shown(8));
        Line(host);
        // Window 7 is owned only once despite the hidden round in between, and window 8 is owned
        // when it appears.
        Assert.EndsWith("SetWindowLongPtrW 900 -8 7\nSetWindowLongPtrW 900 -8 8\n", Log);
    }

    [Fact]
    public void ReportsOnlyChangesAndCountsOverlayFocusAsVisible() {
        Windows(Shown());
        var host = Start();
        Assert.Contains("\"visible\":false", Line(host));
        System.Threading.Thread.Sleep(500); // rounds that must print nothing
        Windows("foreground 900", Shown());
        Assert.Contains("\"visible\":true", Line(host));
    }

    [Fact]
    public void ExitsWhenTheGameOrTheParentEnds() {
        Windows(Shown());
        var parent = Process.Start("sleep", "60");
        var host = Start(game.Id.ToString(), "900", parent.Id.ToString());
        Line(host);
        parent.Kill();
        Ends(host, 0);
        // This run names the test process as parent, so only the game's death can end it.
        host = Start();
        Line(host);
        game.Kill();
        Ends(host, 0);
    }
}
