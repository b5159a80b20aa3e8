/*
 * Gives the tests a scratch folder, a worker that reports progress, and a loopback HTTP server
 * that answers from a fixed table. The server gets a port by briefly binding a TCP listener to
 * port 0. It then listens on that URL and keeps one asynchronous accept pending, queuing the next
 * one from each callback before it writes the reply. Disposing closes the listener, which ends the
 * pending accept.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace CSInstaller.Tests
{
    static class Scratch
    {
        public static string NewFolder()
        {
            // A fresh GUID in "N" form (32 hex digits, no dashes) makes each folder unique, so
            // tests never see each other's files.
            string folder = Path.Combine(Path.GetTempPath(), "csinstaller-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static BackgroundWorker Worker()
        {
            return new BackgroundWorker { WorkerReportsProgress = true };
        }
    }

    /// <summary>
    /// Serves fixed replies by path and query on 127.0.0.1 at a free port; anything else is 404.
    /// </summary>
    sealed class LocalServer : IDisposable
    {
        readonly HttpListener mListener = new HttpListener();
        readonly Dictionary<string, byte[]> mReplies;

        public LocalServer(Dictionary<string, byte[]> replies)
        {
            mReplies = replies;

            // Binding to port 0 makes the system pick a free port; the probe is stopped at once so
            // the HttpListener can bind that same port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();

            mListener.Prefixes.Add(Url);
            mListener.Start();
            mListener.BeginGetContext(OnRequest, null);
        }

        public string Url { get; private set; }

        void OnRequest(IAsyncResult result)
        {
            HttpListenerContext context;
            try
            {
                context = mListener.EndGetContext(result);
                // The next accept is queued before this request is answered, so the server keeps
                // listening while it writes the reply.
                mListener.BeginGetContext(OnRequest, null);
            }
            catch (Exception)
            {
                // EndGetContext throws once Dispose has closed the listener, and returning here
                // ends the accept loop.
                return;
            }

            byte[] body;
            // Keys must match path plus query exactly, e.g. "/package?build=1234"; anything else
            // gets a 404 with an empty body.
            if (mReplies.TryGetValue(context.Request.Url.PathAndQuery, out body))
            {
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
            }
            else
                context.Response.StatusCode = 404;
            context.Response.Close();
        }

        public void Dispose()
        {
            mListener.Close();
        }
    }
}
