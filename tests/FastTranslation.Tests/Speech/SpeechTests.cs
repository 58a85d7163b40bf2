using System.Buffers.Binary;
using System.Net.WebSockets;
using System.Text;
using FastTranslation.App.Speech;
using FastTranslation.Core;
using FastTranslation.Core.Audio;
using FastTranslation.Core.Speech;
using FastTranslation.Providers.QwenMt;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace FastTranslation.Tests.Speech;

public sealed class SpeechTests(GatewayFixture gateway) : IClassFixture<GatewayFixture>
{
    [Fact]
    public async Task SessionTranslatesTheSentencesTheServiceHeard()
    {
        var user = gateway.State.CreateUser("speech@example.test", "secret-1");
        var token = gateway.State.IssueAccessToken(user, TimeSpan.FromMinutes(5));
        var options = new SpeechSessionOptions(16_000, DebounceMs: 500);
        // As App translates a batch: its caption lines joined by "\n" in one call to the gateway.
        using var provider = new QwenMtProvider(() => token, new QwenMtOptions { BaseUrl = gateway.BaseUrl + "/v1" });
        using var transcript = new SpeechTranscriptService(async (text, ct) =>
            (await provider.TranslateAsync(new TranslationRequest(text, "auto", "Chinese", "qwen-mt-flash"), ct)).TranslatedText, options);
        await using var coordinator = new SpeechTranslationCoordinator(
            new GatewaySpeechTransport(() => Task.FromResult<string?>(token), new Uri(gateway.BaseUrl + "/v1"), "device-1"),
            transcript);
        var translated = new TaskCompletionSource();
        coordinator.TranscriptUpdated += _ =>
        {
            if (transcript.Snapshot() is [{ Target: not "" }, { Target: not "" }]) translated.TrySetResult();
        };
        double usage = 0;
        coordinator.UsageObserved += seconds => usage = seconds;
        string? failure = null;
        coordinator.Failed += message => failure = message;

        await coordinator.StartAsync(options, CancellationToken.None);
        Assert.Equal(SpeechCoordinatorState.Running, coordinator.State);
        // 1.5 s of a tone on the left channel of 48 kHz stereo, pushed in 10 ms blocks as the capture does.
        var resampler = new AudioResampler(48_000, 2);
        var tone = Tone(48_000, 2, 1.5);
        for (var i = 0; i < tone.Length; i += 960)
        {
            var block = tone.AsSpan(i, Math.Min(960, tone.Length - i));
            // The buffer is sized by MaxOutputBytes, and only the bytes Process reports written
            // are pushed.
            var pcm = new byte[resampler.MaxOutputBytes(block.Length)];
            coordinator.PushAudio(pcm[..resampler.Process(block, pcm)]);
        }
        await coordinator.StopAsync();
        // The wait comes after StopAsync, and the expected lines cover all 1.5 s, split into 1.0 s
        // and 0.5 s.
        await translated.Task.WaitAsync(TimeSpan.FromSeconds(5));

        Assert.Null(failure);
        // A half-scale tone on one of two mixed channels peaks at a quarter scale. Its RMS is
        // 20·log10(0.25/√2), about -15 dBFS.
        Assert.Equal(
            ["[Chinese] heard 1.0 seconds of sound at -15 dBFS", "[Chinese] heard 0.5 seconds of sound at -15 dBFS"],
            transcript.Snapshot().Select(line => line.Target));
        // Usage is in seconds of audio sent and is also recorded on the user, both 1.5 to two
        // decimals.
        Assert.Equal(1.5, usage, 2);
        Assert.Equal(1.5, user.SpeechSeconds, 2);
    }

