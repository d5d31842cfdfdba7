/*
 * Chat inside a session. The host marks the first frame with a JPEG comment segment right after
 * the start bytes; Run inserts the display and text markers in front of it afterwards, so the
 * viewer looks for it behind those. A viewer that finds it sends a one-byte hello, and from then
 * on both sides exchange packets of the tag 0x0C plus 1 to 512 characters of strict UTF-8. The
 * history lives only as long as the session.
 */
using System.Text;

internal sealed class SessionChat
{
    /// <summary>
    /// Differs from every other first byte of a session: 1 to 5, 8, 9, 0xFF and Screen.Input's
    /// kinds.
    /// </summary>
    private const byte Tag = 0x0C;
    private static readonly byte[] marker = [0xff,0xfe,0x00,0x0a,0x4e,0x52,0x44,0x43,0x48,0x41,0x54,0x31];
    private static readonly byte[] display = [0xff,0xfe,0x00,0x09,0x4e,0x52,0x44,0x4d,0x31];
    private static readonly UTF8Encoding utf8 = new(false, true);
    private readonly StringBuilder history = new();

    public bool Ready { get; private set; }
    public int Unread { get; private set; }
    public string History => history.ToString();
    public string Caption => Unread > 0 ? "Чат (" + Unread + ")" : "Чат";

    public static byte[] Advertise(byte[] jpeg)
    {
        if (jpeg.Length < 2 || jpeg[0] is not 0xff || jpeg[1] is not 0xd8) throw new InvalidDataException();
        return [.. jpeg.AsSpan(0, 2), .. marker, .. jpeg.AsSpan(2)];
    }

    /// <summary>
    /// Skips the text marker (12 bytes) and the display marker with its count and slot (11 bytes)
    /// before looking for the chat marker.
    /// </summary>
    private static bool Marked(byte[] frame)
    {
        var offset = SessionText.Supported(frame) ? 14 : 2;
        if (frame.AsSpan(offset).StartsWith(display)) offset += display.Length + 2;
        return frame.Length > 1 && frame[0] is 0xff && frame[1] is 0xd8 && frame.AsSpan(offset).StartsWith(marker);
    }

    public static async Task Negotiate(Channel channel, byte[] frame)
    {
        if (!Marked(frame)) return;
        await channel.Send([Tag]);
        channel.Chat.Ready = true;
    }

    /// <summary>
    /// The hello counts only on the host and only once; a message before it, or one that does not
    /// decode, is malformed.
    /// </summary>
    public bool Handle(byte[] packet, bool host)
    {
        if (packet.Length == 0 || packet[0] != Tag) return false;
        if (packet.Length == 1)
        {
            if (!host || Ready) throw new InvalidDataException();
            Ready = true;
            return true;
        }
        if (!Ready) throw new InvalidDataException();
        var message = utf8.GetString(packet, 1, packet.Length - 1);
        if (message.Length > 512) throw new InvalidDataException();
        Append(message, false);
        return true;
    }

    /// <summary>
    /// 512 characters give at most 1536 bytes of UTF-8, so a packet is at most 1537 bytes.
    /// </summary>
    public static byte[] Encode(string message)
    {
        if (string.IsNullOrEmpty(message) || message.Length > 512) throw new InvalidDataException();
        return [Tag, .. utf8.GetBytes(message)];
    }

    /// <summary>
    /// A message from the other side counts as unread until Read.
    /// </summary>
    public void Append(string message, bool mine)
    {
        history.Append(mine ? "Вы: " : "Собеседник: ").Append(message).Append('\n');
        if (!mine) Unread++;
    }

    public void Read() => Unread = 0;

    public void Clear()
    {
        history.Clear();
        Unread = 0;
    }
}
