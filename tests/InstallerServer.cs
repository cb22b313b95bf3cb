/*
 * Minimal HTTP file server for tests. Bytes placed in Files under a relative path are returned as
 * the response body, and any other path gets 404. Every requested path is recorded in Requests in
 * arrival order. Each callback re-arms the listener before serving, so requests keep being
 * accepted until Dispose closes the listener.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;

namespace Torritix.Client.Framework.AutoUpdate.Tests
{
    /// <summary>
    /// Serves installer files over HTTP on 127.0.0.1; unknown paths get 404.
    /// </summary>
    internal sealed class InstallerServer : IDisposable
    {
        private readonly HttpListener _Listener = new HttpListener();

        public InstallerServer()
        {
            // Port 0 makes the OS pick a free loopback port; the probe is stopped so that
            // HttpListener can bind to that same port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Address = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            _Listener.Prefixes.Add(Address);
            _Listener.Start();
            _Listener.BeginGetContext(OnRequest, null);
        }

        public string Address { get; }

        public ConcurrentDictionary<string, byte[]> Files { get; } = new ConcurrentDictionary<string, byte[]>();

        public ConcurrentQueue<string> Requests { get; } = new ConcurrentQueue<string>();

        public void Dispose()
        {
            _Listener.Close();
        }

        private void OnRequest(IAsyncResult result)
        {
            HttpListenerContext context;
            try
            {
                context = _Listener.EndGetContext(result);
                // Re-arms before serving this request so the next one is accepted. After Close,
                // EndGetContext throws ObjectDisposedException, which ends the chain of callbacks.
                _Listener.BeginGetContext(OnRequest, null);
            }
            catch (ObjectDisposedException)
            {
                return;
            }
            // Trimming leading slashes makes a request for /x64/setup.exe match the key
            // "x64/setup.exe"; AbsolutePath excludes any query string.
            string path = context.Request.Url.AbsolutePath.TrimStart('/');
            Requests.Enqueue(path);
            if (Files.TryGetValue(path, out byte[] content))
                context.Response.OutputStream.Write(content, 0, content.Length);
            else
                context.Response.StatusCode = 404;
            // Closing the response sends it, with the default 200 status whenever content was
            // written.
            context.Response.Close();
        }
    }
}
