/*
 * Fetches the latest-version configuration row from the Supabase REST endpoint and passes its raw
 * bytes to WindowsUpdatePolicy.Evaluate, which yields an update offer or null. CheckAsync rejects
 * unsuccessful responses and those whose declared length exceeds the cap. ReadBoundedAsync then
 * streams the body and drops it once it would exceed that same cap. Network and cancellation
 * exceptions are not caught here and reach the caller.
 */
using System.IO;
using System.Net.Http;

namespace Interchanger.Windows;

internal sealed class WindowsUpdateClient
{
    private readonly HttpClient client;
    /// <summary>
    /// A body larger than this, whether by declared length or by bytes actually read, gives no
    /// offer instead of being buffered.
    /// </summary>
    private const int MaximumResponseBytes = 65536;

    public WindowsUpdateClient(HttpClient client) => this.client = client;

    internal async Task<WindowsUpdateOffer?> CheckAsync(string installedVersion, CancellationToken cancellation)
    {
        var url = new Uri(WindowsServiceConstants.SupabaseURL() + "/rest/v1/app_config?key=eq.latest_version&select=value");
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Add("apikey", WindowsServiceConstants.SupabaseAnonKey());
        // ResponseHeadersRead lets the declared length be checked before the body is downloaded.
        using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellation);
        // A missing Content-Length is null, and null never matches the pattern, so such bodies
        // rely on the bounded read.
        if (!response.IsSuccessStatusCode ||
            response.Content.Headers.ContentLength is > MaximumResponseBytes)
        {
            return null;
        }

        var bytes = await ReadBoundedAsync(response.Content, cancellation);
        return bytes is null ? null : WindowsUpdatePolicy.Evaluate(bytes, installedVersion);
    }

    private static async Task<byte[]?> ReadBoundedAsync(HttpContent content, CancellationToken cancellation)
    {
        await using var stream = await content.ReadAsStreamAsync(cancellation);
        using var memory = new MemoryStream();
        var buffer = new byte[8192];
        while (true)
        {
            var count = await stream.ReadAsync(buffer, cancellation);
            if (count == 0)
            {
                // An empty body returns an empty array, which Evaluate rejects.
                return memory.ToArray();
            }

            // The check runs before writing, so the buffer never exceeds the cap. For example,
            // 65000 bytes held plus an 8192-byte read gives 73192, which returns null.
            if (memory.Length + count > MaximumResponseBytes)
            {
                return null;
            }

            memory.Write(buffer, 0, count);
        }
    }
}
