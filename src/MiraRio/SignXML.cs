/*
 * Holds, per handle, the inputs and results for signing an XML document, checking a signed XML
 * document, and signing or verifying raw data, and exposes them to the host through integer
 * handles just as the HTTP bridge does. Each operation on MMSignXML opens the current user's "My"
 * certificate store and finds the certificate named by CertificateNumber through
 * ClassMMXMLUtil.SerialNumberToCertificate. It then delegates the cryptographic work to
 * ClassMMXMLUtil and closes the store. Results come back as a boolean plus message and output
 * string fields, with any exception turned into the message. The host must set the input fields,
 * call an operation, then read the outputs from the same handle.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Xml;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography;
using System.Threading;
using System.Runtime.InteropServices;

namespace MiraRio
{
    public class MMSignXML
    {
        /// <summary>
        /// Input document, either as XML text or as Base64 when XmlToSignInBase64 is true.
        /// GetXmlToSign is the only place that resolves which.
        /// </summary>
        public String XmlToSign = String.Empty;
        /// <summary>
        /// Lookup key passed to SerialNumberToCertificate. A null result from that lookup makes
        /// every operation except SignVerify fail with a not-found message that includes this
        /// value.
        /// </summary>
        public String CertificateNumber = String.Empty;
        /// <summary>
        /// Passed unchanged to the XML signer.
        /// </summary>
        public String URI = String.Empty;
        /// <summary>
        /// Passed to the XML signer and to SignData. It defaults to true, although the handle
        /// getter returns false for an unknown handle.
        /// </summary>
        public Boolean SHA256 = true;
        public Boolean A3 = false;
        public String ProviderName = String.Empty;
        public String PassWord = String.Empty;
        /// <summary>
        /// True returns the whole document from InnerXml, including any declaration left in it.
        /// False returns only the root element's OuterXml, which never contains the declaration.
        /// </summary>
        public Boolean XmlDocumentOuterXml = false;
        /// <summary>
        /// Passed unchanged to the XML signer.
        /// </summary>
        public Boolean GerarX509Data = false;
        /// <summary>
        /// Has a visible effect only when XmlDocumentOuterXml is true, because the root element's
        /// markup never includes the declaration.
        /// </summary>
        public Boolean RemoverXmlDeclaration = false;
        public Boolean XmlToSignInBase64 = false;
        /// <summary>
        /// Passed unchanged to the XML signer.
        /// </summary>
        public String TargetTagName = String.Empty;
        /// <summary>
        /// Base64 of the raw bytes to sign or verify. Convert.FromBase64String throws
        /// FormatException on invalid text, which the operations catch and report as a message; an
        /// empty string decodes to an empty array.
        /// </summary>
        public String SignDataTo = String.Empty;
        /// <summary>
        /// Defaults to true and is passed to ClassMMXMLUtil.SignData together with
        /// SignDataSigningTime.
        /// </summary>
        public Boolean SignDataDetached = true;
        public Boolean SignDataSigningTime = false;

        /// <summary>
        /// Shared by SignXml and CheckSignSha256Xml; each clears it at the start, so it always
        /// describes the latest of the two calls.
        /// </summary>
        public String SignXmlMessage = String.Empty;
        /// <summary>
        /// Filled by the XML signer through ref. SignXml does not reset it before the call, so it
        /// keeps its previous value unless the helper assigns it.
        /// </summary>
        public String XmlSignature = String.Empty;
        public String XmlSigned = String.Empty;
        /// <summary>
        /// Cleared at the start of SignData but not of SignVerify, and written by both.
        /// </summary>
        public String SignDataMessage = String.Empty;
        /// <summary>
        /// Output of SignData as Base64, and also the signature input to SignVerify, which is why
        /// the handle class exposes a setter for it.
        /// </summary>
        public String SignDataSigned = String.Empty;

        public MMSignXML() {}

        /// <summary>
        /// Returns the document text to parse: the decoded form of XmlToSign when XmlToSignInBase64
        /// is set, otherwise the field as it stands.
        /// </summary>
        public String GetXmlToSign()
        {
            if (XmlToSignInBase64)
            {
                return MiraRioUtils.Base64Decode(XmlToSign);
            }
            else
            {
                return XmlToSign;
            }
        }

        /// <summary>
        /// Returns true only when the certificate is found and the XML signer succeeds: SignXmlDocument
        /// with the token fields when A3 is set, else SignXmlDocument1. XmlSigned is set only on that
        /// path and stays empty on every failure.
        /// </summary>
        public Boolean SignXml()
        {

            try
            {
                SignXmlMessage = "";
                XmlSigned = "";

                XmlDocument lXmlToSign = new XmlDocument();
                // Keeps whitespace nodes when loading, so they stay part of the content that the
                // XML signature covers.
                lXmlToSign.PreserveWhitespace = true;
                // Malformed XML makes LoadXml throw an XmlException, which the outer catch turns
                // into SignXmlMessage.
                lXmlToSign.LoadXml(GetXmlToSign());

                // To call the sign method, get the X509 certificate from the Store.
                X509Store lStore = new X509Store("My", StoreLocation.CurrentUser);
                lStore.Open(OpenFlags.ReadWrite);
                try
                {
                    // Null means no matching certificate in the store; the finally block still
                    // closes the store on this early return.
                    X509Certificate2 lCertificadoDigital = ClassMMXMLUtil.SerialNumberToCertificate(lStore, CertificateNumber);
                    if (lCertificadoDigital == null)
                    {
                        SignXmlMessage = "Certificado (" + CertificateNumber + ") não encontrado.";
                        return false;
                    }

                    // The helper receives the loaded document itself, and that same document is
                    // serialized afterwards, so XmlSigned reflects whatever the helper changed in
                    // it. On false, the message is whatever the helper left in SignXmlMessage.
                    if (A3)
                    {
                        if (!ClassMMXMLUtil.SignXmlDocument(lXmlToSign, lCertificadoDigital, ref SignXmlMessage, ref XmlSignature, SHA256, URI, A3, PassWord, ProviderName, GerarX509Data, TargetTagName))
                            return false;
                    }
                    else if (!ClassMMXMLUtil.SignXmlDocument1(lXmlToSign, lCertificadoDigital, ref SignXmlMessage, ref XmlSignature, URI, GerarX509Data, TargetTagName, SHA256))
                        return false;


                    if (RemoverXmlDeclaration)
                    {
                        // Only a declaration that is the first child is removed, which is where
                        // XML allows one.
                        if (lXmlToSign.FirstChild is XmlDeclaration)
                        {
                            lXmlToSign.RemoveChild(lXmlToSign.FirstChild);
                        }
                    }

                    if (XmlDocumentOuterXml)
                    {
                        // XmlDocument.InnerXml is the markup of every child node of the document,
                        // so it includes the declaration if one was kept.
                        XmlSigned = lXmlToSign.InnerXml;
                    }
                    else
                    {
                        XmlSigned = lXmlToSign.DocumentElement.OuterXml;
                    }

                }

                finally
                {
                    // Runs on every exit from the inner block, including the early returns and
                    // exceptions, so the store is closed before the catch below sees an exception.
                    lStore.Close();
                }
                return true;

            }
            catch (Exception e)
            {
                // Catches failures from loading the XML, opening the store, the lookup and the
                // helper alike, so the host only ever sees false plus a message.
                SignXmlMessage = "Erro não esperado : " +  e.Message;
                return false;
            }
        }

        /// <summary>
        /// Loads and looks up exactly as SignXml does, then returns
        /// ClassMMXMLUtil.CheckSignSha256XmlDocument's result. It leaves XmlSigned and XmlSignature
        /// untouched.
        /// </summary>
        public Boolean CheckSignSha256Xml()
        {
            try
            {
                SignXmlMessage = "";

                XmlDocument lXmlToSign = new XmlDocument();
                lXmlToSign.PreserveWhitespace = true;
                // The document is decoded and parsed the same way as for signing, including the
                // Base64 option and whitespace preservation.
                lXmlToSign.LoadXml(GetXmlToSign());

                // To call the sign method, get the X509 certificate from the Store.
                X509Store lStore = new X509Store("My", StoreLocation.CurrentUser);
                lStore.Open(OpenFlags.ReadWrite);
                try
                {
                    X509Certificate2 lCertificadoDigital = ClassMMXMLUtil.SerialNumberToCertificate(lStore, CertificateNumber);
                    if (lCertificadoDigital == null)
                    {
                        SignXmlMessage = "Certificado (" + CertificateNumber + ") não encontrado.";
                        return false;
                    }
                    // The finally block below still closes the store after this return value has
                    // been computed.
                    return ClassMMXMLUtil.CheckSignSha256XmlDocument(lXmlToSign, lCertificadoDigital, ref SignXmlMessage);
                }

                finally
                {
                    lStore.Close();
                }

            }
            catch (Exception e)
            {
                SignXmlMessage = "Erro não esperado : " +  e.Message;
                return false;
            }
        }

        /// <summary>
        /// The certificate is looked up before SignDataTo is decoded, so a missing certificate is
        /// reported even when the data is not valid Base64. SignDataSigned is filled only when the
        /// helper succeeds.
        /// </summary>
        public Boolean SignData()
        {
            try
            {
                SignDataMessage = "";
                SignDataSigned = "";

                X509Store lStore = new X509Store("My", StoreLocation.CurrentUser);
                lStore.Open(OpenFlags.ReadWrite);
                try
                {
                    X509Certificate2 lCertificadoDigital = ClassMMXMLUtil.SerialNumberToCertificate(lStore, CertificateNumber);
                    if (lCertificadoDigital == null)
                    {
                        SignDataMessage = "Certificado (" + CertificateNumber + ") não encontrado.";
                        return false;
                    }
                    // Decoded inside the try, so invalid Base64 throws after the store is open;
                    // the finally block closes it and the catch sets SignDataMessage.
                    Byte[] lDataTo = Convert.FromBase64String(SignDataTo);
                    // SHA256, SignDataDetached and SignDataSigningTime are passed through, and the
                    // helper writes the result and any message through its ref parameters.
                    if (!ClassMMXMLUtil.SignData(lDataTo, lCertificadoDigital, ref SignDataMessage, ref SignDataSigned, SHA256, SignDataDetached, SignDataSigningTime))
                        return false;
                }
                finally
                {
                    lStore.Close();
                }
                return true;

            }
            catch (Exception e)
            {
                SignDataMessage = "Erro não esperado : " + e.Message;
                return false;
            }
        }

        /// <summary>
        /// Needs no certificate lookup or store: only the data and signature blobs go to
        /// ClassMMXMLUtil.SignVerify, which writes its message through ref.
        /// </summary>
        public Boolean SignVerify()
        {
            try
            {
                
                // Both inputs must be Base64. If SignDataSigned came from a detached SignData
                // call, SignDataTo must hold the same data that was signed.
                Byte[] lDataTo = Convert.FromBase64String(SignDataTo);
                Byte[] lDataSigned = Convert.FromBase64String(SignDataSigned);

                if (!ClassMMXMLUtil.SignVerify(lDataTo, lDataSigned, ref SignDataMessage))
                    return false;
                return true;

            }
            catch (Exception e)
            {
                SignDataMessage = "Erro não esperado : " + e.Message;
                return false;
            }
        }
    }

    /// <summary>
    /// Same handle scheme as ServidorMMHttpClient, but with its own counter and table, so handle 1
    /// here and handle 1 there name unrelated objects.
    /// </summary>
    public static class ServidorMMSignXML
    {
        // dictionary of objects
        private static ConcurrentDictionary<Int32, MMSignXML> MMSignXMLDic = new ConcurrentDictionary<Int32, MMSignXML>();
        private static Int32 handleCounter = 0;

        private static Object Sync = new Object();

        public static Int32 MMSignXMLNew()
        {
            Int32 lHandle;
            System.Threading.Monitor.Enter(Sync);
            handleCounter++;
            lHandle = handleCounter;
            MMSignXMLDic.TryAdd(lHandle, new MMSignXML());
            System.Threading.Monitor.Exit(Sync);
            return lHandle;
        }

        public static void MMSignXMLFree(Int32 aHandle)
        {
            System.Threading.Monitor.Enter(Sync);
            MMSignXMLDic.TryRemove(aHandle, out _);
            System.Threading.Monitor.Exit(Sync);
        }

        /// <summary>
        /// Returns the stored text as given, still in Base64 when XmlToSignInBase64 is set, not the
        /// decoded form that GetXmlToSign produces.
        /// </summary>
        public static void MMSignXMLGetXmlToSign(Int32 aHandle, [MarshalAs(UnmanagedType.BStr)] out String r)
        {
            MMSignXML lObj;
            if (!(MMSignXMLDic.TryGetValue(aHandle, out lObj)))
                r = "";
            else
                r = lObj.XmlToSign;

        }

        public static void MMSignXMLSetXmlToSign(Int32 aHandle, [MarshalAs(UnmanagedType.BStr)] String aValue)
        {
            MMSignXML lObj;
            if (MMSignXMLDic.TryGetValue(aHandle, out lObj))
                lObj.XmlToSign = aValue;
        }

        public static void MMSignXMLGetCertificateNumber(Int32 aHandle, [MarshalAs(UnmanagedType.BStr)] out String r)
        {
            MMSignXML lObj;
            if (!(MMSignXMLDic.TryGetValue(aHandle, out lObj)))
                r = "";
            else
                r = lObj.CertificateNumber;

        }

        public static void MMSignXMLSetCertificateNumber(Int32 aHandle, [MarshalAs(UnmanagedType.BStr)] String aValue)
        {
            MMSignXML lObj;
            if (MMSignXMLDic.TryGetValue(aHandle, out lObj))
                lObj.CertificateNumber = aValue;
        }

        public static void MMSignXMLGetURI(Int32 aHandle, [MarshalAs(UnmanagedType.BStr)] out String r)
        {
            MMSignXML lObj;
            if (!(MMSignXMLDic.TryGetValue(aHandle, out lObj)))
                r = "";
            else
                r = lObj.URI;

        }

        public static void MMSignXMLSetURI(Int32 aHandle, [MarshalAs(UnmanagedType.BStr)] String aValue)
        {
            MMSignXML lObj;
            if (MMSignXMLDic.TryGetValue(aHandle, out lObj))
                lObj.URI = aValue;
        }

        /// <summary>
        /// For an unknown handle this returns false, even though a new MMSignXML starts with SHA256
        /// set to true.
        /// </summary>
        public static Boolean MMSignXMLGetSHA256(Int32 aHandle)
        {
            MMSignXML lObj;
            if (!(MMSignXMLDic.TryGetValue(aHandle, out lObj)))
                return false;
            else
                return lObj.SHA256;

        }

        public static void MMSignXMLSetSHA256(Int32 aHandle, Boolean aValue)
        {
            MMSignXML lObj;
            if (MMSignXMLDic.TryGetValue(aHandle, out lObj))
                lObj.SHA256 = aValue;
        }

        public static Boolean MMSignXMLGetA3(Int32 aHandle)
        {
            MMSignXML lObj;
            if (!(MMSignXMLDic.TryGetValue(aHandle, out lObj)))
                return false;
            else
                return lObj.A3;

        }

        public static void MMSignXMLSetA3(Int32 aHandle, Boolean aValue)
        {
            MMSignXML lObj;
            if (MMSignXMLDic.TryGetValue(aHandle, out lObj))
                lObj.A3 = aValue;
        }


        public static void MMSignXMLGetProviderName(Int32 aHandle, [MarshalAs(UnmanagedType.BStr)] out String r)
        {
            MMSignXML lObj;
            if (!(MMSignXMLDic.TryGetValue(aHandle, out lObj)))
                r = "";
            else
                r = lObj.ProviderName;

        }

        public static void MMSignXMLSetProviderName(Int32 aHandle, [MarshalAs(UnmanagedType.BStr)] String aValue)
        {
            MMSignXML lObj;
            if (MMSignXMLDic.TryGetValue(aHandle, out lObj))
                lObj.ProviderName = aValue;
        }

        public static void MMSignXMLGetPassWord(Int32 aHandle, [MarshalAs(UnmanagedType.BStr)] out String r)
        {
            MMSignXML lObj;
            if (!(MMSignXMLDic.TryGetValue(aHandle, out lObj)))
                r = "";
            else
                r = lObj.PassWord;

        }

        public static void MMSignXMLSetPassWord(Int32 aHandle, [MarshalAs(UnmanagedType.BStr)] String aValue)
        {
            MMSignXML lObj;
            if (MMSignXMLDic.TryGetValue(aHandle, out lObj))
                lObj.PassWord = aValue;
        }

        public static void MMSignXMLGetTargetTagName(Int32 aHandle, [MarshalAs(UnmanagedType.BStr)] out String r)
        {
            MMSignXML lObj;
            if (!(MMSignXMLDic.TryGetValue(aHandle, out lObj)))
                r = "";
            else
                r = lObj.TargetTagName;
        }

        public static void MMSignXMLSetTargetTagName(Int32 aHandle, [MarshalAs(UnmanagedType.BStr)] String aValue)
        {
            MMSignXML lObj;
            if (MMSignXMLDic.TryGetValue(aHandle, out lObj))
                lObj.TargetTagName = aValue;
        }

        public static Boolean MMSignXMLGetXmlDocumentOuterXml(Int32 aHandle)
        {
            MMSignXML lObj;
            if (!(MMSignXMLDic.TryGetValue(aHandle, out lObj)))
                return false;
            else
                return lObj.XmlDocumentOuterXml;

        }

        public static void MMSignXMLSetXmlDocumentOuterXml(Int32 aHandle, Boolean aValue)
        {
            MMSignXML lObj;
            if (MMSignXMLDic.TryGetValue(aHandle, out lObj))
                lObj.XmlDocumentOuterXml = aValue;
        }

        public static Boolean MMSignXMLGetGerarX509Data(Int32 aHandle)
        {
            MMSignXML lObj;
            if (!(MMSignXMLDic.TryGetValue(aHandle, out lObj)))
                return false;
            else
                return lObj.GerarX509Data;

        }

        public static void MMSignXMLSetGerarX509Data(Int32 aHandle, Boolean aValue)
        {
            MMSignXML lObj;
            if (MMSignXMLDic.TryGetValue(aHandle, out lObj))
                lObj.GerarX509Data = aValue;
        }

        public static Boolean MMSignXMLGetRemoverXmlDeclaration(Int32 aHandle)
        {
            MMSignXML lObj;
            if (!(MMSignXMLDic.TryGetValue(aHandle, out lObj)))
                return false;
            else
                return lObj.RemoverXmlDeclaration;

        }

        public static void MMSignXMLSetRemoverXmlDeclaration(Int32 aHandle, Boolean aValue)
        {
            MMSignXML lObj;
            if (MMSignXMLDic.TryGetValue(aHandle, out lObj))
                lObj.RemoverXmlDeclaration = aValue;
        }

        public static Boolean MMSignXMLGetXmlToSignInBase64(Int32 aHandle)
        {
            MMSignXML lObj;
            if (!(MMSignXMLDic.TryGetValue(aHandle, out lObj)))
                return false;
            else
                return lObj.XmlToSignInBase64;

        }

        public static void MMSignXMLSetXmlToSignInBase64(Int32 aHandle, Boolean aValue)
        {
            MMSignXML lObj;
            if (MMSignXMLDic.TryGetValue(aHandle, out lObj))
                lObj.XmlToSignInBase64 = aValue;
        }


        /// <summary>
        /// Message from the last SignXml or CheckSignSha256Xml call on this handle; empty for an
        /// unknown handle.
        /// </summary>
        public static void MMSignXMLGetSignXmlMessage(Int32 aHandle, [MarshalAs(UnmanagedType.BStr)] out String r)
        {
            MMSignXML lObj;
            if (!(MMSignXMLDic.TryGetValue(aHandle, out lObj)))
                r = "";
            else
                r = lObj.SignXmlMessage;

        }

        /// <summary>
        /// Empty for an unknown handle and after any failed SignXml.
        /// </summary>
        public static void MMSignXMLGetXmlSigned(Int32 aHandle, [MarshalAs(UnmanagedType.BStr)] out String r)
        {
            MMSignXML lObj;
            if (!(MMSignXMLDic.TryGetValue(aHandle, out lObj)))
                r = "";
            else
                r = lObj.XmlSigned;

        }

        public static void MMSignXMLGetXmlSignature(Int32 aHandle, [MarshalAs(UnmanagedType.BStr)] out String r)
        {
            MMSignXML lObj;
            if (!(MMSignXMLDic.TryGetValue(aHandle, out lObj)))
                r = "";
            else
                r = lObj.XmlSignature;

        }


        /// <summary>
        /// False covers both an unknown handle and a failed signing. Only the second leaves a
        /// message to read, because an unknown handle has no object to hold one.
        /// </summary>
        public static Boolean MMSignXMLSignXml(Int32 aHandle)
        {
            MMSignXML lObj;
            if (!(MMSignXMLDic.TryGetValue(aHandle, out lObj)))
                return false;
            else
                return lObj.SignXml();
        }

        /// <summary>
        /// Result of the signature check. The explanation is in SignXmlMessage, readable through
        /// MMSignXMLGetSignXmlMessage.
        /// </summary>
        public static Boolean MMSignXMLCheckSignSha256Xml(Int32 aHandle)
        {
            MMSignXML lObj;
            if (!(MMSignXMLDic.TryGetValue(aHandle, out lObj)))
                return false;
            else
                return lObj.CheckSignSha256Xml();
        }

        public static void MMSignXMLGetSignDataTo(Int32 aHandle, [MarshalAs(UnmanagedType.BStr)] out String r)
        {
            MMSignXML lObj;
            if (!(MMSignXMLDic.TryGetValue(aHandle, out lObj)))
                r = "";
            else
                r = lObj.SignDataTo;
        }


        public static void MMSignXMLSetSignDataTo(Int32 aHandle, [MarshalAs(UnmanagedType.BStr)] String aValue)
        {
            MMSignXML lObj;
            if (MMSignXMLDic.TryGetValue(aHandle, out lObj))
                lObj.SignDataTo = aValue;
        }

        /// <summary>
        /// The getter returns false for an unknown handle, although a new object starts with
        /// SignDataDetached set to true.
        /// </summary>
        public static Boolean MMSignXMLGetSignDataDetached(Int32 aHandle)
        {
            MMSignXML lObj;
            if (!(MMSignXMLDic.TryGetValue(aHandle, out lObj)))
                return false;
            else
                return lObj.SignDataDetached;
        }

        public static void MMSignXMLSetSignDataDetached(Int32 aHandle, Boolean aValue)
        {
            MMSignXML lObj;
            if (MMSignXMLDic.TryGetValue(aHandle, out lObj))
                lObj.SignDataDetached = aValue;
        }

        public static Boolean MMSignXMLGetSignDataSigningTime(Int32 aHandle)
        {
            MMSignXML lObj;
            if (!(MMSignXMLDic.TryGetValue(aHandle, out lObj)))
                return false;
            else
                return lObj.SignDataSigningTime;
        }


        public static void MMSignXMLSetSignDataSigningTime(Int32 aHandle, Boolean aValue)
        {
            MMSignXML lObj;
            if (MMSignXMLDic.TryGetValue(aHandle, out lObj))
                lObj.SignDataSigningTime = aValue;
        }

        /// <summary>
        /// Holds messages from both SignData and SignVerify; only SignData clears it first.
        /// </summary>
        public static void MMSignXMLGetSignDataMessage(Int32 aHandle, [MarshalAs(UnmanagedType.BStr)] out String r)
        {
            MMSignXML lObj;
            if (!(MMSignXMLDic.TryGetValue(aHandle, out lObj)))
                r = "";
            else
                r = lObj.SignDataMessage;
        }

        public static void MMSignXMLGetSignDataSigned(Int32 aHandle, [MarshalAs(UnmanagedType.BStr)] out String r)
        {
            MMSignXML lObj;
            if (!(MMSignXMLDic.TryGetValue(aHandle, out lObj)))
                r = "";
            else
                r = lObj.SignDataSigned;
        }

        /// <summary>
        /// Lets the host supply a Base64 signature for MMSignXMLSignVerify without first calling
        /// SignData on the same handle.
        /// </summary>
        public static void MMSignXMLSetSignDataSigned(Int32 aHandle, [MarshalAs(UnmanagedType.BStr)] String aValue)
        {
            MMSignXML lObj;
            if (MMSignXMLDic.TryGetValue(aHandle, out lObj))
                lObj.SignDataSigned = aValue;
        }


        /// <summary>
        /// Runs SignData; the Base64 result is then read through MMSignXMLGetSignDataSigned.
        /// </summary>
        public static Boolean MMSignXMLSignData(Int32 aHandle)
        {
            MMSignXML lObj;
            if (!(MMSignXMLDic.TryGetValue(aHandle, out lObj)))
                return false;
            else
                return lObj.SignData();
        }


        /// <summary>
        /// Verifies SignDataSigned against SignDataTo on this handle; false also covers an unknown
        /// handle.
        /// </summary>
        public static Boolean MMSignXMLSignVerify(Int32 aHandle)
        {
            MMSignXML lObj;
            if (!(MMSignXMLDic.TryGetValue(aHandle, out lObj)))
                return false;
            else
                return lObj.SignVerify();
        }
    
    }
}
