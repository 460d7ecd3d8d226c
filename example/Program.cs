/*
 * Runs the library end to end with throwaway keys: two fresh EC keys agree on a secret, one public
 * key is wrapped in XML signed by a self-signed RSA certificate and loaded back, and the loaded
 * key's Id tags encrypted-data bytes that are then parsed again.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

using LorvoNia;
using LorvoNia.Keys;

namespace Example
{
    public class Program
    {
        public static void Main(string[] args)
        {
            RSA rsa = RSA.Create(2048);
            CertificateRequest request = new CertificateRequest("CN=Example signer", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // Validity runs from a day before now to a day after, so the certificate is current
            // when it signs.
            X509Certificate2 certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));

            ECKey alice = new ECKey();
            ECKey bob = new ECKey();
            // Each side combines its own private key with the other's public coordinates, and the
            // print shows whether both results match.
            byte[] aliceKey = alice.GenerateKeyAgreement(bob.X, bob.Y);
            byte[] bobKey = bob.GenerateKeyAgreement(alice.X, alice.Y);
            Console.WriteLine("Key agreement equal: " + aliceKey.SequenceEqual(bobKey));

            ECPublicKey publicKey = new ECPublicKey();
            publicKey.CurveOId = alice.CurveOId;
            publicKey.X = alice.X;
            publicKey.Y = alice.Y;
            publicKey.Id = 1234567890;
            string signedXml = publicKey.ToSignedXmlString(certificate);

            ECPublicKey loaded = new ECPublicKey();
            loaded.LoadXml(signedXml);
            Console.WriteLine("Loaded key Id: " + loaded.Id + ", signer: " + loaded.Signer.Subject);

            byte[] content = new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 };
            byte[] iv = new byte[16];
            RandomNumberGenerator.Fill(iv);
            // The loaded key's Id tags the data, so the value printed last has passed through
            // signed XML and back.
            byte[] encoded = MelvolinEncryptedDataBuilder.BuildEncryptedDataAes256Cbc(content, iv, loaded.Id);

            MelvolinEncryptedData encryptedData = new MelvolinEncryptedData(encoded);
            Console.WriteLine("Algorithm: " + encryptedData.AlgorithmIdentifier + ", key identifier: " + encryptedData.KeyIdentifierLong);
        }
    }
}
