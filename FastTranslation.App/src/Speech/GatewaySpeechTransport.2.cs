/*
 * Runs one real-time speech session against a gateway over a WebSocket. ConnectAsync fetches a
 * bearer token and sends a plain HTTP GET to the same /asr address as a probe; it treats only 400
 * as ready to upgrade and turns any other status into an error message. It then opens the socket,
 * starts the background receive loop and sends a start frame carrying the sample rate.
 * SendAudioAsync streams PCM as binary frames. StopAsync sends a stop frame, closes the socket and
 * cancels the shared _closed token that ends the receive loop, whose parsed text frames are raised
 * through Received as SpeechTransportEvent values.
 */
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using FastTranslation.Core.Speech;

namespace FastTranslation.App.Speech;

/// <summary>实时语音传输。先用 GET 预检（401/403/503/429 给出原因），再连 WebSocket(/asr)。</summary>
public sealed class GatewaySpeechTransport : ISpeechTransport, IAsyncDisposable
{
    /// <summary>
    /// Called on every connect so a current token is used; a null result aborts the connect before
    /// any network call.
    /// </summary>
    private readonly Func<Task<string?>> _accessToken;
    private readonly Uri _gatewayBaseUri;
    private readonly string? _deviceFingerprint;
    private readonly HttpClient? _sharedClient;
    /// <summary>
    /// Cancelled by StopAsync or DisposeAsync; the receive loop checks it between messages and
    /// passes it to every receive, so cancelling it ends the loop.
    /// </summary>
    private readonly CancellationTokenSource _closed = new();
    /// <summary>
    /// Set only after the socket has connected, so SendAudioAsync and StopAsync can treat null as
    /// not connected.
    /// </summary>
    private ClientWebSocket? _socket;

    // 可复用调用方传入的 HttpClient，而不是每次连接新开一个。
    public GatewaySpeechTransport(Func<Task<string?>> accessToken, Uri gatewayBaseUri, string? deviceFingerprint, HttpClient? sharedClient = null)
    {
        ArgumentNullException.ThrowIfNull(accessToken);
        ArgumentNullException.ThrowIfNull(gatewayBaseUri);
        _accessToken = accessToken;
        _gatewayBaseUri = gatewayBaseUri;
        _deviceFingerprint = deviceFingerprint;
        _sharedClient = sharedClient;
    }

    public event Action<SpeechTransportEvent>? Received;

    public async Task ConnectAsync(SpeechSessionOptions options, CancellationToken ct = default)
    {
        var token = await _accessToken().ConfigureAwait(false)
            ?? throw new InvalidOperationException("speech requires sign-in");
        var asrUri = AsrUri();
        var probeUri = new UriBuilder(asrUri)
        {
            Scheme = asrUri.Scheme == "wss" ? "https" : "http",
        }.Uri;

        // GET 预检只做诊断：400 表示可以升级，其他状态都视为拒绝，并带上原因。
        using var probeTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The 10-second limit covers only the probe; the caller's token can still cancel it sooner
        // through the linked source.
        probeTimeout.CancelAfter(TimeSpan.FromSeconds(10));
        // A client created here is disposed in the finally block, while a shared client is left
        // open for its owner.
        var probeClient = _sharedClient ?? new HttpClient();
        try
        {
            using var probe = new HttpRequestMessage(HttpMethod.Get, probeUri);
            probe.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            probe.Headers.Add("X-FT-Device", _deviceFingerprint);

            using var probeResponse = await probeClient.SendAsync(probe, probeTimeout.Token).ConfigureAwait(false);
            // Only 400 counts as success, because a GET without upgrade headers that reaches the
            // endpoint is answered that way; any other status, even 200, becomes a refusal
            // message.
            if (probeResponse.StatusCode != HttpStatusCode.BadRequest)
            {
                throw new InvalidOperationException(await DescribeRefusalAsync(probeResponse).ConfigureAwait(false));
            }
        }
        finally
        {
            if (_sharedClient is null)
            {
                probeClient.Dispose();
            }
        }

        // The probe and the upgrade are separate requests, so the token and device headers are set
        // again on the socket.
        var socket = new ClientWebSocket();
        socket.Options.SetRequestHeader("Authorization", "Bearer " + token);
        socket.Options.SetRequestHeader("X-FT-Device", _deviceFingerprint);

        // AsrUri is recomputed here and yields the ws/wss form of the address that was just
        // probed.
        await socket.ConnectAsync(AsrUri(), ct).ConfigureAwait(false);
        _socket = socket;
        // Started without awaiting; the loop swallows cancellation and socket errors, so it ends
        // quietly on close, stop or failure.
        _ = PumpAsync(socket);

        // Built with invariant culture so the rate is always plain digits; a rate of 16000 gives
        // {"type":"start","sampleRate":16000}.
        var start = "{\"type\":\"start\",\"sampleRate\":" + options.SourceRate.ToString(System.Globalization.CultureInfo.InvariantCulture) + "}";
        await SendTextAsync(socket, start, ct).ConfigureAwait(false);
    }

