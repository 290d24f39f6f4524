/*
 * Tests WebClientWithTimeout against a hand-written HTTP responder on a raw TCP socket. The
 * listener takes an OS-chosen loopback port when the test class is constructed, and each test
 * starts AnswerOnce in the background before the client connects to that port. Dispose stops the
 * listener and deletes the temporary download target.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Squirrel;
using Xunit;

public class WebClientWithTimeoutTests : IDisposable
{
    readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
    readonly string file = Path.GetTempFileName();

    public WebClientWithTimeoutTests()
    {
        listener.Start();
    }

    int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

    /// <summary>
    /// Answers one request of any host name with the given bytes, holds the connection for holdMs
    /// and returns the host name of the request's Host header.
    /// </summary>
    async Task<string> AnswerOnce(string head, byte[] body, int holdMs)
    {
        using var client = await listener.AcceptTcpClientAsync();
        var stream = client.GetStream();
        var request = new StringBuilder();
        var one = new byte[1];
        // Reads one byte at a time until the blank line ending the headers, so nothing after it is
        // consumed; a read of 0 on a closed connection also ends the loop.
        while (!request.ToString().EndsWith("\r\n\r\n") && await stream.ReadAsync(one, 0, 1) == 1)
        {
            request.Append((char)one[0]);
        }
        var response = Encoding.ASCII.GetBytes(head).Concat(body).ToArray();
        await stream.WriteAsync(response, 0, response.Length);
        await Task.Delay(holdMs);
        // Only the host part is captured: Host: updates.example.test:5000 yields
        // updates.example.test.
        return Regex.Match(request.ToString(), @"^Host: ([^:\r]*)", RegexOptions.Multiline).Groups[1].Value;
    }

    [Fact]
    public async Task DownloadGoesToTheAddressFromDoHWithTheUrlsHostName()
    {
        var data = new byte[50000];
        new Random(3).NextBytes(data);
        var served = Task.Run(() => AnswerOnce($"HTTP/1.1 200 OK\r\nContent-Length: {data.Length}\r\nConnection: close\r\n\r\n", data, 0));
        using var client = new WebClientWithTimeout();
        // The .test name cannot resolve, so the download reaches the responder only by connecting
        // to this address, while the Host assertion shows the URL's name was still sent.
        client.SetHostIPFromDoH("127.0.0.1");

        await client.DownloadFileTaskAsync($"http://updates.example.test:{Port}/file", file);

        Assert.Equal(data, File.ReadAllBytes(file));
        Assert.Equal("updates.example.test", await served);
    }

    [Fact]
    public async Task StalledDownloadEndsWithinSeconds()
    {
        // The header promises 100000 bytes but only 1000 arrive and the connection stays open for
        // 10 s, so the client stalls with data outstanding.
        _ = Task.Run(() => AnswerOnce("HTTP/1.1 200 OK\r\nContent-Length: 100000\r\n\r\n", new byte[1000], 10000));
        using var client = new WebClientWithTimeout(1000);
        var watch = Stopwatch.StartNew();

        var error = await Record.ExceptionAsync(() => client.DownloadFileTaskAsync($"http://127.0.0.1:{Port}/file", file));

        // The idle timer cancels it, unless the read timeout, also downloadTimeout, ends it first
        // (Mono applies ReadWriteTimeout to asynchronous reads too).
        var status = (error as WebException)?.Status;
        Assert.True(error is OperationCanceledException || status == WebExceptionStatus.RequestCanceled ||
                    status == WebExceptionStatus.Timeout, error?.ToString());
        // The 1 s lower bound shows the client's timeout elapsed rather than the request failing
        // at once; the 5 s upper bound is well under the 10 s hold.
        Assert.InRange(watch.Elapsed.TotalSeconds, 1, 5);
    }

    public void Dispose()
    {
        listener.Stop();
        File.Delete(file);
    }
}
