/*
 * The error of the platform keychain: a nonzero native result from Vault.Access, or the locked
 * keychain (-25308) that a silent Profile.Load meets. Main shows its Message to the user as it is,
 * so it is Vault's Russian sentence with the reason appended; HResult keeps the reason.
 */
internal sealed class VaultException : IOException
{
    public VaultException(int reason) : base(Vault.Error + " Код " + reason + ".") => HResult = reason;
}
