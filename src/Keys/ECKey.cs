/*
 * Handles elliptic-curve key pairs on brainpoolP256r1 and ECDH key agreement through BouncyCastle.
 * ECKey generates its own key pair with ECKeyParameterGenerator and exposes the public point as X
 * and Y byte arrays. Given a peer's X and Y, it rebuilds the peer public key with a second
 * generator and passes both keys to ECKeyAgreement. ECKeyAgreement runs ECDH, feeds the shared
 * secret through a digest-based KEK derivation bound to an algorithm OID, and trims the output to
 * that algorithm's key length. The default OID is AES-256-CBC and the default digest is SHA-256.
 */
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;

using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Agreement;

using Org.BouncyCastle.Security;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Asn1.TeleTrust;

using Org.BouncyCastle.Math;
using Org.BouncyCastle.Math.EC;

namespace LorvoNia.Keys
{
    public class ECKey
    {


        private string _CurveOId;
        /// <summary>
        /// Set by the constructor and read by PublicKey, X, Y and GenerateKeyAgreement.
        /// </summary>
        protected AsymmetricCipherKeyPair _KeyPair = null;

        public string CurveOId
        {
            get {  return _CurveOId; }
        }

        protected ECPublicKeyParameters PublicKey
        {
            get
            {
                return (ECPublicKeyParameters)_KeyPair.Public;
            }
        }

        public byte[] X
        {
            get
            {
                // GetEncoded pads the coordinate to the field length, so on brainpoolP256r1 X and
                // Y are each 32 bytes, matching the 65-byte 0x04, X, Y layout ECPublicKey reads
                // and writes.
                return PublicKey.Q.AffineXCoord.GetEncoded();
            }
        }

        public byte[] Y
        {
            get
            {
                return PublicKey.Q.AffineYCoord.GetEncoded();
            }
        }

        public ECKey()
        {
            // Each new ECKey gets a fresh random key pair on brainpoolp256r1, and CurveOId is
            // taken from that same generator.
            ECKeyParameterGenerator gen = new ECKeyParameterGenerator("brainpoolp256r1");
            _KeyPair = gen.GenerateECKeyPair();
            _CurveOId = gen.CurveOId;
        }
        #region --- Key agreement ---

        /// <summary>
        /// The peer coordinates are read as a point on brainpoolp256r1, because the two-array
        /// generator constructor fixes that curve. The result is the derived key from
        /// ECKeyAgreement.GetKey, not the raw shared point.
        /// </summary>
        public byte[] GenerateKeyAgreement(byte[] PublicX, byte[] PublicY)
        {
            IKeyAgreement agreement = new ECKeyAgreement();
            ECKeyParameterGenerator gen = new ECKeyParameterGenerator(PublicX, PublicY);

            ECPublicKeyParameters param = gen.CreateECPublicKeyParameters();

            // Overwrites CurveOId with the peer generator's curve OID. Both generators use
            // brainpoolp256r1, so the value stays the same.
            _CurveOId = gen.CurveOId;

            return agreement.GetKey(_KeyPair.Private, param);
        }
        #endregion

    }

    /// <summary>
    /// Wraps ECDHWithKdfBasicAgreement so that the derived key is tied to an algorithm OID and a
    /// digest. Assigning either property rebuilds the inner agreement, so it always uses the
    /// current pair.
    /// </summary>
    internal class ECKeyAgreement : IKeyAgreement
    {
        private string _AlgorithmOid;
        private IDigest _Digest;
        private ECDHWithKdfBasicAgreement _Agreement;

        internal string AlgorithmOid
        {
            get { return _AlgorithmOid; }
            set
            {
                _AlgorithmOid = value;
                _Agreement = new ECDHWithKdfBasicAgreement(
                    _AlgorithmOid,
                    new Org.BouncyCastle.Crypto.Agreement.Kdf.ECDHKekGenerator(_Digest)
                );
            }
        }

        internal IDigest Digest
        {
            get { return _Digest; }
            set
            {
                _Digest = value;
                _Agreement = new ECDHWithKdfBasicAgreement(
                    _AlgorithmOid,
                    new Org.BouncyCastle.Crypto.Agreement.Kdf.ECDHKekGenerator(_Digest)
                );
            }
        }

        /// <summary>
        /// The default pairing is the AES-256-CBC OID with a new SHA-256 digest instance.
        /// </summary>
        internal ECKeyAgreement() : this(NistObjectIdentifiers.IdAes256Cbc.Id,DigestUtilities.GetDigest("SHA256")){ }

        /// <summary>
        /// Create key agreement object with SHA256 as hash algorithm
        /// </summary>
        /// <param name="AlgorithmOid">Algorithm OID in string format, Example: "2.16.840.1.101.3.4.1.42"</param>
        internal ECKeyAgreement(string AlgorithmOid) : this(AlgorithmOid,DigestUtilities.GetDigest("SHA256")){ }

        /// <summary>
        /// Create key agreement object with AES256 as algorithm
        /// </summary>
        /// <param name="Digest">Hash instance to use when generating keys</param>
        internal ECKeyAgreement(IDigest Digest) : this(NistObjectIdentifiers.IdAes256Cbc.Id,Digest) { }

