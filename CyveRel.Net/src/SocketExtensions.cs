/*
 * Small socket helpers: one reads the local IP endpoint without throwing, the other sets TCP
 * keep-alive timing on Windows.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace CyveRel.Net
{
    public static class SocketExtensions
    {
        /// <summary>
        /// Returns null when the local endpoint is not an IPEndPoint or reading it throws, as on a
        /// disposed socket.
        /// </summary>
        public static IPEndPoint GetLocalIPEndPoint(this Socket socket)
        {
            try
            {
                return socket.LocalEndPoint as IPEndPoint;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Only Windows is handled; on other systems the socket is left unchanged.
        /// </summary>
        public static unsafe void SetTcpKeepAlive(this Socket socket, int interval)
        {
            // https://stackoverflow.com/questions/30278094/programmatically-change-tcp-keep-alive-settings-for-connected-socket/
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
                // The three ints follow the Windows tcp_keepalive layout: the enabled flag, the
                // idle time in milliseconds before the first probe (interval), and 1000 ms between
                // probes.
                byte[] keepAliveValues = new byte[3 * sizeof(int)];
                fixed (byte* valuesPtr = keepAliveValues)
                {
                    *(int*)valuesPtr = 1;
                    *(((int*)valuesPtr) + 1) = interval;
                    *(((int*)valuesPtr) + 2) = 1000;
                }
                // The cast is unchecked because the control code's value does not fit in a signed
                // int.
                socket.IOControl(unchecked((int)IOControlCode.KeepAliveValues), keepAliveValues, null);
            }
        }
    }
}
