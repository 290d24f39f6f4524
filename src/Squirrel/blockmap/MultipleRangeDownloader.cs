using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Splat;

namespace Squirrel.blockmap;

/// <summary>
/// Writes the new file in plan order: copies come from the old file, downloads from the URL by
/// Range requests, several ranges of a batch in one multipart/byteranges response.
/// </summary>
internal class MultipleRangeDownloader : IEnableLogger
{
    /// <summary>
    /// Ranges named in one request at the most.
    /// </summary>
    private const int MAX_RANGES_PER_REQUEST = 100;

    private readonly HttpClient _httpClient;
    private readonly string _url;
    private readonly Dictionary<string, string> _headers;

    /// <summary>
    /// headers are sent with each request; null sends none.
    /// </summary>
    public MultipleRangeDownloader(HttpClient httpClient, string url, Dictionary<string, string> headers)
    {
        _httpClient = httpClient;
        _url = url;
        _headers = headers;
    }

    public async Task ExecuteTasksAsync(List<Operation> tasks, Stream outputStream, FileStream oldFileStream)
    {
        int start = 0;
        while (start < tasks.Count)
        {
            int end = start;
            int downloadCount = 0;
            while (end < tasks.Count &&
                   (tasks[end].kind == OperationKind.COPY || downloadCount < MAX_RANGES_PER_REQUEST))
            {
                if (tasks[end].kind == OperationKind.DOWNLOAD)
                {
                    downloadCount++;
                }

                end++;
            }

            var partList = new PartListDataTask { Start = start, End = end, Tasks = tasks, OldFileStream = oldFileStream };
            if (downloadCount > 1)
            {
                await downloadPartsAsync(partList, outputStream);
            }
            else
            {
                await executeOneByOneAsync(partList, outputStream);
            }

            start = end;
        }
    }

    private async Task downloadPartsAsync(PartListDataTask partList, Stream outputStream)
    {
        var partIndexToTaskIndex = new Dictionary<int, int>();
        var partIndexToLength = new List<long>();
        var ranges = new List<string>();
        for (int i = partList.Start; i < partList.End; i++)
        {
            var task = partList.Tasks[i];
            if (task.kind == OperationKind.DOWNLOAD)
            {
                partIndexToTaskIndex[ranges.Count] = i;
                partIndexToLength.Add(task.end - task.start);
                ranges.Add($"{task.start}-{task.end - 1}");
            }
        }

        this.Log().Info($"download {ranges.Count} ranges in one request: {string.Join(",", ranges)}");
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(CommonConfig.NETWORK_TIMEOUT));
        using var response = await sendRangeRequestAsync("bytes=" + string.Join(",", ranges), cts.Token);
        var boundary = response.Content.Headers.ContentType?.Parameters
            .FirstOrDefault(p => p.Name == "boundary")?.Value?.Trim('"');
        if (string.IsNullOrEmpty(boundary))
        {
            throw new Exception($"no boundary in content type: {response.Content.Headers.ContentType}");
        }

        var splitter = new DataSplitter(outputStream, partList, partIndexToTaskIndex, boundary, partIndexToLength);
        using var body = await response.Content.ReadAsStreamAsync();
        await body.CopyToAsync(splitter, CommonConfig.NETWORK_BUFFER_SIZE, cts.Token);
        this.Log().Info($"downloaded {splitter.DownloadedBytes} bytes, copied {splitter.CopiedBytes} bytes");
    }

    private async Task executeOneByOneAsync(PartListDataTask partList, Stream outputStream)
    {
        for (int i = partList.Start; i < partList.End; i++)
        {
            var task = partList.Tasks[i];
            long length = task.end - task.start;
            if (task.kind == OperationKind.COPY)
            {
                partList.OldFileStream.Position = task.start;
                await copyAsync(partList.OldFileStream, outputStream, length, CancellationToken.None);
                continue;
            }

            this.Log().Info($"download range {task.start}-{task.end - 1}");
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(CommonConfig.NETWORK_TIMEOUT));
            using var response = await sendRangeRequestAsync($"bytes={task.start}-{task.end - 1}", cts.Token);
            using var body = await response.Content.ReadAsStreamAsync();
            await copyAsync(body, outputStream, length, cts.Token);
        }
    }

    /// <summary>
    /// Throws unless the server answers 206 Partial Content.
    /// </summary>
    private async Task<HttpResponseMessage> sendRangeRequestAsync(string range, CancellationToken token)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, _url);
        request.Headers.Add("Range", range);
        foreach (var header in _headers ?? new Dictionary<string, string>())
        {
            request.Headers.Add(header.Key, header.Value);
        }

        var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
        if (response.StatusCode != HttpStatusCode.PartialContent)
        {
            response.Dispose();
            throw new Exception($"range request not supported, status: {response.StatusCode}");
        }

        return response;
    }

    /// <summary>
    /// Copies up to length bytes; a short source ends early and the digest check catches it.
    /// </summary>
    private static async Task copyAsync(Stream source, Stream destination, long length, CancellationToken token)
    {
        var buffer = new byte[CommonConfig.NETWORK_BUFFER_SIZE];
        while (length > 0)
        {
            int read = await source.ReadAsync(buffer, 0, (int)Math.Min(buffer.Length, length), token);
            if (read == 0)
            {
                break;
            }

            await destination.WriteAsync(buffer, 0, read, token);
            length -= read;
        }
    }
}
