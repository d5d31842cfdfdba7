/*
 * The LAN side of the app without any server: a TCP listener on Channel.LanPort that hands incoming
 * connections to the window, and neighbour discovery by UDP broadcast on the computer's own IPv4
 * subnets (port LanPort + 1). A query is "NRD?" plus the sender's instance id; an answer is "NRD!"
 * plus the answering instance id and its computer name, sent back to the asker alone.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

internal sealed class Lan : IDisposable
{
    /// <summary>Neighbours not heard from for this long drop out of Scan.</summary>
    private static readonly TimeSpan Recent = TimeSpan.FromSeconds(10);
    private readonly TcpListener listener = new(IPAddress.Any, Channel.LanPort);
    private readonly UdpClient udp;
    /// <summary>Random id of this instance; packets carrying it are its own broadcasts coming back.</summary>
    private readonly string id = Convert.ToHexString(Guid.NewGuid().ToByteArray(), 0, 8);
    /// <summary>Answers heard: IPv4 text to name and time. Filled by the receive loop, read by Scan.</summary>
    private readonly Dictionary<string, (string name, DateTime at)> heard = new();
    private readonly SynchronizationContext? context = SynchronizationContext.Current;
    private readonly Action<TcpClient> incoming;
    private readonly Action<string> error;
    private volatile bool disposed;

    /// <summary>
    /// Opens the TCP and UDP ports (throws when either is taken) and starts the accept and
    /// discovery loops. Callbacks run on the creating thread's context, or directly without one.
    /// </summary>
    public Lan(Action<TcpClient> incoming, Action<string> error)
    {
        (this.incoming, this.error) = (incoming, error);
        listener.Start();
        try
        {
            udp = new UdpClient(new IPEndPoint(IPAddress.Any, Channel.LanPort + 1)) { EnableBroadcast = true };
        }
        catch
        {
            listener.Stop();
            throw;
        }
        _ = Accept();
        _ = Discover();
    }

    /// <summary>
    /// This computer's name, reduced to what a host accepts: letters, digits, '_', '.' and '-',
    /// at most 63 characters.
    /// </summary>
    public static string Name
    {
        get
        {
            string name = Regex.Replace(Environment.MachineName, @"[^\p{L}\p{N}_.-]", "-");
            return name.Length == 0 ? "PC" : name[..Math.Min(name.Length, 63)];
        }
    }

    /// <summary>
    /// True for an IPv4 address inside one of this computer's subnets that is neither one of its
    /// own addresses nor the subnet's network or broadcast address.
    /// </summary>
    public static bool Local(IPAddress address)
    {
        if (address.AddressFamily != AddressFamily.InterNetwork) return false;
        var subnets = Subnets().ToList();
        uint a = Number(address);
        if (subnets.Any(s => s.address == a)) return false;
        return subnets.Any(s => (a & s.mask) == (s.address & s.mask) && a != (s.address & s.mask)
            && a != (s.address | ~s.mask));
    }

    /// <summary>
    /// Broadcasts a fresh query on every own subnet and returns the neighbours that answered
    /// within the last ten seconds, IPv4 text to name. Sending does not wait for answers.
    /// </summary>
    public Dictionary<string, string> Scan()
    {
        byte[] query = Encoding.UTF8.GetBytes("NRD?" + id);
        foreach (var (address, mask) in Subnets())
        {
            var broadcast = new byte[4];
            BinaryPrimitives.WriteUInt32BigEndian(broadcast, address | ~mask);
            try { udp.Send(query, query.Length, new IPEndPoint(new IPAddress(broadcast), Channel.LanPort + 1)); }
            catch (SocketException) { }
        }
        lock (heard)
            return heard.Where(h => DateTime.UtcNow - h.Value.at < Recent)
                .ToDictionary(h => h.Key, h => h.Value.name);
    }

    /// <summary>Closes both ports; the loops end quietly.</summary>
    public void Dispose()
    {
        disposed = true;
        listener.Stop();
        udp.Dispose();
    }

    /// <summary>
    /// Accepts connections until disposed and passes each to incoming on the UI context; a client
    /// arriving after Dispose is closed instead.
    /// </summary>
    private async Task Accept()
    {
        try
        {
            while (true)
            {
                TcpClient client = await listener.AcceptTcpClientAsync();
                Post(() =>
                {
                    if (disposed) client.Dispose();
                    else incoming(client);
                });
            }
        }
        catch when (!disposed) { Post(() => error("Приём подключений по локальной сети остановлен. Переключите режим сети.")); }
        catch { }
    }

    /// <summary>
    /// Answers queries of other instances and records their answers. Own packets, answers from
    /// outside the own subnets and names a host would refuse are ignored.
    /// </summary>
    private async Task Discover()
    {
        try
        {
            while (true)
            {
                UdpReceiveResult packet = await udp.ReceiveAsync();
                string text = Encoding.UTF8.GetString(packet.Buffer);
                if (text.Length < 20 || !text.StartsWith("NRD") || text.Substring(4, 16) == id) continue;
                if (text[3] == '?')
                {
                    byte[] answer = Encoding.UTF8.GetBytes("NRD!" + id + Name);
                    await udp.SendAsync(answer, answer.Length, packet.RemoteEndPoint);
                }
                else if (text[3] == '!' && Regex.IsMatch(text[20..], @"\A[\p{L}\p{N}_.-]{1,63}\z")
                    && Local(packet.RemoteEndPoint.Address))
                    lock (heard) heard[packet.RemoteEndPoint.Address.ToString()] = (text[20..], DateTime.UtcNow);
            }
        }
        catch when (!disposed) { Post(() => error("Поиск соседей остановлен. Переключите режим сети.")); }
        catch { }
    }

    /// <summary>Runs action on the captured context, or at once when there is none.</summary>
    private void Post(Action action)
    {
        if (context is null) action();
        else context.Post(_ => action(), null);
    }

    /// <summary>IPv4 address and mask, as numbers, of every unicast address on an up, non-loopback interface.</summary>
    private static IEnumerable<(uint address, uint mask)> Subnets() =>
        from nic in NetworkInterface.GetAllNetworkInterfaces()
        where nic.OperationalStatus == OperationalStatus.Up && nic.NetworkInterfaceType != NetworkInterfaceType.Loopback
        from info in nic.GetIPProperties().UnicastAddresses
        where info.Address.AddressFamily == AddressFamily.InterNetwork && info.PrefixLength < 31
        select (Number(info.Address), info.PrefixLength == 0 ? 0u : uint.MaxValue << (32 - info.PrefixLength));

    private static uint Number(IPAddress address) => BinaryPrimitives.ReadUInt32BigEndian(address.GetAddressBytes());
}
