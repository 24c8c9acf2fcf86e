/*
 * Signs XML documents with enveloped XML-DSig signatures and raw bytes with CMS/PKCS#7 signatures,
 * verifies both kinds, and finds or lists certificates in the current user's personal ("My") store
 * by serial number. Every signing and verifying method first calls CryptoConfigAddAlgorithm256 so
 * the RSA-SHA256 signature URI can be resolved by SignedXml. The two XML signers choose a target
 * element (a named tag or the root), build a SignedXml with one reference carrying two transforms,
 * compute the signature, return its outer XML and append it to the caller's document in place.
 * Failures never throw out of the signing or verifying methods: they return false with the
 * exception message in the ref message parameter.
 */
using System;
using System.Deployment.Internal.CodeSigning;
using System.Security;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography.X509Certificates;
using System.Xml;


/// <summary>
/// Stateless apart from the public Algorithm256Added flag shared by every method that signs or
/// verifies.
/// </summary>
public static class ClassMMXMLUtil
{
    /// <summary>
    /// CryptoAPI provider types for CspParameters: the full-RSA type opens the token key container
    /// in SessaoA3, the AES-capable type hosts the in-memory key copy used for SHA-256 XML signing.
    /// </summary>
    private const int PROV_RSA_FULL = 1;
    private const int PROV_RSA_AES = 24;

    /// <summary>
    /// Searches a store the caller has already opened and returns the store's own instance of the
    /// first certificate whose serial string matches exactly (case-sensitive, no trimming), or null
    /// when none does.
    /// </summary>
    public static X509Certificate2 SerialNumberToCertificate(X509Store aStore, string aSerialNumber)
    {
        X509Certificate2Collection lCertCollec = aStore.Certificates;
        // Recupera o certificado selecionado pelo número de série
        foreach (X509Certificate2 lCert in lCertCollec)
        {
            if (lCert.SerialNumber == aSerialNumber)
            {
                //Certificado encontrado
                return lCert;
            }
        }
        return null;
    }

    /// <summary>
    /// Opens the current user's "My" store itself and closes it in finally whatever happens,
    /// returning a new X509Certificate2 built from the match, or null when no serial matches.
    /// </summary>
    public static X509Certificate2 SerialNumberToCertificate(string aSerialNumber)
    {
        X509Certificate2 vCert = null;
        X509Store vStore = new X509Store("My", StoreLocation.CurrentUser);
        vStore.Open(OpenFlags.ReadWrite);
        try
        {
            X509Certificate2Collection lCertCollec = vStore.Certificates;
            foreach (X509Certificate2 lCert in lCertCollec)
            {
                if (lCert.SerialNumber == aSerialNumber)
                {
                    // The loop has no break, so when several certificates share the serial the
                    // last one enumerated wins, unlike the first-match overload above.
                    vCert = new X509Certificate2(lCert);
                }
            }
        }
        finally
        {
            vStore.Close();
        }
        return vCert;
    }

    /// <summary>
    /// Produces one CRLF-terminated line per certificate: serial, subject, issuer, version,
    /// not-before and not-after as dd/MM/yyyy, each in single quotes and comma-separated; an empty
    /// store yields "".
    /// </summary>
    public static string MyCertificatesToString()
    {
        string retorno = "";
        X509Store vStore = new X509Store("My", StoreLocation.CurrentUser);
        vStore.Open(OpenFlags.ReadOnly);
        try
        {
            X509Certificate2Collection lCertCollec = vStore.Certificates;
            foreach ( X509Certificate2 lCert in lCertCollec)
            {
                retorno = retorno +  "'" + lCert.SerialNumber + "','" + lCert.Subject + "','" + lCert.Issuer + "','" + lCert.Version.ToString() + "','" + lCert.NotBefore.ToString("dd/MM/yyyy") + "','" + lCert.NotAfter.ToString("dd/MM/yyyy") + "'\r\n";
            }
        }
        finally
        {
            vStore.Close();
        }
        return retorno;
    }

