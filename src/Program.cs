/*
 * The entry point and the Avalonia application. Main reads the command line once: --smoke makes
 * the window walk every page, save a screenshot and close. App loads the dark Fluent theme and,
 * when the framework has initialised, creates the main window, hands it the running application
 * for the tray indicator and makes it the main window of the classic desktop lifetime.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;

internal static class Program
{
    /// <summary>
    /// True when the program was started with --smoke.
    /// </summary>
    public static bool Smoke { get; private set; }

    [STAThread]
    public static int Main(string[] args)
    {
        Smoke = args.Contains("--smoke");
        return AppBuilder.Configure<App>().UsePlatformDetect().StartWithClassicDesktopLifetime(args);
    }
}

internal sealed class App : Application
{
    public override void Initialize()
    {
        Styles.Add(new FluentTheme());
        RequestedThemeVariant = ThemeVariant.Dark;
    }

    /// <summary>
    /// SetupIndicator runs before the window shows, so the minimise button has its handler from the
    /// start.
    /// </summary>
    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            Main main = new();
            main.SetupIndicator(this);
            desktop.MainWindow = main;
        }
        base.OnFrameworkInitializationCompleted();
    }
}
