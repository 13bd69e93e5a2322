using System.Text;

namespace DorsaRio;

/// <summary>
/// Talks to the parents' portal at <see cref="AppSettings.PortalUrl"/> on
/// behalf of one paired device, which every request names in its headers.
/// </summary>
public sealed class PortalClient : IDisposable
{
    readonly HttpClient _http = new();

    public PortalClient(string deviceId, string deviceSecret)
    {
        _http.DefaultRequestHeaders.Add("X-Device-Id", deviceId);
        _http.DefaultRequestHeaders.Add("X-Device-Secret", deviceSecret);
    }

    /// <summary>
    /// Posts <paramref name="json"/> to the portal path; the caller reads the status.
    /// </summary>
    public Task<HttpResponseMessage> PostJsonAsync(string path, string json) =>
        _http.PostAsync(AppSettings.PortalUrl.TrimEnd('/') + path,
            new StringContent(json, Encoding.UTF8, "application/json"));

    public void Dispose() => _http.Dispose();
}
