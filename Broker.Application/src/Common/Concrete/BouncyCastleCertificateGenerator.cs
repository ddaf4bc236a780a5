/*
 * Creates RSA and elliptic-curve key pairs with BouncyCastle, builds X.509 v3 certificates from
 * them, checks a certificate's signature and exports certificates as PEM text. GenerateRsaKeyPair
 * and GenerateEcKeyPair share the instance's SecureRandom, while GenerateSelfSigned makes its own.
 * GenerateOneTimeEncryptionCertificate names a certificate after the local host and hands off to
 * GenerateSelfSigned with a 2048-bit key and an empty password. GenerateSelfSigned wraps key and
 * certificate in PKCS#12 bytes so the returned X509Certificate2 carries its private key.
 * GenerateCertificate signs with the issuer's key, so callers can build self-signed or
 * issuer-signed certificates.
 */
using Broker.Application.Common.Interfaces;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using System;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Prng;
using System.IO;

namespace Broker.Application.Common.Concrete
{
    public class BouncyCastleCertificateGenerator : ICertificateGenerator
    {
        /// <summary>
        /// Random source shared by the key generators in GenerateRsaKeyPair and GenerateEcKeyPair.
        /// </summary>
        SecureRandom secureRandom = new SecureRandom();
        public X509Certificate2 GenerateOneTimeEncryptionCertificate(int certificateValidityDays)
        {
            string hostname = Dns.GetHostName();

            BouncyCastleCertificateGenerator certificateGenerator = new BouncyCastleCertificateGenerator();
            int keySize = 2048;

            // The lifetime is the given day count, so 7 gives a NotAfter seven days after now.
            return certificateGenerator.GenerateSelfSigned(TimeSpan.FromDays(certificateValidityDays), hostname, "", keySize);
        }
        /// <summary>
        /// The length is the RSA modulus size in bits, for example 2048.
        /// </summary>
        public AsymmetricCipherKeyPair GenerateRsaKeyPair(int length)
        {
            var keyGenParam = new KeyGenerationParameters(secureRandom, length);

            var keyPairGenerator = new RsaKeyPairGenerator();
            keyPairGenerator.Init(keyGenParam);

            return keyPairGenerator.GenerateKeyPair();
        }
        public AsymmetricCipherKeyPair GenerateEcKeyPair(string curveName)
        {
            // The name is looked up among the SEC named curves, for example secp256r1, and its
            // curve, base point G and order N become the domain parameters.
            var curveParameter = SecNamedCurves.GetByName(curveName);
            var domainParameters = new ECDomainParameters(curveParameter.Curve, curveParameter.G, curveParameter.N);
            var keyGenParam = new ECKeyGenerationParameters(domainParameters, secureRandom);


            var generator = new ECKeyPairGenerator();
            generator.Init(keyGenParam);

            return generator.GenerateKeyPair();
        }
        public Org.BouncyCastle.X509.X509Certificate GenerateCertificate(X509Name issuer, X509Name subject, AsymmetricKeyParameter issuerPrivate, AsymmetricKeyParameter subjectPublic)
        {
            ISignatureFactory signatureFactory;


            // The signature algorithm follows the issuer key type: ECDSA with SHA-256 for EC
            // private keys, while any other key takes the SHA-256 with RSA branch.
            if (issuerPrivate is ECPrivateKeyParameters)
            {
                signatureFactory = new Asn1SignatureFactory(X9ObjectIdentifiers.ECDsaWithSha256.ToString(), issuerPrivate);
            }
            else
            {
                signatureFactory = new Asn1SignatureFactory(PkcsObjectIdentifiers.Sha256WithRsaEncryption.ToString(), issuerPrivate);
            }


            var certificateGenerator = new X509V3CertificateGenerator();
            certificateGenerator.SetIssuerDN(issuer);
            certificateGenerator.SetSubjectDN(subject);
            // The serial is a GUID's 16 bytes read as a positive number, so each certificate gets
            // a different serial.
            certificateGenerator.SetSerialNumber(new BigInteger(1, Guid.NewGuid().ToByteArray()));
            // Validity is fixed at one year from now, whatever keys or names are passed.
            certificateGenerator.SetNotAfter(DateTime.UtcNow.AddYears(1));
            certificateGenerator.SetNotBefore(DateTime.UtcNow);
            certificateGenerator.SetPublicKey(subjectPublic);
            return certificateGenerator.Generate(signatureFactory);
        }
        public bool ValidateSelfSignedCert(Org.BouncyCastle.X509.X509Certificate cert, ICipherParameters pubKey)
        {
            // CheckValidity throws when the current UTC time lies outside the validity window, so
            // an out-of-date certificate raises an exception instead of returning false.
            cert.CheckValidity(DateTime.UtcNow);
            // The signature covers the DER-encoded TBS part, so that is what the verifier is fed,
            // using the algorithm named in the certificate itself.
            var encoded = cert.GetTbsCertificate();
            var signature = cert.GetSignature();

            var signer = SignerUtilities.GetSigner(cert.SigAlgName);
            signer.Init(false, pubKey);
            signer.BlockUpdate(encoded, 0, encoded.Length);
            return signer.VerifySignature(signature);
        }
        public X509Certificate2 GenerateSelfSigned(TimeSpan lifetime, string hostname, string password = "", int keySize = 4096)
        {
            var guid = Guid.NewGuid();
            var now = DateTime.UtcNow;

            SecureRandom secureRandom = new SecureRandom();
            var gen = new RsaKeyPairGenerator();
            gen.Init(new KeyGenerationParameters(secureRandom, keySize));
            var keyPair = gen.GenerateKeyPair();

            // Issuer and subject use the same name, which makes the certificate self-signed; host
            // build01 gives CN=build01.nmp.certificate.
            X509Name name = new X509Name("CN=" + hostname + ".nmp.certificate");
            X509V3CertificateGenerator cGen = new X509V3CertificateGenerator();
            cGen.SetIssuerDN(name);
            cGen.SetSerialNumber(new BigInteger(1, guid.ToByteArray()));
            cGen.SetSignatureAlgorithm("SHA256WithRSAEncryption");
            cGen.SetSubjectDN(name);
            cGen.SetPublicKey(keyPair.Public);
            cGen.SetNotBefore(now);
            // NotAfter is now plus the lifetime, so TimeSpan.FromDays(30) gives a 30-day
            // certificate.
            cGen.SetNotAfter(now.Add(lifetime));
            var cert = cGen.Generate(keyPair.Private);


            MemoryStream newPfx = new MemoryStream();
            var pfxWriter = new Pkcs12Store();
            // Key and certificate are stored together under the alias sts, so loading these bytes
            // below yields a certificate with its private key attached.
            pfxWriter.SetKeyEntry("sts", new AsymmetricKeyEntry(keyPair.Private), new X509CertificateEntry[] { new X509CertificateEntry(cert) });
            pfxWriter.Save(newPfx, password.ToCharArray(), secureRandom);

            // The password must match the one used to save, and Exportable allows the private key
            // to be exported again later.
            return new X509Certificate2(newPfx.ToArray(), password, X509KeyStorageFlags.Exportable);
        }
        public string ExportToPEM(X509Certificate2 cert)
        {
            StringBuilder builder = new StringBuilder();

            builder.AppendLine("-----BEGIN CERTIFICATE-----");
            // InsertLineBreaks wraps the Base64 at 76 characters per line, and only the DER
            // certificate is written, never the private key.
            builder.AppendLine(Convert.ToBase64String(cert.Export(X509ContentType.Cert), Base64FormattingOptions.InsertLineBreaks));
            builder.AppendLine("-----END CERTIFICATE-----");

            return builder.ToString();
        }
    }
}
