/*
 * Tests the HTTP client's handle API against a local Python server that answers each request with
 * its own text. The response body therefore shows the method, path, headers and body that were
 * sent. StubServer picks a free loopback port, starts the script on it and waits until the port
 * accepts connections. xUnit gives one StubServer to the whole class through IClassFixture and
 * disposes of it after the last test. Each test makes a handle, sets the URI and content, sends,
 * and reads status and content back through out parameters.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using MiraRio;
using Xunit;

/// <summary>
/// Starts stubs/http-server.py on a free port of 127.0.0.1 for the HTTP tests and stops it after.
/// </summary>
public class StubServer : IDisposable
{
    /// <summary>
    /// The URL ends in a slash, so tests append a path such as "consulta" directly.
    /// </summary>
    public readonly string Url;
    /// <summary>
    /// Kept only so Dispose can end the script.
    /// </summary>
    private readonly Process fProcess;

    public static int FreePort()
    {
        // Port 0 lets the operating system pick an unused port. The listener stops at once, so the
        // port is free again when the caller uses it.
        TcpListener vListener = new TcpListener(IPAddress.Loopback, 0);
        vListener.Start();
        int vPort = ((IPEndPoint)vListener.LocalEndpoint).Port;
        vListener.Stop();
        return vPort;
    }

    public StubServer()
    {
        int vPort = FreePort();
        Url = "http://127.0.0.1:" + vPort + "/";
        // The script is looked up next to the test assembly, and its path is quoted so spaces in
        // it survive.
        fProcess = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "http-server.py") + "\" " + vPort) { UseShellExecute = false, RedirectStandardError = true });
        // Tries up to 100 times, 100 ms apart, so about ten seconds. The first connection that
        // succeeds ends the wait.
        for (int i = 0; i < 100; i++)
        {
            try
            {
                new TcpClient("127.0.0.1", vPort).Close();
                return;
            }
            catch (SocketException)
            {
                Thread.Sleep(100);
            }
        }
    }

    public void Dispose()
    {
        fProcess.Kill();
    }
}

/// <summary>
/// HTTP requests through the host's handle API against the stand-in server, which echoes the request.
/// </summary>
public class HttpClientTests : IClassFixture<StubServer>
{
    private readonly StubServer fServer;

    public HttpClientTests(StubServer aServer)
    {
        fServer = aServer;
    }

    /// <summary>
    /// Wraps the out parameter so assertions can use the stored response inline.
    /// </summary>
    private static string Content(int aHandle)
    {
        ServidorMMHttpClient.MMHttpClientGetResponseContentString(aHandle, out string r);
        return r;
    }

    private static string StatusString(int aHandle)
    {
        ServidorMMHttpClient.MMHttpClientGetResponseStatusString(aHandle, out string r);
        return r;
    }

    [Fact]
    public void GetStringSendsDefaultHeadersAndKeepsTheBodyOf404()
    {
        int vHandle = ServidorMMHttpClient.MMHttpClientNew();
        ServidorMMHttpClient.MMHttpClientSetURI(vHandle, fServer.Url + "consulta");
        Assert.True(ServidorMMHttpClient.MMHttpClientHeadersAdd(vHandle, "X-Teste", "1"));
        Assert.True(ServidorMMHttpClient.MMHttpClientGetString(vHandle));
        Assert.Equal(200, ServidorMMHttpClient.MMHttpClientGetResponseStatusCode(vHandle));
        // The echoed text starts with the request line, the method followed by the path.
        Assert.StartsWith("GET /consulta\r\n", Content(vHandle));
        Assert.Contains("X-Teste: 1\r\n", Content(vHandle));
        ServidorMMHttpClient.MMHttpClientGetResponseContentBase64(vHandle, out string vBase64);
        // The Base64 getter gives the same content as encoding the string content.
        Assert.Equal(MiraRioUtils.Base64Encode(Content(vHandle)), vBase64);

        ServidorMMHttpClient.MMHttpClientHeadersClear(vHandle);
        // A header that is not set reads as "None", not as an empty string.
        ServidorMMHttpClient.MMHttpClientHeadersGet(vHandle, "X-Teste", out string vHeader);
        Assert.Equal("None", vHeader);

        ServidorMMHttpClient.MMHttpClientSetURI(vHandle, fServer.Url + "404");
        // A 404 makes GetString return false, but the status code, the status name and the body
        // are still stored.
        Assert.False(ServidorMMHttpClient.MMHttpClientGetString(vHandle));
        Assert.Equal(404, ServidorMMHttpClient.MMHttpClientGetResponseStatusCode(vHandle));
        Assert.Equal("NotFound", StatusString(vHandle));
        // The header cleared above is no longer sent.
        Assert.DoesNotContain("X-Teste", Content(vHandle));
        ServidorMMHttpClient.MMHttpClientFree(vHandle);
        // After Free the handle is unknown, and its content reads as empty.
        Assert.Equal("", Content(vHandle));
    }

    [Fact]
    public void HandlesMadeAndFreedOnSeveralThreadsKeepTheirOwnObject()
    {
        // Fifty thousand parallel iterations each write their own index and read it back before
        // freeing. A mismatch would show two threads getting the same object.
        System.Threading.Tasks.Parallel.For(0, 50000, vIndex =>
        {
            int vHandle = ServidorMMHttpClient.MMHttpClientNew();
            ServidorMMHttpClient.MMHttpClientSetPostContentString(vHandle, vIndex.ToString());
            ServidorMMHttpClient.MMHttpClientGetPostContentString(vHandle, out string vContent);
            ServidorMMHttpClient.MMHttpClientFree(vHandle);
            Assert.Equal(vIndex.ToString(), vContent);
        });
    }

    [Fact]
    public void PostStringSendsUtf8XmlAndSoapActionOnlyWhenSet()
    {
        int vHandle = ServidorMMHttpClient.MMHttpClientNew();
        ServidorMMHttpClient.MMHttpClientSetURI(vHandle, fServer.Url);
        ServidorMMHttpClient.MMHttpClientSetPostContentString(vHandle, "<a>ç</a>");
        Assert.True(ServidorMMHttpClient.MMHttpClientPostString(vHandle));
        // With no SOAPAction set, no SOAPAction header is sent. The content type is
        // application/xml in UTF-8, and "ç" arrives intact.
        Assert.Equal("POST /\r\nContent-Type: application/xml; charset=utf-8\r\n\r\n<a>ç</a>", Content(vHandle));

        ServidorMMHttpClient.MMHttpClientSetSoapAction(vHandle, "urn:Autorizar");
        Assert.True(ServidorMMHttpClient.MMHttpClientPostString(vHandle));
        // Once a SOAPAction is set, PostString sends it too.
        Assert.Contains("SOAPAction: urn:Autorizar\r\n", Content(vHandle));
    }

    [Fact]
    public void PostSoapSendsTextXmlAndSoapAction()
    {
        int vHandle = ServidorMMHttpClient.MMHttpClientNew();
        ServidorMMHttpClient.MMHttpClientSetURI(vHandle, fServer.Url);
        ServidorMMHttpClient.MMHttpClientSetPostContentString(vHandle, "<Envelope/>");
        // JSON is set here to show that PostSOAP ignores the media type and sends text/xml.
        ServidorMMHttpClient.MMHttpClientSetPostContentMediaType(vHandle, "application/json");
        ServidorMMHttpClient.MMHttpClientSetSoapAction(vHandle, "urn:Consultar");
        Assert.True(ServidorMMHttpClient.MMHttpClientPostSOAP(vHandle));
        Assert.Contains("Content-Type: text/xml; charset=utf-8\r\n", Content(vHandle));
        Assert.Contains("SOAPAction: urn:Consultar\r\n", Content(vHandle));
        Assert.EndsWith("\r\n\r\n<Envelope/>", Content(vHandle));
    }

    [Fact]
    public void RefusedConnectionGivesStatusZeroAndTheMessage()
    {
        int vHandle = ServidorMMHttpClient.MMHttpClientNew();
        // A fresh free port with no server on it makes the connection be refused.
        ServidorMMHttpClient.MMHttpClientSetURI(vHandle, "http://127.0.0.1:" + StubServer.FreePort() + "/");
        Assert.False(ServidorMMHttpClient.MMHttpClientGetString(vHandle));
        // With no HTTP response, the status code is 0 and the status string holds the error text.
        Assert.Equal(0, ServidorMMHttpClient.MMHttpClientGetResponseStatusCode(vHandle));
        Assert.NotEqual("", StatusString(vHandle));
        Assert.False(ServidorMMHttpClient.MMHttpClientPostSOAP(vHandle));
        // PostSOAP puts its own prefix before the exception message.
        Assert.StartsWith("PostSOAP Exception : ", StatusString(vHandle));
    }

    [Fact]
    public void CertificateNumberLoadsTheCertificateBySerial()
    {
        int vHandle = ServidorMMHttpClient.MMHttpClientNew();
        // The leading space is not kept: the getter returns the serial without it, and
        // ResponseSuccess is true after loading.
        ServidorMMHttpClient.MMHttpClientSetCertificateNumber(vHandle, " " + SignXmlTests.TestSerial);
        Assert.True(ServidorMMHttpClient.MMHttpClientGetResponseSuccess(vHandle));
        ServidorMMHttpClient.MMHttpClientGetCertificateNumber(vHandle, out string vSerial);
        Assert.Equal(SignXmlTests.TestSerial, vSerial);
        ServidorMMHttpClient.MMHttpClientGetCertificateSubjectName(vHandle, out string vSubject);
        Assert.Contains("CN=MiraRio Teste", vSubject);

        // An unknown serial stores a not-found message in the status string and clears the stored
        // serial.
        ServidorMMHttpClient.MMHttpClientSetCertificateNumber(vHandle, "00");
        Assert.Equal("Certificado (00) não encontrado.", StatusString(vHandle));
        ServidorMMHttpClient.MMHttpClientGetCertificateNumber(vHandle, out vSerial);
        Assert.Equal("", vSerial);

        // The SSL protocol integer is stored and returned unchanged.
        ServidorMMHttpClient.MMHttpClientSetSSLProtocol(vHandle, 3072);
        Assert.Equal(3072, ServidorMMHttpClient.MMHttpClientGetSSLProtocol(vHandle));
    }
}
