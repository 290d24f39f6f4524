/*
 * Wraps one HttpClient for the blockmap download: a text fetch, a byte fetch, a HEAD existence
 * check, and access to the same client for other callers. Caught failures are logged and returned
 * as null or false instead of thrown.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Linq;
using Splat;

namespace Squirrel.blockmap;

internal class HttpHelper : IDisposable, IEnableLogger
{
    private readonly HttpClient _httpClient;

    public HttpHelper()
    {
        _httpClient = new HttpClient();
    }

    /// <summary>
    /// Returns the shared instance, so disposing this helper also disposes the client handed out
    /// here.
    /// </summary>
    public HttpClient GetHttpClient()
    {
        return _httpClient;
    }

    public async Task<string> GetTextAsync(string url)
    {
        try
        {
            this.Log().Info("GetTextAsync httpclient url=" + url);
            return await _httpClient.GetStringAsync(url);
        }
        catch (Exception ex)
        {
            this.Log().Error("read failed: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Returns null for a non-success status or an HttpRequestException. Other exceptions, such as
    /// a cancellation on timeout, reach the caller.
    /// </summary>
    public async Task<byte[]> GetByteArrayAsync(string url)
    {
        try
        {
            this.Log().Info("GetContextAsync httpclient url=" + url);
            using var response = await _httpClient.GetAsync(url);
            if (!response.IsSuccessStatusCode)
            {
                this.Log().Error($"HTTP request failed with status: {response.StatusCode}");
                return null;
            }
            
            // When the X-Cache header reports a hit, the status and all headers are logged.
            string cacheStatus = response.Headers.Contains("X-Cache") ? response.Headers.GetValues("X-Cache").FirstOrDefault() : null;
            if (cacheStatus != null && cacheStatus.Contains("Hit"))
            {
                this.Log().Info($"Response status: {response.StatusCode}");
                this.Log().Info("Response headers: " + string.Join(", ", response.Headers.Select(h => $"{h.Key}={string.Join(";", h.Value)}"))); 
                this.Log().Info("Content headers: " + string.Join(", ", response.Content.Headers.Select(h => $"{h.Key}={string.Join(";", h.Value)}")));
            }
            
            var data = await response.Content.ReadAsByteArrayAsync();
            this.Log().Info($"Downloaded data length: {data.Length}");

            return data;
        }
        catch (HttpRequestException ex)
        {
            this.Log().Error("http client request failed. e=" + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Sends HEAD, so only the status is fetched. Any exception counts as the file being absent.
    /// </summary>
    public async Task<bool> CheckFileExistAsync(string url)
    {
        try
        {
            this.Log().Info("CheckFileExistAsync httpclient url=" + url);
            using var response = await _httpClient.SendAsync(new HttpRequestMessage(HttpMethod.Head, url));
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            this.Log().Error("CheckFileExistAsync failed: " + ex.Message);
            return false;
        }
    }

    public void Dispose()
    {
        _httpClient.Dispose();
    }
}
