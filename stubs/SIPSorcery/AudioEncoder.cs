// Stands in for the SIPSorcery library's audio encoder, which no registry here serves: G.711
// μ-law (PCMU) only, the one codec WebRtcService offers.
using SIPSorceryMedia.Abstractions;

namespace SIPSorcery.Media;

public class AudioEncoder
{
    private const int Bias = 0x84;
    // Largest magnitude that still fits the top segment once the bias is added.
    private const int Clip = 32635;

    public byte[] EncodeAudio(short[] pcm, AudioFormat format)
    {
        RequirePcmu(format);
        var encoded = new byte[pcm.Length];
        for (int i = 0; i < pcm.Length; i++)
            encoded[i] = LinearToMuLaw(pcm[i]);
        return encoded;
    }

    public short[] DecodeAudio(byte[] encoded, AudioFormat format)
    {
        RequirePcmu(format);
        var pcm = new short[encoded.Length];
        for (int i = 0; i < encoded.Length; i++)
            pcm[i] = MuLawToLinear(encoded[i]);
        return pcm;
    }

    private static void RequirePcmu(AudioFormat format)
    {
        if (format.Codec != AudioCodecsEnum.PCMU)
            throw new NotSupportedException($"Codec {format.Codec} no soportado");
    }

    private static byte LinearToMuLaw(short sample)
    {
        int sign = sample < 0 ? 0x80 : 0;
        int magnitude = Math.Min(Math.Abs((int)sample), Clip) + Bias;

        // The segment is the position of the highest set bit above the 8 lowest ones.
        int exponent = 7;
        for (int mask = 0x4000; (magnitude & mask) == 0 && exponent > 0; mask >>= 1)
            exponent--;
        int mantissa = (magnitude >> (exponent + 3)) & 0x0F;
        // G.711 sends every bit inverted.
        return (byte)~(sign | (exponent << 4) | mantissa);
    }

    private static short MuLawToLinear(byte value)
    {
        int inverted = ~value & 0xFF;
        int exponent = (inverted >> 4) & 0x07;
        int mantissa = inverted & 0x0F;
        int magnitude = (((mantissa << 3) + Bias) << exponent) - Bias;
        return (short)((inverted & 0x80) != 0 ? -magnitude : magnitude);
    }
}