    public static bool Algorithm256Added = false;
    /// <summary>
    /// Maps the rsa-sha256 URI to RSAPKCS1SHA256SignatureDescription so SignedXml can create a
    /// SHA-256 signature description; the flag makes later calls no-ops unless something resets it.
    /// </summary>
    public static void CryptoConfigAddAlgorithm256()
    {
        if (!Algorithm256Added)
        {
            CryptoConfig.AddAlgorithm(typeof(RSAPKCS1SHA256SignatureDescription), "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256");
            Algorithm256Added = true;
        }
    }

    /// <summary>
    /// Signs aTargetTagName's first element (or the root) with aCertificate, choosing among a token
    /// key opened with aPwd (aA3), an exported SHA-256 key copy, or the certificate's own private
    /// key. On success it returns true, puts the signature XML in aXmlSignature and appends it to
    /// aXmlDoc; on failure it returns false with the exception text in aMensagem.
    /// </summary>
    public static bool SignXmlDocument(XmlDocument aXmlDoc,X509Certificate2 aCertificate,ref string aMensagem,ref string aXmlSignature,bool aSha256 = true,string aUri = "", bool aA3 = false, string aPwd = "", string aProviderName = "", bool aGerarX509Data = false, string aTargetTagName = "")
    {
        // These locals are captured and assigned by the local function SessaoA3, so it can only
        // run after vSignedXml is constructed below.
        SignedXml vSignedXml = null;
        RSACryptoServiceProvider vKey = null;
        CspParameters vCspParameters = null;

        try
        {
            // Cleared first so that a failure at any later step leaves the caller with "" rather
            // than a stale signature.
            aXmlSignature = "";
            CryptoConfigAddAlgorithm256();
            //
            XmlElement vXmlDocElement = null;
            // GetElementsByTagName matches in document order; when nothing matches, the indexer
            // yields null, so vXmlDocElement stays null and the root is used instead.
            if (!(string.IsNullOrWhiteSpace(aTargetTagName)))
            {
                XmlNodeList lXmlNodeList;
                lXmlNodeList = aXmlDoc.GetElementsByTagName(aTargetTagName);
                if (lXmlNodeList != null)
                {
                    vXmlDocElement = (XmlElement)lXmlNodeList[0];
                }
            }
            if (vXmlDocElement == null)
            {
                vXmlDocElement = aXmlDoc.DocumentElement;
            }
            else
            {
                // Set on the success path too, so a successful call can still return a non-empty
                // aMensagem.
                aMensagem = "Utilizado Tag " + aTargetTagName;
            }

            vSignedXml = new SignedXml(vXmlDocElement);
            Reference vReference = new Reference();
            // Short-circuit: SessaoA3 only runs when aA3 is set, and when it succeeds the
            // SigningKey is already the token key, so the branches below skip assigning a software
            // key; when it fails they fall back to the certificate key.
            Boolean A3Key = aA3 && SessaoA3();



            if (aSha256)
            {
                if (!A3Key)
                {
                    // Copies the private key (public and private parts) into a non-persisted
                    // AES-capable provider so SHA-256 signing does not depend on the type of the
                    // provider holding the original key; if export or import throws, as with a
                    // non-exportable key, the catch uses the certificate's key directly.
                    try
                    {
                        // http://msdn.microsoft.com/en-us/library/dn451979.aspx
                        // solucionado isso: http://social.msdn.microsoft.com/Forums/en-US/d8363dcd-765b-40e8-9c58-08e4a8be7161/signedxml-error-invalidoperationexception-invalid-provider-type-specified

                        string xmlKey = aCertificate.PrivateKey.ToXmlString(true);
                        // create a new key to sign the XML
                        vKey = new RSACryptoServiceProvider(new CspParameters(PROV_RSA_AES));
                        // no persistance
                        vKey.PersistKeyInCsp = false;
                        // load  key (public and private)
                        vKey.FromXmlString(xmlKey);
                        // put the key in the signing portion
                        vSignedXml.SigningKey = vKey;
                        //
                    }
                    catch
                    {
                        vSignedXml.SigningKey = aCertificate.PrivateKey;
                    }
                }
                vSignedXml.SignedInfo.SignatureMethod = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";
                vReference.DigestMethod = "http://www.w3.org/2001/04/xmlenc#sha256";
            }
            else
            {
                // SHA1
                if (!A3Key)
                {
                    vSignedXml.SigningKey = aCertificate.PrivateKey;
                }
                vSignedXml.SignedInfo.SignatureMethod = "http://www.w3.org/2000/09/xmldsig#rsa-sha1";
                vReference.DigestMethod = "http://www.w3.org/2000/09/xmldsig#sha1";
            }
            //Identifying the information to sign: when we invoke the method ComputeSignature, we need to tell SignedXml what to sign within the document.

            //The first step is defining the reference to the specific information. 

            vReference.Uri = aUri;
            // we are signing the XML document within the XmlDocument so we need to apply the enveloped signature to the document in order to remove the signature from the document before digest evaluations. 
            XmlDsigEnvelopedSignatureTransform vEnv = new XmlDsigEnvelopedSignatureTransform();
            // Transform order matters: the enveloped-signature transform is listed first so the
            // Signature element is excluded before the digest is computed.
            vEnv.Algorithm = "http://www.w3.org/2000/09/xmldsig#enveloped-signature";
            vReference.AddTransform(vEnv);
            // This second object's Algorithm is set to the inclusive C14N URI, so the emitted
            // Transforms element lists enveloped-signature followed by C14N.
            vEnv = new XmlDsigEnvelopedSignatureTransform();   // atributo URI colocado na tag infNFe está sendo utilizado o C14N
            vEnv.Algorithm = "http://www.w3.org/TR/2001/REC-xml-c14n-20010315";
            vReference.AddTransform(vEnv);

            vSignedXml.AddReference(vReference);
            // COLOCA INFORMAÇÕES DE CERTIFICADO
            if (aGerarX509Data)
            {
                // We also should provide information about the key in order to validate the signature. In this case, we will include the entire certificate
                // the certificate contains the public key. We could include only the key including KeyValue but the certificate is a better choice because it contains more
                // information about the issuer of the certificate, the owner and also allows to verify the revocation status from the issuer
                // thanks to the double encryption process presented in the public key cryptography.
                //
                KeyInfo vKeyInfo = new KeyInfo();
                // Embeds the signer certificate as X509Data; without it a verifier has to supply
                // the certificate itself, as CheckSignSha256XmlDocument does.
                vKeyInfo.AddClause(new KeyInfoX509Data(aCertificate));
                vSignedXml.KeyInfo = vKeyInfo;
            }

            vSignedXml.ComputeSignature();
            // GetXml returns an element owned by another document, which is why it is imported
            // before being appended below.
            XmlElement vXmlDigSig = vSignedXml.GetXml();
            aXmlSignature = vXmlDigSig.OuterXml;


            // Reference comparison: signing the root appends Signature as the root's last child;
            // signing an inner tag appends it after that tag under its parent, e.g. target infNFe
            // under NFe gives NFe containing infNFe then Signature.
            if (vXmlDocElement == aXmlDoc.DocumentElement)
            {
                aXmlDoc.DocumentElement.AppendChild(aXmlDoc.ImportNode(vXmlDigSig, true));
            }
            else
            {
                vXmlDocElement.ParentNode.AppendChild(aXmlDoc.ImportNode(vXmlDigSig, true));
            }
            //
            return true;
        }
        catch (Exception vEx)
        {
            aMensagem = vEx.Message; 
            return false;
        }

        // Opens the certificate's existing key container through aProviderName with aPwd supplied
        // as KeyPassword, and installs that key as SigningKey; returns false when the private key
        // is not an RSACryptoServiceProvider or when opening throws.
        bool SessaoA3()
        {
            bool Result = false;
            SecureString vPwd = new SecureString();

            try
            {
                RSACryptoServiceProvider lPrivateKeyRSA = aCertificate.PrivateKey as RSACryptoServiceProvider;

                if (lPrivateKeyRSA == null)
                {
                    return false;
                }

                //Adiciona a senha
                foreach (char c in aPwd)
                    vPwd.AppendChar(c);

                // Reuses the container name of the certificate's key, so the handle refers to the
                // same key on the token rather than to a new one.
                vCspParameters = new CspParameters(PROV_RSA_FULL, aProviderName, lPrivateKeyRSA.CspKeyContainerInfo.KeyContainerName, new CryptoKeySecurity(), vPwd);

                vKey = new RSACryptoServiceProvider(vCspParameters);
                vSignedXml.SigningKey = vKey;
                Result = true;
            }
            catch
            {
                Result = false;
            }

            finally
            {
                // Disposed only after the RSACryptoServiceProvider constructor has consumed the
                // password.
                vPwd.Dispose();
            }

            return Result;
        }
    }


