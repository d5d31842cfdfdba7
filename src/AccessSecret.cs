/*
 * The salt and verifier of a secret that lets a viewer in: the permanent password that Profile
 * seals into Permission, and the one-time code that Channel checks. Derive turns a secret and a
 * salt into the 32-byte verifier with PBKDF2-SHA256; a permanent password gets the higher work
 * factor, and each mode hashes its own label with the secret, so the two never meet.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;

internal sealed class AccessSecret
{
    /// <summary>
    /// Neither byte array reaches profile.json: Profile serialises Password, and only the sealed
    /// Permission may carry these bytes.
    /// </summary>
    [JsonIgnore] public byte[] Salt { get; }
    [JsonIgnore] public byte[] Verifier { get; }

    public AccessSecret(byte[] salt, byte[] verifier) => (Salt, Verifier) = (salt, verifier);

    public static byte[] Random(int n) => RandomNumberGenerator.GetBytes(n);

    /// <summary>
    /// 600 000 rounds for a permanent password and 100 000 for the eight-character code, which
    /// lives a few minutes.
    /// </summary>
    public static byte[] Derive(string secret, byte[] salt, bool permanent) =>
        Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes((permanent ? "NRD fixed\0" : "NRD temporary\0") + secret),
            salt, permanent ? 600_000 : 100_000, HashAlgorithmName.SHA256, 32);

    /// <summary>
    /// Accepts 12 to 128 characters, the lengths Channel.JoinId takes for a password.
    /// </summary>
    public static AccessSecret Create(string password)
    {
        if (password == null || password.Length is < 12 or > 128)
            throw new IOException("Пароль должен содержать от 12 до 128 символов.");
        var salt = Random(16);
        return new AccessSecret(salt, Derive(password, salt, true));
    }
}
