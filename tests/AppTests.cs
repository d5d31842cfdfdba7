/*
 * Tests of the start, the access secrets, the session chat and autostart at login, through the
 * app's own classes. LanPair joins a host and a viewer Channel over loopback the way an accepted
 * LAN connection does.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

public class AppTests
{
    internal static async Task<(Channel host, Channel viewer)> LanPair()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var client = new TcpClient();
        var accept = listener.AcceptTcpClientAsync();
        await client.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
        var server = await accept;
        listener.Stop();
        Channel host = new(true), viewer = new(false);
        await Task.WhenAll(host.OpenLan("", server, 0), viewer.OpenLan("", client, 0));
        return (host, viewer);
    }

    [Fact]
    public void SmokeRunWalksEveryPageAndSavesScreenshot()
    {
        var shot = Path.Combine(Path.GetTempPath(), "solvavik-ui.png");
        File.Delete(shot);
        var info = new ProcessStartInfo("dotnet") { ArgumentList = { Path.Combine(AppContext.BaseDirectory, "Solvavik.dll"), "--smoke" } };
        using var app = Process.Start(info);
        Assert.True(app.WaitForExit(60000));
        Assert.Equal(0, app.ExitCode);
        Assert.True(new FileInfo(shot).Length > 1000);
    }

    [Fact]
    public void TemporaryCodeHoldsUntilRotatedOrExpired()
    {
        var now = DateTime.UtcNow;
        var temp = new TemporaryAccess();
        var code = temp.Value;
        Assert.Matches("^[A-HJ-NP-Z2-9]{8}$", code);
        Assert.True(temp.Valid(code, now));
        Assert.False(temp.Valid(code, temp.Until));
        Assert.False(temp.Valid(code.ToLowerInvariant(), now));
        temp.Rotate(now);
        Assert.False(temp.Valid(code, now));
        Assert.True(temp.Valid(temp.Value, now.AddMinutes(4)));
    }

    [Fact]
    public void DeriveSeparatesModesSaltsAndSecrets()
    {
        var salt = AccessSecret.Random(16);
        var fixedOne = AccessSecret.Derive("ABCDEFGH", salt, true);
        Assert.Equal(32, fixedOne.Length);
        Assert.Equal(fixedOne, AccessSecret.Derive("ABCDEFGH", salt, true));
        Assert.NotEqual(fixedOne, AccessSecret.Derive("ABCDEFGH", salt, false));
        Assert.NotEqual(fixedOne, AccessSecret.Derive("ABCDEFGH", AccessSecret.Random(16), true));
        Assert.NotEqual(fixedOne, AccessSecret.Derive("ABCDEFGJ", salt, true));
    }

    [Fact]
    public void CreateTakesTwelveToOneHundredTwentyEightCharacters()
    {
        Assert.Throws<IOException>(() => AccessSecret.Create(new string('x', 11)));
        Assert.Throws<IOException>(() => AccessSecret.Create(new string('x', 129)));
        var secret = AccessSecret.Create(new string('x', 12));
        Assert.Equal(secret.Verifier, AccessSecret.Derive(new string('x', 12), secret.Salt, true));
    }

    [Fact]
    public async Task ChatMarkerTurnsChatOnBehindTheOtherMarkers()
    {
        byte[] jpeg = [0xff, 0xd8, 0xff, 0xd9];
        var marked = SessionText.Advertise(DisplaySlots.Mark(SessionChat.Advertise(jpeg), 2, 1));
        var plain = SessionText.Advertise(DisplaySlots.Mark(jpeg, 2, 1));
        var (host, viewer) = await LanPair();
        using (host) using (viewer)
        {
            await SessionChat.Negotiate(viewer, plain);
            Assert.False(viewer.Chat.Ready);
            await SessionChat.Negotiate(viewer, marked);
            Assert.True(viewer.Chat.Ready);
            Assert.True(host.Chat.Handle(await host.Receive(), true));
            Assert.True(host.Chat.Ready);
            await viewer.Send(SessionChat.Encode("Привет"));
            Assert.True(host.Chat.Handle(await host.Receive(), true));
            Assert.Contains("Привет", host.Chat.History);
        }
    }

    [Fact]
    public void ChatEncodesOneToFiveHundredTwelveCharacters()
    {
        Assert.Throws<InvalidDataException>(() => SessionChat.Encode(""));
        Assert.Throws<InvalidDataException>(() => SessionChat.Encode(new string('ж', 513)));
        Assert.Throws<EncoderFallbackException>(() => SessionChat.Encode("a\ud800b"));
        Assert.Equal(1025, SessionChat.Encode(new string('ж', 512)).Length);
    }

    [Fact]
    public void ChatLeavesOtherPacketsAndCountsUnreadUntilRead()
    {
        var chat = new SessionChat();
        foreach (var packet in new[] { new byte[] { 3 }, [5], [9, 1], [2], [0xff, 0xd8], Screen.Input(1, 1, 0, 65), Screen.Input(2, 0, 0, 2) })
            Assert.False(chat.Handle(packet, true));
        Assert.Throws<InvalidDataException>(() => chat.Handle(SessionChat.Encode("рано"), true));
        Assert.True(chat.Handle([0x0C], true));
        Assert.True(chat.Handle(SessionChat.Encode("раз"), true));
        Assert.True(chat.Handle(SessionChat.Encode("два"), true));
        Assert.Equal(2, chat.Unread);
        Assert.Equal("Чат (2)", chat.Caption);
        chat.Read();
        Assert.Equal("Чат", chat.Caption);
        Assert.Throws<InvalidDataException>(() => new SessionChat().Handle([0x0C], false));
    }

    [Fact]
    public void AutostartEntryTurnsOnAndOff()
    {
        var entry = Path.Combine(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME") ?? "", "autostart", "solvavik-remote-desktop.desktop");
        Assert.Equal(1, Login.State(1));
        Assert.Equal(1, Login.State(0));
        Assert.Matches("(?m)^Exec=.+ --login$", File.ReadAllText(entry));
        File.AppendAllText(entry, "Hidden=true\n");
        Assert.Equal(2, Login.State(0));
        Assert.Equal(0, Login.State(2));
        Assert.False(File.Exists(entry));
        Assert.False(Login.Automatic);
    }
}

[Collection("Profile")]
public class PermanentAccessTests
{
    [Fact]
    public async Task SavedPasswordLetsLanViewerInAndRefusesAnother()
    {
        await new Profile().SetPermission("правильный пароль", true, false);
        Assert.DoesNotContain("Salt", File.ReadAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RalnoRa", "profile.json")));
        var loaded = Profile.Load();
        Assert.True(loaded.AllowLan);
        foreach (var (password, accepted) in new[] { ("правильный пароль", true), ("неправильный пароль", false) })
        {
            var (host, viewer) = await AppTests.LanPair();
            using (host) using (viewer)
            {
                var join = viewer.JoinLanPassword(password);
                Assert.Equal([5], await host.Receive());
                var accept = host.AcceptLanPassword(loaded.Password);
                if (accepted) await Task.WhenAll(join, accept);
                else await Assert.ThrowsAsync<IOException>(() => accept);
                Assert.Equal(accepted, host.Permanent);
            }
        }
    }
}
