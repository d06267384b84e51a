/*
 * Opens a TCP connection through a SOCKS proxy by running the SOCKS handshake over a single
 * socket. ConnectToSocksProxy first sends a greeting offering no authentication and reads the
 * two-byte method choice. It then sends a CONNECT request with the destination address and
 * big-endian port, and reads the reply, whose second byte is a status code. A non-zero code is
 * mapped through errorMsgs into a ConnectionException; on success the socket to the proxy is
 * returned and carries traffic to the destination.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.Net.Sockets;


namespace SolviDor.Xccp
{
    public class ConnectionException : System.ApplicationException
    {
        public ConnectionException(string message) : base(message)
	{
        }
    }


    public class SocksProxy
    {
        /// <summary>
        /// Messages indexed by the SOCKS reply code taken from the second reply byte; indexes 0 to
        /// 8 follow the standard reply codes, and index 9 holds a generic message.
        /// </summary>
        static string[] errorMsgs = new string []
        {
            "Operation completed successfully.",
            "General SOCKS server failure.",
            "Connection not allowed by ruleset.",
            "Network unreachable.",
            "Host unreachable.",
            "Connection refused.",
            "TTL expired.",
            "Command not supported.",
            "Address type not supported.",
            "Unknown error.",
        };

        private SocksProxy()
        {
        }

        
        /**
         *  Connects to a SOCKS proxy server and instructs the server to establish a TCP
         *  connection with the destination server. If successfull a socket to the
         *  destination host is returned.
         */
        public static Socket ConnectToSocksProxy(IPEndPoint destinationEndpoint, IPEndPoint proxyEndpoint, int proxyVersion = 5)
        {
            // 257 bytes is far more than the largest request built here: 4 header bytes, a 16-byte
            // IPv6 address and 2 port bytes make 22.
            byte[] request = new byte[257];
            byte[] response = new byte[257];
            ushort nIndex;

            Socket proxySocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, 
                                            ProtocolType.Tcp);
            proxySocket.Connect(proxyEndpoint);

            nIndex = 0;
            request[nIndex++] = (byte)proxyVersion;
            // Two method bytes are offered and both are 0, so only the no-authentication method is
            // on offer.
            request[nIndex++] = 2; // number of methods
            request[nIndex++] = 0; // no auth
            request[nIndex++] = 0; // ..

            proxySocket.Send(request, nIndex, SocketFlags.None);

            int bytesReceived = proxySocket.Receive(response, 2, SocketFlags.None);
            if (bytesReceived != 2) // Check we received 2 bytes
            {
                throw new ConnectionException("Bad response received from proxy server.");
            }
            // The reply holds the version and then the chosen method; 255 means the proxy accepted
            // none of the offered methods.
            if (response[1] == 255) // Check if any of the methods are supported
            {
                proxySocket.Close();
                throw new ConnectionException("None of the authentication methods were accepted by proxy server.");
            }

            nIndex = 0;
            request[nIndex++] = (byte)proxyVersion;
            request[nIndex++] = 1; // establish a TCP/IP stream connection
            request[nIndex++] = 0; // reserved, always 0x00

            byte[] temp;
            if (destinationEndpoint.Address != null)
            {
                switch (destinationEndpoint.AddressFamily)
                {
                    case AddressFamily.InterNetwork: // ip v4
                        // Address type 1 is followed by the 4 IPv4 bytes and type 4 by the 16 IPv6
                        // bytes, both in network order as GetAddressBytes returns them.
                        request[nIndex++] = 1;
                        temp = destinationEndpoint.Address.GetAddressBytes();
                        temp.CopyTo(request, nIndex);
                        nIndex += (ushort)temp.Length;
                        break;
                    case AddressFamily.InterNetworkV6: // ip v6
                        request[nIndex++] = 4;
                        temp = destinationEndpoint.Address.GetAddressBytes();
                        temp.CopyTo(request, nIndex);
                        nIndex += (ushort)temp.Length;
                        break;
                }
            }
            // The port goes out most significant byte first. On a little-endian host, port 443
            // (0x01BB) gives portBytes {0xBB, 0x01}, and the reverse loop writes 0x01 and then
            // 0xBB.
            byte[] portBytes = BitConverter.GetBytes((ushort)destinationEndpoint.Port);
            for (int i = portBytes.Length - 1; i >= 0; i--) // converts from little to big ..
            {
                request[nIndex++] = portBytes[i];
            }

            proxySocket.Send(request, nIndex, SocketFlags.None);
            proxySocket.Receive(response);

            // Byte 1 of the CONNECT reply is the status; for example, 5 throws with "Connection
            // refused.".
            if (response[1] != 0)
            {
                throw new ConnectionException( errorMsgs[response[1]] );
            }

            return proxySocket;
        }
    }
}
