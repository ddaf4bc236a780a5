/*
 * Declares certificate and key-pair generation that mixes BouncyCastle types with .NET
 * X509Certificate2. The alias below makes X509Certificate mean the BouncyCastle class throughout.
 */
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.X509;
using System.Security.Cryptography.X509Certificates;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;

namespace Broker.Application.Common.Interfaces
{
    public interface ICertificateGenerator
    {
        X509Certificate2 GenerateOneTimeEncryptionCertificate(int certificateValidityDays);

        AsymmetricCipherKeyPair GenerateRsaKeyPair(int length);

        AsymmetricCipherKeyPair GenerateEcKeyPair(string curveName);

        public X509Certificate GenerateCertificate(X509Name issuer, X509Name subject, AsymmetricKeyParameter issuerPrivate, AsymmetricKeyParameter subjectPublic);

        bool ValidateSelfSignedCert(X509Certificate cert, ICipherParameters pubKey);

        /// <summary>
        /// The password defaults to an empty string and the key size to 4096 bits.
        /// </summary>
        X509Certificate2 GenerateSelfSigned(System.TimeSpan lifetime, string hostname, string password = "", int keySize = 4096);
    
        string ExportToPEM(X509Certificate2 cert);

    }
}