    /// <summary>
    /// A clean close and a dropped connection give the same message. The quota reason picks the
    /// daily or monthly text, and "refused" fails at the 429 probe.
    /// </summary>
    [Theory]
    [InlineData("closed", "语音连接已断开，请重新开始")]
    [InlineData("aborted", "语音连接已断开，请重新开始")]
    [InlineData("daily_quota_exhausted", "今日语音额度已用完,明天恢复或升级套餐")]
    [InlineData("refused", "本月语音额度已用完,下月恢复或升级套餐")]
    public async Task SessionTheServiceEndsFailsWithTheReason(string mode, string expected)
    {
        await using var service = await StartEndingServiceAsync();
        var options = new SpeechSessionOptions(16_000);
        using var transcript = new SpeechTranscriptService((text, _) => Task.FromResult(text), options);
        await using var coordinator = new SpeechTranslationCoordinator(
            new GatewaySpeechTransport(() => Task.FromResult<string?>("token"), new Uri(service.Urls.First() + "/" + mode), "device-1"),
            transcript);
        var failed = new TaskCompletionSource<string>();
        coordinator.Failed += message => failed.TrySetResult(message);

        await coordinator.StartAsync(options, CancellationToken.None);
        // 320 bytes is 10 ms of 16 kHz 16-bit mono. It is the first audio, which makes the service
        // end the session.
        coordinator.PushAudio(new byte[320]);

        Assert.Equal(expected, await failed.Task.WaitAsync(TimeSpan.FromSeconds(5)));
        Assert.Equal(SpeechCoordinatorState.Failed, coordinator.State);
    }

    [Theory]
    [InlineData(48_000, 2)]
    public void ResamplerGivesSixteenKilohertzMonoPcm(int rate, int channels)
    {
        var resampler = new AudioResampler(rate, channels);
        var tone = Tone(rate, channels, 1.0);
        var pcm = new List<byte>();
        // 10 ms of interleaved samples per block: rate / 100 frames times the channel count.
        var block = rate / 100 * channels;
        for (var i = 0; i < tone.Length; i += block)
        {
            var output = new byte[resampler.MaxOutputBytes(block)];
            pcm.AddRange(output[..resampler.Process(tone.AsSpan(i, block), output)]);
        }
        var samples = Enumerable.Range(0, pcm.Count / 2)
            .Select(i => BinaryPrimitives.ReadInt16LittleEndian([pcm[2 * i], pcm[2 * i + 1]])).ToArray();

        // One second at 16 kHz, the 440 Hz tone kept (880 sign changes), the silent channels mixed in.
        Assert.InRange(samples.Length, 15_950, 16_010);
        Assert.InRange(samples.Zip(samples.Skip(1)).Count(p => p.First < 0 != p.Second < 0), 874, 886);
        // Half scale on one channel is 16384 before mixing. Averaging with silent channels divides
        // it by the channel count.
        Assert.InRange(samples.Max(s => Math.Abs((int)s)), 0.95 * 16_384 / channels, 1.05 * 16_384 / channels);
    }

    /// <summary>Interleaved float32: a 440 Hz tone at half scale on the first channel, the others silent.</summary>
    private static float[] Tone(int rate, int channels, double seconds)
    {
        // The frame count is rate × seconds, truncated.
        var tone = new float[(int)(rate * seconds) * channels];
        for (var frame = 0; frame < tone.Length / channels; frame++)
            tone[frame * channels] = 0.5f * MathF.Sin(2 * MathF.PI * 440 * frame / rate);
        return tone;
    }

    /// <summary>
    /// A speech service at /{mode}/asr that says ready, then on the first audio closes, drops the
    /// connection or reports the quota reason <c>mode</c>; "refused" answers the probe 429.
    /// </summary>
    private static async Task<WebApplication> StartEndingServiceAsync()
    {
        var app = WebApplication.Create(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=None"]);
        app.UseWebSockets();
        app.Map("/{mode}/asr", async (HttpContext context, string mode) =>
        {
            if (!context.WebSockets.IsWebSocketRequest)
            {
                // A request without a WebSocket upgrade is the probe. Only "refused" answers it
                // 429, and the monthly reason header is sent either way.
                context.Response.StatusCode = mode == "refused" ? 429 : 400;
                context.Response.Headers["X-FT-Quota-Reason"] = "monthly_quota_exhausted";
                return;
            }
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            var buffer = new byte[4096];
            // The first message must arrive before "ready" is sent. The second receive waits for
            // the first audio.
            await socket.ReceiveAsync(buffer, default);
            await socket.SendAsync(Encoding.UTF8.GetBytes("""{"type":"ready"}"""), WebSocketMessageType.Text, true, default);
            await socket.ReceiveAsync(buffer, default);
            if (mode == "closed")
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, default);
            else if (mode == "aborted")
                context.Abort();
            else
                await socket.SendAsync(Encoding.UTF8.GetBytes($$"""{"type":"error","code":"SPEECH_QUOTA_EXCEEDED","message":"{{mode}}"}"""),
                    WebSocketMessageType.Text, true, default);
        });
        await app.StartAsync();
        return app;
    }
}
