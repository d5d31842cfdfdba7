/*
 * Builds the page bodies and the profile, address book, recovery and update actions behind them.
 * Page is the single entry point: it refuses while busy, detaches the shared field controls from
 * their old parent, renders the heading and, when the profile is locked, the reopen or recovery
 * controls, then the content for page n. Page 3 is the fallback for any number not handled
 * earlier. Profile actions set busy and disable body and menu around their await and usually end
 * by redrawing. Update checks and downloads keep their own flags and text, so the updates page can
 * be rebuilt at any time from stored state.
 */
using System;
using System.IO;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;

internal sealed partial class Main
{
  private void Page(int n)
  {
    if (busy) return;
    tab = n;
    // Refreshed on every page change so the account button reflects the current profile.
    identity.Text = profile.ReadOnly ? "Профиль закрыт" : profile.Id == "" ? "Регистрация" : "ID   " + profile.Id;
    body.Child = null;
    // An Avalonia control can have only one parent, so the shared controls are removed from the
    // old page before the new page adds them again.
    foreach (Control control in new Control[] { target, secret, invite, alias, bookId, machine,
      access, book, peers })
    {
      if (control.Parent is Panel panel) panel.Children.Remove(control);
    }
    Highlight(n);
    StackPanel p = Stack(Heading(n));
    p.MaxWidth = 724;
    p.HorizontalAlignment = HorizontalAlignment.Stretch;
    body.Child = new ScrollViewer { Content = p, HorizontalContentAlignment = HorizontalAlignment.Stretch };
    // A locked profile gets a reopen button on every page. When a recovery ID exists, page 3 also
    // shows the recovery form and other pages link to it.
    if (profile.ReadOnly)
    {
      p.Children.Add(Text(profileError, 14, Accent));
      Button reopen = Btn("Открыть профиль", async () => await OpenProfile(false), true);
      string id = Profile.RecoveryId();
      if (n == 3 && id != null) { p.Children.Add(reopen); p.Children.Add(RecoveryForm(id)); }
      else if (id != null)
        p.Children.Add(Row(reopen, Btn("Восстановить по коду", () => Page(3))));
      else p.Children.Add(reopen);
    }
    if (n == 0)
    {
      Connection(p);
      return;
    }
    if (n == 1)
    {
      if (internet) p.Children.Add(Btn("Включить локальную сеть", () =>
      {
        Mode(false);
        Page(1);
      }, true));
      else
      {
        p.Children.Add(Text("Компьютеры в вашей сети с запущенным Solvavik Remote Desktop", 15, Muted));
        p.Children.Add(Rule());
        p.Children.Add(peers);
      }
      return;
    }
    if (n == 2)
    {
      p.Children.Add(Text("Сохранённые компьютеры", 18, null, true));
      p.Children.Add(Row(alias, bookId, Btn("Сохранить", SaveRecord, true)));
      p.Children.Add(Rule());
      p.Children.Add(book);
      RefreshBook();
      return;
    }
    if (n == 4)
    {
      p.Children.Add(AccessPage());
      return;
    }
    if (n == 5)
    {
      p.Children.Add(UpdatePage());
      return;
    }
    if (n == 6)
    {
      p.Children.Add(Text("Solvavik Remote Desktop    /    " + Release.Installed.ToString(3)
        + " Preview", 20, Accent, true));
      p.Children.Add(Text("Удалённая помощь для " + (OperatingSystem.IsMacOS() ? "macOS" : "Linux"), 15, Muted));
      p.Children.Add(Rule());
      p.Children.Add(Text("Безопасность сеанса", 18, null, true));
      p.Children.Add(Text("Разрешайте доступ только тому, кому доверяете. Оператор видит выбранные экраны и может "
        + "управлять мышью и клавиатурой.", 15, Muted));
      p.Children.Add(Text("Для завершения сеанса нажмите «Остановить».", 16, null, true));
      p.Children.Add(Rule());
      p.Children.Add(Btn("Проверить обновления", () =>
      {
        Page(5);
        CheckUpdates();
      }));
      return;
    }
    // Page 3, and any page number not handled above.
    p.Children.Add(Card(Pair(Stack(Text(Lan.Name, 20, null, true),
      Text(profile.Id == "" ? identity.Text : "Мой ID    " + profile.Id, 16, Accent, true)),
      profile.Id == "" ? new Border() : Btn("Скопировать ID", () =>
      {
        if (Clipboard != null) _ = Clipboard.SetTextAsync(profile.Id);
      }))));
    // Registration is offered only for an unlocked profile without an ID.
    if (!profile.ReadOnly && profile.Id == "")
    {
      p.Children.Add(Text("Регистрация для доступа через интернет", 18, null, true));
      p.Children.Add(Row(invite, Btn("Зарегистрировать", Register, true)));
    }
    if (OperatingSystem.IsMacOS() && !profile.ReadOnly) p.Children.Add(StorageCard());
    p.Children.Add(Rule());
    p.Children.Add(LoginCard());
    p.Children.Add(Rule());
    p.Children.Add(Pair(
      Text("Доступ без подтверждения   ·   " + (profile.Password != null ? "включён" : "выключен"),
        17, null, true), Btn("Настроить", () => Page(4))));
    p.Children.Add(Rule());
    p.Children.Add(Text("Экраны для показа", 18, null, true));
    MonitorPicker(p);
    p.Children.Add(Text("Для прямого подключения регистрация не требуется.", 15, Muted));
    p.Children.Add(Text(OperatingSystem.IsMacOS()
      ? "Для предоставления доступа нужны разрешения macOS на запись экрана и универсальный доступ."
      : "Для предоставления доступа нужен X11. В Wayland можно управлять другим компьютером.", 15, Muted));
  }

