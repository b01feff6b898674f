/*
 * Stand-in for the WebView2 SDK (Microsoft.Web.WebView2.Core), internal part: the loopback line
 * channel that plays the page, since there is no browser engine. It listens on 127.0.0.1 at the
 * given port; each client speaks UTF-8 lines (one JSON message per line) in both directions. A
 * client stands for a page: once its first line has reached a document it is bound to it, and it
 * is disconnected when that document goes away.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Microsoft.Web.WebView2.Core
{
    internal sealed class LineChannel : IDisposable
    {
        internal sealed class Client
        {
            internal Client(TcpClient tcp)
            {
                Tcp = tcp;
                Writer = new StreamWriter(tcp.GetStream(), new UTF8Encoding(false)) { NewLine = "\n", AutoFlush = true };
            }

            internal readonly TcpClient Tcp;
            internal readonly StreamWriter Writer;
            internal volatile bool Bound;
            internal volatile bool Closed;
        }

        private readonly TcpListener listener;
        private readonly Action<Client, string> received;
        private readonly List<Client> clients = new List<Client>();
        private bool disposed;

        /// <summary>Starts listening at once; received is called on a channel thread.</summary>
        internal LineChannel(int port, Action<Client, string> received)
        {
            this.received = received;
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(Accept) { IsBackground = true, Name = "WebView2 stand-in channel" }.Start();
        }

        /// <summary>Writes one line to every connected client; a client that can't take it is dropped.</summary>
        internal void Send(string line)
        {
            lock (clients)
            {
                foreach (var client in clients.ToArray())
                {
                    try { client.Writer.WriteLine(line); }
                    catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException) { Drop(client); }
                }
            }
        }

        /// <summary>Disconnects the clients bound to the document that is going away.</summary>
        internal void CloseBound()
        {
            lock (clients)
            {
                foreach (var client in clients.ToArray())
                    if (client.Bound) Drop(client);
            }
        }

        public void Dispose()
        {
            lock (clients)
            {
                disposed = true;
                listener.Stop();
                foreach (var client in clients.ToArray()) Drop(client);
            }
        }

        private void Accept()
        {
            while (true)
            {
                TcpClient tcp;
                try { tcp = listener.AcceptTcpClient(); }
                catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException || ex is InvalidOperationException) { return; }
                var client = new Client(tcp);
                lock (clients)
                {
                    if (disposed) { tcp.Close(); return; }
                    clients.Add(client);
                }
                new Thread(delegate() { Read(client); }) { IsBackground = true, Name = "WebView2 stand-in page" }.Start();
            }
        }

        private void Read(Client client)
        {
            try
            {
                var reader = new StreamReader(client.Tcp.GetStream(), new UTF8Encoding(false));
                string line;
                while ((line = reader.ReadLine()) != null)
                    if (line.Length != 0) received(client, line);
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException) { }
            lock (clients) Drop(client);
        }

        private void Drop(Client client)
        {
            client.Closed = true;
            clients.Remove(client);
            client.Tcp.Close();
        }
    }
}
