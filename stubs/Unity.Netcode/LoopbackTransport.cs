// Stand-in for Netcode for GameObjects' transport layer (netcode stand-in): TCP on 127.0.0.1 only.
// Every message travels as one frame: its body length as a little-endian int32, then the body. The
// sockets are polled without blocking from the main thread (NetworkManager.Pump); sends block.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Unity.Netcode
{
    internal sealed class LoopbackConnection
    {
        private readonly Socket m_Socket;
        private byte[] m_Inbox = new byte[4096];
        private int m_Filled;

        internal LoopbackConnection(Socket socket)
        {
            m_Socket = socket;
            m_Socket.NoDelay = true;
        }

        internal ulong ClientId;

        internal bool Closed { get; private set; }

        internal void Send(byte[] body, int length)
        {
            if (Closed)
            {
                return;
            }

            byte[] frame = new byte[4 + length];
            BitConverter.TryWriteBytes(frame.AsSpan(0, 4), length);
            if (!BitConverter.IsLittleEndian)
            {
                Array.Reverse(frame, 0, 4);
            }

            Buffer.BlockCopy(body, 0, frame, 4, length);
            try
            {
                int sent = 0;
                while (sent < frame.Length)
                {
                    sent += m_Socket.Send(frame, sent, frame.Length - sent, SocketFlags.None);
                }
            }
            catch (Exception)
            {
                Close();
            }
        }

        // Moves every complete frame that has arrived into frames; marks the connection closed when
        // the other side has gone.
        internal void Receive(List<byte[]> frames)
        {
            if (Closed)
            {
                return;
            }

            try
            {
                while (m_Socket.Available > 0)
                {
                    if (m_Filled == m_Inbox.Length)
                    {
                        Array.Resize(ref m_Inbox, m_Inbox.Length * 2);
                    }

                    int read = m_Socket.Receive(m_Inbox, m_Filled, m_Inbox.Length - m_Filled, SocketFlags.None);
                    if (read <= 0)
                    {
                        Close();
                        break;
                    }

                    m_Filled += read;
                }

                if (!Closed && m_Socket.Poll(0, SelectMode.SelectRead) && m_Socket.Available == 0)
                {
                    Close();
                }
            }
            catch (Exception)
            {
                Close();
            }

            int start = 0;
            while (m_Filled - start >= 4)
            {
                int length = m_Inbox[start] | (m_Inbox[start + 1] << 8) | (m_Inbox[start + 2] << 16) | (m_Inbox[start + 3] << 24);
                if (m_Filled - start - 4 < length)
                {
                    break;
                }

                byte[] body = new byte[length];
                Buffer.BlockCopy(m_Inbox, start + 4, body, 0, length);
                frames.Add(body);
                start += 4 + length;
            }

            if (start > 0)
            {
                Buffer.BlockCopy(m_Inbox, start, m_Inbox, 0, m_Filled - start);
                m_Filled -= start;
            }
        }

        internal void Close()
        {
            if (Closed)
            {
                return;
            }

            Closed = true;
            try
            {
                m_Socket.Shutdown(SocketShutdown.Both);
            }
            catch (Exception)
            {
            }

            m_Socket.Close();
        }
    }

    internal sealed class LoopbackListener
    {
        private readonly TcpListener m_Listener;

        internal LoopbackListener(int port)
        {
            m_Listener = new TcpListener(IPAddress.Loopback, port);
            m_Listener.Start();
        }

        internal LoopbackConnection Accept()
        {
            return m_Listener.Pending() ? new LoopbackConnection(m_Listener.AcceptSocket()) : null;
        }

        internal void Stop()
        {
            m_Listener.Stop();
        }

        // Connects to a host on 127.0.0.1, retrying while it is not listening yet, up to the timeout.
        internal static LoopbackConnection Connect(int port, float timeoutSeconds)
        {
            // Connecting blocks the calling thread, sleeping 100 ms between refused attempts and
            // returning null once the timeout passes, whereas Unity Transport starts a client
            // without blocking and reports a failed connection later through a transport event.
            DateTime giveUp = DateTime.UtcNow.AddSeconds(timeoutSeconds);
            while (true)
            {
                var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                try
                {
                    socket.Connect(new IPEndPoint(IPAddress.Loopback, port));
                    return new LoopbackConnection(socket);
                }
                catch (SocketException)
                {
                    socket.Close();
                    if (DateTime.UtcNow >= giveUp)
                    {
                        return null;
                    }

                    Thread.Sleep(100);
                }
            }
        }
    }
}
