/*
 * Does the host program's part: signs an XML file, checks the signature, signs and verifies the
 * file's bytes as CMS, and posts the signed XML as SOAP to a URL, through the same handle-based
 * calls, integers, booleans and strings that the host uses, printing each result as it comes.
 */
using System;
using System.IO;
using MiraRio;

/// <summary>
/// Runs every step once, top to bottom, with no early exit after the argument check. A failed
/// signature, check or post is printed with its message, and the next step still runs.
/// </summary>
public static class Program
{
    /// <summary>
    /// Arguments: certificate serial, XML file, URL and, optionally, the target tag name.
    /// </summary>
    public static int Main(string[] aArgs)
    {
        // The first three arguments are required: serial, XML file and URL. With fewer, the
        // program prints the usage line and returns 1. The fourth argument, the tag name, is
        // optional.
        if (aArgs.Length < 3)
        {
            Console.WriteLine("Uso: MiraRio.Example.exe <número de série> <arquivo.xml> <url> [tag a assinar]");
            return 1;
        }
        string vText;
        // MiraRio calls hand text back through out parameters, in the same form the host receives
        // it.
        MiraRioUtils.MiraRioFramework(out vText);
        Console.WriteLine("Framework: " + vText);
        MiraRioUtils.MiraRioMyCertificatesToString(out vText);
        Console.WriteLine("Certificados:\r\n" + vText);

        // The integer returned here is the only link to the signer object. Every later signing
        // call passes it, until MMSignXMLFree at the end. The same handle carries the certificate
        // and messages through both the XML and the CMS steps.
        int vSignHandle = ServidorMMSignXML.MMSignXMLNew();
        ServidorMMSignXML.MMSignXMLSetCertificateNumber(vSignHandle, aArgs[0]);
        ServidorMMSignXML.MMSignXMLSetXmlToSign(vSignHandle, File.ReadAllText(aArgs[1]));
        // Asks for X509Data, so the signed XML carries the certificate.
        ServidorMMSignXML.MMSignXMLSetGerarX509Data(vSignHandle, true);
        if (aArgs.Length > 3)
        {
            ServidorMMSignXML.MMSignXMLSetTargetTagName(vSignHandle, aArgs[3]);
        }
        bool vOk = ServidorMMSignXML.MMSignXMLSignXml(vSignHandle);
        // The boolean only says whether signing worked, so the message is read right after each
        // operation.
        ServidorMMSignXML.MMSignXMLGetSignXmlMessage(vSignHandle, out vText);
        Console.WriteLine("Assinatura do XML: " + vOk + " " + vText);
        // vXmlSigned is kept because it is checked next and is later the body of the SOAP post.
        ServidorMMSignXML.MMSignXMLGetXmlSigned(vSignHandle, out string vXmlSigned);
        Console.WriteLine(vXmlSigned);

        // The check reads the XML from the same XmlToSign property, so the signed text must be put
        // back there first.
        ServidorMMSignXML.MMSignXMLSetXmlToSign(vSignHandle, vXmlSigned);
        vOk = ServidorMMSignXML.MMSignXMLCheckSignSha256Xml(vSignHandle);
        ServidorMMSignXML.MMSignXMLGetSignXmlMessage(vSignHandle, out vText);
        Console.WriteLine("Verificação do XML: " + vOk + " " + vText);

        // CMS signing takes the file's raw bytes as Base64, while XML signing above took the file
        // as text.
        ServidorMMSignXML.MMSignXMLSetSignDataTo(vSignHandle, Convert.ToBase64String(File.ReadAllBytes(aArgs[1])));
        vOk = ServidorMMSignXML.MMSignXMLSignData(vSignHandle);
        ServidorMMSignXML.MMSignXMLGetSignDataMessage(vSignHandle, out vText);
        Console.WriteLine("Assinatura CMS: " + vOk + " " + vText);
        // Verification uses the signature that MMSignXMLSignData stored on this handle, against
        // the data set at step 48.
        vOk = ServidorMMSignXML.MMSignXMLSignVerify(vSignHandle);
        ServidorMMSignXML.MMSignXMLGetSignDataMessage(vSignHandle, out vText);
        Console.WriteLine("Verificação CMS: " + vOk + " " + vText);

        // HTTP uses its own handle from a separate table and is freed separately.
        int vHttpHandle = ServidorMMHttpClient.MMHttpClientNew();
        ServidorMMHttpClient.MMHttpClientSetURI(vHttpHandle, aArgs[2]);
        ServidorMMHttpClient.MMHttpClientSetPostContentString(vHttpHandle, vXmlSigned);
        ServidorMMHttpClient.MMHttpClientSetSoapAction(vHttpHandle, "http://www.portalfiscal.inf.br/nfe/wsdl/NFeAutorizacao4/nfeAutorizacaoLote");
        // PostSOAP sends the SOAPAction set above together with the signed XML.
        vOk = ServidorMMHttpClient.MMHttpClientPostSOAP(vHttpHandle);
        ServidorMMHttpClient.MMHttpClientGetResponseStatusString(vHttpHandle, out vText);
        Console.WriteLine("PostSOAP: " + vOk + " " + ServidorMMHttpClient.MMHttpClientGetResponseStatusCode(vHttpHandle) + " " + vText);
        ServidorMMHttpClient.MMHttpClientGetResponseContentString(vHttpHandle, out vText);
        Console.WriteLine(vText);

        ServidorMMHttpClient.MMHttpClientFree(vHttpHandle);
        ServidorMMSignXML.MMSignXMLFree(vSignHandle);
        return 0;
    }
}
