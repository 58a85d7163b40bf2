// STAND-IN, not the product's speech recognition: it recognizes no words. It describes the audio
// it hears — every full second of 16-bit mono PCM becomes one final sentence telling its length
// and level — and bills the seconds heard to the signed-in user.
using System.Buffers.Binary;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace FastTranslation.Stubs.Gateway;

/// <summary>
/// <c>/v1/asr</c> as GatewaySpeechTransport speaks it: a plain GET answers 400 (the upgrade would be
/// accepted) or 401; the WebSocket takes a JSON start (sampleRate), binary PCM frames and a JSON
/// stop, and answers ready, sentence, usage (seconds so far) and a close after stop.
/// </summary>
public static class SpeechEndpoints
{
    public static void Map(WebApplication app) => app.Map("/v1/asr", HandleAsync);

    private static async Task HandleAsync(HttpContext context, GatewayState state)
    {
        var user = state.UserFor(context.Request);
        if (user is null)
        {
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            return;
        }
        if (!context.WebSockets.IsWebSocketRequest)
        {
            context.Response.StatusCode = StatusCodes.Status400BadRequest;
            await context.Response.WriteAsync("websocket upgrade required");
            return;
        }

        using var socket = await context.WebSockets.AcceptWebSocketAsync();
        var session = new Session(socket, user);
        var buffer = new byte[64 * 1024];
        using var message = new MemoryStream();
        while (socket.State == WebSocketState.Open)
        {
            message.SetLength(0);
            WebSocketReceiveResult result;
            do
            {
                result = await socket.ReceiveAsync(buffer, context.RequestAborted);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                    return;
                }
                message.Write(buffer, 0, result.Count);
            } while (!result.EndOfMessage);

            if (result.MessageType == WebSocketMessageType.Binary)
            {
                await session.HearAsync(message.GetBuffer().AsMemory(0, (int)message.Length));
                continue;
            }
            using var json = JsonDocument.Parse(message.ToArray());
            switch (json.RootElement.GetProperty("type").GetString())
            {
                case "start":
                    if (json.RootElement.TryGetProperty("sampleRate", out var rate)) session.SampleRate = rate.GetInt32();
                    await session.SendAsync(new { type = "ready" });
                    break;
                case "stop":
                    await session.EndSentenceAsync();
                    await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "stopped", CancellationToken.None);
                    return;
            }
        }
    }

    private sealed class Session(WebSocket socket, GatewayUser user)
    {
        public int SampleRate { get; set; } = 16_000;

        private int _sentenceId;
        private long _samples;
        private double _squares;
        private long _heard;
        private double _billed;

        public async Task HearAsync(ReadOnlyMemory<byte> pcm)
        {
            for (var i = 0; i + 1 < pcm.Length; i += 2)
            {
                var sample = BinaryPrimitives.ReadInt16LittleEndian(pcm.Span[i..]) / 32768.0;
                _squares += sample * sample;
                _samples++;
                if (_samples == SampleRate) await EndSentenceAsync();
            }
        }

        /// <summary>The audio heard since the last sentence becomes one final sentence, then the usage so far.</summary>
        public async Task EndSentenceAsync()
        {
            if (_samples == 0) return;
            var seconds = (double)_samples / SampleRate;
            var level = 10 * Math.Log10(Math.Max(_squares / _samples, 1e-10));
            var text = level < -60 ? $"silence for {seconds:0.0} seconds" : $"heard {seconds:0.0} seconds of sound at {level:0} dBFS";
            _heard += _samples;
            _samples = 0;
            _squares = 0;
            await SendAsync(new { type = "sentence", id = ++_sentenceId, text, final = true });

            var total = (double)_heard / SampleRate;
            lock (user.Sync) user.SpeechSeconds += total - _billed;
            _billed = total;
            await SendAsync(new { type = "usage", seconds = total });
        }

        public Task SendAsync(object evt) =>
            socket.SendAsync(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(evt)), WebSocketMessageType.Text, true, CancellationToken.None);
    }
}
