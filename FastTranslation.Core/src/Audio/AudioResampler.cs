using System.Buffers.Binary;
using NAudio.Dsp;

namespace FastTranslation.Core.Audio;

/// <summary>
/// 系统声音(交错的 float32,任意采样率和声道数)转成语音服务要的 16 kHz 单声道 16 位 PCM。
/// Channels are averaged to mono first; the WDL resampler keeps its filter state between blocks,
/// so a stream cut into blocks of any size comes out as one.
/// </summary>
public sealed class AudioResampler
{
    public const int OutputRate = 16_000;

    private readonly int _channels;
    private readonly int _sampleRate;
    private readonly WdlResampler _resampler = new();
    private readonly object _gate = new();
    private float[] _out = [];

    public AudioResampler(int sampleRate, int channels)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sampleRate);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(channels);
        _sampleRate = sampleRate;
        _channels = channels;
        _resampler.SetMode(true, 2, false);
        _resampler.SetFilterParms();
        // Input-driven: every block handed in is consumed whole.
        _resampler.SetFeedMode(true);
        _resampler.SetRates(sampleRate, OutputRate);
    }

    /// <summary>Bytes that <see cref="Process"/> may write for this many interleaved input samples.</summary>
    public int MaxOutputBytes(int samples) =>
        ((int)((long)(samples / _channels) * OutputRate / _sampleRate) + 16) * 2;

    /// <summary>Resamples one block; returns the bytes written to <paramref name="output"/>.</summary>
    public int Process(ReadOnlySpan<float> input, Span<byte> output)
    {
        var frames = input.Length / _channels;
        if (frames == 0) return 0;
        lock (_gate)
        {
            var count = _resampler.ResamplePrepare(frames, 1, out var buffer, out var offset);
            for (var f = 0; f < count; f++)
            {
                var sum = 0f;
                for (var c = 0; c < _channels; c++) sum += input[f * _channels + c];
                buffer[offset + f] = sum / _channels;
            }
            return Drain(count, output);
        }
    }

    /// <summary>Pushes out what the filter still holds (10 ms of silence behind it).</summary>
    public int Flush(Span<byte> output)
    {
        lock (_gate)
        {
            var count = _resampler.ResamplePrepare(_sampleRate / 100, 1, out var buffer, out var offset);
            Array.Clear(buffer, offset, count);
            return Drain(count, output);
        }
    }

    private int Drain(int frames, Span<byte> output)
    {
        var room = output.Length / 2;
        if (_out.Length < room) _out = new float[room];
        var produced = _resampler.ResampleOut(_out, 0, frames, room, 1);
        for (var i = 0; i < produced; i++)
        {
            var sample = Math.Clamp(MathF.Round(_out[i] * short.MaxValue), short.MinValue, short.MaxValue);
            BinaryPrimitives.WriteInt16LittleEndian(output[(i * 2)..], (short)sample);
        }
        return produced * 2;
    }
}
