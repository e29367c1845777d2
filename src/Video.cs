/*
 * Downloads an uploaded video from the backend in chunks into a working directory and encodes it
 * with Expression Encoder into a high-resolution MP4 plus one MP4 per configured encoding option.
 * When encoding completes, it stores each encoded file and a thumbnail back through the backend,
 * sets the processing status, and deletes the local files. EncodeVideo drives the flow, and
 * createMediaItem builds each output using GetVideoSize, GetStandardSize and GetBitRate.
 * OnCompleted, wired to the job's EncodeCompleted event, calls StreamEncodedVideoToDatabase and
 * then cleans up. Outputs are named "<Id>_<numeric VideoType>.mp4", and that naming links
 * encoding, upload and deletion, which each re-read the option list from settings.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using Pulse.Data;
using Microsoft.Expression.Encoder;
using Microsoft.Expression.Encoder.Profiles;
using Nordetra.Scheduling;
using Nordetra.Scheduling.Data;
using Microsoft.Expression.Encoder.Types;

namespace Pulse
{
    public class Video
    {
        /// <summary>
        /// Static, so both directories are read once from configuration when the type initializes
        /// and are shared by every Video instance.
        /// </summary>
        private static string _inputDirectory = PulseConfiguration.Current.VideoEncodingWorkingDirectory;
        private static string _outputDirectory = PulseConfiguration.Current.VideoEncodingOutputDirectory;

        #region Properties

        public Guid Id { get; private set; }
        public Guid ActivityId { get; private set; }
        public Guid UserId { get; private set; }

        private string FileName { get; set; }
        /// <summary>
        /// Set by EncodeVideo and read again by OnCompleted to delete the working copy, so the same
        /// instance must handle both steps.
        /// </summary>
        private string FullInputFilePath { get; set; }

        #endregion

        #region Constructor

        public Video(Guid id, Guid activityId, Guid userId)
        {
            Id = id; ActivityId = activityId; UserId = userId;
        }

        #endregion

        #region Factory Methods

        /// <summary>
        /// Only the row's Id is taken from the row.
        /// </summary>
        internal static Video CreateFrom(VideoRow row, Guid activityId, Guid userId)
        {
            return new Video(row.Id, activityId, userId);

        }

        #endregion

        #region Encoding Logic

        /// <summary>
        /// Expects the backend to hold an Original version for Id. It throws if the file cannot be
        /// read as media or if a configured option is not a VideoType name.
        /// </summary>
        public void EncodeVideo()
        {
            //I. Create the Directories if they don't exist already
            #region Create the Directory
            if (!Directory.Exists(_outputDirectory)) { Directory.CreateDirectory(_outputDirectory); }
            if (!Directory.Exists(_inputDirectory)) { Directory.CreateDirectory(_inputDirectory); }
            #endregion

            //II. Save the Temporary File
            #region Save the Temporary File onto the server to be processed
            int chunkSize = 5 * 1024 * 1024;
            // Byte offset of the next chunk to request. Each request asks for [longIndex,
            // longIndex + 5 MB).
            long longIndex = 0;

            // Only this first request names the Original type, and FileName is taken from it
            // alone.
            VideoRow srcVideo = Backend.Current.Feeds.GetVideo(Id, longIndex, longIndex + chunkSize, VideoType.Original.ToString());
            FileName = srcVideo.FileName;

            Guid newfileIdentifier = Guid.NewGuid();
            // Keeps the uploaded extension but swaps the base name for a new Guid. Two encodes of
            // the same upload then never overwrite each other's working copy. For "clip.mov" this
            // gives "<guid>.mov".
            FullInputFilePath = Path.Combine(_inputDirectory, newfileIdentifier.ToString() + Path.GetExtension(FileName));
            using (FileStream stream = File.Open(FullInputFilePath, FileMode.Create))
            {
                int count = srcVideo.Data.Length;
                // The loop ends when the backend returns an empty chunk. The offset advances by
                // the bytes actually returned, so a short chunk is handled: a 12 MB file arrives
                // as 5 MB, 5 MB, 2 MB, then 0.
                while (count > 0)
                {
                    stream.Write(srcVideo.Data, 0, count);
                    longIndex += count;
                    // Later requests pass null for the type.
                    srcVideo = Backend.Current.Feeds.GetVideo(Id, longIndex, longIndex + chunkSize, null);
                    count = srcVideo.Data.Length;
                }
            }
            #endregion

            //III. Create Encoding Job
            #region Create Encoding Job
            try
            {
                // A throwaway probe: an unreadable file fails here with a generic exception before
                // any job is built.
                new MediaItem(FullInputFilePath);
            }
            catch (InvalidMediaFileException ex)
            {
                throw new Exception("File type isn't supported.", ex);
            }
            using (Job job = new Job())
            {
                //Add the High Resolution Stream with its thumbnail
                MediaItem mediaItem = createMediaItem(FullInputFilePath, VideoType.HighResolution, true);
                job.MediaItems.Add(mediaItem);

                // Blank entries are skipped. Enum.Parse ignores case and throws for a name that is
                // not a VideoType.
                foreach (string _encodingOption in Backend.Current.Settings.GetSettings().EncodingOptionsList.Where(x => x != "")) // default minimum needed
                {
                    VideoType _encodingOptionType = ((VideoType)Enum.Parse(typeof(VideoType), _encodingOption, true));
                    MediaItem _itm = createMediaItem(FullInputFilePath, _encodingOptionType);
                    job.MediaItems.Add(_itm);
                }
                // Subscribed before Encode so completion reaches OnCompleted.
                job.EncodeCompleted += OnCompleted;
                job.OutputDirectory = _outputDirectory;
                // Without a subfolder, outputs land directly in _outputDirectory, where
                // OnCompleted and StreamEncodedVideoToDatabase look for them by name.
                job.CreateSubfolder = false;
                job.Encode();
            }

            #endregion
        }

        private MediaItem createMediaItem(string originalFilePath, VideoType videoType, bool createThumb = false)
        {
            MediaItem mediaItem;
            try
            {
                mediaItem = new MediaItem(originalFilePath);
            }
            catch (InvalidMediaFileException ex)
            {
                throw new Exception("File type isn't supported.", ex);
            }
            // The name pairs the video Id with the numeric VideoType, for example "<Id>_<n>.mp4".
            // Later steps rebuild exactly this name.
            mediaItem.OutputFileName = this.Id.ToString() + "_" + ((int)videoType).ToString() + ".mp4";

            // Mobile and LogoHolder get the Baseline H.264 profile, and every other type gets
            // Main.
            VideoProfile videoProfile = videoType.Equals(VideoType.Mobile) || videoType.Equals(VideoType.LogoHolder) ?
                                          new BaselineH264VideoProfile() :
                                          new MainH264VideoProfile();

            videoProfile.AutoFit = true;
            // GetVideoSize returns null for a type it does not map, and .Value then throws. The
            // supported types are Mobile, Low, Medium, Poster, LogoHolder and HighResolution.
            videoProfile.Streams[0].Size = GetVideoSize(videoType, mediaItem.OriginalVideoSize).Value;

            videoProfile.AspectRatio = mediaItem.OriginalAspectRatio;
            // The source bitrate comes from the source profile when present, otherwise from
            // MaxBitrate. The profile and its first stream get the same value.
            videoProfile.Bitrate = new ConstantBitrate(GetBitRate(videoType,
                mediaItem.SourceVideoProfile == null ? mediaItem.MaxBitrate : mediaItem.SourceVideoProfile.Bitrate.BitrateValue));
            videoProfile.Streams[0].Bitrate = new ConstantBitrate(GetBitRate(videoType,
                mediaItem.SourceVideoProfile == null ? mediaItem.MaxBitrate : mediaItem.SourceVideoProfile.Bitrate.BitrateValue));

            // Caps the frame rate at 30: a 60 fps source encodes at 30, while 25 fps stays 25.
            videoProfile.FrameRate = mediaItem.OriginalFrameRate > 30 ? 30 : mediaItem.OriginalFrameRate;

            if (createThumb)
            {
                // OnCompleted expects this thumbnail at "<Id>_<n>_Thumb.png" in the output
                // directory.
                mediaItem.ThumbnailCodec = System.Drawing.Imaging.ImageFormat.Png;
                mediaItem.ThumbnailMode = Microsoft.Expression.Encoder.ThumbnailMode.SingleThumbnail;
                mediaItem.ThumbnailSize = mediaItem.OriginalVideoSize;
            }

            AacAudioProfile audioProfile = new AacAudioProfile();

            mediaItem.OutputFormat = new MP4OutputFormat()
            {
                VideoProfile = videoProfile,
                AudioProfile = audioProfile
            };

            return mediaItem;
        }

        /// <summary>
        /// Picks a preset rate in kbit/s and returns the smaller of it and the source rate. For
        /// example, Low with a 1200 source gives 1200, while Low with a 4000 source gives 1500.
        /// </summary>
        private int GetBitRate(VideoType videoType, int? SourceBitRate)
        {
            int _bitRate = 0;
            //bitrate is stored in the kBits/sec
            if (videoType.Equals(VideoType.Mobile) || videoType.Equals(VideoType.LogoHolder))
            {
                _bitRate = 1000;
            }
            else
                if (videoType.Equals(VideoType.Low))
                {
                    _bitRate = 1500;
                }
                else
                    if (videoType.Equals(VideoType.Medium) || videoType.Equals(VideoType.Poster))
                    {
                        _bitRate = 3000;
                    }
                    else
                        if (videoType.Equals(VideoType.HighResolution))
                        {
                            // HighResolution keeps the source rate, so it needs SourceBitRate to
                            // have a value or .Value throws.
                            _bitRate = SourceBitRate.Value;
                        }

            // With no source rate, the preset is returned unchanged. A type matching no branch
            // yields 0.
            if (SourceBitRate.HasValue)
            {
                if (SourceBitRate.Value < _bitRate) { return SourceBitRate.Value; }
            }

            return _bitRate;
        }

        /// <summary>
        /// Fixed frame sizes per type. Only HighResolution depends on the source and requires
        /// originalMediaSize.
        /// </summary>
        private Size? GetVideoSize(VideoType videoType, Size? originalMediaSize = null)
        {
            if (videoType.Equals(VideoType.Mobile))
            {
                return new Size(640, 480);
            }
            else
                if (videoType.Equals(VideoType.Low) || videoType.Equals(VideoType.Medium) || videoType.Equals(VideoType.Poster))
                {
                    return new Size(1280, 720);
                }
                else
                    if (videoType.Equals(VideoType.LogoHolder))
                    {
                        return new Size(800, 600);
                    }
                    else
                        if (videoType.Equals(VideoType.HighResolution))
                        {
                            return GetStandardSize(originalMediaSize.Value);
                        }
            return null;
        }

        /// <summary>
        /// Snaps to a standard frame by height band alone; width is ignored. For example, 1440x1080
        /// gives 1920x1080, 854x480 gives 720x480, and a 300-high source gives 320x240.
        /// </summary>
        private Size GetStandardSize(Size size)
        {
            if (size.Height >= 1080)
            {
                return new Size(1920, 1080);
            }
            else
                if (size.Height < 1080 && size.Height >= 720)
                {
                    return new Size(1280, 720);
                }
                else
                    if (size.Height < 720 && size.Height >= 480)
                    {
                        return new Size(720, 480);
                    }
                    else
                        if (size.Height < 480 && size.Height >= 360)
                        {
                            return new Size(640, 360);
                        }
                        else
                        {
                            return new Size(320, 240);
                        }
        }

        /// <summary>
        /// A cancelled encode throws instead of uploading, which leaves the working and output
        /// files in place.
        /// </summary>
        private void OnCompleted(object sender, EncodeCompletedEventArgs e)
        {
            if (!e.Cancel)
            {
                // Uploads every encoded file before the thumbnail is read and the status changes.
                StreamEncodedVideoToDatabase();

                //Create a Thumbnail Image out of it and update the Id
                byte[] thumbnail = File.ReadAllBytes(Path.Combine(_outputDirectory, this.Id.ToString() +
                "_" + ((int)VideoType.HighResolution).ToString() + "_Thumb.png"));

                // The image is created first so its new Id can be linked to the video.
                Guid thumbnailImageId = Backend.Current.Feeds.CreateImage(thumbnail, UserId);
                Backend.Current.Feeds.UpdateVideoThumbImageId(Id, thumbnailImageId);

                //Do we need to push data to CDN? If so, add a task for the taskmanager.
                if (Backend.Current.Settings.GetCdnConfigs().SingleOrDefault(x => x.ForVideo && x.Disabled == false) != null)
                {
                    // Runs immediately (UtcNow, zero interval).
                    Nordetra.Scheduling.Data.Task task = new Nordetra.Scheduling.Data.Task(
                            Guid.NewGuid(), "Upload Data to CDN", 13,
                            DateTime.UtcNow, TimeSpan.Zero, true);

                    task.ExtensionIds.Add("ActivityId", this.ActivityId);
                    Backend.Current.Scheduler.Schedule(task);
                    Backend.Current.Feeds.UpdateFileProcessingStatus(Id, null, FileProcessingStatusType.Scheduled, null);
                }
                else
                {
                    Backend.Current.Feeds.UpdateFileProcessingStatus(Id, null, FileProcessingStatusType.Active, null);
                }

                //Delete the original input video and the temp files (thumbnail and encoded video)
                File.Delete(FullInputFilePath);
                File.Delete(Path.Combine(_outputDirectory, this.Id.ToString() +
                "_" + ((int)VideoType.HighResolution).ToString() + "_Thumb.png"));
                File.Delete(Path.Combine(_outputDirectory, this.Id.ToString() +
                "_" + ((int)VideoType.HighResolution).ToString() + ".mp4"));

                // Re-reads the option list to rebuild each output name for deletion.
                foreach (string _encodingOption in Backend.Current.Settings.GetSettings().EncodingOptionsList.Where(x => x != "")) // default minimum needed
                {
                    VideoType _encodingOptionType = ((VideoType)Enum.Parse(typeof(VideoType), _encodingOption, true));
                    File.Delete(Path.Combine(_outputDirectory, this.Id.ToString() +
                                    "_" + ((int)_encodingOptionType).ToString() + ".mp4"));
                }
            }
            else
            {
                throw new Exception("Video encoding cancelled.");
            }
        }

        /// <summary>
        /// FileMode.Open throws if an expected output is missing. Each version is stored under its
        /// type name with file name "&lt;n&gt;.mp4", which has no Id prefix.
        /// </summary>
        private void StreamEncodedVideoToDatabase()
        {
            //Save the original file as well
            VideoType videoType = VideoType.HighResolution;
            using (FileStream _fs = new FileStream(Path.Combine(_outputDirectory, this.Id.ToString() +
                    "_" + ((int)videoType).ToString() + ".mp4"), FileMode.Open))
            {
                // The high-resolution version is always stored first.
                Backend.Current.Feeds.CreateVideoVersion(_fs, Id, videoType.ToString(), ((int)videoType).ToString() + ".mp4", UserId);
            }

            //Miscelleanous versions;
            foreach (string _encodingOption in Backend.Current.Settings.GetSettings().EncodingOptionsList.Where(x => x != "")) // default minimum needed
            {
                // Same parsing as in EncodeVideo, so the names match the files the job produced.
                VideoType _encodingOptionType = ((VideoType)Enum.Parse(typeof(VideoType), _encodingOption, true));
                using (FileStream fs = new FileStream(Path.Combine(_outputDirectory, this.Id.ToString() +
                                "_" + ((int)_encodingOptionType).ToString() + ".mp4"), FileMode.Open))
                {
                    Backend.Current.Feeds.CreateVideoVersion(fs, Id, _encodingOptionType.ToString(), ((int)_encodingOptionType).ToString() + ".mp4", UserId);
                }
            }
        }
        #endregion
    }
}
