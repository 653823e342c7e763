/*
 * Mixes the audio of several peers into one stream of 16-bit samples. GetOrCreate gives each peer
 * id its own bounded buffer for the caller to fill. Each Read pulls the same byte count from every
 * buffer, adds the samples and clamps the sums. One lock guards the dictionary, so peers can be
 * added, cleared or removed while playback is reading.
 */
using System;
using System.Collections.Generic;
using NAudio.Wave;

namespace LordaTec.Services;

internal class PerPeerMixer : IWaveProvider
{
    public WaveFormat WaveFormat { get; }
    /// <summary>
    /// Keyed by peer id, with one buffer per peer: GetOrCreate returns the existing buffer for a
    /// known id instead of making a second one.
    /// </summary>
    public readonly Dictionary<string, BufferedWaveProvider> Sources = new();
    private readonly object _lock = new();

    public PerPeerMixer(WaveFormat format)
    {
        WaveFormat = format;
    }

    public BufferedWaveProvider GetOrCreate(string peerId)
    {
        lock (_lock)
        {
            if (!Sources.TryGetValue(peerId, out var provider))
            {
                // Holds at most 300 ms of audio. With DiscardOnBufferOverflow, audio added to a
                // full buffer is dropped instead of throwing, so a reader that falls behind loses
                // audio but never fails the writer.
                provider = new BufferedWaveProvider(WaveFormat)
                {
                    BufferDuration = TimeSpan.FromMilliseconds(300),
                    DiscardOnBufferOverflow = true
                };
                Sources[peerId] = provider;
            }
            return provider;
        }
    }

    public void Remove(string peerId)
    {
        // Removing a peer drops its buffer along with any audio still in it. ClearPeer empties the
        // buffer but keeps the peer.
        lock (_lock) { Sources.Remove(peerId); }
    }

    public void ClearPeer(string peerId)
    {
        lock (_lock)
        {
            if (Sources.TryGetValue(peerId, out var p))
                p.ClearBuffer();
        }
    }

    public void ClearAll()
    {
        lock (_lock)
        {
            foreach (var p in Sources.Values)
                p.ClearBuffer();
            Sources.Clear();
        }
    }

    /// <summary>
    /// Always returns count, so the stream never reports an end. With no sources the output is
    /// silence.
    /// </summary>
    public int Read(byte[] buffer, int offset, int count)
    {
        int sampleCount = count / 2; // 16-bit samples
        int[] acc = new int[sampleCount];
        byte[] sourceBytes = new byte[count];

        lock (_lock)
        {
            foreach (var source in Sources.Values)
            {
                // Clearing first means that a source holding less audio than requested adds zeros
                // for the rest.
                Array.Clear(sourceBytes, 0, count);
                source.Read(sourceBytes, 0, count);

                for (int i = 0; i < sampleCount; i++)
                {
                    // Each byte pair is read little-endian as one signed sample. For example,
                    // bytes 0x10, 0xFF give 0xFF10, which is -240.
                    short sample = (short)(sourceBytes[i * 2] | (sourceBytes[i * 2 + 1] << 8));
                    acc[i] += sample;
                }
            }
        }

        for (int i = 0; i < sampleCount; i++)
        {
            int v = acc[i];
            // Sums are kept in int, so two peers at 20000 add up to 40000 without wrapping, and
            // clamping turns that into 32767.
            if (v > short.MaxValue) v = short.MaxValue;
            else if (v < short.MinValue) v = short.MinValue;
            // Written back low byte first, matching the order the samples were read in.
            buffer[offset + i * 2] = (byte)(v & 0xFF);
            buffer[offset + i * 2 + 1] = (byte)((v >> 8) & 0xFF);
        }

        return count;
    }
}
