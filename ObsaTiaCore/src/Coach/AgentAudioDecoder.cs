/*
 * Converts audio between the agent's negotiated wire format and the canonical 16-bit little-endian
 * PCM at PracticeCall.SampleRate, and picks an audio device by name. AgentAudioFormat.Parse yields
 * the format. AgentAudioDecoder turns incoming μ-law or PCM bytes into floats through PracticePcm,
 * resamples them when the rates differ and packs them back to int16. MicEncoder goes the other way
 * for microphone PCM. Each decoder or encoder owns a LinearResampler whose position and last
 * sample carry over between calls, so the chunks of one stream must pass through the same instance
 * in order.
 */
using System.Text.RegularExpressions;

namespace ObsaTia.Core.Coach;

/// <summary>Аудио-формат агента, согласованный при acknowledgement (`pcm_16000` по умолчанию).</summary>
internal readonly record struct AgentAudioFormat(bool Ulaw, int Rate)
{
    public static readonly AgentAudioFormat Pcm16k = new(false, 16000);

    /// <summary>Разбор `pcm_16000` / `ulaw_8000`; неизвестное — pcm_16000.</summary>
    public static AgentAudioFormat Parse(string? f)
    {
        // A null format becomes an empty string, which fails the anchored match. "ulaw_8000" gives
        // (true, 8000), while "pcm_96000" is out of range and falls back to Pcm16k.
        var m = Regex.Match(f ?? "", @"^(pcm|ulaw)_(\d+)$");
        return m.Success && int.TryParse(m.Groups[2].Value, out var r) && r is >= 8000 and <= 48000
            ? new AgentAudioFormat(m.Groups[1].Value == "ulaw", r)
            : Pcm16k;
    }
}

/// <summary>Линейный ресемпл монопотока float.</summary>
internal sealed class LinearResampler
{
    private readonly double _step;
    /// <summary>
    /// Read position for the next chunk, relative to that chunk's first sample. It stays at or
    /// above -1, and a negative value means the point lies between _last and x[0].
    /// </summary>
    private double _t;
    private float _last;

    public LinearResampler(int fromRate, int toRate)
    {
        if (fromRate <= 0 || toRate <= 0) throw new ArgumentOutOfRangeException(nameof(fromRate));
        // Input samples advanced per output sample: 8000 to 16000 gives 0.5, so two outputs are
        // made per input.
        _step = fromRate / (double)toRate;
    }

    public short[] Process(ReadOnlySpan<float> x)
    {
        if (x.Length == 0) return Array.Empty<short>();
        var output = new List<short>((int)(x.Length / _step) + 2);
        var t = _t;
        // Interpolation reads x[idx + 1], so the span after the last sample waits for the next
        // chunk.
        while (t < x.Length - 1)
        {
            var idx = (int)Math.Floor(t);
            var prev = idx < 0 ? _last : x[idx];
            // With t = 2.25, x[2] = 0.2 and x[3] = 0.6, this gives 0.2 + 0.4 × 0.25 = 0.3.
            var v = prev + (x[idx + 1] - prev) * (float)(t - idx);
            output.Add(PracticePcm.ToShort(v));
            t += _step;
        }
        // With step 0.5 and a 4-sample chunk, the loop stops at t = 3, so _t becomes -1 and the
        // next call first emits this chunk's last sample.
        _t = t - x.Length;
        _last = x[^1];
        return output.ToArray();
    }
}

/// <summary>Декодер входящего аудио агента в канонические 16-bit PCM 16 kHz.</summary>
internal sealed class AgentAudioDecoder
{
    private readonly AgentAudioFormat _format;
    private readonly LinearResampler? _resampler;

    public AgentAudioDecoder(AgentAudioFormat format)
    {
        _format = format;
        // μ-law is always treated as 8000 Hz, whatever Rate says.
        var source = format.Ulaw ? 8000 : format.Rate;
        if (source != PracticeCall.SampleRate) _resampler = new LinearResampler(source, PracticeCall.SampleRate);
    }

    /// <summary>Сырой аудио-payload агента → 16-bit PCM 16k little-endian.</summary>
    public byte[] Decode(byte[] raw)
    {
        if (!_format.Ulaw && _resampler is null)
            return raw.Length % 2 == 1 ? raw.AsSpan(0, raw.Length - 1).ToArray() : raw;
        var floats = _format.Ulaw ? PracticePcm.UlawToFloat(raw) : PracticePcm.Pcm16ToFloat(raw);
        if (_resampler is null) return PracticePcm.ToBytes(Array.ConvertAll(floats, PracticePcm.ToShort));
        return PracticePcm.ToBytes(_resampler.Process(floats));
    }
}

/// <summary>Кодер микрофона (16k PCM) в агентский поток.</summary>
internal sealed class MicEncoder
{
    private readonly LinearResampler? _resampler;

    public MicEncoder(AgentAudioFormat format)
    {
        // Only PCM targets are resampled. In every other case Encode returns its input unchanged.
        if (!format.Ulaw && format.Rate != PracticeCall.SampleRate) _resampler = new LinearResampler(PracticeCall.SampleRate, format.Rate);
    }

    public ReadOnlySpan<byte> Encode(ReadOnlySpan<byte> pcm16k) =>
        _resampler is null ? pcm16k : PracticePcm.ToBytes(_resampler.Process(PracticePcm.Pcm16ToFloat(pcm16k)));
}

