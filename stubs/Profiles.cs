// Replacement of the encoder library's profile types: only the members that src/Video.cs uses.
// They carry settings; Job.Encode (Encoder.cs) turns them into ffmpeg arguments.
using System.Collections.Generic;
using System.Drawing;
using Microsoft.Expression.Encoder.Types;

namespace Microsoft.Expression.Encoder.Profiles
{
    public class VideoStream
    {
        public Size Size { get; set; }
        public ConstantBitrate Bitrate { get; set; }
    }

    public class VideoProfile
    {
        public VideoProfile() { Streams = new List<VideoStream> { new VideoStream() }; }

        public bool AutoFit { get; set; }
        public List<VideoStream> Streams { get; private set; }
        public double AspectRatio { get; set; }
        public ConstantBitrate Bitrate { get; set; }
        public double FrameRate { get; set; }
    }

    public class BaselineH264VideoProfile : VideoProfile { }

    public class MainH264VideoProfile : VideoProfile { }

    public class AacAudioProfile { }

    public class MP4OutputFormat
    {
        public VideoProfile VideoProfile { get; set; }
        public AacAudioProfile AudioProfile { get; set; }
    }
}

namespace Microsoft.Expression.Encoder.Types
{
    /// <summary>A constant rate in kbit/s.</summary>
    public class ConstantBitrate
    {
        public ConstantBitrate(int bitrateValue) { BitrateValue = bitrateValue; }

        public int BitrateValue { get; private set; }
    }
}
