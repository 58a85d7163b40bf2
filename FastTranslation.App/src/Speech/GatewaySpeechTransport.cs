using FastTranslation.Core.Speech;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace FastTranslation.App.Speech;

/// <summary>
/// Talks to the account gateway's <c>/asr</c> WebSocket: open with
/// Authorization + X-FT-Device, send a JSON start text frame, binary PCM frames
/// and a JSON stop text frame.
/// Events from the service — <see cref="SpeechTransportKind.Ready"/>,
/// <c>Sentence</c>, <c>Usage</c>, <c>Error</c> — land on <see cref="Received"/>;
/// so does a socket that closes or drops before stop, as an Error.
/// </summary>
public sealed class GatewaySpeechTransport : ISpeechTransport, IAsyncDisposable
{
    private readonly Func<Task<string?>> _accessToken;
    private readonly Uri _gatewayBaseUri;
    private readonly string? _deviceFingerprint;
    private readonly HttpClient? _sharedClient;
    private ClientWebSocket? _socket;
    private readonly CancellationTokenSource _closed = new();
    private volatile bool _stopping;
    private Task _pump = Task.CompletedTask;

    /// <param name="sharedClient">
    /// Optional caller-owned <see cref="HttpClient"/> used for the pre-flight HTTP
    /// probe below. Ownership stays with the caller — this transport never
    /// disposes a non-null value; null falls back to a throwaway client.
    /// </param>
    public GatewaySpeechTransport(
        Func<Task<string?>> accessToken,
        Uri gatewayBaseUri,
        string? deviceFingerprint,
        HttpClient? sharedClient = null)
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

