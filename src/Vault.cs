/*
 * Stores and reads per-profile secrets in the platform keychain, and seals short ASCII tokens with
 * AES-GCM. Access first checks that the id is 32 lowercase hex characters. On macOS it then calls
 * the native rd_vault export with a byte buffer; on Linux it runs secret-tool with the id as an
 * attribute and feeds any value on standard input. Any failure other than VaultException is
 * rewrapped as an IOException carrying the platform text from Error. Protect and Open are
 * inverses: Open expects exactly the nonce, tag and ciphertext layout Protect emits, and the same
 * context string as associated data.
 */
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

internal static class Vault
{
    [DllImport("NRD", CharSet = CharSet.Ansi)]
    private static extern int rd_vault(int op, [MarshalAs(UnmanagedType.LPUTF8Str)] string id, [In, Out] byte[] bytes);

    public static string Error => OperatingSystem.IsMacOS()
        ? "Не удалось открыть Связку ключей. Разблокируйте её и перезапустите приложение."
        : "Недоступно хранилище паролей. Установите libsecret-tools, разблокируйте связку ключей и перезапустите приложение.";

    /// <summary>
    /// With value null this reads; otherwise it stores and returns value unchanged. The native op
    /// code is 0 for a read, 3 for a silent read and 1 for a store, and a nonzero result becomes
    /// VaultException, which the outer catch rethrows untouched.
    /// </summary>
    public static string Access(string id, string? value = null, bool silent = false)
    {
        if (!Regex.IsMatch(id, "\\A[a-f0-9]{32}\\z")) throw new InvalidDataException();
        try
        {
            if (OperatingSystem.IsMacOS())
            {
                // A read hands over an empty 44-byte buffer for the native side to fill; a store
                // hands over the value's bytes, so any value that is not exactly 44 ASCII bytes is
                // refused before the call.
                var bytes = value is null ? new byte[44] : Encoding.ASCII.GetBytes(value);
                try
                {
                    if (bytes.Length != 44) throw new IOException();
                    var reason = rd_vault(value is null ? silent ? 3 : 0 : 1, id, bytes);
                    if (reason is not 0) throw new VaultException(reason);
                    return Encoding.ASCII.GetString(bytes);
                }
                finally
                {
                    // The buffer is wiped on every path, including after a failed native call.
                    CryptographicOperations.ZeroMemory(bytes);
                }
            }
            if (!OperatingSystem.IsLinux()) throw new PlatformNotSupportedException();
            var info = new ProcessStartInfo("/usr/bin/secret-tool")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            info.ArgumentList.Add(value is null ? "lookup" : "store");
            if (value is not null) info.ArgumentList.Add("--label=Solvavik Remote Desktop");
            foreach (var item in new[] { "application", "ru.solvavik.rd", "profile", id }) info.ArgumentList.Add(item);
            using var process = Process.Start(info)!;
            // Both output pipes start draining before the wait, so the child does not stall on a
            // full pipe.
            var output = process.StandardOutput.ReadToEndAsync();
            process.StandardError.ReadToEndAsync();
            if (value is not null) process.StandardInput.Write(value);
            process.StandardInput.Close();
            // A child still running after 30 seconds is killed; the TimeoutException then becomes
            // the IOException below.
            if (!process.WaitForExit(30000)) { process.Kill(); throw new TimeoutException(); }
            if (process.ExitCode is not 0) throw new IOException();
            // A lookup returns standard output with trailing CR and LF removed.
            return value ?? output.GetAwaiter().GetResult().TrimEnd('\r', '\n');
        }
        catch (VaultException) { throw; }
        catch (Exception exception)
        {
            throw new IOException(Error, exception);
        }
    }

    /// <summary>
    /// The key is base64 in secret. The result is base64 of a 12-byte random nonce, a 16-byte tag
    /// and a ciphertext as long as token, so a 44-character token gives 72 bytes.
    /// </summary>
    public static string Protect(string context, string secret, string token)
    {
        var key = Convert.FromBase64String(secret);
        try
        {
            using var gcm = new AesGcm(key, 16);
            var nonce = RandomNumberGenerator.GetBytes(12);
            var plain = Encoding.ASCII.GetBytes(token);
            var cipher = new byte[plain.Length];
            var tag = new byte[16];
            gcm.Encrypt(nonce, plain, cipher, tag, Encoding.ASCII.GetBytes(context));
            return Convert.ToBase64String([.. nonce, .. tag, .. cipher]);
        }
        finally { CryptographicOperations.ZeroMemory(key); }
    }

    public static string Open(string context, string secret, string encoded, int length = 44)
    {
        var key = Convert.FromBase64String(secret);
        var blob = Convert.FromBase64String(encoded);
        var plain = new byte[length];
        try
        {
            // 28 is the 12-byte nonce plus the 16-byte tag, so with the default length the blob
            // must be 72 bytes; a wrong context or altered blob makes Decrypt throw.
            if (blob.Length != 28 + length) throw new InvalidDataException();
            using var gcm = new AesGcm(key, 16);
            gcm.Decrypt(blob.AsSpan(0, 12), blob.AsSpan(28), blob.AsSpan(12, 16), plain, Encoding.ASCII.GetBytes(context));
            return Encoding.ASCII.GetString(plain);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
            // The plaintext buffer is zeroed once the string has been built.
            CryptographicOperations.ZeroMemory(plain);
        }
    }
}
