using System;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace System.Net.Sockets
{
    /// <summary>
    /// TCP socket extensions
    /// </summary>
    public static class SocketExtensions
    {

        /// <summary>
        /// Set the keep-alive options for the socket.
        /// </summary>
        /// <param name="socket">Socket instance.</param>
        /// <param name="keepAlive">Whether or not keep-alive is enabled.</param>
        /// <param name="keepAliveTime">Time between OS checks for activity.</param>
        /// <param name="keepAliveInterval">Time between individual checks.</param>
        /// <param name="keepAliveRetryCount">Number of checks before the connection is considered lost.</param>
        public static void SetKeepAlive(this Socket socket, bool keepAlive, int keepAliveTime, int keepAliveInterval, int keepAliveRetryCount)
        {
            // Each option failure is wrapped in an Exception naming that option. When an option
            // throws, the options after it are not applied.
            if (socket == null)
                throw new ArgumentNullException("socket");
            // set TCP keepalive on
            try
            {
                // This must be on before the TCP tuning options below take effect, so it is set
                // first.
                socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, keepAlive);
            }
            catch (Exception e)
            {
                throw new Exception("SocketOptionName.KeepAlive option failed.", e);
            }

            // When keep-alive is off, the time, interval and retry arguments are ignored and never
            // validated.
            if (keepAlive)
            {
                // set interval for keep alive detection
                try
                {
                    socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveTime, keepAliveTime);
                }
                catch (Exception e)
                {
                    throw new Exception("SocketOptionName.TcpKeepAliveTime option failed.", e);
                }

                // set interval for keep alive detection on the connection
                try
                {
                    socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveInterval, keepAliveInterval);
                }
                catch (Exception e)
                {
                    throw new Exception("SocketOptionName.TcpKeepAliveInterval option failed.", e);
                }
                
                // set retry count for keep alive detection
                try
                {
                    // Applied last, so a platform that rejects it still keeps the time and
                    // interval already set.
                    socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveRetryCount, keepAliveRetryCount);
                }
                catch (SocketException e) when (e.ErrorCode == 10042)
                {
                    // OS not supporting Retry Count value. TcpKeepAliveInterval * TcpKeepAliveRetryCount is used then to set the retry interval
                }
                catch (Exception e)
                {
                    // Any other retry-count failure aborts, even though keep-alive, time and
                    // interval stay applied.
                    throw new Exception("SocketOptionName.TcpKeepAliveRetryCount option failed.", e);
                }
            }


        }

    }
}
