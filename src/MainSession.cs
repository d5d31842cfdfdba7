/*
 * Runs the network side of the window: switching between LAN and relay mode, the periodic Tick,
 * listening for incoming requests, the Run loop that hosts or views a session, and forwarding of
 * local mouse and keyboard input. It coordinates through shared fields: session is the one active
 * channel and each await is followed by a check that it is still the same channel, waiting is the
 * relay listener, and busy blocks page changes and new connections while Run is active. Stop
 * disposes the session and resolves a pending decision, and the finally block of Run restores the
 * window, so every exit returns to page 0. Frames go from host to viewer as JPEG images, and each
 * one is answered with a one-byte 3 that lets the host send the next.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using SkiaSharp;

internal sealed partial class Main
{
  /// <summary>
  /// waiting is cleared before disposal so the callbacks of the old listener see that it is no
  /// longer current.
  /// </summary>
  private void Drop()
  {
    ready = false;
    Channel old = waiting;
    waiting = null;
    old?.Dispose();
  }

  /// <summary>
  /// Resets everything tied to the previous mode. LAN mode opens a listener that hands connections
  /// to Incoming; internet mode is picked up by Tick, which starts Listen at once because retry is
  /// reset. The choice is saved for the next start when the device is registered and the mode
  /// changed.
  /// </summary>
  private void Mode(bool online)
  {
    if (busy || closed) return;
    Drop();
    lan?.Dispose();
    lan = null;
    internet = online;
    lastList = "";
    peers.Children.Clear();
    target.Clear();
    secret.Clear();
    status.Text = online ? "Подключение к серверу…" : "Готово к подключению по локальной сети";
    if (!online)
    {
      try
      {
        lan = new Lan(Incoming, error => status.Text = error);
      }
      catch { status.Text = "Не удалось открыть порты LAN. Проверьте, не запущена ли вторая копия."; }
    }
    retry = new DateTime();
    ticks = 0;
    Page(0);
    Tick();
    if (!Program.Smoke && !profile.ReadOnly && profile.Id != "" && profile.LastInternet != online)
    {
      profile.LastInternet = online;
      try { profile.Save(); }
      catch { status.Text = "Не удалось сохранить режим сети."; }
    }
  }

  /// <summary>
  /// Runs every second. The tray state updates even while busy. In LAN mode the neighbour scan runs
  /// on ticks 0, 3, 6 and so on, and the list is redrawn only when its text signature changes. In
  /// internet mode the temporary code is rotated on expiry, a listener is started when none is
  /// waiting and the retry time has passed, and the code is shown with its remaining time; 4
  /// minutes 5 seconds left shows as 04:05.
  /// </summary>
  private void Tick()
  {
    if (closed) return;
    UpdateIndicator();
    if (busy) return;
    if (DateTime.UtcNow >= nextUpdate && !Program.Smoke) _ = CheckUpdates();
    if (!internet)
    {
      access.Text = "Прямой доступ  ·  Локальная сеть";
      if (lan == null || ticks++ % 3 != 0) return;
      try
      {
        Dictionary<string, string> nearby = lan.Scan();
        string list = "lan" + string.Join(';', nearby);
        if (lastList == list) return;
        lastList = list;
        peers.Children.Clear();
        if (nearby.Count == 0)
          peers.Children.Add(Text("Поиск соседей… Можно ввести IPv4 вручную.", 14, Muted));
        foreach (var (ip, name) in nearby)
        {
          StackPanel label = Stack(Text(name, 16, Paper, true), Text(ip, 14, Muted));
          label.Spacing = 4;
          peers.Children.Add(ItemRow(label, Row(Sized(Btn("По паролю", () =>
          {
            Page(0);
            target.Text = ip;
            secret.Clear();
            secret.Focus();
          }), 150, 38), Sized(Btn("→   Подключиться", () =>
          {
            Page(0);
            target.Text = ip;
            secret.Clear();
            Join();
          }), 180, 38))));
        }
      }
      catch { status.Text = "Поиск недоступен. Введите IPv4 вручную."; }
      return;
    }
    if (profile.ReadOnly)
    {
      access.Text = "Профиль закрыт · повторная регистрация не нужна";
      return;
    }
    if (profile.Id == "")
    {
      access.Text = status.Text = "Зарегистрируйте устройство в разделе «Мой компьютер»";
      return;
    }
    DateTime now = DateTime.UtcNow;
    if (now >= temp.Until) temp.Rotate(now);
    if (waiting == null && now >= retry) Listen();
    access.Text = ready ? $"Код  {temp.Value}     {(temp.Until - now):mm\\:ss}" : "Ожидание связи с сервером…";
  }

  /// <summary>
  /// Registers a new listener as waiting, then waits for a viewer to prove either the temporary
  /// code or the stored password. After the handshake it checks again that this listener is still
  /// current, nothing else is running and the credential used still holds: the same stored password
  /// with internet access still on, or the snapshot code still valid. On failure the next try is 1
  /// second away if the relay had accepted the listener and 6 seconds otherwise.
  /// </summary>
  private async void Listen()
  {
    Channel mine = waiting = new Channel(true);
    try
    {
      await mine.ListenId(Relay, profile.Id, profile.Token, () =>
      {
        if (mine == waiting)
        {
          ready = true;
          status.Text = "Сервер подключён";
        }
      });
      if (mine != waiting) return;
      string snapshot = temp.Value;
      AccessSecret saved = profile.AllowNet ? profile.Password : null;
      await mine.AuthenticateHost(profile.Id, temp, saved);
      if (mine != waiting || busy || closed || (mine.Permanent
        ? !profile.AllowNet || saved != profile.Password : !temp.Valid(snapshot, DateTime.UtcNow))) return;
      // Cleared before Run because Run calls Drop, which would otherwise dispose this channel.
      waiting = null;
      ready = false;
      await Run(mine, true);
    }
    catch
    {
      if (mine == waiting)
      {
        retry = DateTime.UtcNow.AddSeconds(ready ? 1 : 6);
        status.Text = ready ? "Запрос не прошёл проверку"
          : "Сервер недоступен или ID занят. Повторяем подключение.";
      }
    }
    finally
    {
      if (mine == waiting) Drop();
    }
  }

  /// <summary>
  /// Connections are refused while busy, in internet mode or after closing; others are hosted.
  /// </summary>
  private void Incoming(TcpClient client)
  {
    if (busy || internet || closed)
    {
      client.Dispose();
      return;
    }
    _ = Run(new Channel(true), true, client);
  }

  private void Join()
  {
    if (busy) return;
    if (internet && profile.Id == "")
    {
      Page(3);
      return;
    }
    // Connecting to this device's own ID is refused.
    if (internet && profile.Id == target.Text?.Trim())
    {
      status.Text = "Укажите ID другого устройства";
      return;
    }
    _ = Run(new Channel(false), false);
  }

  /// <summary>
  /// The decision is completed with false so a pending confirmation wait ends, and session is
  /// cleared before disposal so Run sees session != c and stops.
  /// </summary>
  private void Stop()
  {
    decision?.TrySetResult(false);
    Channel old = session;
    session = null;
    old?.Dispose();
  }

  /// <summary>
  /// Runs one session, either as host or as viewer, on channel c. An incoming LAN client is passed
  /// only when hosting. Every exit path goes through the finally block, which restores the window
  /// and rotates the code if authentication succeeded.
  /// </summary>
  private async Task Run(Channel c, bool host, System.Net.Sockets.TcpClient incoming = null)
  {
    busy = true;
    Drop();
    session = c;
    menu.IsEnabled = false;
    body.IsEnabled = false;
    stop.IsVisible = true;
    network.IsVisible = background.IsVisible = false;
    // The password is read and cleared from the field before any await.
    string address = target.Text?.Trim() ?? "", password = secret.Text ?? "";
    secret.Clear();
    status.Text = "Подключение…";
    access.Text = "Идёт подключение";
    bool linked = false;
    try
    {
      if (!internet) await c.OpenLan(address, incoming, Channel.LanPort);
      if (host)
      {
        string peer;
        if (internet)
        {
          // In relay mode Listen has already authenticated the viewer, and the host answers first
          // with a single 4 byte.
          peer = "ID " + c.ViewerId;
          await c.Send(new byte[] { 4 });
        }
        else
        {
          byte[] first = await c.Receive();
          // A single 5 byte starts a password login. The lockout is set before the check and reset
          // only after success, so a failed attempt blocks the next one for ten seconds.
          if (first.Length == 1 && first[0] == 5)
          {
            if (DateTime.UtcNow < nextPassword) throw new IOException("Повторите через 10 секунд.");
            nextPassword = DateTime.UtcNow.AddSeconds(10);
            await c.AcceptLanPassword(profile.AllowLan ? profile.Password : null);
            nextPassword = new DateTime();
            peer = c.PeerAddress;
          }
          else
          {
            // Otherwise the packet must be a 1 followed by the viewer's name of 1 to 63 letters,
            // digits, underscores, dots or hyphens; [1, 'P', 'C'] yields the name PC.
            if (first.Length < 2 || first[0] != 1)
              throw new IOException("Для входа нужен запрос с подтверждением");
            string name = Encoding.UTF8.GetString(first, 1, first.Length - 1);
            if (!Regex.IsMatch(name, @"\A[\p{L}\p{N}_.-]{1,63}\z")) throw new InvalidDataException();
            peer = name + "  ·  " + c.PeerAddress;
          }
        }
        if (session != c) return;
        linked = true;
        body.IsEnabled = true;
        Reveal();
        // Snapshot of the allowed screens and their Guids for this session, which ResolveChoice
        // checks against later.
        RefreshScreens(out Dictionary<uint, Guid> sessionDisplays);
        var monitors = allowed.ToArray();
        if (monitors.Length == 0) throw new IOException("Выберите доступный экран");
        // Revalidate the exact chosen display immediately before advertising
        // it or capturing a frame; IDs are session-local and can be recycled.
        static void ResolveChoice(ref (KeyValuePair<uint, string>[] monitors, int slot, Dictionary<uint, Guid> sessionDisplays) choice)
        {
          var current = choice.monitors[choice.slot];
          Dictionary<uint, Guid> currentIds = [];
          if (Screen.Monitors(currentIds).GetValueOrDefault(current.Key) != current.Value
            || (OperatingSystem.IsMacOS()
            && currentIds.GetValueOrDefault(current.Key) != choice.sessionDisplays[current.Key]))
            throw new IOException("Список экранов изменился. Проверьте выбор.");
        }
        // Sessions opened with a temporary code or a confirmation request need an answer within 30
        // seconds. An explicit refusal sends 2 and a timeout sends 3; when Stop resolved the wait,
        // the session check returns before anything is sent.
        if (!c.Permanent)
        {
          var answer = decision = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
          status.Text = "Входящий запрос";
          body.Child = Stack(Text("Запрос удалённого доступа", 28, null, true),
            Card(Text(peer + "  ·  " + string.Join(", ", monitors.Select(m => m.Value)), 20, Accent, true)),
            Text(
            "Разрешить видеть ваш экран, управлять клавиатурой и мышью? Подтверждайте только ожидаемые сеансы. "
            + "Запрос истекает через 30 секунд.", 17),
            Row(Btn("Отклонить", () => answer.TrySetResult(false)),
              Btn("Разрешить", () => answer.TrySetResult(true), true)));
          var result = await Task.WhenAny(answer.Task, Task.Delay(30000));
          if (session != c) return;
          if (result != answer.Task || !await answer.Task)
          {
            await c.Send(new byte[] { (byte)(result == answer.Task ? 2 : 3) });
            status.Text = "Доступ не предоставлен";
            return;
          }
          // Cleared so the tray no longer reports a pending request.
          decision = null;
        }
        else if (!PermanentEnabled) return;
        // Catch a LAN request abandoned during authorization before streaming starts.
        if (!internet && c.Gone()) throw new IOException("Запрос отозван");
        int slot = 0;
        var choice = (monitors, slot, sessionDisplays);
        ResolveChoice(ref choice);
        slot = choice.slot;
        using var screen = new Screen(monitors[slot].Key);
        // Only password sessions can be cut from here by disabling access.
        revoke.IsVisible = c.Permanent;
        status.Text = (c.Permanent ? "Доступ по паролю  ·  " : "Идёт управление  ·  ") + peer;
        body.Child = Stack(Text("Экран доступен оператору", 24, Accent, true),
          Text("Для завершения нажмите «Остановить».", 15));
        // While streaming, the window stays on top and shrinks to a 70-pixel bar with the sidebar
        // and body hidden. Its size and minimum height are restored in the finally block below.
        Topmost = true;
        Size size = ClientSize;
        double min = MinHeight;
        try
        {
          ((Control)menu.Parent).IsVisible = false;
          body.IsVisible = false;
          MinHeight = 68;
          Height = 70;
          bool first = true;
          while (c == session)
          {
            byte[] frame = await Task.Run(screen.Frame);
            if (session != c) return;
            // Only the first frame carries the chat and text-input capability markers; every frame
            // is marked with the slot count and the current slot.
            if (first) frame = SessionChat.Advertise(frame);
            frame = DisplaySlots.Mark(frame, monitors.Length, slot);
            if (first && screen.SupportsText) frame = SessionText.Advertise(frame);
            first = false;
            await c.Send(frame);
            // Handles viewer packets until the 3 acknowledgement: chat packets, 9 for a screen
            // switch that is revalidated before capture moves, and anything else as input for this
            // screen.
            while (true)
            {
              byte[] packet = await c.Receive();
              if (session != c) return;
              if (packet.Length == 1 && packet[0] == 3) break;
              if (c.Chat.Handle(packet, true)) RefreshChat();
              else if (packet.Length != 0 && packet[0] == 9)
              {
                slot = DisplaySlots.Select(packet, monitors.Length);
                choice = (monitors, slot, sessionDisplays);
                ResolveChoice(ref choice);
                slot = choice.slot;
                screen.SelectMonitor(monitors[slot].Key);
                status.Text = "Идёт управление  ·  " + peer + "  ·  " + monitors[slot].Value;
              }
              else screen.Apply(packet);
            }
            // The 60 ms pause keeps the rate below about 16 frames per second, before capture time
            // is added.
            await Task.Delay(60);
          }
        }
        finally
        {
          Topmost = false;
          MinHeight = min;
          Height = size.Height;
          body.IsVisible = true;
        }
        return;
      }
      // Viewer side: join by ID through the relay, log in with a LAN password, or send 1 plus this
      // computer's name to ask for confirmation.
      if (internet) await c.JoinId(Relay, address, profile.Id, profile.Token, password);
      else if (password != "") await c.JoinLanPassword(password);
      else await c.Send(Encoding.UTF8.GetBytes("\x1" + Lan.Name));
      status.Text = "Ожидание разрешения…";
      while (c == session)
      {
        byte[] frame = await c.Receive();
        if (session != c) return;
        // Chat packets are filtered only once viewing has started; before that every packet is
        // treated as a reply or a frame.
        if (viewing && c.Chat.Handle(frame, false)) RefreshChat();
        else
        {
          // A one-byte reply is the host's refusal: 2 means it was declined, anything else means
          // the request timed out.
          if (frame.Length == 1)
          {
            status.Text = frame[0] == 2 ? "Пользователь отклонил запрос" : "Срок ожидания истёк";
            return;
          }
          using MemoryStream stream = new(frame);
          // The header must be JPEG at no more than 4096 pixels per side before the full bitmap is
          // decoded; anything else ends the session with InvalidDataException.
          using (var codec = SKCodec.Create(stream))
          {
            if (codec == null || codec.EncodedFormat != SKEncodedImageFormat.Jpeg
              || codec.Info.Width > 4096 || codec.Info.Height > 4096) throw new InvalidDataException();
          }
          using MemoryStream input = new(frame);
          var preview = new Bitmap(input);
          // The old bitmap is disposed only after the new one is shown, so the image never displays
          // a disposed bitmap.
          var old = image.Source as Bitmap;
          image.Source = preview;
          old?.Dispose();
          if (slots.Read(frame))
          {
            cycle.Content = slots.Label;
            cycle.IsVisible = true;
            cycle.IsEnabled = !slots.Waiting;
          }
          // The first frame completes the setup: chat negotiation, text support, the full-body
          // remote view, and the address book offer for relay IDs not yet saved.
          if (!viewing)
          {
            await SessionChat.Negotiate(c, frame);
            if (session != c) return;
            RefreshChat();
            literalText = SessionText.Supported(frame);
            linked = viewing = true;
            ((Control)menu.Parent).IsVisible = false;
            body.IsEnabled = true;
            body.Padding = new Thickness(0);
            body.Child = image;
            image.Focus();
            status.Text = "Управление  ·  " + address;
            save.IsVisible = internet && !profile.Book.ContainsKey(address);
          }
          // The acknowledgement lets the host capture and send the next frame.
          await c.Send([3]);
        }
      }
    }
    catch (Exception error)
    {
      // A null session means Stop ended the session; I/O errors carry their own text for the user.
      if (!closed)
        status.Text = session == null ? "Сеанс остановлен"
          : error is IOException ? error.Message
          : "Проверьте адрес, пароль, разрешения и доступность компьютера.";
    }
    finally
    {
      if (session == null && !closed) status.Text = "Сеанс остановлен";
      EndChat(c);
      slots = new DisplaySlots();
      cycle.IsVisible = false;
      session = null;
      c.Dispose();
      viewing = busy = false;
      decision = null;
      if (Program.Smoke) access.Text = "Прямой доступ  ·  Локальная сеть";
      // The code that may have been used is replaced after any session that passed authentication.
      if (linked) temp.Rotate(DateTime.UtcNow);
      if (!closed)
      {
        stop.IsVisible = save.IsVisible = false;
        revoke.IsVisible = false;
        network.IsVisible = background.IsVisible = true;
        ((Control)menu.Parent).IsVisible = menu.IsEnabled = body.IsEnabled = true;
        body.Padding = new Thickness(30);
        (image.Source as Bitmap)?.Dispose();
        image.Source = null;
        Page(0);
        if (!Program.Smoke) Tick();
      }
    }
  }

  /// <summary>
  /// While a screen switch is pending, only switch packets, which start with 9, are forwarded. A
  /// failed send ends the session.
  /// </summary>
  private async void SendInput(byte[] packet)
  {
    Channel c = session;
    if (!viewing || c == null || (slots.Waiting && packet[0] != 9)) return;
    try { await c.Send(packet); }
    catch { if (session == c) Stop(); }
  }

  private void WireInput()
  {
    // Text typed with the local layout is sent as Unicode characters when the host supports it.
    image.TextInput += (_, e) =>
    {
      if (!viewing || !literalText) return;
      SessionText.Send(e.Text, SendInput);
      e.Handled = true;
    };
    // Mouse codes: 0 move, 2 left press, 8 right press, 4 left release, 16 right release, wheel
    // plus or minus 120.
    image.PointerMoved += (_, e) => Mouse(e, 0);
    image.PointerPressed += (_, e) =>
    {
      image.Focus();
      // Capture keeps the release arriving even if the pointer leaves the image.
      e.Pointer.Capture(image);
      Mouse(e, e.GetCurrentPoint(image).Properties.IsRightButtonPressed ? 8 : 2);
    };
    image.PointerReleased += (_, e) =>
    {
      Mouse(e, e.InitialPressMouseButton == MouseButton.Right ? 16 : 4);
      e.Pointer.Capture(null);
    };
    // Forward one notch in the scroll direction.
    image.PointerWheelChanged += (_, e) => Mouse(e, Math.Sign(e.Delta.Y) * 120);
    image.KeyDown += (_, e) => SendKey(e, 1);
    image.KeyUp += (_, e) => SendKey(e, 0);
    image.LostFocus += (_, _) => SendInput([5]);
    Deactivated += (_, _) => SendInput([5]);
  }

  /// <summary>
  /// Maps the pointer to 0 to 1 within the letterboxed frame and scales it to 0 to 65535. With
  /// bounds 1000x500 and a 1920x1080 frame, scale is min(0.52, 0.463) = 0.463 and the drawn width
  /// is 889, so a pointer at x 500 gives 0.5 and 32767, while x 55 falls just outside and is
  /// dropped unless it is a release.
  /// </summary>
  private void Mouse(PointerEventArgs e, int code)
  {
    if (!viewing || image.Source == null) return;
    var p = e.GetPosition(image);
    var s = image.Source.Size;
    double scale = Math.Min(image.Bounds.Width / s.Width, image.Bounds.Height / s.Height);
    double x = (p.X - image.Bounds.Width / 2) / (s.Width * scale) + .5;
    double y = (p.Y - image.Bounds.Height / 2) / (s.Height * scale) + .5;
    if (x is < 0 or > 1 || y is < 0 or > 1)
    {
      // Only releases outside the frame are sent, clamped to the edge.
      if (code is 4 or 16)
      {
        x = Math.Clamp(x, 0, 1);
        y = Math.Clamp(y, 0, 1);
      }
      else return;
    }
    SendInput(Screen.Input(2, (int)(Math.Clamp(x, 0, 1) * 65535), (int)(Math.Clamp(y, 0, 1) * 65535), code));
  }

  /// <summary>
  /// Maps keys to the numbers of Windows virtual-key codes, for example Key.C gives 'A' + 2 = 67.
  /// Keys without a mapping give 0 and are left unhandled.
  /// </summary>
  private void SendKey(KeyEventArgs e, int down)
  {
    int key = e.Key switch
    {
      Key.Back => 8,
      Key.Tab => 9,
      Key.Enter => 13,
      Key.CapsLock => 20,
      Key.Escape => 27,
      Key.Space => 32,
      Key.PageUp => 33,
      Key.PageDown => 34,
      Key.End => 35,
      Key.Home => 36,
      Key.Left => 37,
      Key.Up => 38,
      Key.Right => 39,
      Key.Down => 40,
      Key.Insert => 45,
      Key.Delete => 46,
      >= Key.A and <= Key.Z => 'A' + e.Key - Key.A,
      >= Key.D0 and <= Key.D9 => '0' + e.Key - Key.D0,
      >= Key.F1 and <= Key.F12 => 112 + e.Key - Key.F1,
      >= Key.NumPad0 and <= Key.NumPad9 => 96 + e.Key - Key.NumPad0,
      Key.LeftShift or Key.RightShift => 16,
      Key.LeftCtrl or Key.RightCtrl => 17,
      Key.LeftAlt or Key.RightAlt => 18,
      Key.LWin => 91,
      Key.RWin => 92,
      Key.OemSemicolon => 186,
      Key.OemPlus => 187,
      Key.OemComma => 188,
      Key.OemMinus => 189,
      Key.OemPeriod => 190,
      Key.OemQuestion => 191,
      Key.OemTilde => 192,
      Key.OemOpenBrackets => 219,
      Key.OemPipe => 220,
      Key.OemCloseBrackets => 221,
      Key.OemQuotes => 222,
      _ => 0
    };
    // When the host accepts text, printable key presses without a shortcut modifier are sent as
    // characters through TextInput instead, and CapsLock is not sent at all. Key releases still go
    // through. Alt counts as a shortcut modifier except on macOS.
    if (literalText)
    {
      bool shortcut = e.KeyModifiers.HasFlag(KeyModifiers.Meta) || e.KeyModifiers.HasFlag(KeyModifiers.Control)
        || (!OperatingSystem.IsMacOS() && e.KeyModifiers.HasFlag(KeyModifiers.Alt));
      if (key == 20 || down == 1 && SessionText.Printable(key) && !shortcut) return;
    }
    if (key is >= 8 and <= 254)
    {
      SendInput(Screen.Input(1, down, 0, key));
      e.Handled = true;
    }
  }
}
