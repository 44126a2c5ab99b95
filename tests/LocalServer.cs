using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

/// <summary>
/// Answers each request on a free 127.0.0.1 port with the given handler, one at a time.
/// </summary>
class LocalServer : IDisposable
{
    public string Url;
    private HttpListener mListener = new HttpListener();

    public LocalServer(Action<HttpListenerContext> handler)
    {
        TcpListener t = new TcpListener(IPAddress.Loopback, 0);
        t.Start();
        Url = "http://127.0.0.1:" + ((IPEndPoint)t.LocalEndpoint).Port + "/";
        t.Stop();
        mListener.Prefixes.Add(Url);
        mListener.Start();
        new Thread(delegate()
        {
            try
            {
                while (true)
                {
                    HttpListenerContext c = mListener.GetContext();
                    try
                    {
                        handler(c);
                        c.Response.Close();
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception)
            {
                // Close ends GetContext; Mono leaves IsListening true.
            }
        }) { IsBackground = true }.Start();
    }

    public void Dispose()
    {
        mListener.Close();
    }
}
