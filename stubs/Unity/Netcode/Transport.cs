// Stand-in for Unity Transport: TCP with length-prefixed messages. Sockets are read on background
// threads; what arrives is queued and handled in the frame loop, on the main thread.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Unity.Netcode
{
    internal sealed class Connection
    {
        private readonly TcpClient m_Client;
        private readonly NetworkStream m_Stream;
        private readonly ConcurrentQueue<TransportEvent> m_Events;
        private int m_Closed;

        public ulong ClientId;

        public Connection(TcpClient client, ConcurrentQueue<TransportEvent> events)
        {
            m_Client = client;
            m_Client.NoDelay = true;
            m_Stream = client.GetStream();
            m_Events = events;
        }

        // Reading starts once the connection is known to the frame loop.
        public void Start() => new Thread(ReadLoop) { IsBackground = true, Name = "netcode-read" }.Start();

        /// <summary>
        /// Unity Transport also drops a peer that stays silent past its disconnect timeout; here a
        /// connection ends only when a read fails or the stream ends.
        /// </summary>
        private void ReadLoop()
        {
            try
            {
                var reader = new BinaryReader(m_Stream);
                while (true)
                {
                    int length = reader.ReadInt32();
                    byte[] payload = reader.ReadBytes(length);
                    if (payload.Length < length) break;
                    m_Events.Enqueue(new TransportEvent { Connection = this, Payload = payload });
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            Close();
        }

        /// <summary>
        /// All payloads share one TCP stream, so each arrives reliably, in order and without a size
        /// cap, while Unity Transport may drop unreliable sends and limits payload size.
        /// </summary>
        public void Send(byte[] payload)
        {
            if (m_Closed != 0) return;
            try
            {
                byte[] frame = new byte[payload.Length + 4];
                BitConverter.GetBytes(payload.Length).CopyTo(frame, 0);
                payload.CopyTo(frame, 4);
                lock (m_Stream) m_Stream.Write(frame, 0, frame.Length);
            }
            catch (IOException) { Close(); }
            catch (ObjectDisposedException) { Close(); }
        }

        // The peer is told by the socket closing; the local side gets one Closed event.
        public void Close()
        {
            if (Interlocked.Exchange(ref m_Closed, 1) != 0) return;
            try { m_Client.Close(); } catch (Exception) { }
            m_Events.Enqueue(new TransportEvent { Connection = this, Closed = true });
        }
    }

    internal struct TransportEvent
    {
        public Connection Connection;
        public byte[] Payload;
        public bool Closed;
        public bool Accepted;
        public bool ConnectFailed;
    }

    internal sealed class Transport
    {
        public readonly ConcurrentQueue<TransportEvent> Events = new ConcurrentQueue<TransportEvent>();
        private TcpListener m_Listener;
        private volatile bool m_Stopped;

        public void Listen(string address, ushort port)
        {
            IPAddress ip = string.IsNullOrEmpty(address) || address == "0.0.0.0" ? IPAddress.Any : IPAddress.Parse(address);
            m_Listener = new TcpListener(ip, port);
            m_Listener.Start();
            new Thread(AcceptLoop) { IsBackground = true, Name = "netcode-accept" }.Start();
        }

        private void AcceptLoop()
        {
            try
            {
                while (!m_Stopped)
                {
                    var connection = new Connection(m_Listener.AcceptTcpClient(), Events);
                    Events.Enqueue(new TransportEvent { Connection = connection, Accepted = true });
                    connection.Start();
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }

        /// <summary>
        /// Makes a single connect attempt, where Unity Transport retries up to its configured
        /// maximum number of attempts.
        /// </summary>
        public void Connect(string host, ushort port)
        {
            new Thread(() =>
            {
                var client = new TcpClient();
                try
                {
                    client.Connect(host, port);
                    var connection = new Connection(client, Events);
                    Events.Enqueue(new TransportEvent { Connection = connection, Accepted = true });
                    connection.Start();
                }
                catch (SocketException)
                {
                    client.Close();
                    Events.Enqueue(new TransportEvent { ConnectFailed = true });
                }
            }) { IsBackground = true, Name = "netcode-connect" }.Start();
        }

        public void Stop()
        {
            m_Stopped = true;
            try { m_Listener?.Stop(); } catch (Exception) { }
        }
    }
}
