/*
 * Tests of Lan: which addresses count as the own subnet, discovery of the real app started in the
 * peer network namespace, the listener handing connections to the window, and a taken port. They
 * expect the CI layout: this process in a namespace with 10.213.0.1/24, the peer at 10.213.0.2.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Xunit;

public class LanTests
{
    [Fact]
    public void LocalAcceptsOnlyOtherHostsOfOwnSubnet()
    {
        Assert.True(Lan.Local(IPAddress.Parse("10.213.0.2")));
        // Own address, network and broadcast address, another subnet, loopback and IPv6.
        foreach (string other in new[] { "10.213.0.1", "10.213.0.0", "10.213.0.255", "10.213.1.2", "127.0.0.1", "::1" })
            Assert.False(Lan.Local(IPAddress.Parse(other)), other);
    }

    [Fact]
    public async Task ScanListsPeerAppButNotItself()
    {
        Assert.Matches(@"\A[\p{L}\p{N}_.-]{1,63}\z", Lan.Name);
        string home = Directory.CreateTempSubdirectory().FullName;
        var start = new ProcessStartInfo("ip") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (string arg in new[] { "netns", "exec", Environment.GetEnvironmentVariable("SOLVAVIK_PEER_NETNS"),
            "env", "HOME=" + home, "DBUS_SESSION_BUS_ADDRESS=unix:path=/nonexistent", "dotnet", Path.Combine(AppContext.BaseDirectory, "Solvavik.dll") })
            start.ArgumentList.Add(arg);
        using var lan = new Lan(c => c.Dispose(), _ => { });
        using var peer = Process.Start(start);
        try
        {
            Dictionary<string, string> found = new();
            for (int i = 0; i < 30 && !found.ContainsKey("10.213.0.2"); i++)
            {
                await Task.Delay(500);
                found = lan.Scan();
            }
            Assert.Equal(Lan.Name, found["10.213.0.2"]);
            Assert.DoesNotContain("10.213.0.1", found.Keys);
        }
        finally
        {
            peer.Kill(true);
            Directory.Delete(home, true);
        }
    }

    [Fact]
    public async Task ListenerHandsConnectionToIncoming()
    {
        var accepted = new TaskCompletionSource<TcpClient>(TaskCreationOptions.RunContinuationsAsynchronously);
        using var lan = new Lan(c => accepted.SetResult(c), _ => { });
        using var client = new TcpClient(AddressFamily.InterNetwork);
        await client.ConnectAsync(IPAddress.Loopback, Channel.LanPort);
        using TcpClient got = await accepted.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal(client.Client.LocalEndPoint, got.Client.RemoteEndPoint);
    }

    [Fact]
    public void TakenPortThrowsFromConstructor()
    {
        using (new Lan(c => c.Dispose(), _ => { }))
            Assert.ThrowsAny<SocketException>(() => new Lan(c => c.Dispose(), _ => { }));
        // After Dispose both ports are free again.
        new Lan(c => c.Dispose(), _ => { }).Dispose();
    }
}
