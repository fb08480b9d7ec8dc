/*
 * Checks a manifest's detached signature and only then reads it. The signature is the base64 text
 * of an ECDSA P-256 / SHA-256 signature (DER, as written by "openssl dgst -sha256 -sign") over
 * the exact manifest bytes, checked against the public key built into the app.
 */
using System.Security.Cryptography;
using System.Text.Json;
using MIRALOR.OneStop.Core.Catalog;

namespace MIRALOR.OneStop.Core.Updates;

public static class ManifestVerifier
{
    public static UpdateManifest VerifyAndParse(byte[] manifestBytes, string signatureText, string? publicKeyPem)
    {
        if (string.IsNullOrWhiteSpace(publicKeyPem))
            throw new UpdateVerificationException("No update signing key is configured.");

        byte[] signature;
        try
        {
            signature = Convert.FromBase64String(signatureText.Trim());
        }
        catch (FormatException ex)
        {
            throw new UpdateVerificationException("Manifest signature is not valid base64.", ex);
        }

        using var key = ECDsa.Create();
        try
        {
            key.ImportFromPem(publicKeyPem);
        }
        catch (Exception ex) when (ex is ArgumentException or CryptographicException)
        {
            throw new UpdateVerificationException("The update signing key cannot be read.", ex);
        }

        if (!key.VerifyData(manifestBytes, signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence))
            throw new UpdateVerificationException("Manifest signature does not match.");

        try
        {
            return JsonSerializer.Deserialize<UpdateManifest>(manifestBytes, ConfigLoader.Options)
                ?? throw new UpdateVerificationException("Manifest is empty.");
        }
        catch (JsonException ex)
        {
            throw new UpdateVerificationException("Manifest is not valid JSON.", ex);
        }
    }
}
