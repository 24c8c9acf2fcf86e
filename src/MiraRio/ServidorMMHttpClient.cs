/*
 * Keeps a static table of MMHttpClient objects keyed by integer handles, so a host that can only
 * pass integers, booleans and BSTR strings can create, configure, run and release them. The host
 * calls MMHttpClientNew to get a handle, sets the URI, post content, headers, certificate and SSL
 * protocols through the setters, and runs MMHttpClientGetString, MMHttpClientPostString or
 * MMHttpClientPostSOAP. It then reads the status and content getters, and finally calls
 * MMHttpClientFree. Every accessor looks up the handle first: for an unknown or freed handle a
 * getter returns an empty string, 0 or false, and a setter does nothing.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text;

namespace MiraRio
{
    public static class ServidorMMHttpClient
    {
        // dictionary of objects
        private static ConcurrentDictionary<Int32, MMHttpClient> MMHttpClientDic = new ConcurrentDictionary<Int32, MMHttpClient>();
        /// <summary>
        /// Last handle issued. It starts at 0 and is incremented before use, so the first handle is
        /// 1 and 0 never names a live object. Freed handles are never handed out again.
        /// </summary>
        private static Int32 handleCounter = 0;

        /// <summary>
        /// Lock for creation and removal, so that the counter increment and the dictionary insert
        /// happen as one step relative to other threads calling New or Free.
        /// </summary>
        private static Object Sync = new Object();

        /// <summary>
        /// Returns the new handle: the first call in a process returns 1, the second returns 2, and
        /// so on. The handle stays valid until MMHttpClientFree is called with it.
        /// </summary>
        public static Int32 MMHttpClientNew()
        {
            Int32 lHandle;
            System.Threading.Monitor.Enter(Sync);
            handleCounter++;
            lHandle = handleCounter;
            MMHttpClientDic.TryAdd(lHandle, new MMHttpClient());
            System.Threading.Monitor.Exit(Sync);
            return lHandle;
        }

        /// <summary>
        /// Removing a handle that is not in the table is a no-op, because TryRemove just
        /// returns false. After this call, every accessor given the same handle takes its not-found
        /// branch.
        /// </summary>
        public static void MMHttpClientFree(Int32 aHandle)
        {
            System.Threading.Monitor.Enter(Sync);
            MMHttpClientDic.TryRemove(aHandle, out _);
            System.Threading.Monitor.Exit(Sync);
        }

        /// <summary>
        /// Pattern shared by all string getters: the value goes back through a BSTR out parameter,
        /// and an unknown handle yields an empty string rather than an error.
        /// </summary>
        public static void MMHttpClientGetPostContentString(Int32 aHandle, [MarshalAs(UnmanagedType.BStr)] out String r)
        {
            MMHttpClient lObj;
            if (!(MMHttpClientDic.TryGetValue(aHandle, out lObj)))
                r = "";
            else
                r = lObj.PostContentString;
        }

        public static void MMHttpClientSetPostContentString(Int32 aHandle, [MarshalAs(UnmanagedType.BStr)] String aValue)
        {
            MMHttpClient lObj;
            if (MMHttpClientDic.TryGetValue(aHandle, out lObj))
                lObj.PostContentString = aValue;
        }

        public static void MMHttpClientGetPostContentMediaType(Int32 aHandle, [MarshalAs(UnmanagedType.BStr)] out String r)
        {
            MMHttpClient lObj;
            if (!(MMHttpClientDic.TryGetValue(aHandle, out lObj)))
                r = "";
            else
                r = lObj.PostContentMediaType;
        }

        public static void MMHttpClientSetPostContentMediaType(Int32 aHandle, [MarshalAs(UnmanagedType.BStr)] String aValue)
        {
            MMHttpClient lObj;
            if (MMHttpClientDic.TryGetValue(aHandle, out lObj))
                lObj.PostContentMediaType = aValue;
        }

        /// <summary>
        /// Returns 0 for an unknown handle, so the host cannot tell that case apart from an object
        /// whose encode id is 0.
        /// </summary>
        public static Int32 MMHttpClientGetPostContentEncodeId(Int32 aHandle)
        {
            MMHttpClient lObj;
            if (!(MMHttpClientDic.TryGetValue(aHandle, out lObj)))
                return 0;
            else
                return lObj.PostContentEncodeId; 
        }

        public static void MMHttpClientSetPostContentEncodeId(Int32 aHandle, Int32 aValue)
        {
            MMHttpClient lObj;
            if (MMHttpClientDic.TryGetValue(aHandle, out lObj))
                lObj.PostContentEncodeId= aValue;
        }


        public static void MMHttpClientGetCertificateNumber(Int32 aHandle, [MarshalAs(UnmanagedType.BStr)] out String r)
        {
            MMHttpClient lObj;
            if (!(MMHttpClientDic.TryGetValue(aHandle, out lObj)))
                r = "";
            else
                r = lObj.CertificateNumber();
        }

        /// <summary>
        /// The string is handed to SetCertificate rather than stored directly. The getter above
        /// reads it back through CertificateNumber(), so what it returns depends on MMHttpClient.
        /// </summary>
        public static void MMHttpClientSetCertificateNumber(Int32 aHandle, [MarshalAs(UnmanagedType.BStr)] String aValue)
        {
            MMHttpClient lObj;
            if (MMHttpClientDic.TryGetValue(aHandle, out lObj))
                lObj.SetCertificate(aValue);
        }

        /// <summary>
        /// Read-only; there is no matching setter, and the subject name comes from whatever
        /// certificate SetCertificate selected.
        /// </summary>
        public static void MMHttpClientGetCertificateSubjectName(Int32 aHandle, [MarshalAs(UnmanagedType.BStr)] out String r)
        {
            MMHttpClient lObj;
            if (!(MMHttpClientDic.TryGetValue(aHandle, out lObj)))
                r = "";
            else
                r = lObj.CertificateSubjectName();
        }

        public static void MMHttpClientGetURI(Int32 aHandle, [MarshalAs(UnmanagedType.BStr)] out String r)
        {
            MMHttpClient lObj;
            if (!(MMHttpClientDic.TryGetValue(aHandle, out lObj)))
                r = "";
            else
                r = lObj.URI;
        }

        public static void MMHttpClientSetURI(Int32 aHandle, [MarshalAs(UnmanagedType.BStr)] String aValue)
        {
            MMHttpClient lObj;
            if (MMHttpClientDic.TryGetValue(aHandle, out lObj))
                lObj.URI = aValue;
        }

        public static void MMHttpClientGetSoapAction(Int32 aHandle, [MarshalAs(UnmanagedType.BStr)] out String r)
        {
            MMHttpClient lObj;
            if (!(MMHttpClientDic.TryGetValue(aHandle, out lObj)))
                r = "";
            else
                r = lObj.SoapAction;
        }

        public static void MMHttpClientSetSoapAction(Int32 aHandle, [MarshalAs(UnmanagedType.BStr)] String aValue)
        {
            MMHttpClient lObj;
            if (MMHttpClientDic.TryGetValue(aHandle, out lObj))
                lObj.SoapAction = aValue;
        }

        /// <summary>
        /// Exposes the handler's SslProtocols flags as their integer value. The value can be a
        /// bitwise OR of members; for example, Tls12 is 3072 and Tls11 | Tls12 is 3840.
        /// </summary>
        public static Int32 MMHttpClientGetSSLProtocol(Int32 aHandle)
        {
            MMHttpClient lObj;
            if (!(MMHttpClientDic.TryGetValue(aHandle, out lObj)))
                return 0;
            else
                return (Int32) lObj.fHttpClientHandler.SslProtocols;
        }

        /// <summary>
        /// The integer is cast straight to SslProtocols with no check here, so the host must pass a
        /// valid flags combination.
        /// </summary>
        public static void MMHttpClientSetSSLProtocol(Int32 aHandle, Int32 aValue)
        {
            MMHttpClient lObj;
            if (MMHttpClientDic.TryGetValue(aHandle, out lObj))
                lObj.fHttpClientHandler.SslProtocols = (System.Security.Authentication.SslProtocols)aValue;
        }

        /// <summary>
        /// False both when the last request did not succeed and when the handle is unknown.
        /// </summary>
        public static bool MMHttpClientGetResponseSuccess(Int32 aHandle)
        {
            MMHttpClient lObj;
            if (!(MMHttpClientDic.TryGetValue(aHandle, out lObj)))
                return false;
            else
                return lObj.ResponseSuccess;
        }

        /// <summary>
        /// 0 for an unknown handle; otherwise the code kept by the object from its last request.
        /// </summary>
        public static Int32 MMHttpClientGetResponseStatusCode(Int32 aHandle)
        {
            MMHttpClient lObj;
            if (!(MMHttpClientDic.TryGetValue(aHandle, out lObj)))
                return 0;
            else
                return lObj.ResponseStatusCode;
        }

        public static void MMHttpClientGetResponseStatusString(Int32 aHandle, [MarshalAs(UnmanagedType.BStr)] out String r)
        {
            MMHttpClient lObj;
            if (!(MMHttpClientDic.TryGetValue(aHandle, out lObj)))
                r = "";
            else
                r = lObj.ResponseStatusString;
        }

        public static void MMHttpClientGetResponseContentString(Int32 aHandle, [MarshalAs(UnmanagedType.BStr)] out String r)
        {
            MMHttpClient lObj;
            if (!(MMHttpClientDic.TryGetValue(aHandle, out lObj)))
                r = "";
            else
                r = lObj.ResponseContentString;
        }


        /// <summary>
        /// The response body in Base64 form, for content the host cannot take as text.
        /// </summary>
        public static void MMHttpClientGetResponseContentBase64(Int32 aHandle, [MarshalAs(UnmanagedType.BStr)] out String r)
        {
            MMHttpClient lObj;
            if (!(MMHttpClientDic.TryGetValue(aHandle, out lObj)))
                r = "";
            else
                r = lObj.ResponseContentBase64;
        }

        public static void MMHttpClientHeadersClear(Int32 aHandle)
        {
            MMHttpClient lObj;
            if (MMHttpClientDic.TryGetValue(aHandle, out lObj))
                lObj.HeadersClear();
        }

        /// <summary>
        /// Returns HeadersAdd's own result; false also covers an unknown handle.
        /// </summary>
        public static Boolean MMHttpClientHeadersAdd(Int32 aHandle, [MarshalAs(UnmanagedType.BStr)] String aName, [MarshalAs(UnmanagedType.BStr)] String aValue)
        {
            MMHttpClient lObj;
            if (!(MMHttpClientDic.TryGetValue(aHandle, out lObj)))
                return false;
            else 
                return lObj.HeadersAdd(aName, aValue);
        }

        public static void MMHttpClientHeadersGet(Int32 aHandle, [MarshalAs(UnmanagedType.BStr)] String aName, [MarshalAs(UnmanagedType.BStr)] out String r)
        {
            MMHttpClient lObj;
            if (!(MMHttpClientDic.TryGetValue(aHandle, out lObj)))
                r = "";
            else
                r  =lObj.HeadersGet(aName);
        }

        /// <summary>
        /// Returns only after lObj.GetString() returns, then reports ResponseSuccess. The status
        /// and content must be read afterwards through the getters on the same handle.
        /// </summary>
        public static Boolean MMHttpClientGetString(Int32 aHandle)
        {
            MMHttpClient lObj;
            if (!(MMHttpClientDic.TryGetValue(aHandle, out lObj)))
                return false;
            else
            {
                lObj.GetString();
                return lObj.ResponseSuccess;
            }
        }

        /// <summary>
        /// Same flow as MMHttpClientGetString, but runs PostString, which uses the post content
        /// properties set beforehand.
        /// </summary>
        public static Boolean MMHttpClientPostString(Int32 aHandle)
        {
            MMHttpClient lObj;
            if (!(MMHttpClientDic.TryGetValue(aHandle, out lObj)))
                return false;
            else
            {
                lObj.PostString();
                return lObj.ResponseSuccess;
            }
        }
        /// <summary>
        /// Same flow again, through PostSOAP; the SoapAction set on the handle is part of that
        /// object's state.
        /// </summary>
        public static Boolean MMHttpClientPostSOAP(Int32 aHandle)
        {
            MMHttpClient lObj;
            if (!(MMHttpClientDic.TryGetValue(aHandle, out lObj)))
                return false;
            else
            {
                lObj.PostSOAP();
                return lObj.ResponseSuccess;
            }
        }

    }
}