    /// <summary>
    /// Same target selection, transforms and placement as SignXmlDocument, but always signs with
    /// GetRSAPrivateKey (no token PIN path, no SHA-256 key export) and leaves aMensagem untouched
    /// on success. If the certificate has no RSA private key, SigningKey is null, ComputeSignature
    /// throws, and the catch returns false.
    /// </summary>
    public static bool SignXmlDocument1(XmlDocument aXmlDoc, X509Certificate2 aCertificate, ref string aMensagem, ref string aXmlSignature, string aUri = "", bool aGerarX509Data = false, string aTargetTagName = "",bool aSHA256 = true)
    {
        try
        {
            aXmlSignature = "";
            CryptoConfigAddAlgorithm256();
            //
            XmlElement vXmlDocElement = null;
            if (!(string.IsNullOrWhiteSpace(aTargetTagName)))
            {
                XmlNodeList lXmlNodeList;
                lXmlNodeList = aXmlDoc.GetElementsByTagName(aTargetTagName);
                if (lXmlNodeList != null)
                {
                    vXmlDocElement = (XmlElement)lXmlNodeList[0];
                }
            }
            if (vXmlDocElement == null)
            {
                vXmlDocElement = aXmlDoc.DocumentElement;
            }
            //
            SignedXml vSignedXml = new SignedXml(vXmlDocElement);
            //
            RSA vRSAKey = aCertificate.GetRSAPrivateKey();
            //
            vSignedXml.SigningKey = vRSAKey;
            //
            if (aSHA256)
            {
                vSignedXml.SignedInfo.SignatureMethod = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";
            }
            else
            {
                vSignedXml.SignedInfo.SignatureMethod = "http://www.w3.org/2000/09/xmldsig#rsa-sha1";
            }
            //

            Reference vReference = new Reference();
            //Identifying the information to sign: when we invoke the method ComputeSignature, we need to tell SignedXml what to sign within the document.

            //The first step is defining the reference to the specific information. 
            if (aSHA256)
            {
                vReference.DigestMethod = "http://www.w3.org/2001/04/xmlenc#sha256";
            }
            else
            {
                vReference.DigestMethod = "http://www.w3.org/2000/09/xmldsig#sha1";
            }
            //
            vReference.Uri = aUri;
            
            // Enveloped-signature first, then inclusive C14N, so the Signature is removed before
            // canonicalization and digesting.
            vReference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            vReference.AddTransform(new XmlDsigC14NTransform());


            vSignedXml.AddReference(vReference);
            // COLOCA INFORMAÇÕES DE CERTIFICADO
            if (aGerarX509Data)
            {
                //  We also should provide information about the key in order to validate the signature. In this case, we will include the entire certificate
                // the certificate contains the public key. We could include only the key including KeyValue but the certificate is a better choice because it contains more
                // information about the issuer of the certificate, the owner and also allows to verify the revocation status from the issuer
                // thanks to the double encryption process presented in the public key cryptography.
                //
                KeyInfo vKeyInfo = new KeyInfo();
                vKeyInfo.AddClause(new KeyInfoX509Data(aCertificate));
                vSignedXml.KeyInfo = vKeyInfo;
            }

            vSignedXml.ComputeSignature();
            XmlElement vXmlDigSig = vSignedXml.GetXml();
            aXmlSignature = vXmlDigSig.OuterXml;

            //
            if (vXmlDocElement == aXmlDoc.DocumentElement)
            {
                aXmlDoc.DocumentElement.AppendChild(aXmlDoc.ImportNode(vXmlDigSig, true));
            }
            else
            {
                vXmlDocElement.ParentNode.AppendChild(aXmlDoc.ImportNode(vXmlDigSig, true));
            }
            //
            return true;
        }
        catch (Exception vEx)
        {
            aMensagem = vEx.Message;
            return false;
        }
    }


