/*
 * The host's one-time code for internet sessions: eight characters of uppercase letters and
 * digits without look-alikes (no 0, O, 1 or I), valid for five minutes. Main shows it with its
 * countdown on page 0, rotates it when it runs out, on request and after every session.
 */
using System.Security.Cryptography;

internal sealed class TemporaryAccess
{
    private const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
    private static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(5);

    public string Value { get; private set; }
    public DateTime Until { get; private set; }

    public TemporaryAccess() => Rotate(DateTime.UtcNow);

    /// <summary>
    /// A new random code, so the one shown before is no longer valid.
    /// </summary>
    public void Rotate(DateTime now)
    {
        Value = new string(RandomNumberGenerator.GetItems<char>(Alphabet, 8));
        Until = now + Lifetime;
    }

    public bool Valid(string code, DateTime now) => code == Value && now < Until;
}
