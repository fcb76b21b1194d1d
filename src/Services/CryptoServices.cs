/*
 * Lists the signing certificates that have a private key in the personal stores of the current
 * user and of the machine, takes the taxpayer number from each subject name, and produces base64
 * CMS signatures. Sign chooses the signing path: on Windows it first tries CAdESCOM through
 * ComDispatch and falls back to .NET SignedCms only when that component cannot be created. Both
 * paths look in the current user's store before the machine store.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

namespace GalviVik.Services;

/// <summary>Сертификат подписи из хранилища «Личное» (текущий пользователь или компьютер).</summary>
public sealed class CertInfo
{
    public string Thumbprint { get; set; } = "";
    public string Subject { get; set; } = "";
    /// <summary>ИНН из имени субъекта (ИНН ЮЛ, иначе ИНН); пусто — не найден.</summary>
    public string Inn { get; set; } = "";
    public DateTime NotAfter { get; set; }
    public string Source { get; set; } = "";
}

/// <summary>
/// Сертификаты и подпись CMS: вызов авторизации ЧЗ — присоединённая подпись, документы —
/// откреплённая. Где есть COM и КриптоПро (CAdESCOM) — через него; иначе .NET SignedCms с
/// закрытым ключом сертификата из хранилища.
/// </summary>
public static class CryptoServices
{
    // ИНН (физлицо/ИП, 12 цифр) и ИНН ЮЛ (10 цифр) в имени субъекта.
    public const string OidInn = "1.2.643.3.131.1.1";
    public const string OidInnLe = "1.2.643.100.4";

    public static List<CertInfo> ListCertificates()
    {
        var list = new List<CertInfo>();
        // The user store is read first, so a certificate present in both stores is listed once
        // with the source «Личное».
        foreach (var (loc, source) in new[] { (StoreLocation.CurrentUser, "Личное"), (StoreLocation.LocalMachine, "Компьютер") })
        {
            try
            {
                using var store = new X509Store(StoreName.My, loc);
                store.Open(OpenFlags.ReadOnly | OpenFlags.OpenExistingOnly);
                foreach (var c in store.Certificates)
                {
                    // Each certificate is disposed after its fields are copied; CertInfo keeps
                    // only strings and a date.
                    using (c)
                    {
                        if (!c.HasPrivateKey || list.Any(x => x.Thumbprint == c.Thumbprint)) continue;
                        list.Add(new CertInfo
                        {
                            Thumbprint = c.Thumbprint, Subject = c.Subject, Inn = InnOf(c.SubjectName),
                            NotAfter = c.NotAfter, Source = source
                        });
                    }
                }
            }
            // Хранилища нет (на Linux у LocalMachine нет «My») — пропускаем.
            catch (CryptographicException) { }
        }
        return list;
    }

    /// <summary>ИНН из имени субъекта: атрибут ИНН ЮЛ, затем ИНН (у ЮЛ в старых сертификатах —
    /// «00» + 10 цифр).</summary>
    public static string InnOf(X500DistinguishedName name)
    {
        string inn = "", innLe = "";
        foreach (var rdn in name.EnumerateRelativeDistinguishedNames())
        {
            // Multi-valued RDNs are skipped, and only the first occurrence of each attribute is
            // kept.
            if (rdn.HasMultipleElements) continue;
            var oid = rdn.GetSingleElementType().Value;
            var v = (rdn.GetSingleElementValue() ?? "").Trim();
            if (oid == OidInnLe && innLe.Length == 0) innLe = v;
            else if (oid == OidInn && inn.Length == 0) inn = v;
        }
        // The legal-entity attribute wins whenever it is present, even if an individual number is
        // also present.
        if (innLe.Length > 0) return innLe;
        // A 12-character value starting with "00" drops those two characters, e.g. "001234567890"
        // becomes "1234567890"; any other value is returned unchanged, and the result is empty
        // when neither attribute is present.
        return inn.Length == 12 && inn.StartsWith("00", StringComparison.Ordinal) ? inn[2..] : inn;
    }

    /// <summary>Присоединённая подпись CMS (base64) — ответ на вызов авторизации ЧЗ.</summary>
    public static string SignAttached(string thumbprint, byte[] data, string hashOid) =>
        Sign(thumbprint, data, hashOid, detached: false);

    /// <summary>Откреплённая подпись CMS (base64) документа.</summary>
    public static string SignDetached(string thumbprint, byte[] data, string hashOid) =>
        Sign(thumbprint, data, hashOid, detached: true);

    private static string Sign(string thumbprint, byte[] data, string hashOid, bool detached)
    {
        if (string.IsNullOrWhiteSpace(thumbprint))
            throw new InvalidOperationException("Сертификат подписи не выбран.");
        // Falls back only when SignCades returns null. If it throws, for example because the
        // certificate is not in either store, the exception propagates and SignCms is not tried.
        if (OperatingSystem.IsWindows() && SignCades(thumbprint, data, detached) is { } sig) return sig;
        return SignCms(thumbprint, data, hashOid, detached);
    }

    /// <summary>CAdES-BES через КриптоПро CAdESCOM; null — CAdESCOM не установлен.</summary>
    [SupportedOSPlatform("windows")]
    private static string? SignCades(string thumbprint, byte[] data, bool detached)
    {
        using var sd = ComDispatch.TryCreate("CAdESCOM.CadesSignedData");
        if (sd == null) return null;
        using var signer = ComDispatch.TryCreate("CAdESCOM.CPSigner");
        if (signer == null) return null;
        // 2 — хранилище текущего пользователя, 1 — компьютера; 0 — поиск по SHA-1 отпечатку.
        foreach (var location in new[] { 2, 1 })
        {
            // A new Store object is created for each location; if it cannot be created, this also
            // counts as CAdESCOM being unavailable.
            using var store = ComDispatch.TryCreate("CAdESCOM.Store");
            if (store == null) return null;
            store.Call("Open", location, "My", 0);
            try
            {
                using var all = (ComDispatch)store.Get("Certificates")!;
                using var found = (ComDispatch)all.Call("Find", 0, thumbprint)!;
                // No match in this location moves on to the next one; the finally block still
                // closes the store.
                if (found.Get("Count") is not int n || n == 0) continue;
                using var cert = (ComDispatch)found.Call("Item", 1)!;
                signer.Set("Certificate", cert);
                sd.Set("ContentEncoding", 1);                 // CADESCOM_BASE64_TO_BINARY
                sd.Set("Content", Convert.ToBase64String(data));
                // CADESCOM_CADES_BES, откреплённая или нет, CAPICOM_ENCODE_BASE64.
                var sig = (string)sd.Call("SignCades", signer, 1, detached, 0)!;
                // Line breaks are removed so that the signature is a single base64 line.
                return sig.Replace("\r", "").Replace("\n", "");
            }
            finally { store.Call("Close"); }
        }
        // Reached only when neither location holds a certificate with this thumbprint.
        throw new InvalidOperationException($"Сертификат {thumbprint} не найден в хранилище «Личное».");
    }

    private static string SignCms(string thumbprint, byte[] data, string hashOid, bool detached)
    {
        using var cert = FindWithKey(thumbprint)
            ?? throw new InvalidOperationException($"Сертификат {thumbprint} с закрытым ключом не найден в хранилище «Личное».");
        var cms = new SignedCms(new ContentInfo(data), detached);
        // ГОСТ .NET не умеет: для ключей RSA/ECDSA — SHA-256.
        var digest = string.IsNullOrWhiteSpace(hashOid) || hashOid.StartsWith("1.2.643.", StringComparison.Ordinal)
            ? "2.16.840.1.101.3.4.2.1" : hashOid;
        // The signer is identified by issuer and serial number, and only the signer's own
        // certificate is embedded, not its chain.
        var signer = new CmsSigner(SubjectIdentifierType.IssuerAndSerialNumber, cert)
        {
            DigestAlgorithm = new Oid(digest),
            IncludeOption = X509IncludeOption.EndCertOnly
        };
        // The signing time is added as a signed attribute, so it is covered by the signature.
        signer.SignedAttributes.Add(new Pkcs9SigningTime());
        // silent: true asks for no user interface when the private key is accessed.
        cms.ComputeSignature(signer, silent: true);
        return Convert.ToBase64String(cms.Encode());
    }

    private static X509Certificate2? FindWithKey(string thumbprint)
    {
        foreach (var loc in new[] { StoreLocation.CurrentUser, StoreLocation.LocalMachine })
        {
            try
            {
                using var store = new X509Store(StoreName.My, loc);
                store.Open(OpenFlags.ReadOnly | OpenFlags.OpenExistingOnly);
                // Spaces are removed so that a thumbprint copied with spaces still matches;
                // validOnly is false, so expired certificates are found too.
                var found = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint.Replace(" ", ""), false);
                var cert = found.FirstOrDefault(c => c.HasPrivateKey);
                // Matches other than the returned one are disposed; the returned certificate
                // belongs to the caller, which disposes it with using.
                foreach (var c in found) if (c != cert) c.Dispose();
                if (cert != null) return cert;
            }
            catch (CryptographicException) { }
        }
        return null;
    }
}
