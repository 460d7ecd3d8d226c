/*
 * Makes throwaway self-signed RSA certificates for the tests, valid from a day before now to a day
 * after. Strips the private key by exporting only the public certificate and loading it again.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace LorvoNia.Tests
{
    internal static class TestCertificates
    {
        internal static X509Certificate2 Create(string Subject)
        {
            CertificateRequest request = new CertificateRequest("CN=" + Subject, RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            return request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        }

        internal static X509Certificate2 WithoutPrivateKey(X509Certificate2 Certificate)
        {
            return X509CertificateLoader.LoadCertificate(Certificate.Export(X509ContentType.Cert));
        }
    }
}