  /// <summary>
  /// Lists saved computers sorted by name. Choose switches to internet mode before filling the
  /// target, because Mode clears the fields; Edit fills the form, and saving under the same ID then
  /// overwrites the name.
  /// </summary>
  private void RefreshBook()
  {
    book.Children.Clear();
    foreach (var (id, name) in profile.Book.OrderBy(x => x.Value))
    {
      TextBlock label = Text(name + "   ·   " + id);
      label.Width = 290;
      book.Children.Add(ItemRow(label, Row(
      Btn("Выбрать", () =>
      {
        Mode(true);
        target.Text = id;
        secret.Focus();
      }),
      Btn("Изменить", () =>
      {
        bookId.Text = id;
        alias.Text = name;
      }),
      Btn("Удалить", () =>
      {
        profile.Book.Remove(id);
        Persist();
        RefreshBook();
      }))));
    }
    if (profile.Book.Count == 0) book.Children.Add(Text("Добавьте название и ID. Пароли здесь не сохраняются.", 14, Muted));
  }

  private void Persist()
  {
    try
    {
      profile.Save();
      status.Text = "Адресная книга обновлена";
    }
    catch { status.Text = "Не удалось сохранить адресную книгу"; }
  }

  /// <summary>
  /// Accepts exactly nine digits that are not this device's own ID, with a non-empty name. An
  /// existing ID is overwritten, which is how editing works.
  /// </summary>
  private void SaveRecord()
  {
    string id = bookId.Text?.Trim() ?? "", name = alias.Text?.Trim() ?? "";
    if (!System.Text.RegularExpressions.Regex.IsMatch(id, "^[0-9]{9}$") || id == profile.Id || name == "")
    {
      status.Text = "Укажите название и ID другого компьютера.";
      return;
    }
    profile.Book[id] = name;
    Persist();
    alias.Clear();
    bookId.Clear();
    RefreshBook();
  }

  /// <summary>
  /// TryAdd keeps a name already stored for this ID. Run shows this button only when the ID is not
  /// yet in the book.
  /// </summary>
  private void SaveCurrent()
  {
    string id = target.Text.Trim();
    profile.Book.TryAdd(id, "ПК " + id);
    Persist();
    save.IsVisible = false;
  }

  /// <summary>
  /// Mode(true) runs after busy is cleared, because Mode refuses while busy; it switches to
  /// internet only once registration has produced an ID.
  /// </summary>
  private async void Register()
  {
    if (busy || profile.ReadOnly) return;
    busy = true;
    body.IsEnabled = menu.IsEnabled = false;
    try
    {
      await profile.Register(invite.Text?.Trim() ?? "");
      invite.Clear();
    }
    catch (Exception error) { status.Text = error.Message; }
    finally
    {
      busy = false;
      body.IsEnabled = menu.IsEnabled = true;
      if (profile.Id != "" && !closed) Mode(true);
    }
  }

