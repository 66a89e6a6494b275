namespace FenroRen;

/// <summary>
/// The publisher's package key, which opens every .ppbook, .ppgames and PPVPACK2 pack. The
/// released reader carries it inside the program; that key is not part of this source, so the
/// key is read from reader_key.pem beside the program instead, and packages open only with the
/// key they were sealed for.
/// </summary>
public static class ReaderKeyVault
{
    /// <summary>
    /// An unencrypted PKCS#8 or PKCS#1 RSA private key in PEM form. Read on every call, as the
    /// callers never keep it.
    /// </summary>
    public static string GetPrivateKeyPem()
    {
        var file = Path.Combine(AppContext.BaseDirectory, "reader_key.pem");
        if (!File.Exists(file))
            throw new FileNotFoundException("The package key (reader_key.pem) is not installed beside the reader, so protected packages cannot be opened.");
        return File.ReadAllText(file);
    }
}
