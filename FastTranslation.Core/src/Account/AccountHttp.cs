using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FastTranslation.Core.Account;

/// <summary>
/// The one REST shape the account and notebook clients share: JSON in snake_case, a Bearer token,
/// the device fingerprint as <c>X-FT-Device</c>, and refusals as <c>{"error": "snake_case_code",
/// "message": "..."}</c> with an HTTP error status.
/// </summary>
internal sealed class AccountHttp(HttpClient http, string baseUrl, Action<string>? trace)
{
    public const string DeviceHeader = "X-FT-Device";

    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.SnakeCaseLower) },
    };

    public string BaseUrl { get; } = baseUrl.TrimEnd('/');

    public async Task<AccountApiResult<T>> SendAsync<T>(HttpMethod method, string path, string? token,
        object? body, CancellationToken cancellationToken, string? device = null)
        where T : class
    {
        using var request = new HttpRequestMessage(method, BaseUrl + path);
        if (token is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (!string.IsNullOrEmpty(device)) request.Headers.Add(DeviceHeader, device);
        if (body is not null) request.Content = JsonContent.Create(body, body.GetType(), options: Json);

        try
        {
            using var response = await http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            var text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                trace?.Invoke($"account {method} {path}: HTTP {(int)response.StatusCode}");
                return Refusal<T>(response.StatusCode, text);
            }
            return JsonSerializer.Deserialize<T>(text, Json) is { } value
                ? AccountApiResult<T>.Ok(value)
                : AccountApiResult<T>.Fail(AccountErrorCode.InvalidResponse);
        }
        catch (JsonException)
        {
            return AccountApiResult<T>.Fail(AccountErrorCode.InvalidResponse);
        }
        catch (Exception e) when (e is HttpRequestException or IOException
                                   || (e is TaskCanceledException && !cancellationToken.IsCancellationRequested))
        {
            // A refused connection, a reset or a timeout: the server never answered.
            trace?.Invoke($"account {method} {path}: {e.GetType().Name}");
            return AccountApiResult<T>.Fail(AccountErrorCode.Network);
        }
    }

    /// <summary>
    /// The body's code names the reason ("device_limit" → DeviceLimit); without one the status
    /// decides, and a refused token (401) is Unauthorized, the code a session refreshes on.
    /// </summary>
    private static AccountApiResult<T> Refusal<T>(HttpStatusCode status, string text) where T : class
    {
        string? code = null, message = null;
        try
        {
            using var doc = JsonDocument.Parse(text);
            if (doc.RootElement.ValueKind == JsonValueKind.Object)
            {
                if (doc.RootElement.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String) code = e.GetString();
                if (doc.RootElement.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String) message = m.GetString();
            }
        }
        catch (JsonException)
        {
        }

        if (code is { Length: > 0 } && char.IsLetter(code[0])
            && Enum.TryParse<AccountErrorCode>(code.Replace("_", string.Empty), ignoreCase: true, out var parsed)
            && parsed != AccountErrorCode.None)
        {
            return AccountApiResult<T>.Fail(parsed, message);
        }

        return AccountApiResult<T>.Fail(status switch
        {
            HttpStatusCode.Unauthorized => AccountErrorCode.Unauthorized,
            HttpStatusCode.TooManyRequests => AccountErrorCode.RateLimited,
            _ => AccountErrorCode.Server,
        }, message);
    }
}
