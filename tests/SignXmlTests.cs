/*
 * Tests XML signing with the certificate whose serial is TestSerial, taken from the "My" store.
 * Most tests build a handle with NewSigner, set options, call MMSignXMLSignXml and read back the
 * signed text and message. A check reuses the same handle by putting the signed text back as the
 * XML to sign. One theory calls ClassMMXMLUtil directly on an XmlDocument. Two tests use a freed
 * handle or many parallel handles to show how handles are looked up.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using MiraRio;
using Xunit;

/// <summary>
/// XML signing and checking through the host's handle API and ClassMMXMLUtil, with the test
/// certificate that stubs/add-test-certificate.sh puts into the "My" store.
/// </summary>
public class SignXmlTests
{
    public const string TestSerial = "1A2B3C4D5E6F7081";
    private const string NFe = "<NFe xmlns=\"http://www.portalfiscal.inf.br/nfe\"><infNFe Id=\"NFe1\" versao=\"4.00\"><ide><cUF>33</cUF><natOp>Venda</natOp></ide></infNFe></NFe>";

    /// <summary>
    /// Every handle made here has the test certificate and the given XML set. Callers free it
    /// unless the test ends first.
    /// </summary>
    private static int NewSigner(string aXml)
    {
        int vHandle = ServidorMMSignXML.MMSignXMLNew();
        ServidorMMSignXML.MMSignXMLSetCertificateNumber(vHandle, TestSerial);
        ServidorMMSignXML.MMSignXMLSetXmlToSign(vHandle, aXml);
        return vHandle;
    }

    [Fact]
    public void SignXmlPutsSignatureAfterTargetTagAndChecksIt()
    {
        int vHandle = NewSigner(NFe);
        // The URI points at the element's Id attribute, NFe1.
        ServidorMMSignXML.MMSignXMLSetURI(vHandle, "#NFe1");
        ServidorMMSignXML.MMSignXMLSetTargetTagName(vHandle, "infNFe");
        ServidorMMSignXML.MMSignXMLSetGerarX509Data(vHandle, true);
        Assert.True(ServidorMMSignXML.MMSignXMLSignXml(vHandle));
        ServidorMMSignXML.MMSignXMLGetXmlSigned(vHandle, out string vSigned);

        XmlDocument vDoc = new XmlDocument();
        vDoc.LoadXml(vSigned);
        // The signature goes in as the root's last child, after the target element, which stays
        // first.
        Assert.Equal("infNFe", vDoc.DocumentElement.FirstChild.LocalName);
        Assert.Equal("Signature", vDoc.DocumentElement.LastChild.LocalName);
        Assert.Contains("<X509Certificate>", vSigned);

        ServidorMMSignXML.MMSignXMLSetXmlToSign(vHandle, vSigned);
        Assert.True(ServidorMMSignXML.MMSignXMLCheckSignSha256Xml(vHandle));
        // Changing one text value after signing must make the check fail.
        ServidorMMSignXML.MMSignXMLSetXmlToSign(vHandle, vSigned.Replace("Venda", "Troca"));
        Assert.False(ServidorMMSignXML.MMSignXMLCheckSignSha256Xml(vHandle));
        ServidorMMSignXML.MMSignXMLFree(vHandle);
    }

    [Fact]
    public void SignXmlWithA3SignsThroughSignXmlDocument()
    {
        // Under Mono there is no token, so the signature's validity is not asserted.
        int vHandle = NewSigner(NFe);
        // With A3 set, signing goes through SignXmlDocument. The password is only passed along
        // here.
        ServidorMMSignXML.MMSignXMLSetA3(vHandle, true);
        ServidorMMSignXML.MMSignXMLSetPassWord(vHandle, "1234");
        ServidorMMSignXML.MMSignXMLSetTargetTagName(vHandle, "infNFe");
        Assert.True(ServidorMMSignXML.MMSignXMLSignXml(vHandle));
        ServidorMMSignXML.MMSignXMLGetSignXmlMessage(vHandle, out string vMessage);
        // The message names the tag that was used.
        Assert.Equal("Utilizado Tag infNFe", vMessage);
        ServidorMMSignXML.MMSignXMLGetXmlSigned(vHandle, out string vSigned);
        Assert.Contains("</infNFe><Signature", vSigned);
    }

    [Fact]
    public void SignXmlReportsUnknownCertificateAndMalformedXml()
    {
        int vHandle = NewSigner(NFe);
        // An unknown serial fails before any XML is read and gives the not-found message.
        ServidorMMSignXML.MMSignXMLSetCertificateNumber(vHandle, "00");
        Assert.False(ServidorMMSignXML.MMSignXMLSignXml(vHandle));
        ServidorMMSignXML.MMSignXMLGetSignXmlMessage(vHandle, out string vMessage);
        Assert.Equal("Certificado (00) não encontrado.", vMessage);

        // An unclosed element makes loading fail, which is reported with the generic error prefix.
        ServidorMMSignXML.MMSignXMLSetXmlToSign(vHandle, "<NFe>");
        Assert.False(ServidorMMSignXML.MMSignXMLSignXml(vHandle));
        ServidorMMSignXML.MMSignXMLGetSignXmlMessage(vHandle, out vMessage);
        Assert.StartsWith("Erro não esperado : ", vMessage);
        ServidorMMSignXML.MMSignXMLGetXmlSigned(vHandle, out string vSigned);
        // After a failure the signed output is empty.
        Assert.Equal("", vSigned);
    }

    [Fact]
    public void SignXmlTakesBase64AndKeepsOrRemovesTheDeclaration()
    {
        int vHandle = NewSigner(MiraRioUtils.Base64Encode("<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + NFe));
        // With this flag the input is read as Base64 text holding the XML.
        ServidorMMSignXML.MMSignXMLSetXmlToSignInBase64(vHandle, true);
        // With this flag the output keeps the XML declaration of the input.
        ServidorMMSignXML.MMSignXMLSetXmlDocumentOuterXml(vHandle, true);
        Assert.True(ServidorMMSignXML.MMSignXMLSignXml(vHandle));
        ServidorMMSignXML.MMSignXMLGetXmlSigned(vHandle, out string vSigned);
        Assert.StartsWith("<?xml version=\"1.0\" encoding=\"UTF-8\"?><NFe", vSigned);

        // RemoverXmlDeclaration drops the declaration even with the flag at 424 still set. The
        // input on the handle is unchanged, so it is signed again.
        ServidorMMSignXML.MMSignXMLSetRemoverXmlDeclaration(vHandle, true);
        Assert.True(ServidorMMSignXML.MMSignXMLSignXml(vHandle));
        ServidorMMSignXML.MMSignXMLGetXmlSigned(vHandle, out vSigned);
        Assert.StartsWith("<NFe", vSigned);
        // With no target tag, the signature is still the root's last child.
        Assert.EndsWith("</Signature></NFe>", vSigned);
    }

    [Fact]
    public void UnknownHandleGivesEmptyValues()
    {
        int vHandle = NewSigner(NFe);
        Assert.True(ServidorMMSignXML.MMSignXMLGetSHA256(vHandle));
        ServidorMMSignXML.MMSignXMLFree(vHandle);
        // After Free the handle is unknown: getters give empty text, and operations return false.
        ServidorMMSignXML.MMSignXMLGetXmlToSign(vHandle, out string vXml);
        Assert.Equal("", vXml);
        Assert.False(ServidorMMSignXML.MMSignXMLGetSHA256(vHandle));
        Assert.False(ServidorMMSignXML.MMSignXMLSignXml(vHandle));
    }

    [Fact]
    public void HandlesMadeAndFreedOnSeveralThreadsKeepTheirOwnObject()
    {
        // A million parallel iterations each check that they read back their own text, so a handle
        // is never shared while in use.
        System.Threading.Tasks.Parallel.For(0, 1000000, vIndex =>
        {
            int vHandle = ServidorMMSignXML.MMSignXMLNew();
            ServidorMMSignXML.MMSignXMLSetXmlToSign(vHandle, vIndex.ToString());
            ServidorMMSignXML.MMSignXMLGetXmlToSign(vHandle, out string vXml);
            ServidorMMSignXML.MMSignXMLFree(vHandle);
            Assert.Equal(vIndex.ToString(), vXml);
        });
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void SignXmlDocumentIsCheckedByCheckSignSha256XmlDocument(bool aSha256)
    {
        // Finds the test certificate in the store by its serial.
        X509Certificate2 vCert = ClassMMXMLUtil.SerialNumberToCertificate(TestSerial);
        XmlDocument vDoc = new XmlDocument();
        vDoc.LoadXml(NFe);
        string vMessage = "";
        string vSignature = "";
        // The last argument picks RSA-SHA256 or RSA-SHA1, and the signature text shows the method
        // that was chosen.
        Assert.True(ClassMMXMLUtil.SignXmlDocument(vDoc, vCert, ref vMessage, ref vSignature, aSha256), vMessage);
        Assert.Contains(aSha256 ? "xmldsig-more#rsa-sha256" : "xmldsig#rsa-sha1", vSignature);
        // The check passes for both choices, not only for SHA-256.
        Assert.True(ClassMMXMLUtil.CheckSignSha256XmlDocument(vDoc, vCert, ref vMessage), vMessage);
    }

    [Fact]
    public void MyCertificatesToStringListsTheTestCertificate()
    {
        MiraRioUtils.MiraRioMyCertificatesToString(out string vList);
        // Each entry in the list starts with the serial in single quotes, followed by a comma and
        // the next quoted field.
        Assert.Contains("'" + TestSerial + "','", vList);
        Assert.Contains("CN=MiraRio Teste", vList);
    }
}
