/*
 * Stand-in for the .NET Framework class of the same name in System.Deployment.dll, which Mono's
 * System.Deployment does not hold. ClassMMXMLUtil.CryptoConfigAddAlgorithm256 maps the rsa-sha256
 * XML-DSig URI to it, so the library compiles this file in place of that reference outside
 * Windows. It describes RSA PKCS#1 v1.5 signatures over SHA-256 digests.
 */
using System.Security.Cryptography;

namespace System.Deployment.Internal.CodeSigning
{
    /// <summary>
    /// RSA key, SHA-256 digest, PKCS#1 v1.5 formatter and deformatter set to SHA-256.
    /// </summary>
    public class RSAPKCS1SHA256SignatureDescription : SignatureDescription
    {
        public RSAPKCS1SHA256SignatureDescription()
        {
            KeyAlgorithm = typeof(RSA).FullName;
            DigestAlgorithm = typeof(SHA256Managed).FullName;
            FormatterAlgorithm = typeof(RSAPKCS1SignatureFormatter).FullName;
            DeformatterAlgorithm = typeof(RSAPKCS1SignatureDeformatter).FullName;
        }

        public override AsymmetricSignatureFormatter CreateFormatter(AsymmetricAlgorithm aKey)
        {
            RSAPKCS1SignatureFormatter vFormatter = new RSAPKCS1SignatureFormatter(aKey);
            vFormatter.SetHashAlgorithm("SHA256");
            return vFormatter;
        }

        public override AsymmetricSignatureDeformatter CreateDeformatter(AsymmetricAlgorithm aKey)
        {
            RSAPKCS1SignatureDeformatter vDeformatter = new RSAPKCS1SignatureDeformatter(aKey);
            vDeformatter.SetHashAlgorithm("SHA256");
            return vDeformatter;
        }
    }
}