  /// <summary>
  /// Recovery form for a locked profile. The checkbox and warning about a local key are shown only
  /// on macOS.
  /// </summary>
  private Control RecoveryForm(string id)
  {
    CheckBox local = new() { Content = "Автовход с локальным ключом без Связки ключей",
      IsVisible = OperatingSystem.IsMacOS() };
    TextBlock warning = Text(LocalWarning, 14, Muted);
    warning.IsVisible = local.IsVisible;
    TextBox field = Field("Код реактивации", 220);
    field.MaxLength = 12;
    field.PasswordChar = '●';
    TextBlock message = Text("", 14, Accent);
    async void Restore()
    {
      if (busy) return;
      busy = true;
      body.IsEnabled = menu.IsEnabled = false;
      message.Text = "";
      // Controls may be read only on the UI thread, so the code and the checkbox are read here.
      string code = field.Text?.Trim() ?? "";
      bool keyLocal = local.IsChecked == true;
      try
      {
        // Recover runs off the UI thread and returns a new profile. It is saved before it replaces
        // the current one, so a failed save leaves the old profile in memory.
        Profile restored = await System.Threading.Tasks.Task.Run(() => Profile.Recover(id, code, keyLocal));
        restored.Save();
        profile = restored;
        invite.Clear();
        status.Text = "Доступ восстановлен";
      }
      catch (Exception error)
      {
        message.Text = error.Message;
      }
      finally
      {
        busy = false;
        body.IsEnabled = menu.IsEnabled = true;
        // Page refuses while busy, so the restored profile is drawn only now; a failed restore
        // leaves the locked profile and the form with its message.
        if (!profile.ReadOnly && !closed) Page(3);
      }
    }
    return Card(Stack(
      Text("Восстановление доступа  ·  ID " + id, 18, null, true),
      Text("В админке выберите этот ID и нажмите «Реактивировать». Введите одноразовый код из 12 цифр.", 14, Muted),
      Text("ID и адресная книга сохранятся. Прежний ключ и сеансы будут отключены. Постоянный доступ "
        + "потребуется настроить заново.", 14, Muted),
      local, warning,
      Row(field, Btn("Восстановить доступ", Restore, true)), message));
  }

  /// <summary>
  /// Built only from updateText, latest and downloading, so it can be redrawn at any moment.
  /// </summary>
  private Control UpdatePage()
  {
    StackPanel panel = Stack(Card(Stack(
      Text("Установлена версия " + Release.Installed.ToString(3), 20, Accent, true),
      Text(updateText))),
      Btn("Проверить сейчас", () => CheckUpdates()));
    if (latest != null)
    {
      panel.Children.Add(Text("Что нового в " + latest.Version, 18, null, true));
      panel.Children.Add(Text(latest.Notes, 15, Muted));
      if (latest.Newer) panel.Children.Add(Btn(downloading ? "Загрузка…" : "Скачать обновление",
        () => DownloadUpdate(), true));
    }
    panel.Children.Add(Text("Проверяем обновления при запуске и каждые 6 часов. После загрузки откройте "
      + "проверенный пакет в папке «Загрузки» и установите его вручную.", 14, Muted));
    return panel;
  }

  /// <summary>
  /// nextUpdate moves six hours ahead before the await so that Tick does not start a second check
  /// in the meantime; a failure shortens it to fifteen minutes. The updates page is redrawn before
  /// and after when it is open.
  /// </summary>
  private async System.Threading.Tasks.Task CheckUpdates()
  {
    if (checking || downloading || busy || closed || Program.Smoke) return;
    checking = true;
    nextUpdate = DateTime.UtcNow.AddHours(6);
    updateText = "Проверяем relay.remotedesk.example…";
    if (tab == 5) Page(5);
    try
    {
      latest = await Release.Latest();
      updateText = latest.Newer ? "Доступна версия " + latest.Version : "Установлена актуальная версия";
    }
    catch
    {
      latest = null;
      updateText = "Не удалось проверить версию или подпись. Повторите позже.";
      nextUpdate = DateTime.UtcNow.AddMinutes(15);
    }
    finally
    {
      checking = false;
      if (!closed)
      {
        // A dot marks the sidebar label when a newer version is known.
        versionLabel.Text = latest?.Newer == true ? "Обновления   •" : "Обновления";
        if (tab == 5 && !busy) Page(5);
      }
    }
  }

  /// <summary>
  /// Downloads to a hidden file with a random name in the Downloads folder and reports progress on
  /// the status line while no session is active. The finished file is renamed to the version plus
  /// Release.FileName, with a random prefix when that name is taken. The partial file is deleted on
  /// every path; after a successful move it no longer exists, and File.Delete does not throw for a
  /// missing file.
  /// </summary>
  private async void DownloadUpdate()
  {
    if (downloading || checking || busy || closed || latest?.Newer != true || Program.Smoke) return;
    downloading = true;
    string temporary = null;
    try
    {
      string folder = Directory.CreateDirectory(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads")).FullName;
      temporary = Path.Combine(folder, ".solvavik-" + Guid.NewGuid().ToString("N") + ".part");
      await latest.Download(temporary, n =>
      {
        if (!busy && !closed) status.Text = "Загрузка обновления · " + n + " %";
      });
      string path = Path.Combine(folder, latest.Version + "-" + Release.FileName);
      if (File.Exists(path)) path = Path.Combine(folder, Guid.NewGuid().ToString("N") + "-" + Release.FileName);
      File.Move(temporary, path);
      updateText = "Пакет проверен. Откройте файл для установки: " + path;
    }
    catch
    {
      updateText = "Не удалось скачать или проверить пакет. Повторите позже.";
    }
    finally
    {
      if (temporary != null)
      {
        try { File.Delete(temporary); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
      }
      downloading = false;
      if (!busy && !closed)
      {
        status.Text = updateText;
        if (tab == 5) Page(5);
      }
    }
  }
}