        // Pre-flight HTTP probe. ClientWebSocket.ConnectAsync surfaces a rejected
        // Upgrade as a generic WebSocketException; a plain HttpClient GET with the
        // same credentials gets a real status code first. Anything but 400 is a
        // refusal (503 unconfigured / 401 / 403 suspended / 429 quota) and is
        // explained in the UI rather than as "语音通道异常".
        var asrUri = AsrUri();
        // The probe targets the same host and path as the socket, with only the scheme mapped
        // back: wss becomes https and ws becomes http.
        var probeUri = new UriBuilder(asrUri)
        {
            Scheme = asrUri.Scheme == "wss" ? "https" : "http"
        }.Uri;
        using var probeTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The 10-second limit covers only the probe. The caller's token can still cancel both the
        // probe and the socket connect.
        probeTimeout.CancelAfter(TimeSpan.FromSeconds(10));
        var probeClient = _sharedClient ?? new HttpClient();
        try
        {
            using var probe = new HttpRequestMessage(HttpMethod.Get, probeUri);
            probe.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            probe.Headers.Add("X-FT-Device", _deviceFingerprint);
            using var probeResponse = await probeClient.SendAsync(probe, probeTimeout.Token)
                .ConfigureAwait(false);
            if (probeResponse.StatusCode != HttpStatusCode.BadRequest)
            {
                // A refusal throws here, before any ClientWebSocket exists, so there is nothing to
                // dispose on this path.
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

        var socket = new ClientWebSocket();
        socket.Options.SetRequestHeader("Authorization", "Bearer " + token);
        socket.Options.SetRequestHeader("X-FT-Device", _deviceFingerprint);

        try
        {
            await socket.ConnectAsync(AsrUri(), ct).ConfigureAwait(false);
        }
        catch
        {
            // A failed connect leaves the socket unusable; dispose it so failed
            // sessions don't leak one each.
            socket.Dispose();
            throw;
        }
        _socket = socket;
        // The receive loop runs unawaited. It catches cancellation and dropped connections itself,
        // so no exception from it goes unobserved. _socket is set first so SendAudioAsync and
        // StopAsync can reach the socket the pump reads from.
        _pump = PumpAsync(socket);

        var start = "{\"type\":\"start\",\"sampleRate\":"
            + options.SourceRate.ToString(System.Globalization.CultureInfo.InvariantCulture) + "}";
        await SendTextAsync(socket, start, ct).ConfigureAwait(false);
    }

    public async Task SendAudioAsync(ReadOnlyMemory<byte> pcm, CancellationToken ct = default)
    {
        var socket = _socket ?? throw new InvalidOperationException("speech transport is not connected");
        await socket.SendAsync(pcm, WebSocketMessageType.Binary, endOfMessage: true, ct).ConfigureAwait(false);
    }

    public async Task StopAsync(CancellationToken ct = default)
    {
        var socket = _socket;
        if (socket is null) return;
        _stopping = true;
        try
        {
            const string stop = "{\"type\":\"stop\"}";
            await SendTextAsync(socket, stop, ct).ConfigureAwait(false);
            // The service answers stop with its last sentences and usage, then closes. The pump
            // reads them first: a close handshake started meanwhile would discard them.
            await _pump.WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false);
            // The close handshake is not given a token. WaitAsync caps the wait at 2 seconds and
            // throws TimeoutException, which the filter below absorbs, so StopAsync cannot hang on
            // an unresponsive service.
            await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None)
                .WaitAsync(TimeSpan.FromSeconds(2))
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is WebSocketException or TimeoutException or InvalidOperationException)
        {
            // Already gone (service restart, lifecycle cancel); local cleanup still runs.
        }
        finally
        {
            // Cancelling _closed ends the pump's pending ReceiveAsync. This happens even when
            // sending stop or closing failed.
            _closed.Cancel();
        }
    }

    public ValueTask DisposeAsync()
    {
        _closed.Cancel();
        _socket?.Abort();
        _socket?.Dispose();
        _closed.Dispose();
        return ValueTask.CompletedTask;
    }

    private Uri AsrUri()
    {
        // Any scheme other than https maps to plain ws.
        var scheme = _gatewayBaseUri.Scheme == "https" ? "wss" : "ws";
        // Trimming avoids a double slash: base paths "/api" and "/api/" both give "/api/asr", and
        // "/" gives "/asr".
        var path = _gatewayBaseUri.AbsolutePath.TrimEnd('/') + "/asr";
        return new UriBuilder(_gatewayBaseUri) { Scheme = scheme, Path = path }.Uri;
    }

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
            // Prefer the structured reason header; without it, fall back to
            // matching the body, then to a generic message.
            if (response.Headers.TryGetValues("X-FT-Quota-Reason", out var reasonValues))
            {
                // When the reason header is present, it decides the message even if the body names
                // a different cause.
                return SpeechQuotaGate.DescribeQuotaReason(reasonValues.FirstOrDefault());
            }
            if (body.Contains("speech_busy", StringComparison.Ordinal))
            {
                return "已有语音会话在进行，请稍后再试";
            }
            if (body.Contains("budget_exhausted", StringComparison.Ordinal))
            {
                return "今日语音服务繁忙，明天再试";
            }
            return "语音请求太频繁，请稍后再试";
        }
        // Other refusals show the numeric status, e.g. 502 becomes "无法连接语音服务（HTTP 502）".
        return "无法连接语音服务（HTTP " + ((int)response.StatusCode) + "）";
    }

    private async Task PumpAsync(ClientWebSocket socket)
    {
        var buffer = new byte[8192];
        try
        {
            while (!_closed.IsCancellationRequested)
            {
                // Each message gets a fresh stream, because the service may split one message
                // across several frames larger than the 8 KB buffer.
                using var message = new MemoryStream();
                WebSocketReceiveResult result;
                do
                {
                    result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), _closed.Token)
                        .ConfigureAwait(false);
                    // A Close frame ends the pump; before stop it is reported like a drop.
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        ReportDropped();
                        return;
                    }
                    message.Write(buffer, 0, result.Count);
                } while (!result.EndOfMessage);

                // Binary messages are read in full but then dropped; only text frames carry
                // events.
                if (result.MessageType != WebSocketMessageType.Text) continue;
                var json = Encoding.UTF8.GetString(message.ToArray());
                // Malformed JSON and unknown types are skipped, so one bad message does not end
                // the session.
                if (!TryParseEvent(json, out var evt)) continue;
                Received?.Invoke(evt);
            }
        }
        catch (OperationCanceledException)
        {
            // Session shutting down.
        }
        catch (WebSocketException)
        {
            // Connection dropped; nothing else to clean up here.
            ReportDropped();
        }
    }

    private void ReportDropped()
    {
        if (!_stopping && !_closed.IsCancellationRequested)
            Received?.Invoke(new SpeechTransportEvent(SpeechTransportKind.Error, 0, "", false, 0, "connection_closed", "语音连接已断开，请重新开始"));
    }

    private static async Task SendTextAsync(ClientWebSocket socket, string text, CancellationToken ct)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, ct).ConfigureAwait(false);
    }

    private static bool TryParseEvent(string json, out SpeechTransportEvent evt)
    {
        // This value is only a placeholder for the false path; callers use evt only when the
        // method returns true.
        evt = new SpeechTransportEvent(SpeechTransportKind.Error, 0, "", false, 0, "", "");
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("type", out var typeElement)
                || typeElement.ValueKind != JsonValueKind.String) return false;
            switch (typeElement.GetString())
            {
                case "ready":
                    evt = new SpeechTransportEvent(SpeechTransportKind.Ready, 0, "", false, 0, "", "");
                    return true;
                case "sentence":
                    var id = root.TryGetProperty("id", out var idEl) && idEl.ValueKind == JsonValueKind.Number ? idEl.GetInt32() : 0;
                    var text = root.TryGetProperty("text", out var textEl) && textEl.ValueKind == JsonValueKind.String ? textEl.GetString() ?? "" : "";
                    // Only a JSON true marks a result final. A missing field, false, or the string
                    // "true" all give a partial result.
                    var isFinal = root.TryGetProperty("final", out var finalEl) && finalEl.ValueKind == JsonValueKind.True;
                    evt = new SpeechTransportEvent(SpeechTransportKind.Sentence, id, text, isFinal, 0, "", "");
                    return true;
                case "usage":
                    var seconds = root.TryGetProperty("seconds", out var secEl) && secEl.ValueKind == JsonValueKind.Number ? secEl.GetDouble() : 0d;
                    evt = new SpeechTransportEvent(SpeechTransportKind.Usage, 0, "", false, seconds, "", "");
                    return true;
                case "error":
                    var code = root.TryGetProperty("code", out var codeEl) && codeEl.ValueKind == JsonValueKind.String ? codeEl.GetString() ?? "" : "";
                    var message = root.TryGetProperty("message", out var msgEl) && msgEl.ValueKind == JsonValueKind.String ? msgEl.GetString() ?? "" : "";
                    evt = new SpeechTransportEvent(SpeechTransportKind.Error, 0, "", false, 0, code, message);
                    return true;
                default:
                    return false;
            }
        }
        catch (JsonException)
        {
            return false;
        }
    }
}
