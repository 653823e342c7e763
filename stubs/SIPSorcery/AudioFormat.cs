// Stands in for the SIPSorcery library's media abstractions, which no registry here serves: only
// the members WebRtcService calls.
namespace SIPSorceryMedia.Abstractions;

public enum AudioCodecsEnum
{
    PCMU,
}

public class AudioFormat
{
    public AudioCodecsEnum Codec { get; }
    /// <summary>The RTP payload type the format travels under.</summary>
    public int FormatID { get; }
    public int ClockRate { get; }
    public int ChannelCount { get; }

    public AudioFormat(AudioCodecsEnum codec, int formatID, int clockRate, int channelCount)
    {
        Codec = codec;
        FormatID = formatID;
        ClockRate = clockRate;
        ChannelCount = channelCount;
    }
}