/// <summary>Вспомогательная математика PCM.</summary>
internal static class PracticePcm
{
    public static short ToShort(float v)
    {
        var c = Math.Max(-1f, Math.Min(1f, v));
        // The value is clamped first, and the two signs scale differently so that -1 maps to
        // -32768 and 1 to 32767 without overflowing short.
        return (short)(c < 0 ? c * 32768f : c * 32767f);
    }

    public static float[] Pcm16ToFloat(ReadOnlySpan<byte> pcm)
    {
        // An odd trailing byte is ignored.
        var count = pcm.Length / 2;
        var result = new float[count];
        for (var i = 0; i < count; i++)
            result[i] = System.Buffers.Binary.BinaryPrimitives.ReadInt16LittleEndian(pcm.Slice(i * 2, 2)) / 32768f;
        return result;
    }

    public static byte[] ToBytes(short[] samples)
    {
        var result = new byte[samples.Length * 2];
        for (var i = 0; i < samples.Length; i++)
            System.Buffers.Binary.BinaryPrimitives.WriteInt16LittleEndian(result.AsSpan(i * 2, 2), samples[i]);
        return result;
    }

    /// <summary>G.711 μ-law → float.</summary>
    public static float[] UlawToFloat(ReadOnlySpan<byte> ulaw)
    {
        var result = new float[ulaw.Length];
        for (var i = 0; i < ulaw.Length; i++)
        {
            // μ-law bytes are stored bit-inverted, and 0x84 is the encoding bias. Byte 0xFF
            // decodes to 0. Byte 0x00 gives exponent 7 and mantissa 252, so the result is -(252 <<
            // 7 − 132) = -32124.
            var u = ~ulaw[i] & 0xFF;
            var sign = u & 0x80;
            var exponent = (u >> 4) & 0x07;
            var mantissa = ((u & 0x0F) << 3) + 0x84;
            var sample = (mantissa << exponent) - 0x84;
            result[i] = (sign != 0 ? -sample : sample) / 32768f;
        }
        return result;
    }

    /// <summary>Энергия и счётчик сэмплов int16 PCM (нормализация —
    /// у вызывающего кода).</summary>
    public static (double Energy, int Samples) Energy(ReadOnlySpan<byte> pcm)
    {
        double energy = 0;
        var samples = pcm.Length / 2;
        for (var i = 0; i < samples; i++)
        {
            // Sum of squared normalized samples; dividing it by Samples gives mean power.
            var s = System.Buffers.Binary.BinaryPrimitives.ReadInt16LittleEndian(pcm.Slice(i * 2, 2)) / 32768d;
            energy += s * s;
        }
        return (energy, samples);
    }

    public static float[] ToMono(ReadOnlySpan<byte> data, int channels, int bytesPerSample, bool isFloat)
    {
        // An impossible layout yields no samples. A partial trailing frame is also skipped,
        // because of the integer division below.
        if (channels < 1 || bytesPerSample < 1) return Array.Empty<float>();
        var frame = channels * bytesPerSample;
        var frames = data.Length / frame;
        var output = new float[frames];
        for (var f = 0; f < frames; f++)
        {
            float sum = 0;
            for (var c = 0; c < channels; c++)
            {
                var s = data.Slice(f * frame + c * bytesPerSample, bytesPerSample);
                sum += bytesPerSample switch
                {
                    2 => System.Buffers.Binary.BinaryPrimitives.ReadInt16LittleEndian(s) / 32768f,
                    3 => ((s[0] << 8 | s[1] << 16 | s[2] << 24) >> 8) / 8388608f,
                    4 => isFloat
                        ? BitConverter.Int32BitsToSingle(System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(s))
                        : System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(s) / 2147483648f,
                    _ => 0f
                };
            }
            // Channels are averaged, not summed, so the result stays in the same range.
            output[f] = sum / channels;
        }
        return output;
    }
}

/// <summary>Выбор устройства по имени: точное совпадение, затем n-е устройство
/// с этим префиксом («Имя #n»), затем устройство, чьё имя — префикс искомого.</summary>
internal static class DeviceMatch
{
    private static readonly Regex Occurrence = new(@"^(.*) #(\d+)$");

    public static int Find(IReadOnlyList<string> names, string wanted)
    {
        if (string.IsNullOrWhiteSpace(wanted)) return -1;
        for (var i = 0; i < names.Count; i++)
            if (string.Equals(names[i], wanted, StringComparison.OrdinalIgnoreCase)) return i;

        var group = wanted;
        var occurrence = 1;
        var parsed = Occurrence.Match(wanted);
        // Only suffixes #2 and above split the name. "#1", or no suffix at all, searches for the
        // first name that starts with the whole wanted string.
        if (parsed.Success && int.TryParse(parsed.Groups[2].Value, out var n) && n >= 2)
        {
            group = parsed.Groups[1].Value;
            occurrence = n;
        }
        var seen = 0;
        for (var i = 0; i < names.Count; i++)
        {
            if (!names[i].StartsWith(group, StringComparison.OrdinalIgnoreCase)) continue;
            // Names ["Mic", "Mic Array"] with wanted "Mic #2" give group "Mic" and occurrence 2,
            // so index 1 is returned.
            if (++seen == occurrence) return i;
        }
        for (var i = 0; i < names.Count; i++)
            if (names[i].Length > 0 && group.StartsWith(names[i], StringComparison.OrdinalIgnoreCase)) return i;
        return -1;
    }
}
