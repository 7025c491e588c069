// Stand-in for Netcode's transport: named messages between two processes over TCP on 127.0.0.1 only, read on background threads.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Unity.Netcode
{
    // The host writes a new client its id (8 bytes), then both sides write frames: the message
    // name (BinaryWriter string), the payload length (int) and the payload. The sender is the
    // connection: the client's id on the host, ServerClientId on the client.
    internal sealed class LoopbackTransport
    {
        internal const int ConnectSeconds = 10; // A client retries this long for a host that is not up yet.

        internal sealed class Link
        {
            internal ulong ClientId;
            internal readonly TcpClient Tcp;
            internal readonly BinaryReader Reader;
            internal readonly BinaryWriter Writer;

            internal Link(TcpClient tcp)
            {
                Tcp = tcp;
                tcp.NoDelay = true;
                Reader = new BinaryReader(tcp.GetStream());
                Writer = new BinaryWriter(tcp.GetStream());
            }
        }

        private readonly NetworkManager manager;
        private readonly int session;
        private readonly List<Link> links = new List<Link>();
        private TcpListener listener;
        private volatile bool closed;

        internal LoopbackTransport(NetworkManager manager, int session)
        {
            this.manager = manager;
            this.session = session;
        }

        internal void Listen(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Run(() =>
            {
                while (true)
                {
                    var link = Track(new Link(listener.AcceptTcpClient()));
                    manager.Post(session, () => manager.Accepted(link));
                }
            }, null);
        }

        // Host, frame thread: the id goes first, then this client's frames are read.
        internal void Admit(Link link)
        {
            Write(link, writer => writer.Write(link.ClientId));
            Run(() => ReadFrames(link, link.ClientId), () => manager.Lost(link));
        }

        internal void Connect(int port)
        {
            Run(() =>
            {
                var until = DateTime.UtcNow.AddSeconds(ConnectSeconds);
                Link link = null;
                while (link == null)
                {
                    var tcp = new TcpClient();
                    try
                    {
                        tcp.Connect(IPAddress.Loopback, port);
                        link = Track(new Link(tcp));
                    }
                    catch (SocketException) when (!closed && DateTime.UtcNow < until)
                    {
                        tcp.Dispose();
                        Thread.Sleep(200);
                    }
                }
                ulong clientId = link.Reader.ReadUInt64();
                manager.Post(session, () => manager.Assigned(link, clientId));
                ReadFrames(link, NetworkManager.ServerClientId);
            }, () => manager.Lost(null));
        }

        internal void Send(Link link, string name, byte[] payload)
        {
            Write(link, writer =>
            {
                writer.Write(name);
                writer.Write(payload.Length);
                writer.Write(payload);
            });
        }

        internal void Close()
        {
            closed = true;
            listener?.Stop();
            lock (links) foreach (var link in links) link.Tcp.Close();
        }

        private Link Track(Link link)
        {
            lock (links) links.Add(link);
            return link;
        }

        private void ReadFrames(Link link, ulong senderClientId)
        {
            while (true)
            {
                string name = link.Reader.ReadString();
                int length = link.Reader.ReadInt32();
                byte[] payload = link.Reader.ReadBytes(length);
                if (payload.Length != length) throw new EndOfStreamException();
                manager.Post(session, () => manager.Received(name, senderClientId, payload));
            }
        }

        // Writes happen on the frame thread; a broken connection is reported by its reader.
        private static void Write(Link link, Action<BinaryWriter> write)
        {
            try
            {
                write(link.Writer);
                link.Writer.Flush();
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidOperationException)
            {
            }
        }

        // A loop on a background thread; when it ends (the socket closed or failed) `lost` is queued
        // for the frame thread, where it is dropped if the session has ended meanwhile.
        private void Run(Action body, Action lost)
        {
            new Thread(() =>
            {
                try
                {
                    body();
                }
                catch (Exception)
                {
                }
                if (lost != null) manager.Post(session, lost);
            }) { IsBackground = true }.Start();
        }
    }
}
