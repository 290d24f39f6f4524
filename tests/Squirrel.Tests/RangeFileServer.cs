/*
 * Runs a small HTTP file server on the loopback address for tests. The constructor picks a free
 * port, starts an HttpListener and a background loop that passes each request to Serve one at a
 * time. Serve maps the URL path to a file under the folder and answers with the whole file, one
 * byte range or a multipart/byteranges body, and records each Range header it applies in Ranges.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

/// <summary>
/// Serves a folder on 127.0.0.1: HEAD, GET, and GET with one range or several (multipart/byteranges).
/// </summary>
class RangeFileServer : IDisposable
{
    readonly HttpListener listener = new HttpListener();
    readonly string folder;

    public string BaseUrl { get; }
    /// <summary>
    /// When true, Range headers are neither recorded nor applied, so the client gets the default
    /// 200 with the full file.
    /// </summary>
    public bool IgnoreRange { get; set; }
    public List<string> Ranges { get; } = new List<string>();

    public RangeFileServer(string folder)
    {
        this.folder = folder;
        BaseUrl = $"http://127.0.0.1:{FreePort()}/";
        listener.Prefixes.Add(BaseUrl);
        listener.Start();
        Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                Serve(await listener.GetContextAsync());
            }
        });
    }

    /// <summary>
    /// Binding to port 0 lets the OS choose an unused port, which is released again so HttpListener
    /// can take it.
    /// </summary>
    public static int FreePort()
    {
        var tcp = new TcpListener(IPAddress.Loopback, 0);
        tcp.Start();
        int port = ((IPEndPoint)tcp.LocalEndpoint).Port;
        tcp.Stop();
        return port;
    }

    void Serve(HttpListenerContext context)
    {
        var response = context.Response;
        // Leading slashes are trimmed so Path.Combine treats the URL path as relative instead of
        // replacing the folder.
        var path = Path.Combine(folder, context.Request.Url.AbsolutePath.TrimStart('/'));
        if (!File.Exists(path))
        {
            response.StatusCode = 404;
            response.Close();
            return;
        }

        var data = File.ReadAllBytes(path);
        var body = data;
        var range = IgnoreRange ? null : context.Request.Headers["Range"];
        if (range != null)
        {
            Ranges.Add(range);
            // Each comma-separated range becomes an inclusive start/end pair: bytes=0-9,20-29
            // gives [0,9] and [20,29].
            var ranges = range.Substring("bytes=".Length).Split(',')
                .Select(r => r.Split('-').Select(int.Parse).ToArray()).ToList();
            response.StatusCode = 206;
            if (ranges.Count == 1)
            {
                // With a 1000-byte file and bytes=10-19, this sends the 10 bytes from offset 10
                // with Content-Range bytes 10-19/1000.
                body = data.Skip(ranges[0][0]).Take(ranges[0][1] - ranges[0][0] + 1).ToArray();
                response.AddHeader("Content-Range", $"bytes {ranges[0][0]}-{ranges[0][1]}/{data.Length}");
            }
            else
            {
                response.ContentType = "multipart/byteranges; boundary=TESTBOUNDARY";
                var multipart = new MemoryStream();
                foreach (var r in ranges)
                {
                    // Each part opens with CRLF and the boundary line, then its own Content-Range
                    // and a blank line before the raw bytes.
                    var header = Encoding.ASCII.GetBytes("\r\n--TESTBOUNDARY\r\nContent-Type: application/octet-stream\r\n" +
                                                         $"Content-Range: bytes {r[0]}-{r[1]}/{data.Length}\r\n\r\n");
                    multipart.Write(header, 0, header.Length);
                    multipart.Write(data, r[0], r[1] - r[0] + 1);
                }
                var end = Encoding.ASCII.GetBytes("\r\n--TESTBOUNDARY--\r\n");
                multipart.Write(end, 0, end.Length);
                body = multipart.ToArray();
            }
        }

        // HEAD still reports the length that GET would send, but writes no body.
        response.ContentLength64 = body.Length;
        if (context.Request.HttpMethod != "HEAD")
        {
            response.OutputStream.Write(body, 0, body.Length);
        }
        response.Close();
    }

    public void Dispose()
    {
        listener.Close();
    }
}
