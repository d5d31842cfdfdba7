/*
 * Stores one device profile as JSON in the application data folder, and loads, migrates, registers
 * and recovers it. The device token and the access settings are sealed by Vault under a 32-byte
 * key that PrepareKey creates or fetches, either through Vault or, when LocalKey is set, from a
 * per-key file in the keys folder. KeyId names that key and is saved with the profile. Load
 * validates the file and decrypts Cipher into Token and Permission into Password and the network
 * flags, and it rewrites a file that still holds a plaintext Token. Every write goes through
 * SaveTo, and ToLocal and Recover hold a lock file while they compare the disk copy with the state
 * they started from.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace RalnoRa;

sealed class Profile
{
    const UnixFileMode Private = UnixFileMode.UserRead | UnixFileMode.UserWrite;
    /// <summary>
    /// Not serialized; SetPermission, Register, ToLocal and SaveTo throw while it is set.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore] public bool ReadOnly;
    /// <summary>
    /// Base64 of the 32-byte key, filled lazily by PrepareKey; a private field, so System.Text.Json
    /// never writes it.
    /// </summary>
    string key;
    /// <summary>
    /// Vault-sealed base64 of a mode byte, salt and verifier; empty means no access is configured.
    /// </summary>
    public string Permission { get; set; } = "";
    public AccessSecret Password { get; private set; }
    public bool AllowLan { get; private set; }
    public bool AllowNet { get; private set; }

    string AccessContext
    {
        // The context includes KeyId, so a Permission sealed under one key has to be sealed again
        // after the key changes, as ToLocal does.
        get { return "NRD-access-v1/" + KeyId; }
    }

    void LoadPermission()
    {
        if (String.IsNullOrEmpty(Permission))
            return;
        if (KeyId == "")
            throw new InvalidDataException();
        PrepareKey();
        // 68 is the base64 length of the 49-byte payload: ceil(49/3) * 4 = 68.
        byte[] raw = Convert.FromBase64String(Vault.Open(AccessContext, key, Permission, 68));
        // Layout: byte 0 is the mode, bytes 1–16 the salt and bytes 17–48 the verifier. Mode 1 is
        // LAN only, 2 internet only and 3 both; 0 is rejected.
        if (raw.Length != 49 || raw[0] < 1 || raw[0] > 3)
            throw new InvalidDataException();
        AllowLan = (raw[0] & 1) != 0;
        // The internet flag counts only for a registered device, even if the stored mode has bit 2
        // set.
        AllowNet = ((raw[0] & 2) != 0 && Id != "");
        Password = new AccessSecret(raw[1..17], raw[17..]);
    }
    public async Task SetPermission(string password, bool lan, bool net)
    {
        // At least one network must be chosen, and internet needs a registered Id.
        if (ReadOnly || !lan && !net || net && Id == "")
            throw new IOException("Выберите доступную сеть.");
        AccessSecret next = await Task.Run(() => AccessSecret.Create(password));
        await Task.Run(PrepareKey);
        byte mode = (byte)((lan ? 1 : 0) | (net ? 2 : 0));
        byte[] salt = next.Salt, verifier = next.Verifier;
        byte[] plain = new byte[1 + salt.Length + verifier.Length];
        int at = 0;
        plain[at++] = mode;
        salt.CopyTo(plain.AsSpan(at, salt.Length));
        at += salt.Length;
        verifier.CopyTo(plain.AsSpan(at, verifier.Length));
        at += verifier.Length;
        string raw = Convert.ToBase64String(plain);
        string protectedAccess = Vault.Protect(AccessContext, key, raw);
        // Round-trip check, so an unreadable blob never replaces the current one.
        if (Vault.Open(AccessContext, key, protectedAccess, 68) != raw)
            throw new CryptographicException();
        string previous = Permission;
        Permission = protectedAccess;
        // If the save fails, the previous Permission is restored and the exception rethrown;
        // Password and the flags are assigned only after a successful save.
        try
        {
            Save();
        }
        catch
        {
            Permission = previous;
            throw;
        }
        Password = next;
        AllowLan = lan;
        AllowNet = net;
    }
    public void Revoke()
    {
        // Memory is cleared before saving, so it stays cleared even if Save throws.
        Permission = "";
        Password = null;
        AllowLan = AllowNet = false;
        Save();
    }

    public bool LocalKey { get; set; }
    public bool? LastInternet { get; set; }

    /// <summary>
    /// With create null this reads an existing key file; with a base64 value it writes a new file,
    /// then reads it back through the same checks.
    /// </summary>
    static string LocalSecret(string reference, string create = null)
    {
        if (OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException();
        // Only the 32-hex-digit form PrepareKey generates is accepted, which also keeps the name a
        // plain file name inside the keys folder.
        if (!Regex.IsMatch(reference, @"\A[a-f0-9]{32}\z"))
            throw new InvalidDataException();
        string folder = Path.Combine(Dir, "keys");
        string name = Path.Combine(folder, reference + ".key");
        if (create != null)
            Directory.CreateDirectory(folder, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var directory = new DirectoryInfo(folder);
        // Masking with ~0x1c0 keeps every bit except the owner's rwx, so any group or other
        // permission, or a symlinked folder, is refused.
        if (directory.LinkTarget != null || (File.GetUnixFileMode(folder) & (UnixFileMode)~0x1c0) != 0)
            throw new IOException("Проверьте права на папку ключей.");
        if (create != null)
        {
            // CreateNew fails if the file already exists, so an existing key is never overwritten.
            // Flush(true) pushes the bytes to disk, and the buffer is zeroed afterwards.
            using (var stream = new FileStream(name, new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write, Share = FileShare.None, UnixCreateMode = Private }))
            {
                byte[] raw = Convert.FromBase64String(create);
                try { stream.Write(raw); stream.Flush(true); } finally { CryptographicOperations.ZeroMemory(raw); }
            }
        }
        FileInfo info = new FileInfo(name);
        // The file must be real, not a link, exactly 32 bytes long and exactly owner read/write.
        if (!info.Exists || info.LinkTarget != null || info.Length != 32 || File.GetUnixFileMode(name) != Private)
            throw new IOException("Проверьте файл локального ключа.");
        byte[] value = File.ReadAllBytes(name);
        try { return Convert.ToBase64String(value); } finally { CryptographicOperations.ZeroMemory(value); }
    }

    /// <summary>
    /// Returns a new profile whose key lives in a local file, with the token and permission sealed
    /// again under that key; this instance is left unchanged.
    /// </summary>
    public Profile ToLocal()
    {
        if (OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException();
        // Refused while a recovery file is pending or when the key is already local.
        if (ReadOnly || LocalKey || File.Exists(Pending))
            throw new IOException("Проверьте состояние восстановления.");
        Directory.CreateDirectory(Dir, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // Recover opens the same lock file with FileShare.None, so the two cannot interleave.
        using var guard = new FileStream(FileName + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        if (Id != "")
        {
            Profile current = ReadExisting();
            // The disk copy must still match this instance, or the migration would overwrite newer
            // data.
            if (current.Id != Id || current.KeyId != KeyId || current.Cipher != Cipher || current.Permission != Permission)
                throw new IOException("Откройте профиль заново.");
        }
        // KeyId starts empty here, so PrepareKey generates a new reference and writes a new local
        // key file.
        var result = new Profile { LocalKey = true, Id = Id, Token = Token, LastInternet = LastInternet, Book = Book };
        result.PrepareKey();
        if (Id != "")
            result.Seal();
        if (!String.IsNullOrEmpty(Permission))
        {
            // Opened with the old context and key, then sealed with the new KeyId's context and
            // key.
            result.Permission = Vault.Protect(result.AccessContext, result.key, Vault.Open(AccessContext, key, Permission, 68));
            result.LoadPermission();
        }
        result.Save();
        return result;
    }
    string Context
    {
        // Binds the token ciphertext to both the key and the device Id.
        get { return "NRD1/" + KeyId + "/" + Id; }
    }
    public string Id { get; set; } = "";
    /// <summary>
    /// Only Cipher reaches the file, so Save never writes the plaintext token.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore] public string Token { get; private set; } = "";
    public string KeyId { get; set; } = "";
    public string Cipher { get; set; } = "";
    public Dictionary<string, string> Book { get; set; } = new();

    static bool Valid(string token)
    {
        // 44 characters of URL-safe base64, the same length a 32-byte value encodes to.
        return token != null && Regex.IsMatch(token, @"\A[A-Za-z0-9_-]{44}\z");
    }
    void PrepareKey()
    {
        if (key != null)
            return;
        // An existing KeyId is resolved from the local key file or from Vault, depending on
        // LocalKey.
        if (KeyId != "")
            key = LocalKey ? LocalSecret(KeyId) : Vault.Access(KeyId, null, false);
        else
        {
            // A new key is a random reference plus 32 random bytes. It is stored and read back
            // before key and KeyId are set, so a failed store leaves the profile without a key
            // reference.
            string reference = Guid.NewGuid().ToString("N");
            string value = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
            if (LocalKey)
            {
                if (LocalSecret(reference, value) != value)
                    throw new CryptographicException();
            }
            else
            {
                Vault.Access(reference, value, false);
                if (Vault.Access(reference, null, false) != value)
                    throw new IOException(Vault.Error);
            }
            key = value;
            KeyId = reference;
        }
    }
    static string Dir
    {
        get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RalnoRa"); }
    }
    static string FileName
    {
        get { return Path.Combine(Dir, "profile.json"); }
    }
    public static Profile Load()
    {
        return Load(false);
    }
    public static Profile Load(bool silent)
    {
        // A missing file gives a blank, unregistered profile and writes nothing.
        if (!File.Exists(FileName))
            return new Profile();
        using var document = JsonDocument.Parse(File.ReadAllBytes(FileName));
        var profile = JsonSerializer.Deserialize<Profile>(document.RootElement);
        if (profile?.Book == null || profile.Id == null || profile.KeyId == null || profile.Cipher == null)
            throw new InvalidDataException();
        // Token is ignored by the deserializer, so an older plaintext token is read from the raw
        // JSON; if absent it is "".
        string legacy = document.RootElement.TryGetProperty("Token", out var token) ? token.GetString() : "";
        // For a silent load on macOS with a Vault-held key, the key is fetched with the third
        // argument set to true, and a legacy plaintext token throws instead of being migrated.
        if (silent && OperatingSystem.IsMacOS() && !profile.LocalKey)
        {
            if (legacy != "")
                throw new VaultException(-25308);
            if (profile.Cipher != "" || !String.IsNullOrEmpty(profile.Permission))
                profile.key = Vault.Access(profile.KeyId, null, true);
        }
        // An unregistered profile may hold a permission but no token or cipher.
        if (profile.Id == "")
        {
            if (legacy != "" || profile.Cipher != "")
                throw new InvalidDataException();
            profile.LoadPermission();
            return profile;
        }
        if (!Regex.IsMatch(profile.Id, @"\A[0-9]{9}\z"))
            throw new InvalidDataException();
        if (profile.Cipher != "")
        {
            if (legacy != "" || profile.KeyId == "")
                throw new InvalidDataException();
            profile.PrepareKey();
            profile.Token = Vault.Open(profile.Context, profile.key, profile.Cipher, 44);
            if (!Valid(profile.Token))
                throw new InvalidDataException();
        }
        else
        {
            // Migration: the legacy token is validated and sealed, and the file is saved again,
            // which drops the plaintext because Token is not serialized.
            if (!Valid(legacy))
                throw new InvalidDataException();
            profile.Token = legacy;
            profile.PrepareKey();
            profile.Seal();
            profile.Save();
        }
        profile.LoadPermission();
        return profile;
    }
    void Seal()
    {
        // The caller must have set key and Token first; the result is checked by a round trip.
        Cipher = Vault.Protect(Context, key, Token);
        if (Vault.Open(Context, key, Cipher, 44) != Token)
            throw new CryptographicException();
    }
    public void Save()
    {
        SaveTo(FileName);
    }

    void SaveTo(string destination)
    {
        // A registered profile without Cipher would lose its token on disk, so it is refused.
        if (Id != "" && Cipher == "")
            throw new InvalidDataException();
        if (ReadOnly)
            throw new IOException("Сначала восстановите файл профиля.");
        if (OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException();
        Directory.CreateDirectory(Dir, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // The temp file sits next to profile.json and is fully flushed before File.Move replaces
        // the destination.
        string next = FileName + Guid.NewGuid().ToString("N");
        try
        {
            using (var stream = new FileStream(next, new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write, UnixCreateMode = Private }))
            {
                JsonSerializer.Serialize(stream, this);
                stream.Flush(true);
            }
            File.Move(next, destination, true);
        }
        finally
        {
            // After a successful move the temp path no longer exists and File.Delete does nothing;
            // after a failure it removes the partial file.
            File.Delete(next);
        }
    }
    public async Task Register(string invite)
    {
        if (Id != "" || !Regex.IsMatch(invite, @"\A[0-9]{12}\z"))
            throw new IOException("Введите 12 цифр приглашения");
        if (ReadOnly)
            throw new IOException("Профиль недоступен. Проверьте системное хранилище.");
        // The key is created and saved before the request, so the KeyId is persisted even if
        // registration fails.
        await Task.Run(PrepareKey);
        Save();
        string token = Channel.Code() + Channel.Code();
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(15) };
        using var res = await http.PostAsync("https://rd.solvavik.example/register", new StringContent(invite + ":" + token));
        string raw = await res.Content.ReadAsStringAsync();
        // Success needs a 2xx status and a body of exactly 9 digits, which becomes the Id.
        if (!res.IsSuccessStatusCode || !Regex.IsMatch(raw, @"\A[0-9]{9}\z"))
            throw new IOException("Проверьте приглашение");
        Id = raw;
        Token = token;
        Seal();
        Save();
    }
    static string Pending
    {
        get { return FileName + ".recovery"; }
    }

    /// <summary>
    /// Stricter than Load: the profile must be registered with a Cipher. Nothing is decrypted.
    /// </summary>
    static Profile ReadExisting()
    {
        var profile = JsonSerializer.Deserialize<Profile>(File.ReadAllBytes(FileName));
        if (profile?.Book == null || !Regex.IsMatch(profile.Id ?? "", @"\A[0-9]{9}\z") || String.IsNullOrEmpty(profile.Cipher))
            throw new InvalidDataException();
        return profile;
    }
    public static string RecoveryId()
    {
        // Any read or validation failure gives null.
        try { return ReadExisting().Id; } catch { return null; }
    }
    public static async Task<Profile> Recover(string expected, string code, bool local = false)
    {
        if (!Regex.IsMatch(code ?? "", @"\A[0-9]{12}\z"))
            throw new IOException("Введите 12 цифр кода реактивации.");
        Profile old = ReadExisting();
        if (old.Id != expected)
            throw new IOException("ID изменился. Откройте профиль заново.");
        // The lock is taken after the first read; the profile is read and compared again after the
        // request.
        using var guard = new FileStream(FileName + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        Profile next;
        // A pending file from an earlier attempt is reused with its own key and token, so a retry
        // sends the same token.
        if (File.Exists(Pending))
        {
            next = JsonSerializer.Deserialize<Profile>(File.ReadAllBytes(Pending));
            // The pending profile must have the same Id, a different non-empty KeyId and no
            // Permission.
            if (next == null || next.Id != old.Id || next.KeyId == old.KeyId || String.IsNullOrEmpty(next.KeyId) || !String.IsNullOrEmpty(next.Permission))
                throw new InvalidDataException();
            if (next.LocalKey != local)
                throw new IOException(next.LocalKey ? "Отметьте локальный ключ для повтора." : "Снимите отметку локального ключа для повтора.");
            await Task.Run(next.PrepareKey);
            next.Token = Vault.Open(next.Context, next.key, next.Cipher, 44);
            if (!Valid(next.Token))
                throw new InvalidDataException();
        }
        else
        {
            // A fresh attempt gets a new key, because KeyId is empty, and a new token; Permission
            // stays empty, so recovery drops the access settings.
            next = new Profile { LocalKey = local, Id = old.Id, Token = Channel.Code() + Channel.Code() };
            await Task.Run(next.PrepareKey);
            next.Seal();
        }
        next.Book = old.Book;
        next.LastInternet = true;
        // The pending profile is written before the request, so a token the server may accept is
        // already on disk.
        next.SaveTo(Pending);
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(15) };
        using var response = await http.PostAsync("https://rd.solvavik.example/register", new StringContent("recover:" + expected + ":" + code + ":" + next.Token));
        if (response.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
            throw new IOException("Слишком много попыток. Повторите через минуту.");
        if (!response.IsSuccessStatusCode || await response.Content.ReadAsStringAsync() != expected)
            throw new IOException("Проверьте срок действия кода реактивации и ID устройства.");
        // Another instance may have saved in the meantime; recovery aborts if the Id, key or
        // cipher changed.
        Profile current = ReadExisting();
        if (current.Id != old.Id || current.KeyId != old.KeyId || current.Cipher != old.Cipher)
            throw new IOException("Профиль изменён другим экземпляром. Закройте его и повторите попытку.");
        // The latest Book is taken, and the pending file is saved again and then moved over the
        // profile.
        next.Book = current.Book;
        next.SaveTo(Pending);
        File.Move(Pending, FileName, true);
        return next;
    }
}