    public async Task SendAudioAsync(ReadOnlyMemory<byte> pcm, CancellationToken ct = default)
    {
        var socket = _socket ?? throw new InvalidOperationException("speech transport is not connected");
        // Each PCM chunk is sent as one complete binary message.
        await socket.SendAsync(pcm, WebSocketMessageType.Binary, endOfMessage: true, ct).ConfigureAwait(false);
    }

    public async Task StopAsync(CancellationToken ct = default)
    {
        if (_socket is not { } socket)
        {
            return;
        }

        try
        {
            await SendTextAsync(socket, "{\"type\":\"stop\"}", ct).ConfigureAwait(false);
            // Close ignores the caller's token and waits at most 2 seconds; the TimeoutException
            // from WaitAsync is among the exceptions swallowed below.
            await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None)
                .WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is WebSocketException or TimeoutException or InvalidOperationException)
        {
        }
        finally
        {
            // Done in finally so the receive loop stops even when sending the stop frame or
            // closing failed.
            _closed.Cancel();
        }
    }

    public ValueTask DisposeAsync()
    {
        // Cancelling first lets the receive loop see cancellation before the socket is aborted;
        // the token source is disposed last.
        _closed.Cancel();
        _socket?.Abort();
        _socket?.Dispose();
        _closed.Dispose();
        return ValueTask.CompletedTask;
    }

    private Uri AsrUri()
    {
        var scheme = _gatewayBaseUri.Scheme == "https" ? "wss" : "ws";
        // TrimEnd prevents a double slash: a base path of "/" becomes "/asr" and "/api/" becomes
        // "/api/asr".
        var path = _gatewayBaseUri.AbsolutePath.TrimEnd('/') + "/asr";
        return new UriBuilder(_gatewayBaseUri) { Scheme = scheme, Path = path }.Uri;
    }

    /// <summary>
    /// Turns a refused probe into a user-facing message: 503, 403 and 401 have fixed texts, 429 is
    /// explained further, and any other status is shown with its numeric code.
    /// </summary>
    private static async Task<string> DescribeRefusalAsync(HttpResponseMessage response)
    {
        if (response.StatusCode == HttpStatusCode.ServiceUnavailable)
        {
            return "语音服务暂未开启";
        }

        if (response.StatusCode == HttpStatusCode.Forbidden)
        {
            return "账号状态异常，请重新登录";
        }

        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            return "登录已过期，请重新登录";
        }

        if (response.StatusCode == HttpStatusCode.TooManyRequests)
        {
            var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            // A quota reason header takes precedence; the body read above is consulted only when
            // the header is absent.
            if (response.Headers.TryGetValues("X-FT-Quota-Reason", out var reasons))
            {
                return SpeechQuotaGate.DescribeQuotaReason(reasons.FirstOrDefault());
            }

            // Markers are checked in order, speech_busy before budget_exhausted, with a generic
            // rate-limit text when neither appears.
            return body.Contains("speech_busy", StringComparison.Ordinal)
                ? "已有语音会话在进行，请稍后再试"
                : body.Contains("budget_exhausted", StringComparison.Ordinal)
                    ? "今日语音服务繁忙，明天再试"
                    : "语音请求太频繁，请稍后再试";
        }

        return "无法连接语音服务（HTTP " + (int)response.StatusCode + "）";
    }

    private async Task PumpAsync(ClientWebSocket socket)
    {
        // Messages longer than 8 KB arrive in several parts, which are appended to the stream
        // until EndOfMessage.
        var buffer = new byte[8 * 1024];
        try
        {
            while (!_closed.IsCancellationRequested)
            {
                using var message = new MemoryStream();
                WebSocketReceiveResult result;
                do
                {
                    result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), _closed.Token).ConfigureAwait(false);
                    // A close frame ends the loop at once, and any partly received message is
                    // discarded.
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        return;
                    }

                    message.Write(buffer, 0, result.Count);
                }
                while (!result.EndOfMessage);

                // Binary frames and text that does not parse into a known event are dropped
                // without notice.
                if (result.MessageType == WebSocketMessageType.Text
                    && TryParseEvent(Encoding.UTF8.GetString(message.ToArray()), out var evt))
                {
                    // Because of ConfigureAwait(false) the handler may run on a thread-pool thread
                    // rather than the caller's.
                    Received?.Invoke(evt);
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (WebSocketException)
        {
        }
    }

    private static async Task SendTextAsync(ClientWebSocket socket, string text, CancellationToken ct)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, endOfMessage: true, ct).ConfigureAwait(false);
    }

    private static bool TryParseEvent(string json, out SpeechTransportEvent e)
    {
        // A placeholder value, because an out parameter must be set; callers use it only when the
        // method returns true.
        e = new SpeechTransportEvent(SpeechTransportKind.Error, 0, "", false, 0, "", "");
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            // Only a JSON object with a string "type" member is considered.
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("type", out var typeProp) || typeProp.ValueKind != JsonValueKind.String)
            {
                return false;
            }

            switch (typeProp.GetString())
            {
                case "ready":
                    e = new SpeechTransportEvent(SpeechTransportKind.Ready, 0, "", false, 0, "", "");
                    return true;
                case "sentence":
                {
                    // Missing or mistyped fields fall back to 0, empty or false; for example
                    // {"type":"sentence","text":"hi"} gives id 0 and final false, since final is
                    // true only for the JSON literal true.
                    var id = root.TryGetProperty("id", out var idProp) && idProp.ValueKind == JsonValueKind.Number ? idProp.GetInt32() : 0;
                    var text = root.TryGetProperty("text", out var textProp) && textProp.ValueKind == JsonValueKind.String ? textProp.GetString() ?? "" : "";
                    var final = root.TryGetProperty("final", out var finalProp) && finalProp.ValueKind == JsonValueKind.True;
                    e = new SpeechTransportEvent(SpeechTransportKind.Sentence, id, text, final, 0, "", "");
                    return true;
                }
                case "usage":
                {
                    var seconds = root.TryGetProperty("seconds", out var secProp) && secProp.ValueKind == JsonValueKind.Number ? secProp.GetDouble() : 0d;
                    e = new SpeechTransportEvent(SpeechTransportKind.Usage, 0, "", false, seconds, "", "");
                    return true;
                }
                case "error":
                {
                    var code = root.TryGetProperty("code", out var codeProp) && codeProp.ValueKind == JsonValueKind.String ? codeProp.GetString() ?? "" : "";
                    var message = root.TryGetProperty("message", out var msgProp) && msgProp.ValueKind == JsonValueKind.String ? msgProp.GetString() ?? "" : "";
                    e = new SpeechTransportEvent(SpeechTransportKind.Error, 0, "", false, 0, code, message);
                    return true;
                }
                // Unknown event types are ignored rather than reported as errors.
                default:
                    return false;
            }
        }
        catch (System.Text.Json.JsonException)
        {
            // Malformed JSON yields false, so one bad frame does not end the receive loop.
            return false;
        }
    }
}
