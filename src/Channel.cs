/*
 * Carries one remote-desktop session over a relay WebSocket or a direct TCP socket, and builds and
 * parses the frame markers and text packets sent through it. Channel first settles a root key from
 * a connection code, an ECDH exchange, or ECDH bound to a password verifier. After that, Send and
 * Receive protect every message with per-direction AES and HMAC keys derived from the root key,
 * plus a counter. Read serves both transports, using length-prefixed TCP framing when a stream
 * exists and WebSocket messages otherwise. The stop token acts as a moving deadline through each
 * handshake step and is cleared when a handshake finishes. SessionText, DisplaySlots and
 * InputNotice each insert a marker right after the JPEG start bytes, and their readers expect the
 * text marker first, then the display marker, then the input notice.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

internal class Channel : IDisposable
{
    /// <summary>
    /// Root key. Set by the code constructor, OpenLan, SessionKey or BindLanPassword; every Derive
    /// result changes whenever it is replaced.
    /// </summary>
    private byte[]? key;
    private readonly ClientWebSocket ws = new();
    /// <summary>
    /// One source used as a moving deadline: each CancelAfter restarts the countdown. Cancelling it
    /// also closes the TCP client through the registration in OpenLan.
    /// </summary>
    private readonly CancellationTokenSource stop = new();
    public readonly SessionChat Chat = new();
    /// <summary>
    /// Serializes Send so that counter increments and frame writes from concurrent callers cannot
    /// interleave.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1);
    private readonly string tx;
    private readonly string rx;
    /// <summary>
    /// Per-direction message counters: Send numbers each packet, and Receive demands exactly the
    /// next number.
    /// </summary>
    private long sent, received;
    private TcpClient? tcp;
    private NetworkStream? stream;
    public const int LanPort = 43872;

    /// <summary>
    /// Base64 of 16 bytes is 24 characters ending in "==", so the trimmed URL-safe code is always
    /// 22 characters, the length the code constructor requires.
    /// </summary>
    public static string Code()
    {
        var code = new byte[16];
        using (var random = RandomNumberGenerator.Create()) random.GetBytes(code);
        return Convert.ToBase64String(code).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    // tx is the stream this process sends on; rx comes from the other process.
    public Channel(bool host) => (tx, rx) = host ? ("H", "V") : ("V", "H");

    // Code-mode channel: shared symmetric key.
    public Channel(string code, bool host) : this(host)
    {
        if (code.Length is not 22) throw new FormatException("Проверьте код подключения");
        // Restoring '+' and '/' and re-appending the two stripped '=' turns the 22-character code
        // back into the 16 key bytes.
        key = Convert.FromBase64String(code.Replace('-', '+').Replace('_', '/') + "==");
    }

    /// <summary>
    /// Subkeys are HMAC-SHA256 of a label under the current root key, so both peers get equal
    /// values for equal labels only once their root keys match.
    /// </summary>
    private byte[] Derive(string label)
    {
        using var mac = new HMACSHA256(key!);
        return mac.ComputeHash(Encoding.ASCII.GetBytes(label));
    }

    public Task OpenDevice(string id, string token)
    {
        if (!Regex.IsMatch(id, "\\A[0-9]{9}\\z") || string.IsNullOrEmpty(token))
            throw new IOException("Нужны регистрация и 9 цифр ID");
        ws.Options.SetRequestHeader("Authorization", "Bearer " + token);
        // The route places the nine-digit id in front of the room hash.
        return Open("wss://rd.solvavik.example", id + "/");
    }

    // Connect to the rendezvous server and wait until the peer joins the same room.
    public async Task Open(string url, string route = "")
    {
        // The room name is hex of a value derived from the code key, so both sides reach the same
        // room without sending the code itself.
        var room = Convert.ToHexString(Derive("room")).ToLowerInvariant();
        var uri = new Uri(url.TrimEnd('/') + "/" + (tx == "H" ? "host" : "join") + "/" + route + room);
        if (uri.Scheme != "wss" && !(uri.Scheme == "ws" && uri.Host == "127.0.0.1"))
            throw new Exception("Для внешнего сервера нужен wss://");
        // Fifteen seconds covers the connect and, for the host, the server's "ready" message; the
        // deadline is then removed.
        stop.CancelAfter(15000);
        await ws.ConnectAsync(uri, stop.Token);
        if (tx == "H" && Encoding.ASCII.GetString(await Read()) is not "ready")
            throw new IOException();
        stop.CancelAfter(Timeout.Infinite);
    }

    public bool RelayConnected => ws.State == WebSocketState.Open;
    public string? ViewerId { get; private set; }
    public bool Permanent { get; private set; }

    /// <summary>
    /// Host side of id mode. Once the server says "ready", the deadline is lifted and ready is
    /// called, then the host waits without limit for "peer:" plus nine digits. Those digits become
    /// ViewerId, and a 20-second deadline starts for the handshake.
    /// </summary>
    public async Task ListenId(string endpoint, string id, string token, Action ready)
    {
        await ConnectId(endpoint, id, token);
        if (Encoding.ASCII.GetString(await Read()) is not "ready") throw new IOException();
        stop.CancelAfter(Timeout.Infinite);
        ready();
        var peer = Encoding.ASCII.GetString(await Read());
        if (!Regex.IsMatch(peer, "\\Apeer:[0-9]{9}\\z")) throw new IOException();
        ViewerId = peer[5..];
        stop.CancelAfter(20000);
    }

    private async Task ConnectId(string endpoint, string id, string token)
    {
        if (!Regex.IsMatch(id, "\\A[0-9]{9}\\z") || string.IsNullOrEmpty(token))
            throw new IOException("Введите 9 цифр ID");
        ws.Options.SetRequestHeader("Authorization", "Bearer " + token);
        stop.CancelAfter(15000);
        await ws.ConnectAsync(new Uri(endpoint + (tx == "H" ? "/host/" : "/join/") + id + "/v2"), stop.Token);
    }

    private Task Raw(byte[] bytes) =>
        ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Binary, true, stop.Token);

    /// <summary>
    /// The new root key is HMAC-SHA256, keyed by the verifier, over a context naming host, viewer
    /// and mode followed by the ECDH secret. Both sides therefore need the same verifier, ids and
    /// mode, or the first Receive fails its MAC check.
    /// </summary>
    private void SessionKey(Pair dh, byte[] other, byte[] verifier, string host)
    {
        using var mac = new HMACSHA256(verifier);
        var context = Encoding.ASCII.GetBytes("NRD2/" + host + "/" + ViewerId + (Permanent ? "/fixed" : "/temporary"));
        var secret = dh.Shared(other);
        var data = new byte[context.Length + secret.Length];
        context.CopyTo(data, 0);
        secret.CopyTo(data, context.Length);
        key = mac.ComputeHash(data);
    }

    public async Task AuthenticateHost(string host, TemporaryAccess temporary, AccessSecret? saved)
    {
        var request = await Read();
        // The request is one mode byte (0 temporary, 1 fixed) plus a 72-byte public key blob, so
        // it is 73 bytes.
        if (request.Length != 73 || request[0] > 1) throw new IOException();
        var fixedMode = request[0] == 1;
        // The code is captured once, so the verifier derivation and the later Valid check both use
        // the same value.
        var snapshot = temporary.Value;
        // In fixed mode with nothing saved, random salt and verifier still let the exchange
        // complete, and the check below then rejects the session.
        var salt = fixedMode && saved is not null ? saved.Salt : AccessSecret.Random(16);
        using var dh = new Pair();
        // The reply is a 16-byte salt followed by the host's 72-byte key blob, 88 bytes in all.
        var response = new byte[88];
        salt.CopyTo(response, 0);
        dh.Export().CopyTo(response, 16);
        await Raw(response);
        var other = new byte[72];
        Array.Copy(request, 1, other, 0, other.Length);
        var verifier = fixedMode
            ? (saved is null ? AccessSecret.Random(32) : saved.Verifier)
            : await Task.Run(() => AccessSecret.Derive(snapshot, salt, false));
        Permanent = fixedMode;
        SessionKey(dh, other, verifier, host);
        // The viewer's first encrypted message must be the single byte 1; since Receive verifies
        // the MAC, receiving it proves both sides derived the same key.
        var validation = await Receive();
        if (validation.Length != 1 || validation[0] != 1
            || (fixedMode && saved is null)
            || (!fixedMode && !temporary.Valid(snapshot, DateTime.UtcNow)))
            throw new IOException("Код недействителен");
        stop.CancelAfter(Timeout.Infinite);
    }

    public async Task JoinId(string endpoint, string host, string viewer, string token, string secret)
    {
        // An 8-character secret is a one-time code and is uppercased; 12 to 128 characters is a
        // permanent password; lengths 9 to 11 and outside that range are refused.
        if (secret.Length is 8)
            secret = secret.ToUpperInvariant();
        else if (secret.Length is < 12 or > 128)
            throw new IOException("Введите код из 8 символов или постоянный пароль.");
        Permanent = secret.Length is not 8;
        ViewerId = viewer;
        await ConnectId(endpoint, host, token);
        // Twenty-five seconds spans the whole key exchange and the host's answer.
        stop.CancelAfter(25000);
        using var dh = new Pair();
        var request = new byte[73];
        request[0] = (byte)(Permanent ? 1 : 0);
        dh.Export().CopyTo(request, 1);
        await Raw(request);
        var init = await Read();
        if (init.Length != 88) throw new IOException();
        var salt = new byte[16];
        var other = new byte[72];
        Array.Copy(init, salt, 16);
        Array.Copy(init, 16, other, 0, 72);
        var verifier = await Task.Run(() => AccessSecret.Derive(secret, salt, Permanent));
        SessionKey(dh, other, verifier, host);
        // Sends the byte 1 that AuthenticateHost checks, then requires the byte 4 in reply.
        await Send([1]);
        var accepted = await Receive();
        if (accepted.Length != 1 || accepted[0] != 4) throw new IOException();
        stop.CancelAfter(Timeout.Infinite);
    }

    public string? PeerAddress { get; private set; }
    /// <summary>
    /// A socket that polls readable with no bytes available has been closed by the peer; any
    /// exception, including a null tcp, also counts as gone.
    /// </summary>
    public bool Gone()
    {
        try { return tcp!.Client.Poll(0, SelectMode.SelectRead) && tcp.Available is 0; }
        catch { return true; }
    }

    // LAN connection with no server at all.
    public async Task OpenLan(string target, TcpClient? incoming, int port)
    {
        tcp = incoming ?? new TcpClient(AddressFamily.InterNetwork);
        // Cancelling stop closes the socket, which ends a pending connect or read.
        stop.Token.Register(() => tcp.Close());
        stop.CancelAfter(8000);
        if (incoming is null)
        {
            if (!IPAddress.TryParse(target.Trim(), out var address) || !Lan.Local(address))
                throw new IOException("Выберите соседа или введите IPv4 своей подсети");
            await tcp.ConnectAsync(address, port);
        }
        PeerAddress = ((IPEndPoint)tcp.Client.RemoteEndPoint!).Address.ToString();
        tcp.NoDelay = true;
        stream = tcp.GetStream();
        using var dh = new Pair();
        var mine = dh.Export();
        // Each side sends "NRD2" plus its own role letter and expects the other's, so two hosts or
        // two viewers fail the greeting.
        var header = Encoding.ASCII.GetBytes("NRD2" + tx);
        await stream.WriteAsync(header, 0, header.Length, stop.Token);
        await stream.WriteAsync(mine, 0, mine.Length, stop.Token);
        var greeting = await Exact(5);
        if (Encoding.ASCII.GetString(greeting) != "NRD2" + rx)
            throw new IOException("Обновите приложение на обоих ПК");
        var theirs = await Exact(mine.Length);
        // In LAN mode the root key is the ECDH secret alone until a password is bound.
        key = dh.Shared(theirs);
        // After the exchange, an outgoing connection gets 45 seconds and an accepted one 8.
        stop.CancelAfter(incoming is null ? 45000 : 8000);
    }

    /// <summary>
    /// New root key = HMAC(verifier, Derive(label)) under the old key. Both sides must call this at
    /// the same step, or every later MAC fails.
    /// </summary>
    private void BindLanPassword(byte[] verifier)
    {
        using var mac = new HMACSHA256(verifier);
        key = mac.ComputeHash(Derive("NRD LAN password v1"));
    }

    /// <summary>
    /// The salt goes out under the ECDH key, then the key switches. With no saved secret, a random
    /// verifier means the viewer's byte 6 cannot authenticate, and the method throws in any case.
    /// </summary>
    public async Task AcceptLanPassword(AccessSecret? access)
    {
        stop.CancelAfter(20000);
        await Send(access is null ? AccessSecret.Random(16) : access.Salt);
        BindLanPassword(access is null ? AccessSecret.Random(32) : access.Verifier);
        var ok = await Receive();
        if (access is null || ok.Length != 1 || ok[0] != 6)
            throw new IOException("Пароль не принят.");
        Permanent = true;
        // Byte 7 is sent under the password-bound key and confirms acceptance to the viewer.
        await Send([7]);
    }

    /// <summary>
    /// Viewer sequence: send 5, receive a 16-byte salt, derive and bind the verifier, send 6 under
    /// the new key, then expect 7.
    /// </summary>
    public async Task JoinLanPassword(string password)
    {
        if (password.Length is < 12 or > 128)
            throw new IOException("Введите постоянный пароль от 12 символов.");
        await Send([5]);
        var salt = await Receive();
        if (salt.Length != 16) throw new IOException("Пароль недоступен.");
        var verifier = await Task.Run(() => AccessSecret.Derive(password, salt, true));
        BindLanPassword(verifier);
        await Send([6]);
        var accepted = await Receive();
        if (accepted.Length != 1 || accepted[0] != 7) throw new IOException("Пароль не принят.");
        Permanent = true;
    }

    /// <summary>
    /// Loops because a single ReadAsync may return fewer bytes than asked; a zero count means the
    /// peer closed.
    /// </summary>
    private async Task<byte[]> Exact(int count)
    {
        var bytes = new byte[count];
        var pos = 0;
        while (pos < count)
        {
            var got = await stream!.ReadAsync(bytes.AsMemory(pos, count - pos), stop.Token);
            if (got is 0) throw new IOException("Сосед завершил сеанс");
            pos += got;
        }
        return bytes;
    }

    private async Task<byte[]> Read()
    {
        if (stream is not null)
        {
            var length = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(await Exact(4)));
            // The prefix is big-endian. A host accepts at most 256 bytes, or 1608 once Chat.Ready
            // is true, and a viewer accepts up to 4 MiB. This caps the allocation before any
            // payload is read, and 72 is the smallest packet Send can produce.
            if (length < 72 || length > (tx == "H" ? (Chat.Ready ? 1608 : 256) : 4 * 1024 * 1024)) throw new IOException("Некорректная длина сообщения");
            return await Exact(length);
        }
        // WebSocket messages can arrive in fragments, which are joined until EndOfMessage, with a
        // 4 MiB cap.
        var chunk = new byte[65536];
        using var packet = new MemoryStream();
        while (true)
        {
            var result = await ws.ReceiveAsync(new ArraySegment<byte>(chunk), stop.Token);
            if (result.MessageType is WebSocketMessageType.Close) throw new IOException("Сеанс закрыт или код недействителен");
            packet.Write(chunk, 0, result.Count);
            if (packet.Length > 4 * 1024 * 1024) throw new IOException();
            if (result.EndOfMessage) break;
        }
        return packet.ToArray();
    }
    // Counter + IV + ciphertext + HMAC. The counter stops replayed packets
    // from reaching either peer again.
    public async Task Send(byte[] data)
    {
        await gate.WaitAsync(stop.Token);
        try
        {
            using var aes = Aes.Create();
            // Keys are derived from this side's tx label, and the peer derives them from its rx
            // label, which names the same direction.
            using var mac = new HMACSHA256(Derive(tx + "mac"));
            using var wire = new MemoryStream();
            aes.Key = Derive(tx + "enc");
            aes.GenerateIV();
            // Layout: 8-byte counter, 16-byte IV, AES-CBC ciphertext with padding, then an HMAC
            // over everything before it. A 1-byte payload gives 8+16+16+32 = 72 bytes.
            wire.Write(BitConverter.GetBytes(sent++));
            wire.Write(aes.IV);
            using var encryptor = aes.CreateEncryptor();
            wire.Write(encryptor.TransformFinalBlock(data, 0, data.Length));
            wire.Write(mac.ComputeHash(wire.ToArray()));
            if (stream is not null)
            {
                // TCP frames get a 4-byte big-endian length prefix. GetBuffer can be longer than
                // the content, so wire.Length bounds the write.
                var size = BitConverter.GetBytes(IPAddress.HostToNetworkOrder((int)wire.Length));
                await stream.WriteAsync(size, 0, 4, stop.Token);
                await stream.WriteAsync(wire.GetBuffer(), 0, (int)wire.Length, stop.Token);
            }
            else await ws.SendAsync(new ArraySegment<byte>(wire.ToArray()), WebSocketMessageType.Binary, true, stop.Token);
        }
        finally { gate.Release(); }
    }

    public async Task<byte[]> Receive()
    {
        var packet = await Read();
        // The body excludes the 32-byte MAC and needs at least 40 bytes: counter, IV and one
        // cipher block.
        var bodyLength = packet.Length - 32;
        if (bodyLength < 40) throw new IOException();
        using var mac = new HMACSHA256(Derive(rx + "mac"));
        using var aes = Aes.Create();
        var expected = mac.ComputeHash(packet, 0, bodyLength);
        // Authenticate before decrypting.
        var diff = 0;
        // Every byte is compared, so the time taken does not depend on where a mismatch falls.
        for (var i = 0; i < 32; i++) diff |= expected[i] ^ packet[bodyLength + i];
        // Because of short-circuit evaluation, the counter advances only for packets whose MAC
        // matched.
        if (diff is not 0 || BitConverter.ToInt64(packet) != received++)
            throw new IOException("Неверный код или повреждённое сообщение");
        // On TCP, each valid message pushes the deadline 45 seconds out, so a silent peer ends the
        // session.
        if (stream is not null)
            stop.CancelAfter(45000);
        var initVector = new byte[16];
        Array.Copy(packet, 8, initVector, 0, 16);
        using var decryptor = aes.CreateDecryptor(Derive(rx + "enc"), initVector);
        // Ciphertext starts after the counter and IV at byte 24.
        return decryptor.TransformFinalBlock(packet, 24, bodyLength - 24);
    }

    public void Dispose()
    {
        stop.Cancel();
        ws.Abort();
        ws.Dispose();
    }

    /// <summary>
    /// A P-256 key whose public part is exported as an 8-byte header plus 32-byte X and Y
    /// coordinates, 72 bytes in all.
    /// </summary>
    private sealed class Pair : IDisposable
    {
        private readonly ECDiffieHellman dh = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        private static readonly byte[] header = "ECK1 \0\0\0"u8.ToArray();

        public byte[] Export()
        {
            var point = dh.ExportParameters(false).Q;
            return [.. header, .. point.X!, .. point.Y!];
        }

        public byte[] Shared(byte[] blob)
        {
            if (blob.Length is not 72 || !blob.AsSpan(0, 8).SequenceEqual(header)) throw new IOException("Неверный ключ");
            using var other = ECDiffieHellman.Create(new ECParameters
            {
                Curve = ECCurve.NamedCurves.nistP256,
                Q = { X = blob[8..40], Y = blob[40..] }
            });
            // The shared secret is the SHA-256 hash of the raw ECDH value, 32 bytes, and serves
            // directly as a root key.
            return dh.DeriveKeyFromHash(other.PublicKey, HashAlgorithmName.SHA256);
        }

        public void Dispose() => dh.Dispose();
    }

}

internal static class SessionText
{
    private static readonly byte[] marker = [0xff,0xfe,0x00,0x0a,0x4e,0x52,0x44,0x54,0x45,0x58,0x54,0x31];
    /// <summary>
    /// Invalid UTF-8 in Decode throws instead of being replaced.
    /// </summary>
    private static readonly UTF8Encoding utf8 = new(false, true);

    /// <summary>
    /// The marker goes right after the two start bytes, so a 1000-byte JPEG becomes 1012 bytes.
    /// </summary>
    public static byte[] Advertise(byte[] jpeg)
    {
        if (jpeg.Length < 2 || jpeg[0] is not 0xff || jpeg[1] is not 0xd8) throw new InvalidDataException();
        var marked = new byte[jpeg.Length + marker.Length];
        marked[0] = 0xff;
        marked[1] = 0xd8;
        Buffer.BlockCopy(marker, 0, marked, 2, marker.Length);
        Buffer.BlockCopy(jpeg, 2, marked, 2 + marker.Length, jpeg.Length - 2);
        return marked;
    }

    public static bool Supported(byte[] frame)
    {
        if (frame.Length < marker.Length + 2 || frame[0] is not 0xff || frame[1] is not 0xd8) return false;
        for (var i = 0; i < marker.Length; i++)
            if (frame[i + 2] != marker[i]) return false;
        return true;
    }

    public static bool Printable(int key) => key is >= 48 and <= 57 or >= 65 and <= 90
        or >= 96 and <= 111 or >= 186 and <= 192 or >= 219 and <= 223 or 32 or 226 or 229 or 231;

    /// <summary>
    /// Drops control characters and unpaired surrogates, keeps surrogate pairs together, and
    /// flushes once 30 UTF-16 units have built up. A pair added at 29 units makes 31, the most
    /// Decode accepts.
    /// </summary>
    public static void Send(string value, Action<byte[]> send)
    {
        if (string.IsNullOrEmpty(value)) return;
        var text = new StringBuilder();
        for (var index = 0; index < value.Length; index++)
        {
            var character = value[index];
            if (char.IsControl(character) || char.IsLowSurrogate(character)) continue;
            if (char.IsHighSurrogate(character))
            {
                if (!char.IsSurrogatePair(value, index)) continue;
                text.Append(character);
                character = value[++index];
            }
            text.Append(character);
            if (text.Length >= 30)
            {
                send(Encode(text.ToString()));
                text.Clear();
            }
        }
        if (text.Length > 0) send(Encode(text.ToString()));
    }

    private static byte[] Encode(string value)
    {
        var packet = new byte[1 + utf8.GetByteCount(value)];
        packet[0] = 0x08;
        utf8.GetBytes(value, 0, value.Length, packet, 1);
        return packet;
    }

    public static string Decode(byte[] data)
    {
        // Packets are the 0x08 tag plus 1 to 96 bytes of UTF-8; the decoded text must still fit in
        // 31 UTF-16 units and contain no control characters.
        if (data.Length < 2 || data.Length > 97 || data[0] is not 0x08) throw new InvalidDataException();
        var value = utf8.GetString(data, 1, data.Length - 1);
        if (value.Length > 31) throw new InvalidDataException();
        foreach (var character in value)
            if (char.IsControl(character)) throw new InvalidDataException();
        return value;
    }

}

/// <summary>
/// Tracks which of several remote displays is shown, and the display the viewer has asked to switch
/// to.
/// </summary>
internal sealed class DisplaySlots
{
    private static readonly byte[] marker = [0xff,0xfe,0x00,0x09,0x4e,0x52,0x44,0x4d,0x31];
    /// <summary>
    /// count stays 0 until the first marked frame; pending holds the requested slot until a frame
    /// confirms it, and -1 means none.
    /// </summary>
    private int count, current, pending = -1;
    public bool Waiting => pending >= 0;
    public string Label => "Экран " + (current + 1) + " / " + count + "  ›";

    /// <summary>
    /// Frames from a single display stay unmarked; otherwise the count and slot bytes follow the
    /// marker.
    /// </summary>
    public static byte[] Mark(byte[] jpeg, int count, int slot)
    {
        if (count < 2) return jpeg;
        if (count > 255 || slot < 0 || slot >= count) throw new InvalidDataException();
        byte[] packet = [.. marker, (byte)count, (byte)slot];
        var marked = new byte[jpeg.Length + packet.Length];
        Buffer.BlockCopy(jpeg, 0, marked, 0, 2);
        Buffer.BlockCopy(packet, 0, marked, 2, packet.Length);
        Buffer.BlockCopy(jpeg, 2, marked, 2 + packet.Length, jpeg.Length - 2);
        return marked;
    }

    public static int Select(byte[] packet, int count)
    {
        // A request is exactly [9, slot], with slot below count.
        if (packet.Length is not 2 || packet[0] is not 0x09 || packet[1] >= count) throw new InvalidDataException("Недоступный экран");
        return packet[1];
    }

    public byte[] Next()
    {
        if (Waiting || count < 2) throw new InvalidOperationException();
        // With three displays on slot 2, the request is for slot 0.
        pending = (current + 1) % count;
        return [9, (byte)pending];
    }

    public bool Read(byte[] jpeg)
    {
        // A text marker shifts the display marker to offset 14 (2 start bytes plus 12).
        var offset = SessionText.Supported(jpeg) ? 14 : 2;
        if (jpeg.Length < offset + marker.Length + 2) return false;
        foreach (var item in marker)
            if (jpeg[offset++] != item) return false;
        var total = jpeg[offset++];
        var slot = jpeg[offset];
        // A frame whose display count differs from the one already seen is refused.
        if (total < 2 || slot >= total || (count != 0 && count != total)) throw new InvalidDataException();
        count = total;
        current = slot;
        // A pending request clears once a frame arrives from the requested slot.
        if (current == pending) pending = -1;
        return true;
    }
}

internal sealed class InputDeniedException : IOException;

internal static class InputNotice
{
    private static readonly byte[] tag = [0xff,0xfe,0x00,0x0a,0x4e,0x52,0x44,0x42,0x4c,0x4f,0x43,0x4b];

    public static byte[] Mark(byte[] jpeg)
    {
        if (jpeg.Length < 2 || jpeg[0] is not 0xff || jpeg[1] is not 0xd8) throw new InvalidDataException();
        var marked = new byte[jpeg.Length + tag.Length];
        Buffer.BlockCopy(jpeg, 0, marked, 0, 2);
        Buffer.BlockCopy(tag, 0, marked, 2, tag.Length);
        Buffer.BlockCopy(jpeg, 2, marked, 2 + tag.Length, jpeg.Length - 2);
        return marked;
    }

    /// <summary>
    /// Skips the text marker and then the display marker with its two bytes before looking for the
    /// notice tag.
    /// </summary>
    public static bool Blocked(byte[] jpeg)
    {
        if (jpeg.Length < 2 || jpeg[0] is not 0xff || jpeg[1] is not 0xd8) return false;
        var kind = new byte[]{0xff,0xfe,0x00,0x09,0x4e,0x52,0x44,0x4d,0x31};
        var offset = SessionText.Supported(jpeg) ? 14 : 2;
        if (jpeg.Length >= offset + kind.Length + 2)
        {
            var marked = true;
            for (var i = 0; marked && i < kind.Length; i++) marked = jpeg[offset + i] == kind[i];
            if (marked) offset += kind.Length + 2;
        }
        if (jpeg.Length < offset + tag.Length) return false;
        foreach (var item in tag)
            if (jpeg[offset++] != item) return false;
        return true;
    }
}
