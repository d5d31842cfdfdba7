/*
 * Tests of Screen on X displays and of DisplayPreferences. The frame test reads $DISPLAY; input
 * and monitor tests use an Xvfb of their own (4608x640, so a whole-screen frame must shrink;
 * -noreset keeps monitors set by xrandr), reached by setting DISPLAY in the native environment
 * while a Screen opens it, and watch the effects through xev and xdotool.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using SkiaSharp;
using Xunit;

public sealed class ScreenTests : IClassFixture<ScreenTests.Server>
{
    /// <summary>
    /// The test's own Xvfb, on a display number that is free.
    /// </summary>
    public sealed class Server : IDisposable
    {
        public readonly string Name;
        private readonly Process xvfb;

        public Server()
        {
            int number = 300 + Environment.ProcessId % 400;
            while (File.Exists("/tmp/.X11-unix/X" + number)) number++;
            Name = ":" + number;
            xvfb = Process.Start("Xvfb", $"{Name} -screen 0 4608x640x24 +extension RANDR +extension XTEST -nolisten tcp -noreset");
            for (int i = 0; i < 100 && !File.Exists("/tmp/.X11-unix/X" + number); i++) Thread.Sleep(50);
        }

        public void Dispose()
        {
            xvfb.Kill();
            xvfb.WaitForExit();
        }
    }

    [DllImport("libc")] private static extern int setenv(string name, string value, int overwrite);

    private readonly string own;

    public ScreenTests(Server server) => own = server.Name;

    /// <summary>
    /// Runs make with DISPLAY set to the given display for Xlib, then restores $DISPLAY.
    /// </summary>
    private static T On<T>(string display, Func<T> make)
    {
        setenv("DISPLAY", display, 1);
        try { return make(); }
        finally { setenv("DISPLAY", Environment.GetEnvironmentVariable("DISPLAY"), 1); }
    }

    private static Process Tool(string display, string file, string args)
    {
        ProcessStartInfo start = new(file, args) { RedirectStandardOutput = true };
        start.Environment["DISPLAY"] = display;
        return Process.Start(start);
    }

    private static string Run(string display, string file, string args)
    {
        using Process tool = Tool(display, file, args);
        string output = tool.StandardOutput.ReadToEnd();
        tool.WaitForExit();
        return output;
    }

    private static string Pointer(string display) => Run(display, "xdotool", "getmouselocation").Split(" screen")[0];

    private static (int, int) Size(byte[] jpeg)
    {
        using SKCodec codec = SKCodec.Create(new MemoryStream(jpeg));
        Assert.Equal(SKEncodedImageFormat.Jpeg, codec.EncodedFormat);
        return (codec.Info.Width, codec.Info.Height);
    }

    [Fact]
    public void FrameIsJpegOfTheMonitorAndGoneMonitorFails()
    {
        Dictionary<uint, Guid> ids = [];
        uint first = Screen.Monitors(ids).Keys.First();
        using Screen screen = new(first);
        string[] size = Run(Environment.GetEnvironmentVariable("DISPLAY"), "xdotool", "getdisplaygeometry").Split();
        Assert.Equal((int.Parse(size[0]), int.Parse(size[1])), Size(screen.Frame()));
        Assert.Equal("Список экранов изменился. Проверьте выбор.",
            Assert.Throws<IOException>(() => new Screen(first + 12345)).Message);
    }

    [Fact]
    public void ApplyRefusesOtherPackets()
    {
        using Screen screen = new(Screen.Monitors([]).Keys.First());
        Assert.Throws<InvalidDataException>(() => screen.Apply([3]));
        Assert.Throws<InvalidDataException>(() => screen.Apply(Screen.Input(2, 70000, 0, 0)));
        Assert.Throws<InvalidDataException>(() => screen.Apply(Screen.Input(2, 0, 0, 7)));
    }

    [Fact]
    public void ApplyDrivesPointerKeysAndText()
    {
        using Process xev = Tool(own, "xev", "-geometry 400x300+0+0");
        List<string> events = [];
        xev.OutputDataReceived += (_, e) => { lock (events) events.Add(e.Data); };
        xev.BeginOutputReadLine();
        Thread.Sleep(700);
        using Screen screen = On(own, () => new Screen(Screen.Monitors([]).Keys.First()));
        Assert.True(screen.SupportsText);
        // 65535 spans 0 to 4607: x 3200 gives pixel 224, y 32767 gives 319.
        screen.Apply(Screen.Input(2, 3200, 32767, 0));
        Assert.Equal("x:224 y:319", Pointer(own));
        screen.Apply(Screen.Input(2, 3200, 16000, 2));
        screen.Apply(Screen.Input(1, 1, 0, 'A'));
        screen.Apply(Screen.Input(1, 0, 0, 'A'));
        screen.Apply([5]);
        SessionText.Send("жQ", screen.Apply);
        Thread.Sleep(700);
        string log;
        lock (events) log = string.Join("\n", events);
        xev.Kill();
        Assert.Contains("ButtonPress event", log);
        Assert.Contains("ButtonRelease event", log);
        Assert.Contains("keysym 0x61, a)", log);
        Assert.Matches("keysym 0x(6d6|1000436), ", log);
        Assert.Contains("keysym 0x51, Q)", log);
    }

    [Fact]
    public void MonitorsListsSetMonitorsAndFrameShrinks()
    {
        using (Screen whole = On(own, () => new Screen(Screen.Monitors([]).Keys.First())))
            Assert.Equal((4096, 568), Size(whole.Frame()));
        // Left takes the output "screen", so its automatic monitor goes away.
        Run(own, "xrandr", "--setmonitor Left 2304/0x640/0+0+0 screen");
        Run(own, "xrandr", "--setmonitor Right 2304/0x640/0+2304+0 none");
        try
        {
            Dictionary<uint, Guid> ids = [];
            Dictionary<uint, string> names = On(own, () => Screen.Monitors(ids));
            Assert.Equal(["Left 2304×640", "Right 2304×640"], names.Values.Order());
            Assert.Equal(2, ids.Values.Distinct().Count());
            uint right = names.First(pair => pair.Value.StartsWith("Right")).Key;
            using Screen screen = On(own, () => new Screen(right));
            screen.Apply(Screen.Input(2, 65535, 0, 0));
            Assert.Equal("x:4607 y:0", Pointer(own));
        }
        finally
        {
            Run(own, "xrandr", "--delmonitor Left");
            Run(own, "xrandr", "--delmonitor Right");
        }
    }

    [Fact]
    public void ResolveKeepsSavedOrderAndDropsGoneMonitors()
    {
        string path = Path.Combine(Path.GetTempPath(), "screen-test-" + Guid.NewGuid().ToString("N"), "displays.json");
        Guid a = Guid.NewGuid(), b = Guid.NewGuid();
        new DisplayPreferences(path).Save([b, Guid.NewGuid(), a]);
        DisplayPreferences saved = new(path);
        saved.Load();
        Dictionary<uint, string> found = saved.Resolve(new() { [1] = a, [2] = b, [3] = Guid.NewGuid() },
            new() { [1] = "A", [2] = "B", [3] = "C" });
        Assert.Equal([2u, 1u], found.Keys);
        Assert.Equal("B", found[2]);
        Directory.Delete(Path.GetDirectoryName(path), true);
    }

    [Fact]
    public void LoadTellsMissingFromBadFile()
    {
        string path = Path.GetTempFileName();
        DisplayPreferences displays = new(path);
        File.WriteAllText(path, "[\"not a guid\"]");
        displays.Load();
        Assert.True(displays.Invalid);
        File.Delete(path);
        displays.Load();
        Assert.Null(displays.Selected);
        Assert.False(displays.Invalid);
    }
}