    /// <summary>
    /// Verifies the first element whose qualified name is exactly "Signature" (a prefixed
    /// ds:Signature does not match), using whatever SignatureMethod that element declares. With no
    /// such element the indexer yields null, LoadXml throws, and the catch returns false with the
    /// message.
    /// </summary>
    public static bool CheckSignSha256XmlDocument(XmlDocument aXmlDoc, X509Certificate2 aCertificate,ref string aMensagem)
    {
        SignedXml vSignedXml;
        bool vRetorno = false;
        try
        {
            CryptoConfigAddAlgorithm256();
            //
            // Create a new SignedXml object and pass it
            // the XML document class.
            vSignedXml = new SignedXml(aXmlDoc);
            // Find the "Signature" node and create a new
            // XmlNodeList object.
            XmlNodeList vNodeList = aXmlDoc.GetElementsByTagName("Signature");
            if (vNodeList != null)
            {
                vSignedXml.LoadXml((XmlElement)vNodeList[0]);
                // The true argument checks the signature against the certificate's public key
                // only; chain trust and validity dates are not evaluated.
                vRetorno = vSignedXml.CheckSignature(aCertificate, true);
            }
            return vRetorno;
        }
        catch (Exception vEx)
        {
            aMensagem = vEx.Message;
            return false;
        }
    }

