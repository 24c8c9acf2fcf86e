/*
 * Interop helpers and a stateful HTTP client for a host program. MiraRioUtils wraps string
 * conversions and the certificate listing in void methods that hand back results through an out
 * parameter marshalled as BSTR. MMHttpClient keeps one HttpClient whose client certificate is
 * chosen by serial number from the user store: callers set the public input fields, call
 * GetString, PostString or PostSOAP, then read the Response* fields, which each call resets first.
 * Requests block until complete, and transport errors set ResponseSuccess false with the message
 * in ResponseStatusString instead of throwing.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;
using System.Text;

using System.Linq;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Cryptography;
using System.Security.Authentication;
using System.Runtime.InteropServices;


namespace MiraRio
{
    /// <summary>
    /// Each MiraRio* method mirrors the plain method before it, returning its result through an out
    /// BSTR.
    /// </summary>
    public static class MiraRioUtils
    {
        /// <summary>
        /// Round-trips the text through ISO-8859-1, so Latin-1 characters such as "ação" survive
        /// while anything outside it, such as "€", becomes "?".
        /// </summary>
        public static string Encode8Bit(string aText)
        {
            Encoding srcE = Encoding.GetEncoding("ISO-8859-1");  
            byte[] encodedBytes = srcE.GetBytes(aText);
            return srcE.GetString(encodedBytes);
        }

        public static void	MiraRioEncode8Bit([MarshalAs(UnmanagedType.BStr)] string aText, [MarshalAs(UnmanagedType.BStr)]out string r)
        {
          r =  Encode8Bit(aText);
        }


        /// <summary>
        /// UTF-8 bytes to base64 with no line breaks, e.g. "é" gives bytes C3 A9 and then "w6k=".
        /// </summary>
        public static string Base64Encode(string aText)
        {

          var bytes = Encoding.UTF8.GetBytes(aText);
          return System.Convert.ToBase64String(bytes, Base64FormattingOptions.None);
        }

        public static void MiraRioBase64Encode([MarshalAs(UnmanagedType.BStr)] string aText, [MarshalAs(UnmanagedType.BStr)] out string r)
        {
            r = Base64Encode(aText);
        }

        /// <summary>
        /// Throws FormatException on invalid base64; invalid UTF-8 sequences decode to U+FFFD.
        /// Nothing here catches, so errors reach the caller.
        /// </summary>
        public static string Base64Decode(string base64EncodedData)
        {
            var base64EncodedBytes = System.Convert.FromBase64String(base64EncodedData);
            return Encoding.UTF8.GetString(base64EncodedBytes);
        }

        public static void MiraRioBase64Decode([MarshalAs(UnmanagedType.BStr)] string base64EncodedData, [MarshalAs(UnmanagedType.BStr)] out string r)
        {
            r = Base64Decode(base64EncodedData);
        }

        public static void MiraRioMyCertificatesToString([MarshalAs(UnmanagedType.BStr)]out string r)
        {

               r = ClassMMXMLUtil.MyCertificatesToString();

        }

        /// <summary>
        /// Returns a fixed string; it is not read from the running runtime.
        /// </summary>
        public static void MiraRioFramework([MarshalAs(UnmanagedType.BStr)]out string r)
        {

            r = "4.8.1";

        }


    }
    /// <summary>
    /// Integer encoding ids that can cross the interop boundary; IdToEncoding maps only the UTF-8
    /// id, and every other value, including none, yields null.
    /// </summary>
    public static class MMHttpEncodeIDs
    {
        public const int MMHttpEncodeIdNone = 0;
        public const int MMHttpEncodeIdUTF8 = 1;

        public static Encoding IdToEncoding(int aId)
        {
            Encoding Result = null;

            switch (aId)
            {
                case MMHttpEncodeIDs.MMHttpEncodeIdUTF8: 
                    Result = Encoding.UTF8;
                    break;

            }

            return Result;

        }
    }


    /// <summary>
    /// Not thread-coordinated: input fields, response fields and default headers are shared by
    /// every call on the instance.
    /// </summary>
    public class MMHttpClient
    {
        public HttpClientHandler fHttpClientHandler;
        public HttpClient fHttpClient;

        //Parametros de Entrada
        public string URI = "";
        public string PostContentString = "";
        public string PostContentMediaType = "application/xml";
        public int PostContentEncodeId = MMHttpEncodeIDs.MMHttpEncodeIdUTF8;
        public string SoapAction = "";

        //Parametros de Retorno
        public string ResponseContentString = "";
        public string ResponseContentBase64;
        public bool ResponseSuccess ;
        public int ResponseStatusCode;
        public string ResponseStatusString;



        /// <summary>
        /// Manual mode means only certificates in ClientCertificates (filled by SetCertificate) are
        /// offered; SslProtocols.None leaves protocol choice to the operating system, and
        /// disposeHandler true ties the handler's lifetime to the client.
        /// </summary>
        public MMHttpClient()
        {
            fHttpClientHandler = new HttpClientHandler();
            fHttpClientHandler.ClientCertificateOptions = ClientCertificateOption.Manual;
            fHttpClientHandler.SslProtocols = SslProtocols.None;
            fHttpClient = new HttpClient(fHttpClientHandler,true);  
        }


        /// <summary>
        /// Null or "" clears the certificate and returns with ResponseSuccess false. A trimmed
        /// serial equal to the loaded one succeeds without reloading. Otherwise the old certificate
        /// is removed, then the user store is searched: not found sets a message and leaves no
        /// certificate; found adds it, sets success and puts the serial in ResponseStatusString.
        /// </summary>
        public void SetCertificate(string aCertificateNumber)
        {

            ClearResponseResults();

            if (aCertificateNumber == null || aCertificateNumber == "")
            {
                fHttpClientHandler.ClientCertificates.Clear();
                return;
            }

            aCertificateNumber = aCertificateNumber.Trim();

            // Whitespace-only input trims to "": with no certificate loaded this equals
            // CertificateNumber() and reports success; with one loaded it falls through, clears
            // it, and skips the lookup below with success false.
            if (aCertificateNumber == CertificateNumber())
            {
                ResponseSuccess = true;
                ResponseStatusString = aCertificateNumber;
                return;
            }

            fHttpClientHandler.ClientCertificates.Clear();

          
            if (aCertificateNumber.Trim() != "")
            {
                X509Certificate2 cert = ClassMMXMLUtil.SerialNumberToCertificate(aCertificateNumber);

                if (cert == null)
                {
                    ResponseStatusString = "Certificado (" + aCertificateNumber + ") não encontrado.";
                   return ;
                }
                else
                {
                    fHttpClientHandler.ClientCertificates.Add(cert);
                    ResponseSuccess = true;
                    ResponseStatusString = cert.SerialNumber;
                }

               
            }



        }

        /// <summary>
        /// Serial number of the first client certificate, or "" when none is loaded.
        /// </summary>
        public string CertificateNumber()
        {
            X509Certificate2 lCert = null;

            if (fHttpClientHandler.ClientCertificates.Count > 0)
            {
                lCert = (X509Certificate2)fHttpClientHandler.ClientCertificates[0];
            }

            if (lCert == null)
            {
                return "";
            }
            else
            {
                return lCert.SerialNumber;
            }

        }

        /// <summary>
        /// Distinguished subject name of the first client certificate, or "" when none is loaded.
        /// </summary>
        public string CertificateSubjectName()
        {
            X509Certificate2 lCert = null;

            if (fHttpClientHandler.ClientCertificates.Count > 0)
            {
                lCert = (X509Certificate2)fHttpClientHandler.ClientCertificates[0];
            }

            if (lCert == null)
            {
                return "";
            }
            else
            {
               return  lCert.SubjectName.Name;
            }

        }
        public void HeadersClear()
        {
            fHttpClient.DefaultRequestHeaders.Clear();
        }

        /// <summary>
        /// Default headers go on every later request of this client; adding an existing name
        /// appends another value instead of replacing it.
        /// </summary>
        public bool HeadersAdd(string aName,string aValue)
        {
            return  fHttpClient.DefaultRequestHeaders.TryAddWithoutValidation(aName, aValue);
        }


        /// <summary>
        /// Returns the first value, or the literal "None" when the header is absent, so a header
        /// actually set to "None" looks the same.
        /// </summary>
        public string HeadersGet(string aName)
        {
            if (fHttpClient.DefaultRequestHeaders.TryGetValues(aName, out var values))          
                return values.FirstOrDefault();
            else
                return "None"; 
        }



        public void ClearResponseResults()
        {
            ResponseSuccess = false;
            ResponseStatusCode = 0;
            ResponseStatusString = "";
            ResponseContentString = "";
            ResponseContentBase64 = "";
        } 

        /// <summary>
        /// ResponseStatusString is the status enum name, e.g. 404 gives "NotFound". The body is
        /// read as a string, then as bytes for base64; a failed read leaves that field "" instead
        /// of failing the call.
        /// </summary>
        public void SetResponseResults(HttpResponseMessage aResponse, bool aStringContent)
        {
            ResponseStatusCode = (int)aResponse.StatusCode;
            ResponseStatusString = aResponse.StatusCode.ToString();
            ResponseSuccess = aResponse.IsSuccessStatusCode;

            if (aStringContent)
            {
                try
                {
                    ResponseContentString = aResponse.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                }
                catch
                {
                    ResponseContentString = "";
                }

            }

            try
            {
                var lByteArray = aResponse.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
                ResponseContentBase64 = System.Convert.ToBase64String(lByteArray, Base64FormattingOptions.None); 
            }
            catch
            {
                ResponseContentBase64 = "";
            }

        }



        /// <summary>
        /// A non-success status still fills the content fields, with ResponseSuccess false; only
        /// exceptions such as DNS, TLS or timeout failures leave the status code 0 and put the
        /// message in ResponseStatusString.
        /// </summary>
        public void GetString()
        {
            //Atualiza os valores de retorno pra inicio 
            ClearResponseResults();

            HttpResponseMessage lResponse = null;

            try
            {
                lResponse = fHttpClient.GetAsync(URI).GetAwaiter().GetResult();

               SetResponseResults(lResponse, true);

            }

            catch(Exception e)
            {

                ResponseSuccess = false;
                ResponseStatusString = e.Message;


            }
            finally
            {
                lResponse?.Dispose();
            }
        }


        public void PostString()
        {

            //Atualiza os valores de retorno pra inicio 
            ClearResponseResults();

            HttpResponseMessage lResponse = null;

            try
            {

                Encoding lContentEncoding = null;

                // Id 0 or any unmapped id leaves lContentEncoding null, so StringContent's own
                // defaults apply and PostContentMediaType is ignored; with the default fields
                // (UTF-8 id, application/xml) the Content-Type becomes "application/xml;
                // charset=utf-8".
                if (PostContentEncodeId != MMHttpEncodeIDs.MMHttpEncodeIdNone)
                {
                    lContentEncoding = MMHttpEncodeIDs.IdToEncoding(PostContentEncodeId);

                }

                StringContent lStringContent;

                if (lContentEncoding == null)
                {
                     lStringContent = new StringContent(PostContentString);
                }
                else
                {
                    if (PostContentMediaType.Trim() == "")
                    {
                        lStringContent = new StringContent(PostContentString, lContentEncoding);
                    }
                    else
                    {
                        lStringContent = new StringContent(PostContentString, lContentEncoding, PostContentMediaType);
                    }

                }

               

                // Sent as a content header, and only when SoapAction is non-empty.
                if (SoapAction != "")
                {
                   lStringContent.Headers.Add("SOAPAction", SoapAction);
                }

                lResponse = fHttpClient.PostAsync(URI, lStringContent).GetAwaiter().GetResult();

                SetResponseResults(lResponse, true);

            }

            catch (Exception e)
            {

                ResponseSuccess = false;
                ResponseStatusString = "Post Exception : " + e.Message;

            }
            finally
            {
                lResponse?.Dispose();
            }


        }

        /// <summary>
        /// Always posts UTF-8 "text/xml" and always sends the SOAPAction header, even when empty,
        /// ignoring PostContentMediaType and PostContentEncodeId.
        /// </summary>
        public void PostSOAP()
        {

            //Atualiza os valores de retorno pra inicio 
            ClearResponseResults();

            HttpResponseMessage lResponse = null;

            HttpRequestMessage lMsg = null;

            try
            {
                lMsg = new HttpRequestMessage(HttpMethod.Post, URI);

                lMsg.Content = new StringContent(PostContentString, Encoding.UTF8, "text/xml");
                lMsg.Headers.Add("SOAPAction", SoapAction);

                lResponse = fHttpClient.SendAsync(lMsg).GetAwaiter().GetResult();

                SetResponseResults(lResponse, true);

            }

            catch (Exception e)
            {

                ResponseSuccess = false;
                ResponseStatusString = "PostSOAP Exception : " + e.Message;

            }
            finally
            {
 
                lResponse?.Dispose();
                // Disposing the request message also disposes its StringContent.
                lMsg?.Dispose();   
            }



        }



    }

}
