using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace ObsaTia.Core.Api;

/// <summary>
/// A failed API call: the HTTP status with the server's error code and message.
/// </summary>
public sealed class ApiException : Exception
{
    public ApiException(int status, string code, string message) : base(message)
    {
        Status = status;
        Code = code;
    }

    public int Status { get; }
    public string Code { get; }
    public bool NotFound => Status == (int)HttpStatusCode.NotFound;
}

/// <summary>
/// JSON over HTTP to the operator API. The token, once set, goes out as a Bearer header on every
/// request; any 401 raises <see cref="Unauthorized"/> before the call fails.
/// </summary>
public sealed class ApiClient
{
    /// <summary>
    /// Web defaults: camelCase names, case-insensitive reads, numbers allowed as strings.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _http;

    public ApiClient(string baseUrl, string userAgent)
    {
        // The coach events long poll holds a request for up to 25 seconds, so the timeout stays
        // well above it.
        _http = new HttpClient { BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/"), Timeout = TimeSpan.FromSeconds(60) };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd(userAgent);
    }

    /// <summary>
    /// Null while signed out.
    /// </summary>
    public string? Token { get; set; }

    public event Action? Unauthorized;

    public Task<T> GetAsync<T>(string path, CancellationToken ct) => SendAsync<T>(HttpMethod.Get, path, null, ct);
    public Task<T> PostAsync<T>(string path, object body, CancellationToken ct) => SendAsync<T>(HttpMethod.Post, path, body, ct);
    public Task<T> PutAsync<T>(string path, object body, CancellationToken ct) => SendAsync<T>(HttpMethod.Put, path, body, ct);
    public Task<T> PatchAsync<T>(string path, object body, CancellationToken ct) => SendAsync<T>(HttpMethod.Patch, path, body, ct);

    public async Task SendAsync(HttpMethod method, string path, object? body, CancellationToken ct)
    {
        using var res = await RequestAsync(method, path, body, ct).ConfigureAwait(false);
    }

    public async Task<byte[]> GetBytesAsync(string path, CancellationToken ct)
    {
        using var res = await RequestAsync(HttpMethod.Get, path, null, ct).ConfigureAwait(false);
        return await res.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
    }

    private async Task<T> SendAsync<T>(HttpMethod method, string path, object? body, CancellationToken ct)
    {
        using var res = await RequestAsync(method, path, body, ct).ConfigureAwait(false);
        var text = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        // An empty reply body still answers a call that wants no result (T = object).
        if (text.Length == 0) return default!;
        return JsonSerializer.Deserialize<T>(text, Json)!;
    }

    private async Task<HttpResponseMessage> RequestAsync(HttpMethod method, string path, object? body, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(method, path.TrimStart('/'));
        if (Token is not null) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
        if (body is not null) req.Content = JsonContent.Create(body, body.GetType(), options: Json);
        var res = await _http.SendAsync(req, ct).ConfigureAwait(false);
        if (res.IsSuccessStatusCode) return res;
        using (res)
        {
            if (res.StatusCode == HttpStatusCode.Unauthorized) Unauthorized?.Invoke();
            // The server answers errors as {code, message}; a body that is not that shape keeps
            // the HTTP reason as the message.
            var text = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            ApiErrorDto? err = null;
            try { err = JsonSerializer.Deserialize<ApiErrorDto>(text, Json); }
            catch (JsonException) { }
            throw new ApiException((int)res.StatusCode, err?.Code ?? "",
                string.IsNullOrEmpty(err?.Message) ? res.ReasonPhrase ?? res.StatusCode.ToString() : err.Message);
        }
    }
}
