/*
 * Tests of registration, the relay and recovery through the app's own Profile and Channel against
 * the running stand-in server (stubs/): its certificate trusted through SSL_CERT_FILE, its admin
 * page on http://127.0.0.1:8080/ and its invites in SOLVAVIK_INVITES. Registered takes the unused
 * invites from the end of that list.
 */
using System.Diagnostics;
using System.Net.WebSockets;
using System.Text.RegularExpressions;
using RalnoRa;
using Xunit;

[Collection("Profile")]
public class ServerTests
{
    const string Relay = "wss://relay.remotedesk.example";

    /// <summary>
    /// A new profile registered with the last invite of SOLVAVIK_INVITES that still works; the
    /// server refuses used ones, so tests that take invites never collide.
    /// </summary>
    static async Task<Profile> Registered()
    {
        var profile = new Profile();
        foreach (var invite in Environment.GetEnvironmentVariable("SOLVAVIK_INVITES").Split(',').Reverse())
        {
            try { await profile.Register(invite.Trim()); return profile; }
            catch (IOException) { }
        }
        throw new InvalidOperationException("SOLVAVIK_INVITES has no unused invite left.");
    }

    [Fact]
    public async Task RegisteredHostAndViewerAgreeOnSessionKeyThroughRelay()
    {
        var host = await Registered();
        var viewer = await Registered();
        Assert.Matches("^[0-9]{9}$", host.Id);
        Assert.NotEqual(host.Id, viewer.Id);
        using Channel hosting = new(true), joining = new(false);
        var ready = new TaskCompletionSource();
        var listen = hosting.ListenId(Relay, host.Id, host.Token, ready.SetResult);
        await ready.Task.WaitAsync(TimeSpan.FromSeconds(20));
        var temp = new TemporaryAccess();
        var join = joining.JoinId(Relay, host.Id, viewer.Id, viewer.Token, temp.Value);
        await listen.WaitAsync(TimeSpan.FromSeconds(20));
        Assert.Equal(viewer.Id, hosting.ViewerId);
        await hosting.AuthenticateHost(host.Id, temp, null);
        await hosting.Send([4]);
        await join.WaitAsync(TimeSpan.FromSeconds(20));
        await joining.Send([3]);
        Assert.Equal([3], await hosting.Receive());
    }

    [Fact]
    public async Task UnknownInviteAndTokensAreRefused()
    {
        var invite = Random.Shared.NextInt64(100_000_000_000, 1_000_000_000_000).ToString();
        var error = await Assert.ThrowsAsync<IOException>(() => new Profile().Register(invite));
        Assert.Equal("Проверьте приглашение", error.Message);
        var token = Channel.Code() + Channel.Code();
        using Channel hosting = new(true), joining = new(false);
        Assert.Contains("403", (await Assert.ThrowsAsync<WebSocketException>(() => hosting.ListenId(Relay, "123456789", token, () => { }))).Message);
        Assert.Contains("403", (await Assert.ThrowsAsync<WebSocketException>(() => joining.JoinId(Relay, "123456789", "987654321", token, "ABCDEFGH"))).Message);
    }

    [Fact]
    public async Task AdminCodeRecoversLockedProfileAndWrongCodeLeavesItLocked()
    {
        var old = await Registered();
        using (var clear = Process.Start("secret-tool", ["clear", "application", "ru.solvavik.rd", "profile", old.KeyId]))
            clear.WaitForExit();
        Assert.Throws<IOException>(() => Profile.Load());
        using var http = new HttpClient();
        using var answer = await http.PostAsync("http://127.0.0.1:8080/reactivate", new FormUrlEncodedContent(new Dictionary<string, string> { ["id"] = old.Id }));
        var code = Regex.Match(await answer.Content.ReadAsStringAsync(), "<code id=\"code\">([0-9]{12})</code>").Groups[1].Value;
        var wrong = code[..11] + (code[11] == '0' ? '1' : '0');
        var error = await Assert.ThrowsAsync<IOException>(() => Profile.Recover(old.Id, wrong, false));
        Assert.Equal("Проверьте срок действия кода реактивации и ID устройства.", error.Message);
        Assert.Throws<IOException>(() => Profile.Load());
        await Profile.Recover(old.Id, code, false);
        var loaded = Profile.Load();
        Assert.Equal(old.Id, loaded.Id);
        Assert.NotEqual(old.KeyId, loaded.KeyId);
        Assert.NotEqual(old.Token, loaded.Token);
    }
}
