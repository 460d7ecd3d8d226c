/*
 * Checks EC key agreement: two peers derive the same bytes from each other's public coordinates, a
 * third peer gives different bytes, and a fixed pair shows the agreed key keeps its full 32-byte
 * length when it starts with a zero byte.
 */
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Asn1.TeleTrust;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;

using Xunit;

using LorvoNia.Keys;

namespace LorvoNia.Tests
{
    public class ECKeyTests
    {
        /// <summary>
        /// Builds a key on brainpoolp256r1 from a known private scalar D, with public point D·G
        /// normalized to affine coordinates, by setting the inherited key pair directly.
        /// </summary>
        private class FixedECKey : ECKey
        {
            internal FixedECKey(long D)
            {
                X9ECParameters curve = TeleTrusTNamedCurves.GetByName("brainpoolp256r1");
                ECDomainParameters domain = new ECDomainParameters(curve.Curve, curve.G, curve.N, curve.H);
                _KeyPair = new AsymmetricCipherKeyPair(new ECPublicKeyParameters(curve.G.Multiply(BigInteger.ValueOf(D)).Normalize(), domain), new ECPrivateKeyParameters(BigInteger.ValueOf(D), domain));
            }
        }

        [Fact]
        public void PeersAgreeOnSameKeyAndOtherPeerGivesAnother()
        {
            ECKey alice = new ECKey();
            ECKey bob = new ECKey();
            ECKey carol = new ECKey();

            byte[] aliceKey = alice.GenerateKeyAgreement(bob.X, bob.Y);

            Assert.Equal(aliceKey, bob.GenerateKeyAgreement(alice.X, alice.Y));
            Assert.NotEqual(aliceKey, alice.GenerateKeyAgreement(carol.X, carol.Y));
        }

        [Fact]
        public void AgreedKeyKeepsLeadingZeroByte()
        {
            // Scalars 278 and 2 give an agreed key whose first byte is zero, which a trimmed
            // big-integer encoding would drop.
            ECKey alice = new FixedECKey(278);
            ECKey bob = new FixedECKey(2);

            byte[] aliceKey = alice.GenerateKeyAgreement(bob.X, bob.Y);

            Assert.Equal(32, aliceKey.Length);
            Assert.Equal(0, aliceKey[0]);
            Assert.Equal(aliceKey, bob.GenerateKeyAgreement(alice.X, alice.Y));
        }
    }
}
