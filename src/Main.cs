/*
 * Builds the main window of the remote assistance app and holds the state that the page and
 * session parts of the class share: the loaded profile, the network mode, the busy flag, the
 * waiting and active channels and the set of screens allowed for sharing. The constructor builds
 * the shell once. On the first Opened event it either runs a scripted smoke pass over every page
 * and saves a screenshot, or loads the profile and starts a one-second timer that drives Tick.
 * Long-lived controls such as the address fields, status line and the peer and book lists are
 * created once as fields, and Page re-parents them on every rebuild. Small factory helpers give
 * every button, text and field the same palette and sizing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using SkiaSharp;

internal sealed partial class Main : Window
{
  /// <summary>
  /// Shared palette. Text falls back to Paper when no colour is given, and Btn draws primary
  /// buttons as Dark on Accent and all others as Paper on PanelColor.
  /// </summary>
  private static readonly IBrush Paper = Brush.Parse("#F2F5ED");
  private static readonly IBrush Dark = Brush.Parse("#0B100E");
  private static readonly IBrush Base = Brush.Parse("#121A16");
  private static readonly IBrush PanelColor = Brush.Parse("#1C2621");
  private static readonly IBrush Line = Brush.Parse("#2F3D35");
  private static readonly IBrush Accent = Brush.Parse("#B8EF60");
  private static readonly IBrush Muted = Brush.Parse("#A5B4AA");
  private const string LocalWarning =
    "Ключ хранится в файле на этом Mac. Программы вашей учётной записи также смогут прочитать его.";
  /// <summary>
  /// The index into Titles is the page number passed to Page, Heading and Highlight, so the order
  /// of these entries fixes which page each number opens.
  /// </summary>
  private static readonly string[] Titles = [
    "Подключение", "Соседи", "Адресная книга", "Мой компьютер", "Постоянный доступ", "Обновления", "О программе"];
  /// <summary>
  /// Icon geometry indexed like Titles. Shell parses only entries 0, 1, 2, 3 and 6, and entry 2
  /// again for the account button, so entries 4 and 5 can stay empty.
  /// </summary>
  private static readonly string[] Symbols = [
    "M2 3H22V18H2Z M11 18H13V21H18V22H6V21H11Z M3.6 4.6V16.4H20.4V4.6Z",
    "M7 1H17V17H7Z M8.5 2.5V15.5H15.5V2.5Z M10 5H14V6.5H10Z M10 9H14V10.5H10Z "
    + "M11 17H13V20H22V21.5H2V20H11Z",
    "M3 2H21V22H3Z M4.5 3.5V20.5H19.5V3.5Z M12 6A3 3 0 1 1 11.99 6Z M6 19Q12 7 18 19H16Q12 11 8 19Z",
    "M4 3H20V17H4Z M5.5 4.5V15.5H18.5V4.5Z M4 18H20L23 21H1Z", "", "",
    "M12 1A11 11 0 1 1 11.99 1Z M12 2.6A9.4 9.4 0 1 0 12.01 2.6Z M11 10H13V18H11Z M11 6H13V8H11Z"];

  /// <summary>
  /// Earliest time the next LAN password attempt is accepted. Run moves it ten seconds ahead before
  /// checking a password and resets it to the default only after success, so a failed attempt
  /// blocks the next one for ten seconds.
  /// </summary>
  private DateTime nextPassword;
  /// <summary>
  /// Shown only while hosting a session that was authorised by the stored password. Its click is
  /// wired to DisableAccess in the constructor; the action passed here does nothing.
  /// </summary>
  private readonly Button revoke = Btn("Отключить доступ", () => { });
  private Button chatButton;
  private Window chatWindow;
  private TextBox chatDraft;
  private TextBlock chatLog;
  private ScrollViewer chatScroll;
  /// <summary>
  /// Stored list of screens allowed for sharing on macOS. Smoke runs use a unique file in the temp
  /// folder, which is deleted afterwards, so a test never reads or overwrites the real selection.
  /// </summary>
  private readonly DisplayPreferences displays =
    new(Path.Combine(Program.Smoke
      ? Path.GetTempPath()
      : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RalnoRa"),
      Program.Smoke ? "solvavik-ui-" + Guid.NewGuid().ToString("N") + ".json" : "displays.json"));
  /// <summary>
  /// Set after displays.Load has run once. Clearing it makes the next RefreshScreens reload from
  /// disk, which TestDisplayReload relies on.
  /// </summary>
  private bool loadedDisplays;

  // Operator and host controls also live in the tray menu. On macOS the window
  // is hidden rather than destroyed so an active session continues.
  private TrayIcon indicator;
  /// <summary>
  /// Minimise or hide button. Its real click handler is added in SetupIndicator, and
  /// UpdateIndicator hides it while busy.
  /// </summary>
  private readonly Button background = Btn("Свернуть", () => { });
  /// <summary>
  /// Disabled tray entries used as read-only status lines; UpdateIndicator rewrites their headers
  /// on every tick.
  /// </summary>
  private readonly NativeMenuItem serverItem = new("Сеть") { IsEnabled = false };
  private readonly NativeMenuItem sessionItem = new("Нет подключения") { IsEnabled = false };
  private readonly NativeMenuItem stopItem = new("Остановить сеанс");

  /// <summary>
  /// Only slots 0, 1, 2, 3 and 6 are filled by Shell, and Highlight reads exactly those slots.
  /// </summary>
  private readonly PathIcon[] icons = new PathIcon[Titles.Length];
  private readonly TextBlock network = Text("Локальная сеть", 14, Muted, true);
  private readonly TextBlock versionLabel = Text("Обновления", 13);
  /// <summary>
  /// Keeps the expanded or collapsed state of the screen picker on page 0 across page rebuilds.
  /// </summary>
  private bool showScreens;
  /// <summary>
  /// target holds an IPv4 address in LAN mode or a remote ID in internet mode. Run reads both
  /// fields and clears secret before it connects.
  /// </summary>
  private readonly TextBox target = Field("IPv4 компьютера", 236), secret = Field("Пароль LAN · необязательно", 258);
  private readonly TextBox invite = Field("12 цифр приглашения", 265), alias = Field("Название", 225);
  private readonly TextBox bookId = Field("ID", 160);
  private readonly TextBlock status = Text("Готово к подключению по локальной сети", 14, Paper, true);
  /// <summary>
  /// access shows the LAN status or the current temporary code with its countdown; Tick rewrites it
  /// each second.
  /// </summary>
  private readonly TextBlock identity = Text("", 15, Accent, true), access = Text("", 17, Accent, true);
  private readonly TextBlock machine = Text(Lan.Name, 17, null, true);
  /// <summary>
  /// peers and book outlive page rebuilds. Tick refills peers and RefreshBook refills book, and
  /// Page detaches both before re-adding them.
  /// </summary>
  private readonly StackPanel menu = Stack(), peers = Stack(), book = Stack();
  private readonly Border body = new() { Background = Base, Padding = new Thickness(30) };
  private readonly DockPanel root = new();
  private readonly Image image = new() { Stretch = Stretch.Uniform, Focusable = true };
  private readonly Button stop, save;
  private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(1) };
  /// <summary>
  /// Starts as a read-only placeholder so pages show the locked state until OpenProfile replaces
  /// it. A failed load leaves it in place.
  /// </summary>
  private Profile profile = new() { ReadOnly = true };
  private string profileError = "Открываем профиль…";
  /// <summary>
  /// Screen id to screen name for every screen the operator may see. On macOS RefreshScreens
  /// rebuilds it from the saved selection; elsewhere it lives only in memory and is seeded with the
  /// first listed screen.
  /// </summary>
  private Dictionary<uint, string> allowed = [];
  /// <summary>
  /// Password login counts only for the current mode: AllowNet is checked in internet mode and
  /// AllowLan in LAN mode.
  /// </summary>
  private bool PermanentEnabled => internet ? profile.AllowNet : profile.AllowLan;
  private Button cycle;
  /// <summary>
  /// Viewer-side record of the host's screen slots, replaced with a fresh instance after every
  /// session.
  /// </summary>
  private DisplaySlots slots = new();
  /// <summary>
  /// Temporary code offered in internet mode. It is rotated when it expires, on request, after any
  /// session that passed authentication and when access is disabled.
  /// </summary>
  private readonly TemporaryAccess temp = new();
  private Button[] nav;
  /// <summary>
  /// busy is set while a profile operation or a session runs; Page, Mode, Join and most buttons
  /// return early while it is true. ready means the relay listener is registered, viewing means
  /// this side controls a remote screen, and closed is set once the window starts closing.
  /// </summary>
  private bool internet, busy, closed, viewing, ready;
  /// <summary>
  /// tab is the page last shown. ticks counts LAN ticks so that neighbours are scanned only on
  /// every third one.
  /// </summary>
  private int tab, ticks;
  /// <summary>
  /// Signature of the last neighbour list drawn; setting it to an empty string forces the next scan
  /// to redraw.
  /// </summary>
  private string lastList = "";
  private Lan lan;
  /// <summary>
  /// waiting is the relay listener that waits for an incoming request; session is the channel of
  /// the current hosted or viewed session. Run and the async handlers compare against these fields
  /// after each await to notice that they were replaced or stopped.
  /// </summary>
  private Channel waiting, session;
  /// <summary>
  /// Earliest time Tick may start another Listen after a failure.
  /// </summary>
  private DateTime retry;
  /// <summary>
  /// Pending allow or deny answer while an incoming request awaits confirmation. Stop completes it
  /// with false so the wait ends at once.
  /// </summary>
  private TaskCompletionSource<bool> decision;
  private Release latest;
  /// <summary>
  /// Its default value makes the first Tick check for updates at once. CheckUpdates moves it six
  /// hours ahead, or fifteen minutes after a failed check.
  /// </summary>
  private DateTime nextUpdate;
  private bool checking, downloading;
  private string updateText = "Идёт проверка…";
  /// <summary>
  /// Relay endpoint used both to listen under this computer's ID and to join another ID.
  /// </summary>
  private const string Relay = "wss://relay.remotedesk.example";
  /// <summary>
  /// Set per viewing session from the first frame. When true, printable keys travel as text through
  /// TextInput instead of as key codes.
  /// </summary>
  private bool literalText;

  public Main()
  {
    Title = "Solvavik Remote Desktop";
    Width = 1048;
    Height = 664;
    MinWidth = 1000;
    MinHeight = 590;
    Background = Dark;
    Icon = new WindowIcon(Logo());
    // Smoke runs use a writable empty profile so every page can be drawn without loading stored
    // data.
    if (Program.Smoke) profile = new Profile();
    secret.PasswordChar = '●';
    invite.MaxLength = 12;
    // Nine characters matches the nine-digit IDs that SaveRecord accepts.
    bookId.MaxLength = 9;
    alias.MaxLength = 64;
    stop = Btn("Остановить", Stop);
    stop.IsVisible = false;
    save = Btn("В адресную книгу", SaveCurrent);
    save.IsVisible = false;
    revoke.IsVisible = false;
    revoke.Click += (_, _) => DisableAccess();
    // Asks the host for the next screen. The button stays disabled until a frame arrives without a
    // pending switch, because Run re-enables it from slots.Waiting.
    cycle = Btn("Экран", () =>
    {
      if (!viewing || slots.Waiting) return;
      cycle.IsEnabled = false;
      SendInput(slots.Next());
      // Focus goes back to the remote image so keystrokes keep reaching the other computer.
      image.Focus();
    });
    cycle.IsVisible = false;
    chatButton = Btn("Чат", OpenChat);
    chatButton.IsVisible = false;
    // Shell inserts the network label in front of these buttons.
    StackPanel actions = Row(chatButton, cycle, save, revoke, stop, background);
    // Both fields stretch to fill their grid columns on page 0 instead of keeping the fixed width
    // from Field.
    foreach (TextBox field in new[] { target, secret })
    {
      field.Width = double.NaN;
      field.HorizontalAlignment = HorizontalAlignment.Stretch;
    }
    Shell(actions);
    WireInput();
    // Guard so the startup sequence below runs only for the first Opened event.
    bool initialized = false;
    Opened += async (_, _) =>
    {
      if (initialized) return;
      initialized = true;
      // Smoke pass: walks every page, presses the minimise button and reveals the window again,
      // then saves a screenshot to the temp folder, deletes the test display file and closes.
      if (Program.Smoke)
      {
        TestDisplayReload();
        access.Text = "Прямой доступ  ·  Локальная сеть";
        Page(0);
        await Task.Delay(350);
        // Raising Click runs the same hide or minimise handler that SetupIndicator attached.
        background.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await Task.Delay(150);
        Reveal();
        for (int i = 1; i <= 6; i++)
        {
          Page(i);
          await Task.Delay(130);
        }
        Page(5);
        await Task.Delay(100);
        target.Clear();
        status.Text = "Готово к подключению по локальной сети";
        Page(0);
        await Task.Delay(400);
        using RenderTargetBitmap shot = new(new PixelSize((int)Bounds.Width, (int)Bounds.Height));
        shot.Render(this);
        shot.Save(Path.Combine(Path.GetTempPath(), "solvavik-ui.png"));
        displays.DeleteTestFile();
        Close();
      }
      else
      {
        // The timer starts only after the first profile load has finished and only if the window
        // was not closed during it.
        await OpenProfile(true);
        if (closed) return;
        timer.Tick += (_, _) => Tick();
        timer.Start();
        // When started automatically at login the window is minimised or hidden at once, unless
        // the profile is locked.
        if (Login.Automatic) MinimizeForLogin();
      }
    };
    // closed is set before Stop so that the finally block of Run skips its UI rebuild. Stop ends
    // the session, Drop closes the relay listener and the LAN listener is disposed last.
    Closing += (_, _) =>
    {
      indicator?.Dispose();
      closed = true;
      timer.Stop();
      Stop();
      Drop();
      lan?.Dispose();
    };
  }

  private static Border Rule() => new()
  {
    Height = 1,
    Background = Line,
    Margin = new Thickness(0, 5)
  };

  /// <summary>
  /// Puts a in column 0 and b in column 1. With the default "*,Auto" columns, b keeps its natural
  /// width and a takes the rest.
  /// </summary>
  private static Grid Pair(Control a, Control b, string columns = "*,Auto", int gap = 16)
  {
    Grid grid = new() { ColumnDefinitions = new ColumnDefinitions(columns), ColumnSpacing = gap };
    Grid.SetColumn(b, 1);
    grid.Children.Add(a);
    grid.Children.Add(b);
    return grid;
  }

  private static Control ItemRow(Control label, Control actions) =>
    Stack(Pair(label, actions), Rule());

  /// <summary>
  /// Fixes the size and narrows the horizontal padding so the label fits the given width.
  /// </summary>
  private static Button Sized(Button button, int width, int height = 44)
  {
    button.Width = width;
    button.Height = height;
    button.Padding = new Thickness(6, 0);
    return button;
  }

  /// <summary>
  /// Turns permanent access off. It ends a hosted session, drops the relay listener so the next
  /// Listen reads the new settings, invalidates the current temporary code and clears the stored
  /// password through profile.Revoke. When saving fails, the status line reports the change as
  /// lasting only until restart.
  /// </summary>
  private void DisableAccess()
  {
    if (session != null) Stop();
    Drop();
    temp.Rotate(DateTime.UtcNow);
    try
    {
      profile.Revoke();
      status.Text = "Постоянный доступ выключен";
    }
    catch
    {
      status.Text = "Отключено до перезапуска. Не удалось сохранить настройки.";
    }
    revoke.IsVisible = false;
    // Stop only disposes the channel, so Run is usually still busy at this point; its finally
    // block then redraws page 0 instead.
    if (!busy)
    {
      Page(4);
      Tick();
    }
  }

  private Control AccessPage()
  {
    // With a password stored, the page only summarises the settings and offers to switch access
    // off; changing them means disabling and setting up again.
    if (profile.Password != null)
    {
      // AllowNet with AllowLan shows both networks, AllowNet alone shows internet, and anything
      // without AllowNet shows LAN.
      string mode = profile.AllowNet ? profile.AllowLan ? "Интернет и локальная сеть" : "Интернет"
        : "Локальная сеть";
      return Stack(Card(Stack(Text("Доступ по паролю включён", 19, Accent, true),
        Text(mode, 15))), Text("Чтобы сменить пароль или список разрешённых сетей, отключите доступ "
          + "и настройте его заново.", 15, Muted), Btn("Выключить доступ", DisableAccess, true));
    }
    TextBox first = Field("Пароль от 12 символов", 278), again = Field("Повторите пароль", 278);
    first.PasswordChar = again.PasswordChar = '●';
    CheckBox lanCheck = new() { Content = "Локальная сеть" };
    // Internet access can be chosen only once the device has an ID.
    CheckBox netCheck = new() { Content = "Интернет по ID", IsEnabled = profile.Id != "" };
    CheckBox agree = new() { Content = "Я понимаю риски и разрешаю доступ без подтверждения" };
    TextBlock info = Text(profile.ReadOnly ? "Сначала откройте профиль."
      : profile.Id == "" ? "Для доступа через интернет нужна регистрация."
      : "Включайте только для доверенных сетей.", 14, Muted);
    // Requires the risk box, two identical non-blank passwords and a writable profile. Drop runs
    // first so that the next relay listener authenticates with the new password.
    Button enable = Btn("Включить доступ", async () =>
    {
      // Smoke runs never store a password.
      if (busy || profile.ReadOnly || agree.IsChecked != true || Program.Smoke) return;
      if (first.Text != again.Text || string.IsNullOrWhiteSpace(first.Text))
      {
        info.Text = "Введите одинаковые пароли.";
        return;
      }
      busy = true;
      Drop();
      body.IsEnabled = menu.IsEnabled = false;
      try
      {
        await profile.SetPermission(first.Text, lanCheck.IsChecked == true, netCheck.IsChecked == true);
        first.Clear();
        again.Clear();
        status.Text = "Доступ по паролю включён";
      }
      catch (Exception error)
      {
        info.Text = error.Message;
      }
      finally
      {
        busy = false;
        body.IsEnabled = menu.IsEnabled = true;
        if (!closed)
        {
          // The summary page appears only if a password was saved; on failure the form stays with
          // the error in info.
          if (profile.Password != null) Page(4);
          Tick();
        }
      }
    }, true);
    // Starts disabled and then follows the risk checkbox, and it never enables while the profile
    // is read-only.
    enable.IsEnabled = false;
    agree.IsCheckedChanged += (_, _) => enable.IsEnabled = agree.IsChecked == true && !profile.ReadOnly;
    return Stack(
      Card(Stack(
        Text("Доступ без подтверждения", 18, Accent, true),
        Text("Тот, кто знает пароль, сможет видеть экран, управлять компьютером и изменять файлы без вашего участия. "
          + "Для входа из локальной сети ID не нужен. Используйте отдельный пароль.", 15, Paper))),
      Row(lanCheck, netCheck),
      Row(first, again),
      agree, info, enable,
      Text("Без пароля каждый запрос по-прежнему требует подтверждения.", 14, Muted));
  }

  /// <summary>
  /// Marks messages as read only while the chat window is focused and not minimised, so the unread
  /// highlight on the button survives while it is in the background. The scroll is posted at Loaded
  /// priority so it runs after the new text has been laid out.
  /// </summary>
  private void RefreshChat()
  {
    if (closed || session == null || !session.Chat.Ready) return;
    SessionChat chat = session.Chat;
    if (chatWindow != null)
    {
      if (chatWindow.IsActive && chatWindow.WindowState != WindowState.Minimized) chat.Read();
      chatLog.Text = chat.History;
      Dispatcher.UIThread.Post(() => chatScroll?.ScrollToEnd(), DispatcherPriority.Loaded);
    }
    chatButton.Content = chat.Caption;
    chatButton.IsVisible = true;
    chatButton.Background = chat.Unread > 0 ? Accent : PanelColor;
    chatButton.Foreground = chat.Unread > 0 ? Dark : Paper;
  }

  /// <summary>
  /// Opens the single chat window, creating it on first use. Its Closed handler clears every chat
  /// control reference, so the next call builds a fresh window; Activated re-runs RefreshChat so
  /// unread messages become read on focus.
  /// </summary>
  private void OpenChat()
  {
    if (session == null || !session.Chat.Ready) return;
    if (chatWindow == null)
    {
      Window window = new()
      {
        Title = "Чат сеанса · Solvavik Remote Desktop",
        Icon = Icon,
        Width = 440,
        Height = 428,
        MinWidth = 400,
        MinHeight = 330,
        Background = Base,
        ShowInTaskbar = false,
        WindowStartupLocation = WindowStartupLocation.CenterOwner,
      };
      chatWindow = window;
      DockPanel panel = new() { Margin = new Thickness(18) };
      StackPanel title = Stack(Text("Чат сеанса", 21, null, true),
        Text("Сообщения удалятся при завершении сеанса.", 14, Muted));
      DockPanel.SetDock(title, Dock.Top);
      panel.Children.Add(title);
      chatDraft = Field("Сообщение", 265);
      chatDraft.Width = double.NaN;
      chatDraft.HorizontalAlignment = HorizontalAlignment.Stretch;
      // Chat input is limited to 512 characters.
      chatDraft.MaxLength = 512;
      chatDraft.KeyDown += (_, e) =>
      {
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        SendChat();
      };
      Grid compose = Pair(chatDraft, Sized(Btn("Отправить", SendChat, true), 120), "*,Auto", 10);
      DockPanel.SetDock(compose, Dock.Bottom);
      panel.Children.Add(compose);
      chatLog = Text("");
      chatLog.VerticalAlignment = VerticalAlignment.Top;
      chatScroll = new ScrollViewer { Content = chatLog, Margin = new Thickness(0, 16) };
      panel.Children.Add(chatScroll);
      window.Content = panel;
      window.Activated += (_, _) => RefreshChat();
      window.Closed += (_, _) =>
      {
        chatWindow = null;
        chatLog = null;
        chatScroll = null;
        chatDraft = null;
        // Focus returns to the remote image so keystrokes go to the other computer again.
        if (viewing && !closed) image.Focus();
      };
      window.Show(this);
    }
    if (chatWindow.WindowState == WindowState.Minimized) chatWindow.WindowState = WindowState.Normal;
    chatWindow.Activate();
    chatDraft.Focus();
    session.Chat.Read();
    RefreshChat();
  }

  /// <summary>
  /// Captures the session before awaiting, and the message is appended to the history only if the
  /// send succeeded and that same session is still active. Text that cannot be encoded stays
  /// selected in the draft for editing; a failed send ends the session.
  /// </summary>
  private async void SendChat()
  {
    Channel channel = session;
    if (channel == null || !channel.Chat.Ready || chatDraft == null) return;
    string message = chatDraft.Text?.Trim() ?? "";
    if (message.Length == 0) return;
    byte[] packet;
    try { packet = SessionChat.Encode(message); }
    catch (Exception error) when (error is InvalidDataException or EncoderFallbackException)
    {
      chatDraft.SelectAll();
      return;
    }
    // The draft is cleared before the await so a slow send does not leave the text there to be
    // sent twice.
    chatDraft.Clear();
    chatDraft.Focus();
    try
    {
      await channel.Send(packet);
      if (session == channel)
      {
        channel.Chat.Append(message, true);
        RefreshChat();
      }
    }
    catch
    {
      if (session == channel) Stop();
    }
  }

  /// <summary>
  /// Clears the history, hides the button and closes the window; the window's Closed handler then
  /// clears the references.
  /// </summary>
  private void EndChat(Channel channel)
  {
    channel.Chat.Clear();
    chatButton.IsVisible = false;
    chatWindow?.Close();
  }

  /// <summary>
  /// macOS smoke self-test of saved screen order. It saves the current displays in reverse and
  /// checks that allowed comes back in that reverse order, then saves only the last display and
  /// checks that it is the only one allowed. For displays A and B, saving [B, A] must yield keys in
  /// the order B, A. The test file is deleted on every path.
  /// </summary>
  private void TestDisplayReload()
  {
    if (!OperatingSystem.IsMacOS() || !Program.Smoke) return;
    Dictionary<uint, Guid> current = [];
    Dictionary<uint, string> monitors = Screen.Monitors(current);
    if (current.Count == 0) throw new IOException("Missing macOS displays");
    try
    {
      displays.Save([.. current.Values.Reverse()]);
      loadedDisplays = false;
      RefreshScreens(out _);
      if (!allowed.Keys.SequenceEqual(current.Keys.Reverse()))
        throw new IOException("Display order mismatch");
      displays.Save([current.Last().Value]);
      loadedDisplays = false;
      RefreshScreens(out _);
      if (allowed.Count != 1 || allowed.First().Key != current.Last().Key)
        throw new IOException("Display preference mismatch");
      Console.WriteLine("macOS display reload PASS, count=" + monitors.Count);
    }
    finally
    {
      displays.DeleteTestFile();
      loadedDisplays = false;
    }
  }

  /// <summary>
  /// initial is used for the silent first-run default, so only choices made by the user report
  /// success on the status line.
  /// </summary>
  private void StoreScreens(Guid[] ids, bool initial = false)
  {
    try
    {
      displays.Save(ids);
      if (!initial) status.Text = "Выбор экранов сохранён";
    }
    catch
    {
      status.Text = "Не удалось сохранить выбор экранов. Проверьте права на папку приложения.";
    }
  }

  /// <summary>
  /// Reads the current monitors, filling ids with each monitor's stable Guid, and recomputes
  /// allowed. Outside macOS the selection is kept in memory and, when empty, seeded with the first
  /// monitor. On macOS the saved list is loaded once, seeded with the first display when nothing
  /// was saved, and allowed is rebuilt by displays.Resolve against the current ids.
  /// </summary>
  private Dictionary<uint, string> RefreshScreens(out Dictionary<uint, Guid> ids)
  {
    ids = [];
    Dictionary<uint, string> screens = Screen.Monitors(ids);
    if (!OperatingSystem.IsMacOS())
    {
      if (allowed.Count == 0 && screens.Count > 0)
        allowed.Add(screens.First().Key, screens.First().Value);
      return screens;
    }
    if (!loadedDisplays)
    {
      displays.Load();
      loadedDisplays = true;
    }
    if (displays.Selected == null && ids.Count > 0) StoreScreens([ids.First().Value], true);
    allowed = displays.Resolve(ids, screens);
    return screens;
  }

  /// <summary>
  /// Shows the window again if it was hidden to the tray, restores it from minimised and brings it
  /// to the front.
  /// </summary>
  private void Reveal()
  {
    if (closed) return;
    if (!IsVisible) Show();
    WindowState = WindowState.Normal;
    Activate();
  }

  /// <summary>
  /// Called with the running application. It adds the minimise behaviour and builds the tray menu
  /// and icon. If tray creation throws, the app carries on without a tray and the minimise button
  /// falls back to minimising; smoke runs rethrow so the failure is visible.
  /// </summary>
  public void SetupIndicator(Application app)
  {
    background.Click += (_, _) =>
    {
      if (busy) return;
      if (OperatingSystem.IsMacOS() && indicator != null) Hide();
      else WindowState = WindowState.Minimized;
    };
    try
    {
      NativeMenuItem show = new("Открыть Solvavik Remote Desktop");
      show.Click += (_, _) => Reveal();
      stopItem.Click += (_, _) => Stop();
      NativeMenuItem check = new("Проверить обновления");
      // Opens the updates page and checks. Both are skipped during a session because Page refuses
      // while busy.
      check.Click += (_, _) =>
      {
        Reveal();
        if (!busy)
        {
          Page(5);
          CheckUpdates();
        }
      };
      NativeMenuItem quit = new("Выйти");
      quit.Click += (_, _) => Close();
      NativeMenu menu = [];
      foreach (NativeMenuItemBase item in new NativeMenuItemBase[]
      {
        show, new NativeMenuItemSeparator(), serverItem, sessionItem, stopItem,
        new NativeMenuItemSeparator(), check, quit
      }) menu.Add(item);
      indicator = new TrayIcon
      {
        Icon = Icon,
        ToolTipText = "Solvavik Remote Desktop",
        Menu = menu,
        IsVisible = true
      };
      indicator.Clicked += (_, _) => Reveal();
      TrayIcon.SetIcons(app, [indicator]);
      // On macOS the button label changes to point at the menu bar, where the window goes instead
      // of being minimised.
      if (OperatingSystem.IsMacOS()) background.Content = "В строку меню";
      UpdateIndicator();
    }
    catch
    {
      indicator?.Dispose();
      indicator = null;
      if (Program.Smoke) throw;
    }
  }

  /// <summary>
  /// Runs on every Tick, even while busy. The session line prefers viewing, then a pending
  /// decision, then Topmost, which Run sets only while streaming as host, and falls back to
  /// connecting.
  /// </summary>
  private void UpdateIndicator()
  {
    background.IsVisible = !busy;
    if (indicator == null) return;
    serverItem.Header = internet
      ? (ready || session?.RelayConnected == true) ? "Сервер подключён" : "Нет связи с сервером"
      : "Локальная сеть";
    sessionItem.Header = session == null
      ? PermanentEnabled ? "Вход по паролю разрешён" : "Нет сеанса"
      : viewing ? "Управление другим ПК" : decision != null ? "Входящий запрос"
        : Topmost ? "Доступ предоставлен" : "Подключение…";
    stopItem.IsEnabled = session != null;
  }

  /// <summary>
  /// Builds the fixed layout. The status strip is docked first so it spans the full width at the
  /// bottom, the sidebar is docked left, and body, added last, fills the remaining space.
  /// </summary>
  private void Shell(StackPanel actions)
  {
    Border dot = new() { Width = 7, Height = 7, Background = Accent, CornerRadius = new CornerRadius(4),
      Margin = new Thickness(0, 0, 16, 0) };
    actions.VerticalAlignment = VerticalAlignment.Center;
    actions.Children.Insert(0, network);
    Grid top = Pair(
      Pair(dot, status, "Auto,*", 0),
      actions);
    top.MinHeight = 67;
    top.Margin = new Thickness(26, 0);
    Border strip = new() { Child = top, BorderBrush = Line, BorderThickness = new Thickness(0, 1, 0, 0) };
    DockPanel.SetDock(strip, Dock.Bottom);
    root.Children.Add(strip);
    TextBlock mark = Text("SOLVAVIK", 23, Paper, true);
    mark.FontStyle = FontStyle.Italic;
    mark.FontWeight = FontWeight.Black;
    TextBlock product = Text("REMOTE DESKTOP", 10, Dark, true);
    product.HorizontalAlignment = HorizontalAlignment.Center;
    StackPanel brand = Stack(mark, new Border { Background = Accent, Child = product, Height = 18,
      MinWidth = 108 });
    brand.Spacing = 3;
    Control word = Row(new Image { Source = new Bitmap(Logo()), Width = 45, Height = 45 }, brand);
    word.Margin = new Thickness(8, 3, 0, 35);
    DockPanel side = new() { Width = 190, Margin = new Thickness(12, 6, 12, 18) };
    menu.Spacing = 6;
    menu.Children.Add(word);
    // One button per title. The sidebar shows indices 0, 1, 2, 3 and 6, and nav[5] is reused below
    // as the update button.
    nav = Titles.Select((t, i) => Btn(t, () => Page(i))).ToArray();
    foreach (int i in new[] { 0, 1, 2, 3, 6 })
    {
      nav[i].Height = 43;
      nav[i].HorizontalAlignment = HorizontalAlignment.Stretch;
      nav[i].HorizontalContentAlignment = HorizontalAlignment.Left;
      nav[i].Padding = new Thickness(14, 0);
      icons[i] = new PathIcon { Data = Geometry.Parse(Symbols[i]), Width = 17, Height = 17 };
      StackPanel label = Row(icons[i], Text(Titles[i], 15));
      label.Spacing = 12;
      nav[i].Content = label;
      menu.Children.Add(nav[i]);
    }
    identity.FontSize = 14;
    identity.Foreground = Paper;
    // Account button that opens page 3 and shows the identity text kept up to date by Page.
    Button register = Sized(Btn("", () => Page(3)), 190, 43);
    register.Content = Row(new PathIcon { Data = Geometry.Parse(Symbols[2]), Width = 16, Height = 16 },
      identity);
    // nav[5] already opens page 5 on click; the extra handler also starts a check.
    Button update = Sized(nav[5], 190, 43);
    update.Click += (_, _) => { if (!busy) CheckUpdates(); };
    update.Content = Row(Text("↻", 19), Text("v" + Release.Installed.ToString(3), 12), versionLabel);
    StackPanel accountActions = Stack(register, update);
    DockPanel.SetDock(accountActions, Dock.Bottom);
    side.Children.Add(accountActions);
    side.Children.Add(menu);
    DockPanel.SetDock(side, Dock.Left);
    root.Children.Add(side);
    body.CornerRadius = new CornerRadius(10);
    root.Children.Add(body);
    Content = root;
  }

  /// <summary>
  /// Page 4 also highlights entry 3, since access settings are reached from there. The cast below
  /// relies on the label row built in Shell, with the icon at index 0 and the text at index 1.
  /// </summary>
  private void Highlight(int n)
  {
    network.Text = internet ? "relay.remotedesk.example" : "Локальная сеть";
    foreach (int i in new[] { 0, 1, 2, 3, 6 })
    {
      bool on = i == n || (i == 3 && n == 4);
      nav[i].Background = on ? PanelColor : Dark;
      icons[i].Foreground = on ? Accent : Muted;
      var text = (TextBlock)((StackPanel)nav[i].Content).Children[1];
      text.FontWeight = on ? FontWeight.Bold : FontWeight.Normal;
      text.Foreground = on ? Paper : Muted;
    }
  }

  /// <summary>
  /// Page 1 in LAN mode gets a refresh button, page 4 a link back to page 3, and page 0 a
  /// two-button mode switch whose active half is drawn as primary.
  /// </summary>
  private Control Heading(int n)
  {
    TextBlock title = Text(Titles[n], 29, null, true);
    if (n == 1 && !internet)
    {
      return Pair(title, Sized(Btn("↻   Обновить", () =>
      {
        // Clearing lastList and ticks makes the Tick below scan and redraw at once, since 0 % 3 is
        // 0.
        lastList = "";
        ticks = 0;
        Tick();
      }), 154, 40));
    }
    if (n == 4) return Pair(title, Btn("Мой компьютер", () => Page(3)));
    if (n != 0) return title;
    StackPanel segment = Row(Sized(Btn("Локальная сеть", () => Mode(false), !internet), 162, 32),
      Sized(Btn("Интернет", () => Mode(true), internet), 141, 32));
    segment.Spacing = 3;
    return Pair(title, new Border { Child = segment, Background = Dark, Padding = new Thickness(4),
      CornerRadius = new CornerRadius(9) });
  }

  /// <summary>
  /// Fills page 0: this computer's identity, the form to control another computer, and the controls
  /// for granting access. The hints and the secondary button change with the mode.
  /// </summary>
  private void Connection(StackPanel panel)
  {
    StackPanel computer = Stack(Text("Этот компьютер", 13, Muted), machine);
    StackPanel reach = Stack(Text("Доступ", 13, Muted), Text(
      profile.Id != "" ? "ID   " + profile.Id : "Только локальная сеть", 16, Accent, true));
    computer.Spacing = reach.Spacing = 9;
    Border presence = Card(Pair(computer, reach, "335,*"));
    presence.MinHeight = 94;
    presence.Margin = new Thickness(0, 14, 0, 7);
    panel.Children.Add(presence);
    panel.Children.Add(Text("Управлять другим компьютером", 18, null, true));
    panel.Children.Add(Rule());
    target.Watermark = internet ? "9 цифр" : "Введите IPv4";
    secret.Watermark = internet ? "Код или пароль" : "Необязательно";
    StackPanel address = Stack(Text(internet ? "ID удалённого компьютера" : "IP-адрес компьютера", 14, null, true), target);
    StackPanel password = Stack(Text(internet ? "Код сеанса или пароль" : "Пароль LAN", 14, null, true), secret);
    address.Spacing = password.Spacing = 8;
    panel.Children.Add(Pair(address, password, "*,*"));
    // The secondary button opens the address book in internet mode and the neighbour list in LAN
    // mode.
    panel.Children.Add(Pair(Sized(Btn(internet ? "Адресная книга" : "Выбрать соседа",
      () => Page(internet ? 2 : 1)), 180), Sized(Btn("→   Подключиться", Join, true), 211)));
    panel.Children.Add(Text(internet
      ? "Введите 8 символов кода с экрана удалённого компьютера или постоянный пароль."
      : "Без пароля потребуется разрешение пользователя на другом компьютере.", 14, Muted));

    panel.Children.Add(Rule());
    StackPanel screens = Stack();
    MonitorPicker(screens);
    screens.IsVisible = showScreens;
    Button reveal = Sized(Btn("Экраны для показа", () =>
    {
      showScreens = !showScreens;
      screens.IsVisible = showScreens;
    }), 185, 36);
    panel.Children.Add(Pair(Text("Предоставить доступ", 18, null, true), reveal));
    // Copy and new-code buttons appear only for a registered device in internet mode. Copy does
    // nothing until the relay listener is ready and the code is still valid.
    if (internet && profile.Id != "")
    {
      panel.Children.Add(Pair(access, Row(Btn("Копировать", () =>
      {
        if (ready && Clipboard != null && temp.Valid(temp.Value, DateTime.UtcNow))
        {
          _ = Clipboard.SetTextAsync(temp.Value);
        }
      }), Btn("Новый код", () =>
      {
        temp.Rotate(DateTime.UtcNow);
        Tick();
      }))));
    }
    else if (internet) panel.Children.Add(access);
    panel.Children.Add(screens);
    panel.Children.Add(Text(
      PermanentEnabled
        ? "Включён вход по паролю без подтверждения. Настройки доступны в разделе «Мой компьютер»."
        : "Оставьте приложение открытым. При входящем запросе проверьте устройство и выберите «Разрешить» "
          + "или «Отклонить».",
      14, Muted));
  }

  /// <summary>
  /// With a local key already in use only a label is shown. Otherwise switching requires the
  /// confirmation box, and the profile returned by ToLocal replaces the current one.
  /// </summary>
  private Control StorageCard()
  {
    if (profile.LocalKey) return Text("Автовход · локальный ключ", 15, Accent);
    CheckBox confirm = new() { Content = "Использовать локальный ключ вместо Связки ключей" };
    return Card(Stack(confirm, Text(LocalWarning, 14, Muted), Btn("Перейти на локальный ключ", () =>
    {
      if (busy || confirm.IsChecked != true)
      {
        status.Text = "Сначала отметьте выбор локального ключа";
        return;
      }
      try
      {
        profile = profile.ToLocal();
        Page(3);
        status.Text = "Локальный ключ сохранён";
      }
      catch { status.Text = "Не удалось перенести профиль. Проверьте права на папку приложения."; }
    })));
  }

  /// <summary>
  /// A state of 1 or 2 shows the toggle as disable, 0 shows enable, and a negative value or an
  /// exception disables the toggle. A click passes 1 when the state is 0 and 2 otherwise; a
  /// negative result counts as failure and keeps the old state.
  /// </summary>
  private Control LoginCard()
  {
    int state;
    try { state = Login.State(0); }
    catch { state = -1; }
    TextBlock note = Text("", 14, Muted);
    Button toggle = Btn("", () => { });
    void Refresh()
    {
      toggle.Content = state is 1 or 2 ? "Отключить" : "Включить";
      toggle.IsEnabled = state >= 0;
      note.Text = state switch
      {
        1 => "После входа в систему приложение запустится свёрнутым.",
        2 => "Отключено в системе. Проверьте настройки входа.",
        0 => "Выключен. Входящие запросы требуют подтверждения.",
        _ => "Проверьте параметры входа в системных настройках."
      };
    }
    toggle.Click += (_, _) =>
    {
      if (busy || Program.Smoke) return;
      try
      {
        int result = Login.State(state == 0 ? 1 : 2);
        if (result < 0) throw new IOException();
        state = result;
        status.Text = state == 1 ? "Автозапуск включён"
          : state == 2 ? "Нужно разрешение системы" : "Автозапуск отключён";
      }
      catch { status.Text = "Не удалось изменить автозапуск. Проверьте настройки входа в систему."; }
      Refresh();
    };
    Refresh();
    TextBlock label = Text("Автозапуск при входе", 17, null, true);
    label.Width = 430;
    return Card(Stack(Row(label, toggle), note));
  }

  /// <summary>
  /// Skipped when the profile is locked, so the window stays visible for the user to unlock it.
  /// </summary>
  private void MinimizeForLogin()
  {
    if (closed || busy || profile.ReadOnly) return;
    if (OperatingSystem.IsMacOS() && indicator != null) Hide();
    else WindowState = WindowState.Minimized;
  }

  /// <summary>
  /// Each call opens a new stream for the embedded logo, because the window icon and the sidebar
  /// image each consume one.
  /// </summary>
  private static Stream Logo() => typeof(Main).Assembly.GetManifestResourceStream("logo.png");

  private static TextBlock Text(string value, int size = 15, IBrush color = null, bool bold = false) => new()
  {
    Text = value,
    FontSize = size,
    Foreground = color ?? Paper,
    FontWeight = bold ? FontWeight.Bold : FontWeight.Normal,
    TextWrapping = TextWrapping.Wrap,
    VerticalAlignment = VerticalAlignment.Center
  };

  /// <summary>
  /// Vertical panel with 13 spacing; Row reuses it and switches to horizontal with 9 spacing.
  /// </summary>
  private static StackPanel Stack(params Control[] controls)
  {
    StackPanel panel = new() { Spacing = 13 };
    foreach (Control control in controls) panel.Children.Add(control);
    return panel;
  }

  private static StackPanel Row(params Control[] controls)
  {
    StackPanel panel = Stack(controls);
    panel.Orientation = Orientation.Horizontal;
    panel.Spacing = 9;
    return panel;
  }

  private static Border Card(Control c) => new() { Background = PanelColor, CornerRadius = new CornerRadius(12), Padding = new Thickness(18), Child = c };

  private static Button Btn(string label, Action action, bool primary = false)
  {
    Button button = new()
    {
      Content = label,
      Background = primary ? Accent : PanelColor,
      Foreground = primary ? Dark : Paper,
      FontSize = 14,
      MinHeight = 32,
      Padding = new Thickness(16, 10),
      CornerRadius = new CornerRadius(8),
      FontWeight = FontWeight.SemiBold,
      HorizontalContentAlignment = HorizontalAlignment.Center,
      VerticalContentAlignment = VerticalAlignment.Center,
      VerticalAlignment = VerticalAlignment.Center
    };
    button.Click += (_, _) => action();
    return button;
  }

  /// <summary>
  /// Every field is limited to 128 characters unless the caller lowers it.
  /// </summary>
  private static TextBox Field(string hint, int width = 265) => new()
  {
    Watermark = hint,
    Width = width,
    Height = 44,
    Padding = new Thickness(13, 9),
    BorderThickness = new Thickness(0),
    FontSize = 15,
    CornerRadius = new CornerRadius(7),
    Background = Dark,
    MaxLength = 128,
    HorizontalAlignment = HorizontalAlignment.Left
  };

  /// <summary>
  /// Loads the profile off the UI thread. On failure the previous profile stays and profileError is
  /// chosen: vault messages are shown as they are, and decryption and other errors get generic
  /// texts. Afterwards Mode picks the network. At startup it chooses internet only if the device is
  /// registered and the last mode was not LAN, so a missing LastInternet counts as internet; a
  /// later reopen keeps internet if it was active or switches to it once registered.
  /// </summary>
  private async Task OpenProfile(bool startup)
  {
    if (busy || closed) return;
    // Captured before the await because Mode may have changed the mode by the time loading
    // finishes.
    bool requested = internet;
    busy = true;
    body.IsEnabled = menu.IsEnabled = false;
    status.Text = "Открываем профиль…";
    try { profile = await Task.Run(() => Profile.Load(startup)); }
    catch (Exception error)
    {
      profileError = error is VaultException || error.Message == Vault.Error
        ? error.Message
        : error is System.Security.Cryptography.CryptographicException
        ? "Не удалось расшифровать профиль. Данные сохранены без изменений."
        : "Ошибка чтения профиля. Данные сохранены без изменений.";
    }
    finally
    {
      busy = false;
      body.IsEnabled = menu.IsEnabled = true;
    }
    if (closed) return;
    bool online = startup
      ? profile.Id != "" && profile.LastInternet != false
      : requested || profile.Id != "";
    Mode(online);
    // Set after Mode, which overwrites the status text.
    if (profile.ReadOnly) status.Text = profileError;
  }

  /// <summary>
  /// Builds one toggle button per current monitor; a monitor counts as selected when allowed has
  /// the same name under the same id. Every change redraws the page, which calls RefreshScreens
  /// again.
  /// </summary>
  private void MonitorPicker(StackPanel panel)
  {
    Dictionary<uint, string> screens = RefreshScreens(out Dictionary<uint, Guid> ids);
    WrapPanel choices = new();
    foreach (var entry in screens)
    {
      bool selected = allowed.GetValueOrDefault(entry.Key) == entry.Value;
      choices.Children.Add(Btn((selected ? "✓ " : "") + entry.Value, () =>
      {
        if (OperatingSystem.IsMacOS())
        {
          // macOS IDs identify one display; only their stable Guids are stored.
          if (ids.Count(pair => pair.Value == ids[entry.Key]) != 1)
          {
            status.Text = "Не удалось различить экраны";
            return;
          }
          // At least one screen must stay allowed; deselecting the last one is refused.
          if (selected && allowed.Count <= 1)
          {
            status.Text = "Сначала выберите другой экран";
            return;
          }
          List<Guid> stored = displays.Selected?.ToList() ?? [];
          if (selected) stored.Remove(ids[entry.Key]);
          else stored.Add(ids[entry.Key]);
          StoreScreens([.. stored]);
          Page(tab);
          return;
        }
        // Entries whose id no longer maps to the same name are pruned first. For example, with
        // allowed {1: A} a click on A removes nothing and only shows the message.
        foreach (var current in allowed.ToArray())
        {
          if (screens.GetValueOrDefault(current.Key) != current.Value) allowed.Remove(current.Key);
        }
        if (!selected) allowed[entry.Key] = entry.Value;
        else if (allowed.Count > 1) allowed.Remove(entry.Key);
        else status.Text = "Сначала выберите другой экран";
        Page(tab);
      }, selected));
    }
    choices.Children.Add(Btn("Обновить список", () => Page(tab)));
    foreach (Control item in choices.Children) item.Margin = new Thickness(0, 0, 8, 5);
    if (OperatingSystem.IsMacOS())
    {
      // Saved displays that are not connected now. With three saved and two resolved, the button
      // offers to forget one by rewriting the saved list with the Guids of the allowed screens.
      int forgotten = (displays.Selected?.Length ?? 0) - allowed.Count;
      panel.Children.Add(Text(displays.Invalid
        ? "Не удалось прочитать выбор. Выберите экраны заново."
        : allowed.Count == 0
        ? "Нет разрешённых экранов. Подключите выбранный монитор или выберите другой."
        : "Выбор сохраняется на этом Mac после перезапуска.", 15, Muted));
      if (forgotten > 0) choices.Children.Add(Btn("Забыть отключённые (" + forgotten + ")", () =>
      {
        if (allowed.Count == 0)
        {
          status.Text = "Сначала выберите доступный экран";
          return;
        }
        StoreScreens([.. allowed.Keys.Select(k => ids[k])]);
        Page(tab);
      }));
    }
    else panel.Children.Add(Text("Доступные оператору экраны · выберите один или несколько до выхода из приложения", 15, Muted));
    panel.Children.Add(choices);
  }
}
