/*
 * Tests download the byte array from URL on a loopback port that is picked at construction. The
 * constructor starts the listener and a background accept loop. Each request is answered on its
 * own task. A task that honors Range also records the raw header in Ranges. Dispose closes the
 * listener, which stops the loop.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Downloader.Tests
{
  // Serves one byte array on 127.0.0.1 as web servers do: Content-Length, and "Range: bytes=N-M" answered with 206.
  // Like some servers, it can ignore Range (python's http.server) or answer at most MaxRangeLength bytes of it.
  public class TestServer : IDisposable
  {
    private readonly HttpListener listener = new HttpListener();
    private readonly byte[] content;

    public TestServer(byte[] content)
    {
      this.content = content;
      // Port 0 makes the OS choose a free port; the probe is stopped so HttpListener can bind that
      // port.
      var probe = new TcpListener(IPAddress.Loopback, 0);
      probe.Start();
      string prefix = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
      probe.Stop();
      this.URL = prefix + "update.zip";
      this.listener.Prefixes.Add(prefix);
      this.listener.Start();
      Task.Run(() => this.Listen());
    }

    public string URL { get; }
    public List<string> Ranges { get; } = new List<string>();
    public bool IgnoresRange { get; set; }
    public long MaxRangeLength { get; set; } = int.MaxValue;

    private void Listen()
    {
      try
      {
        while (true)
        {
          HttpListenerContext context = this.listener.GetContext();
          // Serving on a separate task keeps a slow client from blocking the next GetContext.
          Task.Run(() => this.Serve(context));
        }
      }
      catch (Exception)
      {
        // the listener was closed
      }
    }

    private void Serve(HttpListenerContext context)
    {
      try
      {
        long from = 0, to = this.content.Length - 1;
        string range = context.Request.Headers["Range"];
        if (range != null && !this.IgnoresRange)
        {
          // Requests are served concurrently, so appends to the shared list are locked.
          lock (this.Ranges)
          {
            this.Ranges.Add(range);
          }
          // For a 1000-byte body, "bytes=100-" gives from 100 and to 999; with MaxRangeLength 50,
          // to becomes 149.
          string[] bounds = range.Substring("bytes=".Length).Split('-');
          from = long.Parse(bounds[0]);
          if (bounds[1] != "")
            to = Math.Min(to, long.Parse(bounds[1]));
          to = Math.Min(to, from + this.MaxRangeLength - 1);
          context.Response.StatusCode = 206;
          context.Response.AddHeader("Content-Range", "bytes " + from + "-" + to + "/" + this.content.Length);
        }
        // Bounds are inclusive, so 100..149 sends 50 bytes.
        context.Response.ContentLength64 = to - from + 1;
        context.Response.OutputStream.Write(this.content, (int)from, (int)(to - from + 1));
        context.Response.Close();
      }
      catch (Exception)
      {
        // the client closed the connection before the body was read
      }
    }

    public void Dispose()
    {
      // Closing makes the blocked GetContext throw, which ends Listen.
      this.listener.Close();
    }
  }
}