    /// <summary>
    /// Builds a CMS SignedCms over aDataToSign and returns its DER encoding as base64 in
    /// aSignature. With aDetached the content is left out, so a verifier needs the original bytes,
    /// as in SignVerify. The digest note is appended to aMensagem even on success, so callers
    /// should clear it first; a failure replaces it with the exception text.
    /// </summary>
    public static bool SignData(byte[] aDataToSign,X509Certificate2 aCertificate,ref string aMensagem,ref string aSignature,bool aSha256 = true,bool aDetached = true,bool aSigningTime = false)
    {
        try
        {
            aSignature = "";
            CryptoConfigAddAlgorithm256();
            //
            string oidSha1 = "1.3.14.3.2.26";
            //    https://tools.ietf.org/html/rfc4055
            //   http://www.oid-info.com/get/2.16.840.1.101.3.4.2.1    formato
            // 
            string oidSha256 = "2.16.840.1.101.3.4.2.1";
            ContentInfo vContInfo = new ContentInfo(aDataToSign);
            CmsSigner vCmsSigner = new CmsSigner(aCertificate);
            // Includes the signer's certificate chain in the message but omits the root.
            vCmsSigner.IncludeOption = X509IncludeOption.ExcludeRoot;
            //
            if (aSha256)
            {
                vCmsSigner.DigestAlgorithm = new Oid(oidSha256);
                aMensagem = (aMensagem + "DigestAlgorithm = SHA256");
            }
            else
            {
                vCmsSigner.DigestAlgorithm = new Oid(oidSha1);
                aMensagem = (aMensagem + "DigestAlgorithm = SHA1");
            }
            // Adds a signed signing-time attribute carrying the current time when requested;
            // otherwise no signed attributes are added here.
            if (aSigningTime) vCmsSigner.SignedAttributes.Add(new Pkcs9SigningTime());

            var vSignedCms = new SignedCms(vContInfo, aDetached);
            vSignedCms.ComputeSignature(vCmsSigner);

            byte[] vSignBuffer = vSignedCms.Encode();
            aSignature = Convert.ToBase64String(vSignBuffer);
            return true;
        }
        catch (Exception vEx)
        {
            aMensagem = vEx.Message;
            return false;
        }
    }


    /// <summary>
    /// Treats aSignature as a detached CMS signature over aContent; Decode or CheckSignature throws
    /// on malformed data or a content/signature mismatch, which becomes false. CheckSignature(true)
    /// verifies the signature only, not the signer's chain, and aMensagem is untouched on success.
    /// </summary>
    public static bool SignVerify(byte[] aContent, byte[] aSignature, ref string aMensagem)
    {
        try
        {
            CryptoConfigAddAlgorithm256();
            //
            var vContInfo = new ContentInfo(aContent);
            var vSignedCms = new SignedCms(vContInfo, true);
            vSignedCms.Decode(aSignature);
            vSignedCms.CheckSignature(true);
            return true;
        }
        catch (Exception vEx)
        {
            aMensagem = vEx.Message;
            return false;
        }
    }
}
