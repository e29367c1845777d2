// Replacement of the encoder library: only the members that src/Video.cs uses. The probing and
// encoding are done by Debian's ffprobe and ffmpeg through FFMpegCore. Rates are in kbit/s.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using FFMpegCore;
using FFMpegCore.Exceptions;
using Microsoft.Expression.Encoder.Profiles;
using Microsoft.Expression.Encoder.Types;

namespace Microsoft.Expression.Encoder
{
    public class InvalidMediaFileException : Exception
    {
        public InvalidMediaFileException(string message, Exception inner = null) : base(message, inner) { }
    }

    public enum ThumbnailMode { None, SingleThumbnail }

    public class EncodeCompletedEventArgs : EventArgs
    {
        public bool Cancel { get; set; }
    }

    public class MediaItem
    {
        internal readonly string SourcePath;

        public MediaItem(string path)
        {
            SourcePath = path;
            IMediaAnalysis analysis;
            try { analysis = FFProbe.Analyse(path); }
            catch (FFProbeProcessException ex) { throw new InvalidMediaFileException(path + " cannot be read as media.", ex); }
            var video = analysis.PrimaryVideoStream;
            if (video == null) { throw new InvalidMediaFileException(path + " has no video stream."); }

            OriginalVideoSize = new Size(video.Width.Value, video.Height.Value);
            OriginalAspectRatio = video.DisplayAspectRatio.Width > 0 && video.DisplayAspectRatio.Height > 0
                ? (double)video.DisplayAspectRatio.Width / video.DisplayAspectRatio.Height
                : (double)OriginalVideoSize.Width / OriginalVideoSize.Height;
            OriginalFrameRate = video.AverageFrameRate;
            MaxBitrate = (int)(analysis.Format.BitRate.GetValueOrDefault() / 1000);
            if (video.BitRate.GetValueOrDefault() > 0)
            {
                SourceVideoProfile = new VideoProfile { Bitrate = new ConstantBitrate((int)(video.BitRate.Value / 1000)) };
            }
        }

        public Size OriginalVideoSize { get; private set; }
        public double OriginalAspectRatio { get; private set; }
        public double OriginalFrameRate { get; private set; }
        public int MaxBitrate { get; private set; }
        public VideoProfile SourceVideoProfile { get; private set; }

        public string OutputFileName { get; set; }
        public MP4OutputFormat OutputFormat { get; set; }
        public ImageFormat ThumbnailCodec { get; set; }
        public ThumbnailMode ThumbnailMode { get; set; }
        public Size ThumbnailSize { get; set; }
    }

    public class Job : IDisposable
    {
        public Job() { MediaItems = new List<MediaItem>(); }

        public List<MediaItem> MediaItems { get; private set; }
        public string OutputDirectory { get; set; }
        public bool CreateSubfolder { get; set; }

        public event EventHandler<EncodeCompletedEventArgs> EncodeCompleted;

        /// <summary>Writes every item in order as H.264/AAC MP4, then raises EncodeCompleted.</summary>
        public void Encode()
        {
            string directory = CreateSubfolder ? Path.Combine(OutputDirectory, Guid.NewGuid().ToString()) : OutputDirectory;
            Directory.CreateDirectory(directory);
            foreach (MediaItem item in MediaItems)
            {
                string output = Path.Combine(directory, item.OutputFileName);
                VideoProfile profile = item.OutputFormat.VideoProfile;
                var stream = profile.Streams[0];
                Size size = profile.AutoFit ? Fit(stream.Size, profile.AspectRatio) : stream.Size;
                int rate = stream.Bitrate.BitrateValue;
                FFMpegArguments.FromFileInput(item.SourcePath).OutputToFile(output, true, o => o
                    .WithVideoCodec("libx264")
                    .WithVideoProfile(profile is BaselineH264VideoProfile ? "baseline" : "main")
                    .WithVideoBitrate(rate)
                    .WithCustomArgument(string.Format(CultureInfo.InvariantCulture,
                        "-maxrate {0}k -bufsize {0}k -pix_fmt yuv420p -aspect {1}", rate, profile.AspectRatio))
                    .WithFrameRate(profile.FrameRate)
                    .WithVideoFilters(f => f.Scale(size.Width, size.Height))
                    .WithAudioCodec("aac")).ProcessSynchronously();

                if (item.ThumbnailMode == ThumbnailMode.SingleThumbnail)
                {
                    string thumbnail = Path.Combine(directory, Path.GetFileNameWithoutExtension(item.OutputFileName) + "_Thumb.png");
                    FFMpegArguments.FromFileInput(item.SourcePath).OutputToFile(thumbnail, true, o => o
                        .WithFrameCount(1)
                        .WithVideoFilters(f => f.Scale(item.ThumbnailSize))).ProcessSynchronously();
                }
            }
            if (EncodeCompleted != null) { EncodeCompleted(this, new EncodeCompletedEventArgs()); }
        }

        /// <summary>The largest size of the given aspect inside the box, in even dimensions as x264 needs.</summary>
        private static Size Fit(Size box, double aspectRatio)
        {
            double width = Math.Min(box.Width, box.Height * aspectRatio);
            return new Size(Even(width), Even(width / aspectRatio));
        }

        private static int Even(double value) { return Math.Max(2, (int)Math.Round(value / 2) * 2); }

        /// <summary>
        /// Dispose does nothing in this stub, as every ffmpeg run ends inside Encode; in the real
        /// library, disposing a Job releases the resources it holds.
        /// </summary>
        public void Dispose() { }
    }
}
