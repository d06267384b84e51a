/*
 * Sends a text request to a server over TCP and returns the server's text reply, either as plain
 * UTF-8 or wrapped in a CMS signed-data envelope. Every public send method ends by building a
 * 14-byte ASCII header, writing the payload's length into its last four bytes, and handing header
 * and body to InternalSend. InternalSend resolves Host and Port, connects either directly or
 * through a SOCKS proxy, and reads the reply with Receive. The signing overloads all funnel into
 * the array-based SendSignedBC, except the store-based path that signs with SignedCms. The
 * instance settings ForceSha1, base64body, RemoveNullValues and the proxy fields change how each
 * call behaves.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using SolviDor.Certificate;
using SolviDor.Logging;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Utilities.Collections;
using Org.BouncyCastle.X509;

namespace SolviDor.Xccp
{
  public sealed class XCCP
  {
    /// <summary>
    /// Session id passed to every log call so entries from one instance can be grouped; it may be
    /// null.
    /// </summary>
    private string m_sid;

    public string Host { get; set; }
    public int Port { get; set; }
    /// <summary>
    /// When true, InternalSend strips NUL characters and the "&amp;#x0;" entity from a non-blank
    /// reply.
    /// </summary>
    public bool RemoveNullValues { get; set; } = true;
    /// <summary>
    /// When true, InternalSend reaches the server through proxyEndpoint using SOCKS version
    /// proxyVersion instead of a direct socket.
    /// </summary>
    public bool useProxy;
    public IPEndPoint proxyEndpoint;
    public int proxyVersion = 5;

    /// <summary>
    /// When true, a signed body is sent as ASCII base64 text, and the header length counts the
    /// encoded bytes rather than the raw CMS bytes.
    /// </summary>
    public bool base64body { get; set; }

    /// <summary>
    /// Header for unsigned bodies; bytes 10 to 13 are overwritten with the body length on each
    /// send, so only a copy is ever modified.
    /// </summary>
    private static readonly byte[] XCCPHEADER_SIM = new byte[]
    {
      (byte)'X', (byte)'C', (byte)'C', (byte)'P', (byte)'C', (byte)'S', (byte)'I', (byte)'M', (byte)'0', (byte)'1', (byte)'0', (byte)'0', (byte)'0', (byte)'0'
    };

    /// <summary>
    /// Header for signed bodies, laid out like XCCPHEADER_SIM and patched the same way.
    /// </summary>
    private static readonly byte[] XCCPHEADER_P7M = new byte[]
    {
      (byte)'X', (byte)'C', (byte)'C', (byte)'P', (byte)'C', (byte)'P', (byte)'7', (byte)'M', (byte)'0', (byte)'1', (byte)'0', (byte)'0', (byte)'0', (byte)'0'
    };

    public XCCP(string sid = null)
    {
      m_sid = sid;
      // Host and Port start empty and zero, so they must be set before any send resolves an
      // endpoint.
      Host = "";
      Port = 0;
    }

    public bool ForceSha1 { get; set; }

    [EditorBrowsable(EditorBrowsableState.Never)]
    [Obsolete("Use constructor with sid")]
    public XCCP(string strHost, int iPort)
    {
      Host = strHost;
      Port = iPort;
    }

    public XCCP(string sid, string strHost, int iPort)
    {
      m_sid = sid;
      Host = strHost;
      Port = iPort;
    }

    public string SendUnsigned(string request)
    {
      var response = "";

      try
      {
        // Copies the template so that writing the length does not change the shared static array.
        var xccpHeader = new byte[XCCPHEADER_SIM.Length];
        Array.Copy(XCCPHEADER_SIM, xccpHeader, XCCPHEADER_SIM.Length);

        var byteRequest = Encoding.UTF8.GetBytes(request);
        var len = byteRequest.Length;

        // Writes the length big-endian into bytes 10 to 13. For a length of 300 (0x12C), i=0 puts
        // 0x2C at index 13 and i=1 puts 0x01 at index 12, while indices 11 and 10 get 0.
        for (var i = 0; i < 4; i++)
          xccpHeader[13 - i] = (byte)((len >> (i * 8)) % 256);

        response = InternalSend(response, xccpHeader, byteRequest);
      }
      catch (Exception ex)
      {
        MetaLogging.Instance().LogError(m_sid, "XCCP::SendUnsigned", "exception", ex);
        throw new Exception(ex.Message);
      }

      return response;
    }

    

    // OC V3에서 사용하는 기본 함수
    public string SendSigned(string request, string CertBase64, string CertPwd)
    {
      
      // Loads the PKCS#12 data from base64 with the password and signs with its certificate, key
      // and chain. It returns null instead of throwing when loading fails.
      SolviDorP12 oATruP12 = new SolviDorP12(m_sid);
      if (oATruP12.LoadFromBase64(CertBase64, CertPwd) == false)
      {
        MetaLogging.Instance().LogError(m_sid, "XCCP::SendSigned", "error load p12 certificate from base64");
        return null;
      }
      return SendSignedBC(request, oATruP12.Certificate, oATruP12.PrivateKey, oATruP12.Chain, false);
    }

    // Leagacy : 하위 호환성을 위해 유지하고 있으나 아무도 사용하지 않음.
    // Obsolete : 윈도우 전용이라 인증서스토어에 대한 관리 정보 없을시 다른 OS에서 호출 불가
    [EditorBrowsable(EditorBrowsableState.Never)]
    [Obsolete("Use SendSigned with base64 or SendSignedBC")]
    public string SendSigned(string request, string certSerial)
    {
      X509Certificate2 cert = null;

      try
      {
        // Yields null when no serial matches, which makes the next overload throw "no
        // certificate".
        cert = GetCertFromStore(certSerial);
      }
      catch (Exception ex)
      {
        MetaLogging.Instance().LogError(m_sid, "XCCP::SendSigned", "Exception", ex);
        throw new Exception(ex.Message);
      }

      return SendSigned(request, cert, false);
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    [Obsolete("Use SendSigned with base64 or SendSignedBC")]
    public string SendSigned(string request, X509Certificate2 cert, bool IsSigned = false)
    {
      var response = "";

      byte[] bytes = null;
      var len = 0;

      try
      {
        if (!IsSigned)
        {
          if (cert == null)
            throw new Exception("no certificate");

          var bytesToBeEncrypted = Encoding.UTF8.GetBytes(request);
          var contentInfo = new ContentInfo(bytesToBeEncrypted);
          var signedCms = new SignedCms(contentInfo, false);
          var signer = new CmsSigner(SubjectIdentifierType.IssuerAndSerialNumber, cert);
          signedCms.ComputeSignature(signer);
          bytes = signedCms.Encode();
        }
        else
        {
          bytes = Convert.FromBase64String(request);
        }

        if (base64body)
        {
          var strBase64 = Convert.ToBase64String(bytes);

          bytes = Encoding.ASCII.GetBytes(strBase64);
        }

        len = bytes.Length;

        var xccpHeader = new byte[XCCPHEADER_P7M.Length];
        Array.Copy(XCCPHEADER_P7M, xccpHeader, XCCPHEADER_P7M.Length);

        for (var i = 0; i < 4; i++)
          xccpHeader[13 - i] = (byte)((len >> (i * 8)) % 256);

        response = InternalSend(response, xccpHeader, bytes);
      }
      catch (Exception ex)
      {
        MetaLogging.Instance().LogError(m_sid, "XCCP::GetCertFromStore", "exception", ex);
        throw new Exception(ex.Message);
      }

      return response;
    }

    /// <summary>
    /// Opens the local machine's personal store read-only and returns the first certificate whose
    /// serial matches case-insensitively. The collection is read before the store is closed, and
    /// the loop runs over that snapshot.
    /// </summary>
    X509Certificate2 GetCertFromStore(string certSerial)
    {
      X509Certificate2 cert = null;

      var store = new X509Store(StoreLocation.LocalMachine);
      store.Open(OpenFlags.ReadOnly);
      var certCollection = store.Certificates;
      store.Close();

      // Records each comparison so that, when nothing matches, the log shows every serial that was
      // tried.
      var certList = new List<string>();
      foreach (var c in certCollection)
      {
        certList.Add("cert compare: " + c.SerialNumber + "==" + certSerial);
        if (string.Compare(c.SerialNumber, certSerial, true) == 0)
        {
          MetaLogging.Instance().LogMessage(m_sid, "XCCP::GetCertFromStore", "cert found");
          cert = c;
          break;
        }
      }

      if (cert == null)
      {
        foreach (var item in certList)
          MetaLogging.Instance().LogMessage(item);
      }


      return cert;
    }

    public string SendSignedBC(string request, Pkcs12Store store, bool IsSigned = false)
    {
      // Returns null rather than throwing when the store has no usable certificate and key.
      SolviDorP12 oSolviDorP12 = new SolviDorP12(null);

      if (oSolviDorP12.LoadFromPkcs12Store(store) == false)
      {
        MetaLogging.Instance().LogMessage(m_sid, "XCCP::SendSignedBC", "invalid pkcs12 store");
        return null;
      }
      return SendSignedBC(request, oSolviDorP12.Certificate, oSolviDorP12.PrivateKey, oSolviDorP12.Chain, IsSigned);

    }

    public string SendSigned(string request, SolviDorP12 p12)
    {
      if (p12 == null)
        return null;
      return SendSignedBC(request, p12.Certificate, p12.PrivateKey, p12.Chain, false);
    }

    public string SendSignedBC(string request, X509Certificate cert, Org.BouncyCastle.Crypto.AsymmetricKeyParameter key,
        Org.BouncyCastle.Pkcs.X509CertificateEntry[] chain, bool IsSigned = false)
    {
      // A null chain becomes an empty array, so the signing overload always receives a non-null
      // chain.
      X509Certificate[] chain1 = new Org.BouncyCastle.X509.X509Certificate[chain == null ? 0 : chain.Length];

      if (chain != null && chain.Length > 0)
      {
        for (int i = 0; i < chain.Length; i++)
        {
          chain1[i] = chain[i].Certificate;
        }
      }

      return SendSignedBC(request, cert, key, chain1, IsSigned);
    }

    public string SendSignedBC(string request, X509Certificate cert, Org.BouncyCastle.Crypto.AsymmetricKeyParameter key,
        List<X509Certificate> chain, bool IsSigned = false)
    {
      // Unlike the array overloads, this one needs a non-null list, because ToArray is called on
      // it directly.
      return SendSignedBC(request, cert, key, chain.ToArray(), IsSigned);

    }

    /// <summary>
    /// Central signing path used by every BouncyCastle overload. It signs, or decodes
    /// already-signed base64, optionally base64-encodes the result, then frames and sends it.
    /// </summary>
    public string SendSignedBC(string request,
        X509Certificate cert, Org.BouncyCastle.Crypto.AsymmetricKeyParameter key, X509Certificate[] chain, bool IsSigned = false)
    {
      var response = "";

      try
      {
        byte[] bytes;
        var len = 0;

        // SHA-256 is the default digest; ForceSha1 switches every signature made by this instance
        // to SHA-1.
        string strDigestAlgorithm = CmsSignedGenerator.DigestSha256;
        if (ForceSha1)
          strDigestAlgorithm = CmsSignedGenerator.DigestSha1;

        if (!IsSigned)
        {
          using (var outputStream = new MemoryStream())
          {
            // The streaming generator encapsulates the content, because of the true passed to
            // Open, so the receiver gets data and signature together.
            var gen = new CmsSignedDataStreamGenerator();
            gen.AddSigner(key, cert, strDigestAlgorithm);

            // Puts the chain and the signer certificate into the envelope's certificate set,
            // adding the signer's certificate only when the chain does not already contain it.
            List<X509Certificate> al = new List<X509Certificate>();

            if (chain != null && chain.Length > 0)
            {
              for (int i = 0; i < chain.Length; i++)
                al.Add(chain[i]);
            }

            // add signer Cert?
            if (al.Contains(cert) == false)
              al.Add(cert);

            var store1 = CollectionUtilities.CreateStore(al);
            gen.AddCertificates(store1);

            var signedOut = gen.Open(outputStream, true);

            var buf = Encoding.UTF8.GetBytes(request);
            signedOut.Write(buf, 0, buf.Length);
            // Closing the signing stream finishes the signer info; reading outputStream before
            // this point would yield an incomplete envelope.
            signedOut.Close();

            bytes = outputStream.ToArray();

            // Verification Check (for debugging)
            VerficationCheck(bytes);
          }
        }
        else
        {
          bytes = Convert.FromBase64String(request);
        }

        if (base64body)
        {
          var strBase64 = Convert.ToBase64String(bytes);

          bytes = Encoding.ASCII.GetBytes(strBase64);
        }

        len = bytes.Length;

        var xccpHeader = new byte[XCCPHEADER_P7M.Length];
        Array.Copy(XCCPHEADER_P7M, xccpHeader, XCCPHEADER_P7M.Length);

        for (var i = 0; i < 4; i++)
          xccpHeader[13 - i] = (byte)((len >> (i * 8)) % 256);

        response = InternalSend(response, xccpHeader, bytes);
      }
      catch (Exception ex)
      {
        MetaLogging.Instance().LogError(m_sid, "XCCP::SendSignedBC", "exception", ex);
        throw ex;
      }

      return response;
    }

    // 검증 함수 (내부 용도)
    static void VerficationCheck(byte[] byteRequest)
    {
      CmsSignedData cmsSignedData;

      cmsSignedData = new CmsSignedData(byteRequest);

      using (var strm = new MemoryStream())
      {
        // Writing the signed content out reads the encapsulated data before verification; the copy
        // itself is discarded.
        cmsSignedData.SignedContent.Write(strm);
      }

      IStore<X509Certificate> certificates = cmsSignedData.GetCertificates();
      SignerInformationStore signers = cmsSignedData.GetSignerInfos();

      foreach (SignerInformation signer in signers.GetSigners())
      {
        var matches = certificates.EnumerateMatches(signer.SignerID);
        var enumerator = matches.GetEnumerator();

        enumerator.MoveNext();
        X509Certificate cert = enumerator.Current;

        if (cert != null && !signer.Verify(cert.GetPublicKey()))
        {
          throw new Exception("Verification failed");
        }
      }
    }
    /// <summary>
    /// A literal IP address in Host is used as is. Otherwise the first address from DNS is used,
    /// and any lookup error is swallowed so that a single "error parse address" exception covers
    /// both cases.
    /// </summary>
    IPEndPoint getServerIPEndpoint()
    {
      IPAddress hostIPAddress = null;
      IPEndPoint ipEndPoint = null;

      if (!IPAddress.TryParse(Host, out hostIPAddress))
        hostIPAddress = null;

      if (hostIPAddress == null)
      {
        try
        {
          var hostEntry = Dns.GetHostEntry(Host);
          hostIPAddress = hostEntry.AddressList[0];
        }
        catch (Exception) { }
      }

      if (hostIPAddress == null)
      {
        MetaLogging.Instance().LogError(m_sid, "XCCP::getServerIPEndpoint", "error parse address");
        throw new Exception("error parse address");
      }

      try
      {
        // The IPEndPoint constructor rejects a Port outside 0 to 65535, and that is reported here
        // as an endpoint failure.
        ipEndPoint = new IPEndPoint(hostIPAddress, Port);
      }
      catch (Exception ex)
      {
        MetaLogging.Instance().LogError(m_sid, "XCCP::getServerIPEndpoint", "error parse address", ex);
        throw new Exception("Could not get destination IP Endpoint");
      }

      return ipEndPoint;
    }

    /// <summary>
    /// The response argument is only a starting value and is replaced by what Receive returns.
    /// Header and body go out in two Send calls on one connection, followed by a single blocking
    /// read of the reply.
    /// </summary>
    string InternalSend(string response, byte[] header, byte[] byteRequest)
    {
      try
      {
        var ipEndPoint = getServerIPEndpoint();
        if (useProxy)
        {
          // The proxy helper returns an already connected socket aimed at ipEndPoint, so no
          // Connect call is made on this path.
          using (var skt = SocksProxy.ConnectToSocksProxy(ipEndPoint, proxyEndpoint, proxyVersion))
          {
            skt.Send(header, header.Length, SocketFlags.None);
            skt.Send(byteRequest, byteRequest.Length, SocketFlags.None);
            response = Receive(skt);

            try
            {
              if (skt.Connected)
                skt.Close();
            }
            catch (Exception ex)
            {
              MetaLogging.Instance().LogError(m_sid, "XCCP::InternalSend (via proxy)", "xccp disconnect exception", ex);
            }
          }
        }
        else
        {
          using (var socket = new Socket(ipEndPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp))
          {
            try
            {
              socket.Connect(ipEndPoint);
            }
            catch (Exception ex)
            {
              MetaLogging.Instance().LogError(m_sid, "XCCP::InternalSend", "xccp connect exception", ex);
              throw new Exception(ex.Message);
            }

            socket.Send(header, header.Length, SocketFlags.None);
            socket.Send(byteRequest, byteRequest.Length, SocketFlags.None);

            response = Receive(socket);

            try
            {
              if (socket.Connected)
                socket.Close();
            }
            catch (Exception ex)
            {
              MetaLogging.Instance().LogError(m_sid, "XCCP::InternalSend", "xccp disconnect exception", ex);
            }
          }
        }
      }
      catch (Exception ex)
      {
        MetaLogging.Instance().LogError(m_sid, "XCCP::InternalSend", "xccp send/receive exception", ex);
        throw new Exception(ex.Message);
      }

      // Cleanup runs after the socket is disposed and applies only to non-blank replies, so an
      // empty reply comes back unchanged.
      if (!string.IsNullOrWhiteSpace(response) && RemoveNullValues)
      {
        response = response.Replace("\0", "");
        response = response.Replace("&#x0;", "");
      }

      return response;
    }

    string Receive(Socket socket)
    {
      // The reply header is 18 bytes, longer than the 14 sent. Only bytes 10 to 13, the big-endian
      // body length, are used, and the rest are ignored.
      var header = new byte[18];
      var bytesLen = 0;

      try
      {
        var recevied = 0;
        var part = 1;
        // Loops because one Receive can return fewer bytes than asked. A return of 0 means the
        // peer closed the connection, which ends the loop and leads to the length check failing.
        while (part > 0 && recevied < header.Length)
        {
          part = socket.Receive(header, recevied, header.Length - recevied, SocketFlags.None);
          recevied += part;
        }
        if (header.Length != recevied)
        {
          MetaLogging.Instance().LogError(m_sid, "XCCP::Receive", "xccp receive invalid response header length");
          throw new Exception("invalid header len");
        }
      }
      catch (Exception ex)
      {
        MetaLogging.Instance().LogError(m_sid, "XCCP::Receive", "xccp receive header exception", ex);
        throw new Exception(ex.Message);
      }

      try
      {
        // Reverses the big-endian bytes so that BitConverter, on a little-endian host, gives the
        // numeric length. Bytes 00 00 01 2C give 300.
        var bytes = new byte[4];
        bytes[0] = header[13];
        bytes[1] = header[12];
        bytes[2] = header[11];
        bytes[3] = header[10];

        bytesLen = BitConverter.ToInt32(bytes, 0);
        // A top bit set in header[10] makes the value negative, and such a value is rejected.
        if (bytesLen < 0)
          throw new Exception("invalid body len");
      }
      catch (Exception ex)
      {
        MetaLogging.Instance().LogError(m_sid, "XCCP::Receive", "xccp receive length convert exception", ex);
        throw new Exception(ex.Message);
      }

      using (var content = new MemoryStream())
      {
        // The buffer is capped at 8 KB, and each read asks only for what remains, so bytes after
        // the body are never consumed. A length of 0 gives an empty buffer, skips the loop and
        // returns an empty string.
        var data = new byte[Math.Min(bytesLen, 8192)];
        var readlen = 0;
        try
        {
          while (bytesLen > readlen)
          {
            var recevied = socket.Receive(data, Math.Min(data.Length, bytesLen - readlen), SocketFlags.None);
            if (recevied > 0)
            {
              content.Write(data, 0, recevied);
              readlen += recevied;
            }
            else
              throw new Exception("connection closed before the full response was received");
          }
        }
        catch (Exception ex)
        {
          MetaLogging.Instance().LogError(m_sid, "XCCP::Receive", "xccp receive body exception", ex);
          throw new Exception(ex.Message);
        }

        // GetBuffer may be larger than the data written, so only content.Length bytes are decoded
        // as UTF-8.
        return Encoding.UTF8.GetString(content.GetBuffer(), 0, (int)content.Length);
      }
    }
  }
}
