/*
 * The shared screen on Linux: the X display the app runs on, reached through Xlib with its RandR
 * and XTEST extensions by P/Invoke. Monitors lists the RandR monitors (the whole screen when there
 * is no monitor information), Frame captures one monitor of the root window as JPEG through
 * SkiaSharp, and Apply replays the viewer's packets: keys by Windows virtual-key number, the mouse
 * over the shared monitor, and typed text through spare keycodes remapped to the characters'
 * keysyms. Each Screen opens its own Display connection, guarded by a lock because Frame runs on a
 * pool thread and Apply on the UI thread.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using SkiaSharp;

internal sealed class Screen : IDisposable
{
    private const string X11 = "libX11.so.6", Xrandr = "libXrandr.so.2", Xtst = "libXtst.so.6";

    [DllImport(X11)] private static extern IntPtr XOpenDisplay(IntPtr name);
    [DllImport(X11)] private static extern int XCloseDisplay(IntPtr display);
    [DllImport(X11)] private static extern IntPtr XDefaultRootWindow(IntPtr display);
    [DllImport(X11)] private static extern int XDefaultScreen(IntPtr display);
    [DllImport(X11)] private static extern int XDisplayWidth(IntPtr display, int screen);
    [DllImport(X11)] private static extern int XDisplayHeight(IntPtr display, int screen);
    [DllImport(X11)] private static extern IntPtr XGetAtomName(IntPtr display, IntPtr atom);
    [DllImport(X11)] private static extern int XFree(IntPtr data);
    [DllImport(X11)] private static extern IntPtr XGetImage(IntPtr display, IntPtr drawable, int x, int y,
        uint width, uint height, UIntPtr planes, int format);
    [DllImport(X11)] private static extern int XDestroyImage(IntPtr image);
    [DllImport(X11)] private static extern byte XKeysymToKeycode(IntPtr display, IntPtr keysym);
    [DllImport(X11)] private static extern int XDisplayKeycodes(IntPtr display, out int min, out int max);
    [DllImport(X11)] private static extern IntPtr XGetKeyboardMapping(IntPtr display, byte first, int count, out int perCode);
    [DllImport(X11)] private static extern int XChangeKeyboardMapping(IntPtr display, int first, int perCode, IntPtr[] keysyms, int count);
    [DllImport(X11)] private static extern int XSync(IntPtr display, bool discard);
    [DllImport(Xrandr)] private static extern IntPtr XRRGetMonitors(IntPtr display, IntPtr window, bool active, out int count);
    [DllImport(Xrandr)] private static extern void XRRFreeMonitors(IntPtr monitors);
    [DllImport(Xtst)] private static extern bool XTestQueryExtension(IntPtr display, out int e, out int r, out int major, out int minor);
    [DllImport(Xtst)] private static extern int XTestFakeMotionEvent(IntPtr display, int screen, int x, int y, UIntPtr delay);
    [DllImport(Xtst)] private static extern int XTestFakeButtonEvent(IntPtr display, uint button, bool press, UIntPtr delay);
    [DllImport(Xtst)] private static extern int XTestFakeKeyEvent(IntPtr display, uint keycode, bool press, UIntPtr delay);

    /// <summary>
    /// One monitor: its name Atom as the stable id, the name for the user and its area of the root.
    /// </summary>
    private readonly record struct Area(uint Id, string Name, int X, int Y, int Width, int Height);

    private readonly object gate = new();
    private readonly IntPtr display;
    private readonly HashSet<uint> keys = [], buttons = [];
    /// <summary>
    /// Keycodes without any keysym, remapped in turn for typed text and cleared again in Dispose;
    /// next is the one the next character takes.
    /// </summary>
    private readonly List<byte> spare = [];
    private readonly int perCode;
    private int next;
    private Area area;

    public Screen(uint monitor)
    {
        display = Open();
        if (XTestQueryExtension(display, out _, out _, out _, out _))
        {
            XDisplayKeycodes(display, out int min, out int max);
            IntPtr map = XGetKeyboardMapping(display, (byte)min, max - min + 1, out perCode);
            for (int code = min; code <= max; code++)
            {
                bool empty = true;
                for (int i = 0; i < perCode; i++)
                    empty &= Marshal.ReadIntPtr(map, ((code - min) * perCode + i) * IntPtr.Size) == 0;
                if (empty) spare.Add((byte)code);
            }
            XFree(map);
        }
        try { SelectMonitor(monitor); }
        catch
        {
            XCloseDisplay(display);
            throw;
        }
    }

    /// <summary>
    /// Typed text can be applied: XTEST is there and at least one keycode is free to remap.
    /// </summary>
    public bool SupportsText => spare.Count > 0;

    private static IntPtr Open()
    {
        IntPtr display = XOpenDisplay(IntPtr.Zero);
        return display != IntPtr.Zero ? display : throw new IOException("Нет доступа к экрану X11.");
    }

    /// <summary>
    /// The RandR monitors of the display, or the whole screen as monitor 0 when RandR gives none.
    /// </summary>
    private static List<Area> List(IntPtr display)
    {
        List<Area> list = [];
        int screen = XDefaultScreen(display);
        int count = 0;
        IntPtr monitors = IntPtr.Zero;
        try { monitors = XRRGetMonitors(display, XDefaultRootWindow(display), true, out count); }
        catch (DllNotFoundException) { }
        catch (EntryPointNotFoundException) { }
        // XRRMonitorInfo: Atom name, Bool primary, Bool automatic, int noutput, x, y, width,
        // height, mwidth, mheight, RROutput* outputs: 56 bytes on 64-bit.
        for (int i = 0; i < count; i++)
        {
            IntPtr info = monitors + i * 56;
            IntPtr atom = Marshal.ReadIntPtr(info);
            IntPtr text = XGetAtomName(display, atom);
            string name = Marshal.PtrToStringUTF8(text) ?? "";
            XFree(text);
            list.Add(new((uint)atom, name, Marshal.ReadInt32(info, 20), Marshal.ReadInt32(info, 24),
                Marshal.ReadInt32(info, 28), Marshal.ReadInt32(info, 32)));
        }
        if (monitors != IntPtr.Zero) XRRFreeMonitors(monitors);
        if (list.Count == 0)
            list.Add(new(0, "Экран", 0, 0, XDisplayWidth(display, screen), XDisplayHeight(display, screen)));
        return list;
    }

    /// <summary>
    /// Monitor id to "name width×height"; ids gets a Guid from the hash of name and geometry, so a
    /// monitor keeps it while it stays as it is.
    /// </summary>
    public static Dictionary<uint, string> Monitors(Dictionary<uint, Guid> ids)
    {
        IntPtr display = Open();
        try
        {
            Dictionary<uint, string> names = [];
            foreach (Area m in List(display))
            {
                names[m.Id] = $"{m.Name} {m.Width}×{m.Height}";
                ids[m.Id] = new Guid(MD5.HashData(Encoding.UTF8.GetBytes($"{m.Name}|{m.X},{m.Y},{m.Width},{m.Height}")));
            }
            return names;
        }
        finally { XCloseDisplay(display); }
    }

    public void SelectMonitor(uint monitor)
    {
        lock (gate)
        {
            foreach (Area m in List(display))
            {
                if (m.Id != monitor) continue;
                area = m;
                return;
            }
            throw new IOException("Список экранов изменился. Проверьте выбор.");
        }
    }

    /// <summary>
    /// One JPEG of the monitor's area, scaled down to at most 4096 pixels a side. The area is
    /// clipped to the root window, since Xlib answers a capture outside it with a fatal error.
    /// </summary>
    public byte[] Frame()
    {
        lock (gate)
        {
            int screen = XDefaultScreen(display);
            int x = Math.Max(area.X, 0), y = Math.Max(area.Y, 0);
            int width = Math.Min(area.X + area.Width, XDisplayWidth(display, screen)) - x;
            int height = Math.Min(area.Y + area.Height, XDisplayHeight(display, screen)) - y;
            if (width <= 0 || height <= 0) throw new IOException("Список экранов изменился. Проверьте выбор.");
            // ZPixmap (2) of all planes; XImage holds data at 16, bytes_per_line at 44 and
            // bits_per_pixel at 48.
            IntPtr image = XGetImage(display, XDefaultRootWindow(display), x, y, (uint)width, (uint)height, UIntPtr.MaxValue, 2);
            if (image == IntPtr.Zero) throw new IOException("Не удалось снять изображение экрана.");
            try
            {
                if (Marshal.ReadInt32(image, 48) != 32) throw new IOException("Глубина цвета экрана не поддерживается.");
                using SKBitmap shot = new();
                shot.InstallPixels(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Opaque),
                    Marshal.ReadIntPtr(image, 16), Marshal.ReadInt32(image, 44));
                double scale = Math.Min(1, 4096.0 / Math.Max(width, height));
                using SKBitmap sized = scale < 1
                    ? shot.Resize(new SKImageInfo((int)(width * scale), (int)(height * scale)), SKFilterQuality.Medium)
                    : null;
                using SKData jpeg = (sized ?? shot).Encode(SKEncodedImageFormat.Jpeg, 75);
                return jpeg.ToArray();
            }
            finally { XDestroyImage(image); }
        }
    }

    /// <summary>
    /// X keysym for a Windows virtual-key number, 0 when there is none.
    /// </summary>
    private static int Keysym(int key) => key switch
    {
        8 or 9 or 13 or 27 => 0xff00 + key,
        16 => 0xffe1,
        17 => 0xffe3,
        18 => 0xffe9,
        20 => 0xffe5,
        32 or >= '0' and <= '9' => key,
        33 => 0xff55,
        34 => 0xff56,
        35 => 0xff57,
        36 => 0xff50,
        >= 37 and <= 40 => 0xff51 + key - 37,
        45 => 0xff63,
        46 => 0xffff,
        >= 'A' and <= 'Z' => key + 32,
        91 => 0xffeb,
        92 => 0xffec,
        >= 96 and <= 105 => 0xffb0 + key - 96,
        >= 112 and <= 123 => 0xffbe + key - 112,
        186 => ';',
        187 => '=',
        188 => ',',
        189 => '-',
        190 => '.',
        191 => '/',
        192 => '`',
        219 => '[',
        220 => '\\',
        221 => ']',
        222 => '\'',
        _ => 0
    };

    /// <summary>
    /// Applies one viewer packet: [5] releases what this Screen holds, kind 1 a key, kind 2 the
    /// mouse, 0x08 typed text. Any other packet throws InvalidDataException.
    /// </summary>
    public void Apply(byte[] packet)
    {
        lock (gate)
        {
            if (packet.Length == 1 && packet[0] == 5) Release();
            else if (packet.Length == 13 && packet[0] is 1 or 2)
            {
                int a = BitConverter.ToInt32(packet, 1), b = BitConverter.ToInt32(packet, 5), c = BitConverter.ToInt32(packet, 9);
                if (packet[0] == 1) Key(a != 0, c);
                else Mouse(a, b, c);
            }
            else if (packet.Length > 0 && packet[0] == 0x08) Type(SessionText.Decode(packet));
            else throw new InvalidDataException();
            XSync(display, false);
        }
    }

    private void Key(bool down, int key)
    {
        int sym = Keysym(key);
        byte code = sym == 0 ? (byte)0 : XKeysymToKeycode(display, sym);
        if (code == 0) return;
        XTestFakeKeyEvent(display, code, down, UIntPtr.Zero);
        if (down) keys.Add(code);
        else keys.Remove(code);
    }

    /// <summary>
    /// x and y run from 0 to 65535 over the shared monitor; the wheel is button 4 up and 5 down.
    /// </summary>
    private void Mouse(int x, int y, int code)
    {
        if (x is < 0 or > 65535 || y is < 0 or > 65535) throw new InvalidDataException();
        (uint button, bool press) = code switch
        {
            0 => (0u, false),
            2 => (1u, true),
            4 => (1u, false),
            8 => (3u, true),
            16 => (3u, false),
            120 => (4u, true),
            -120 => (5u, true),
            _ => throw new InvalidDataException()
        };
        XTestFakeMotionEvent(display, XDefaultScreen(display), area.X + (int)((long)x * (area.Width - 1) / 65535),
            area.Y + (int)((long)y * (area.Height - 1) / 65535), UIntPtr.Zero);
        if (button == 0) return;
        XTestFakeButtonEvent(display, button, press, UIntPtr.Zero);
        if (button > 3) XTestFakeButtonEvent(display, button, false, UIntPtr.Zero);
        else if (press) buttons.Add(button);
        else buttons.Remove(button);
    }

    /// <summary>
    /// Each character goes to the next spare keycode, remapped to its keysym in every column
    /// (Latin-1 keysyms equal the code point, others are 0x1000000 plus it), then pressed and
    /// released. Spare keycodes are taken in turn and cleared only in Dispose, so a window that
    /// reads the keyboard mapping late still finds the character.
    /// </summary>
    private void Type(string text)
    {
        if (spare.Count == 0) throw new InvalidDataException();
        foreach (Rune rune in text.EnumerateRunes())
        {
            int value = rune.Value;
            IntPtr sym = value is >= 0x20 and <= 0x7e or >= 0xa0 and <= 0xff ? value : 0x1000000 + value;
            byte code = spare[next++ % spare.Count];
            XChangeKeyboardMapping(display, code, perCode, Enumerable.Repeat(sym, perCode).ToArray(), 1);
            XSync(display, false);
            XTestFakeKeyEvent(display, code, true, UIntPtr.Zero);
            XTestFakeKeyEvent(display, code, false, UIntPtr.Zero);
            XSync(display, false);
        }
    }

    private void Release()
    {
        foreach (uint code in keys) XTestFakeKeyEvent(display, code, false, UIntPtr.Zero);
        foreach (uint button in buttons) XTestFakeButtonEvent(display, button, false, UIntPtr.Zero);
        keys.Clear();
        buttons.Clear();
    }

    /// <summary>
    /// The viewer's key or mouse packet: the kind byte (1 key, 2 mouse) and three int32.
    /// </summary>
    public static byte[] Input(int kind, int a, int b, int c)
    {
        byte[] packet = new byte[13];
        packet[0] = (byte)kind;
        BitConverter.TryWriteBytes(packet.AsSpan(1), a);
        BitConverter.TryWriteBytes(packet.AsSpan(5), b);
        BitConverter.TryWriteBytes(packet.AsSpan(9), c);
        return packet;
    }

    /// <summary>
    /// Releases what is held, clears the remapped spare keycodes and closes the connection.
    /// </summary>
    public void Dispose()
    {
        lock (gate)
        {
            Release();
            for (int i = 0; i < Math.Min(next, spare.Count); i++)
                XChangeKeyboardMapping(display, spare[i], perCode, new IntPtr[perCode], 1);
            XSync(display, false);
            XCloseDisplay(display);
        }
    }
}
