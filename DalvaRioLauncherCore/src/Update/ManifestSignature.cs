/*
 * Checks RSA signatures over raw manifest bytes against a fixed list of PEM public keys and
 * accepts a signature if any key verifies it. The Base64 overload trims and decodes the signature
 * text. Both overloads share VerifyWithAnyKey, which tries each key with SHA-256 and PKCS#1 v1.5
 * padding.
 */
using System.Security.Cryptography;
using System.Text;

namespace DalvaRio.Launcher.Core.Update;

public static class ManifestSignature
{
    public const string PublicKeyPem = """
        -----BEGIN PUBLIC KEY-----
        MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEAtaq59F6Isdfd/sLrQiYg
        QwTKliFwyOswqMiM3ztvrUI5f/pGx572Jq0mHxWtJshFUKOTN06NOcL/DD1Z4/iI
        A5tKKR3wGbeLGG79vbjiL/YpPSwTKo5QxNSk97FQBLTym5ld8ic5ZNFkMZVvBbJc
        +u43k0W4tNftIL6MXNJp5HWOBY83h8EP7ugM6bxqw96e243b7v6d3L4h6M/pTj9R
        7e5NwdDhTkarwUFIeseW7eXW3MGWfD2VCL11yUUWntHvnfaX31RJ1Hwel6f7mHjN
        Hb3fpAjA0kjtDLNMaJDn8Ah1IP3aaIL0j7uPpeR6YvOrIivquT0kT/GQ1JmSoMPS
        4U08SzbRzIsnAfrpXR1g4bcXEg+hLJie370hQxiRa4ZK3XXSxKKmdsT+zMUje5Ot
        vD+YCxJuh9IZZLnsXWsoYfFdlv98qrLcGvJ5cAMnsAHw8vax3qmun84Dn4nH0Mva
        QodRHzBJ3tEI4bgp4mtNQVU8OUpSvq1OXhHEXeyzdgclAgMBAAE=
        -----END PUBLIC KEY-----
        """;

    public const string PublicKeyPem2026 = """
        -----BEGIN PUBLIC KEY-----
        MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEArkweqQ3iq37v1djty3PF
        plykcovITmOj4nxS/BnV7dp4ZUXBYPNfAP5F7fFL1ztliYXCRdSpKsI/FKb6/Gkn
        Be9fFBvLC0782kHxRSNTnLglFqTB9mV9T6/6nH5mRtJf17lnqTnhu5igkhie3hx+
        P09cY3wi1M5lCzgRVXtcGuvs0zUIu+X7vsvjWDa7S96g+KQGfFf0FWQ0XIJgy0gw
        8JlaaTHo0Y8OSvQerCReM9va7eSE4wYHpXwUCFByT+e9LZgQAL+80O8mx0jc7/mt
        my6y89FqH+GqbfwZzGM9ozyChzL97/D+V4446ULW14FI55HD8zNEDWKiNBKcNZy2
        kiQU/H+CpCMy7QhBd2qXDTmtRa/qDqv5yx3g9dyfN/5kpqU4BU2Fqp1umhbPx27j
        BWaaeg1OoXrgURkWivwLkRal9gruVnIZlbPsw80XMgg7zZRur3I3jTlkzmcwXkJd
        TqWdP36OeMHtG+ZHat+GbeafgUV2k1NuBJEax4TxwBLVAgMBAAE=
        -----END PUBLIC KEY-----
        """;

    /// <summary>
    /// The list holds only PublicKeyPem2026, so a signature that only PublicKeyPem's private key
    /// produced fails verification.
    /// </summary>
    public static IReadOnlyList<string> TrustedPublicKeys { get; } = [PublicKeyPem2026];

    public static bool Verify(ReadOnlySpan<byte> manifestBytes, string signatureBase64)
    {
        // Empty, whitespace-only or malformed Base64 input returns false instead of throwing. Trim
        // removes surrounding whitespace, such as a trailing newline in the signature text.
        if (string.IsNullOrWhiteSpace(signatureBase64)) return false;
        byte[] signature;
        try { signature = Convert.FromBase64String(signatureBase64.Trim()); }
        catch (FormatException) { return false; }
        return VerifyWithAnyKey(manifestBytes, signature);
    }

    public static bool Verify(byte[] manifestBytes, ReadOnlySpan<byte> signatureBytes)
        => VerifyWithAnyKey(manifestBytes, signatureBytes);

    private static bool VerifyWithAnyKey(ReadOnlySpan<byte> data, ReadOnlySpan<byte> signature)
    {
        // Each key is imported into a fresh RSA instance. A CryptographicException from the import
        // or the check counts as a non-match, so the next key is tried; no match, or an empty
        // list, gives false.
        foreach (var pem in TrustedPublicKeys)
        {
            try
            {
                using var rsa = RSA.Create();
                rsa.ImportFromPem(pem.AsSpan());
                if (rsa.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                    return true;
            }
            catch (CryptographicException)
            {
            }
        }
        return false;
    }

    public static string SignatureToBase64(byte[] signature) => Convert.ToBase64String(signature);
    public static byte[] Utf8(string text) => Encoding.UTF8.GetBytes(text);
}
