// Stand-in for a qualified signing certificate (КЭП with CryptoPro): makes a self-signed RSA
// certificate with an INN in its subject (INNLE 1.2.643.100.4 and INN 1.2.643.3.131.1.1) and puts
// it, with its private key, into the current user's "My" store, where CryptoServices finds it.
// Run: dotnet run stubs/TestCert/make-test-cert.cs -- [inn] [organisation]
// Prints the thumbprint (for the settings' CertificateThumbprint or `--auth <thumbprint>`).
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

var inn = args.Length > 0 ? args[0] : "7700000001";
var org = args.Length > 1 ? args[1] : "ООО «Тест»";
var name = new X500DistinguishedNameBuilder();
name.AddCommonName(org);
name.AddOrganizationName(org);
name.Add("1.2.643.100.4", inn, UniversalTagNumber.NumericString);
name.Add("1.2.643.3.131.1.1", inn.Length == 10 ? "00" + inn : inn, UniversalTagNumber.NumericString);

using var rsa = RSA.Create(2048);
var req = new CertificateRequest(name.Build(), rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.NonRepudiation, false));
using var made = req.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
// Through PKCS#12 so the key is persisted with the certificate in the store.
using var cert = X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pkcs12), null,
    X509KeyStorageFlags.PersistKeySet | X509KeyStorageFlags.Exportable);
using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
store.Open(OpenFlags.ReadWrite);
store.Add(cert);
Console.WriteLine(cert.Thumbprint);
