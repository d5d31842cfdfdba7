/*
 * Autostart at login on Linux desktops, through an XDG autostart entry in the user's autostart
 * folder. The entry starts the program as the user started it, the executable or dotnet with the
 * app's dll, with --login, which Automatic reads so that Main comes up minimised. Other systems
 * answer -1, which disables the toggle on Мой компьютер.
 */
using System.Text.RegularExpressions;

internal static class Login
{
    private const string Argument = "--login";

    public static bool Automatic => Environment.GetCommandLineArgs().Contains(Argument);

    private static string Entry => Path.Combine(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME") is { Length: > 0 } config
        ? config : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config"),
        "autostart", "solvavik-remote-desktop.desktop");

    /// <summary>
    /// 0 reads, 1 turns autostart on and 2 off. The result is the state afterwards: 0 off, 1 on,
    /// 2 present but hidden or disabled by the desktop's own settings, -1 on failure.
    /// </summary>
    public static int State(int request)
    {
        if (!OperatingSystem.IsLinux()) return -1;
        try
        {
            if (request == 1)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Entry));
                var process = Environment.ProcessPath;
                var command = Path.GetFileNameWithoutExtension(process) == "dotnet"
                    ? Quote(process) + " " + Quote(typeof(Login).Assembly.Location) : Quote(process);
                File.WriteAllText(Entry, "[Desktop Entry]\nType=Application\nName=Solvavik Remote Desktop\n"
                    + "Exec=" + command + " " + Argument + "\nX-GNOME-Autostart-enabled=true\n");
            }
            else if (request == 2) File.Delete(Entry);
            if (!File.Exists(Entry)) return 0;
            var text = File.ReadAllText(Entry);
            return Regex.IsMatch(text, @"(?m)^(Hidden\s*=\s*true|X-GNOME-Autostart-enabled\s*=\s*false)\s*$") ? 2 : 1;
        }
        catch
        {
            return -1;
        }
    }

    /// <summary>
    /// Desktop entries take an argument with spaces or specials in double quotes, with ", `, $ and
    /// \ escaped.
    /// </summary>
    private static string Quote(string value) => "\"" + Regex.Replace(value, "[\"`$\\\\]", "\\$0") + "\"";
}
