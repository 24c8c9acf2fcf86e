/*
 * Signs a short text as CMS through the signer's handle. Verification passes only against the same
 * data, and input that is not Base64 fails with an error message and empty output.
 */
using MiraRio;
using Xunit;

/// <summary>
/// CMS signing and verifying through the host's handle API.
/// </summary>
public class SignDataTests
{
    [Fact]
    public void SignDataDetachedIsVerifiedOnlyWithTheSameData()
    {
        int vHandle = ServidorMMSignXML.MMSignXMLNew();
        ServidorMMSignXML.MMSignXMLSetCertificateNumber(vHandle, SignXmlTests.TestSerial);
        // The data is handed over as Base64.
        ServidorMMSignXML.MMSignXMLSetSignDataTo(vHandle, MiraRioUtils.Base64Encode("nota fiscal"));
        ServidorMMSignXML.MMSignXMLSetSignDataSigningTime(vHandle, true);
        Assert.True(ServidorMMSignXML.MMSignXMLSignData(vHandle));
        ServidorMMSignXML.MMSignXMLGetSignDataMessage(vHandle, out string vMessage);
        // On success the message names the digest used.
        Assert.Equal("DigestAlgorithm = SHA256", vMessage);
        // MMSignXMLSignVerify uses the signature kept on the handle.
        Assert.True(ServidorMMSignXML.MMSignXMLSignVerify(vHandle));

        ServidorMMSignXML.MMSignXMLSetSignDataTo(vHandle, MiraRioUtils.Base64Encode("nota fiscal 2"));
        // Changing only the data makes verification fail, so the signature does not carry the
        // data.
        Assert.False(ServidorMMSignXML.MMSignXMLSignVerify(vHandle));

        ServidorMMSignXML.MMSignXMLSetSignDataTo(vHandle, "não é base64");
        Assert.False(ServidorMMSignXML.MMSignXMLSignData(vHandle));
        ServidorMMSignXML.MMSignXMLGetSignDataMessage(vHandle, out vMessage);
        Assert.StartsWith("Erro não esperado : ", vMessage);
        ServidorMMSignXML.MMSignXMLGetSignDataSigned(vHandle, out string vSigned);
        // A failed signing leaves the signed output empty.
        Assert.Equal("", vSigned);
        ServidorMMSignXML.MMSignXMLFree(vHandle);
    }
}