        /// <summary>
        ///  Create key agreement object with explicit algorithm and hash
        /// </summary>
        /// <param name="AlgorithmOid">Algorithm OID in string format, Example: "2.16.840.1.101.3.4.1.42"</param>
        /// <param name="Digest">Hash instance to use when generating keys</param>
        internal ECKeyAgreement(string AlgorithmOid, IDigest Digest)
        {
            // Nulls are refused up front, because both the KEK generator and the key-length lookup
            // in GetKey depend on these values.
            if (AlgorithmOid == null)
                throw new System.ArgumentNullException("AlgorithmOid is null");
            if (Digest == null)
                throw new System.ArgumentNullException("Digest is null");

            _AlgorithmOid = AlgorithmOid;
            _Digest = Digest;
            _Agreement = new ECDHWithKdfBasicAgreement(
                _AlgorithmOid,
                new Org.BouncyCastle.Crypto.Agreement.Kdf.ECDHKekGenerator(_Digest)
            );
        }

        public byte[] GetKey(AsymmetricKeyParameter PrivateKey, AsymmetricKeyParameter PublicKey)
        {
            // Init runs on every call, so one instance can be reused with different private keys.
            _Agreement.Init(PrivateKey);
            // CalculateAgreement performs ECDH and then passes the result through the
            // ECDHKekGenerator built from _AlgorithmOid and _Digest.
            Org.BouncyCastle.Math.BigInteger key = _Agreement.CalculateAgreement(PublicKey);
            // The output length is the default strength in bits of the key generator for
            // _AlgorithmOid, divided by 8; for example, 256 bits gives 32 bytes.
            // AsUnsignedByteArray returns unsigned big-endian bytes, left-padded with zeros to
            // that length.
            return Org.BouncyCastle.Utilities.BigIntegers.AsUnsignedByteArray(GeneratorUtilities.GetKeyGenerator(_AlgorithmOid).DefaultStrength / 8, key);
        }
    }

    /// <summary>
    /// Generates public and private ECKeyParameters based on specific curve.
    /// </summary>
    internal sealed class ECKeyParameterGenerator : IKeyParameterGenerator
    {
        private string _CurveOId;
        private X9ECParameters _Curve;
        private byte[] _X;
        private byte[] _Y;

        public string CurveOId{ get { return _CurveOId; }}

        /// <summary>
        /// A name unknown to TeleTrusTNamedCurves is ignored, leaving the current curve and OID
        /// unchanged.
        /// </summary>
        internal string CurveName
        {
            set
            {
                X9ECParameters param = TeleTrusTNamedCurves.GetByName(value);
                if (param != null)
                {
                    _Curve = param;
                    _CurveOId = TeleTrusTNamedCurves.GetOid(value).Id;
                }
            }
        }

        internal X9ECParameters Curve{ get { return _Curve; } }

        internal byte[] X
        {
            get { return _X; }
            set { _X = value; }
        }

        internal byte[] Y
        {
            get { return _Y; }
            set { _Y = value; }
        }

        internal ECKeyParameterGenerator(string CurveName = "brainpoolp256r1") : this(CurveName, null, null) { }
        internal ECKeyParameterGenerator(byte[] X, byte[] Y) : this("brainpoolp256r1", X, Y) { }
        /// <summary>
        /// X and Y are stored only when both are given. CreateECPublicKeyParameters needs both set,
        /// either here or through the X and Y properties.
        /// </summary>
        internal ECKeyParameterGenerator(string CurveName, byte[] X, byte[] Y)
        {
            if (CurveName == null)
                throw new System.ArgumentNullException("CurveName is null");

            _CurveOId = TeleTrusTNamedCurves.GetOid(CurveName).Id;
            _Curve = TeleTrusTNamedCurves.GetByName(CurveName);
            
            if(X != null && Y != null)
            {
                _X = X;
                _Y = Y;
            }
        }

        public AsymmetricCipherKeyPair GenerateECKeyPair()
        {
            // Domain parameters are rebuilt on each call from the named curve's curve, base point
            // G, order N and cofactor H.
            ECDomainParameters domain = new ECDomainParameters(Curve.Curve, Curve.G, Curve.N, Curve.H);
            ECKeyPairGenerator gen = new ECKeyPairGenerator();
            // SecureRandom supplies the private scalar, so every call yields a different key pair.
            gen.Init(new ECKeyGenerationParameters(domain, new SecureRandom()));

            return gen.GenerateKeyPair();
        }

        public ECPublicKeyParameters CreateECPublicKeyParameters()
        {
            ECDomainParameters domain = new ECDomainParameters(Curve.Curve, Curve.G, Curve.N, Curve.H);

            // Sign 1 reads the bytes as an unsigned big-endian magnitude, so a first byte of 0x80
            // or above is not taken as negative.
            ECFieldElement x = Curve.Curve.FromBigInteger(new BigInteger(1, X));
            ECFieldElement y = Curve.Curve.FromBigInteger(new BigInteger(1, Y));

            // The point is built directly from the given coordinates as a prime-field point on the
            // named curve.
            FpPoint point = new FpPoint(Curve.Curve, x, y);
            return new ECPublicKeyParameters(point, domain);
        }
    }

    internal interface IKeyAgreement{ byte[] GetKey(AsymmetricKeyParameter PrivateKey, AsymmetricKeyParameter PublicKey); }
    internal interface IKeyParameterGenerator {
        AsymmetricCipherKeyPair GenerateECKeyPair();
        ECPublicKeyParameters CreateECPublicKeyParameters();
    }
}
