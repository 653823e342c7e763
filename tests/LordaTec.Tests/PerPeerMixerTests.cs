using LordaTec.Services;
using NAudio.Wave;

namespace LordaTec.Tests;

public class PerPeerMixerTests
{
    private static byte[] Pcm(params short[] samples)
    {
        var bytes = new byte[samples.Length * 2];
        Buffer.BlockCopy(samples, 0, bytes, 0, bytes.Length);
        return bytes;
    }

    [Fact]
    public void Read_SumsPeers_ClampsBothWays_AndPadsAShortPeerWithSilence()
    {
        var mixer = new PerPeerMixer(new WaveFormat(8000, 16, 1));
        var a = Pcm(20000, -20000, 100, 7);
        var b = Pcm(20000, -20000, 50);
        mixer.GetOrCreate("a").AddSamples(a, 0, a.Length);
        mixer.GetOrCreate("b").AddSamples(b, 0, b.Length);

        var buffer = new byte[2 + 8];
        int read = mixer.Read(buffer, 2, 8);

        var mixed = new short[4];
        Buffer.BlockCopy(buffer, 2, mixed, 0, 8);
        Assert.Equal(8, read);
        Assert.Equal(new short[] { 32767, -32768, 150, 7 }, mixed);
    }
}
