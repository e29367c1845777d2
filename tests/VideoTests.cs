/*
 * Runs Video.EncodeVideo end to end against a real SQLite file and real ffmpeg, then checks what
 * was stored. The static constructor sets one temporary folder and configuration and has ffmpeg
 * build a one-second 160x120 clip at 60 fps. Upload writes a video row, the encoding options and
 * the CDN rows directly with SQL; Versions, VideoState and Probe read back what the encode left.
 * Backend.Current is made once from the first configuration, so every test shares one database and
 * one scheduler.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using FFMpegCore;
using Xunit;

namespace Pulse.Tests
{
    // One class, so that the tests run one after another on the one configuration Video reads.
    public class VideoTests
    {
        /// <summary>
        /// A new GUID per run keeps the folder and its database apart from earlier runs.
        /// </summary>
        private static readonly string Folder = Path.Combine(Path.GetTempPath(), "pulse-tests-" + Guid.NewGuid());
        private static readonly string Work = Path.Combine(Folder, "work"), Output = Path.Combine(Folder, "output");
        private static readonly Guid UserId = Guid.NewGuid();
        private static readonly byte[] Clip;

        static VideoTests()
        {
            Directory.CreateDirectory(Work);
            Directory.CreateDirectory(Output);
            PulseConfiguration.Current = new PulseConfiguration
            {
                VideoEncodingWorkingDirectory = Work,
                VideoEncodingOutputDirectory = Output,
                ConnectionString = "Data Source=" + Path.Combine(Folder, "pulse.db")
            };
            string clip = Path.Combine(Folder, "clip.mp4");
            // ffmpeg must be on the PATH; WaitForExit makes sure the clip is complete before it is
            // read, and a failed run only shows when ReadAllBytes finds no file.
            Process.Start("ffmpeg", "-v error -f lavfi -i testsrc=size=160x120:rate=60:duration=1 -f lavfi -i sine=duration=1 -shortest " + clip).WaitForExit();
            Clip = File.ReadAllBytes(clip);
        }

        private static Guid Upload(byte[] data, string fileName, string options, params (bool ForVideo, bool Disabled)[] cdnConfigs)
        {
            Guid id = Guid.NewGuid();
            // Each upload replaces the global options and clears CdnConfigs, so a test sees only
            // the CDN rows it passes in.
            Backend.Current.Execute("INSERT INTO Videos (Id, FileName, Data) VALUES ($id, $name, $data); UPDATE Settings SET EncodingOptions = $options; DELETE FROM CdnConfigs",
                ("$id", id), ("$name", fileName), ("$data", data), ("$options", options));
            foreach (var cdn in cdnConfigs)
            {
                Backend.Current.Execute("INSERT INTO CdnConfigs (ForVideo, Disabled) VALUES ($forVideo, $disabled)", ("$forVideo", cdn.ForVideo), ("$disabled", cdn.Disabled));
            }
            return id;
        }

        private static (string Type, byte[] Data)[] Versions(Guid id)
        {
            return Backend.Current.Query("SELECT VideoType, Data FROM VideoVersions WHERE VideoId = $id",
                reader => (reader.GetString(0), (byte[])reader[1]), ("$id", id)).ToArray();
        }

        private static (object ThumbImageId, object Status) VideoState(Guid id)
        {
            return Backend.Current.Query("SELECT ThumbImageId, Status FROM Videos WHERE Id = $id", reader => (reader[0], reader[1]), ("$id", id)).Single();
        }

        private static VideoStream Probe(byte[] data)
        {
            // ffprobe reads from a file, so each version is written under a fresh name in the test
            // folder.
            string file = Path.Combine(Folder, Guid.NewGuid() + ".mp4");
            File.WriteAllBytes(file, data);
            return FFProbe.Analyse(file).PrimaryVideoStream;
        }

        [Fact]
        public void EncodesEachConfiguredVersionAndCleansUp()
        {
            // Neither of these CDN configurations is an enabled one for video.
            Guid id = Upload(Clip, "clip.mp4", "mobile,,Medium", (true, true), (false, false));
            string[] workBefore = Directory.GetFiles(Work);

            new Video(id, Guid.NewGuid(), UserId).EncodeVideo();

            var versions = Versions(id);
            // The expected list pins down the option parsing: "mobile" matches Mobile despite its
            // case, the empty entry is skipped, and HighResolution comes first though it is not
            // listed.
            Assert.Equal(new[] { "HighResolution", "Mobile", "Medium" }, versions.Select(v => v.Type));
            var high = Probe(versions[0].Data);
            var mobile = Probe(versions[1].Data);
            var medium = Probe(versions[2].Data);
            // From the 160x120, 60 fps clip, HighResolution is expected at 320x240 in Main profile
            // at 30 fps, and Mobile at 640x480 in the Baseline profile, which ffprobe reports as
            // Constrained Baseline.
            Assert.Equal((320, 240, "Main", 30.0), (high.Width.Value, high.Height.Value, high.Profile, high.AverageFrameRate));
            Assert.Equal((640, 480, "Constrained Baseline"), (mobile.Width.Value, mobile.Height.Value, mobile.Profile));
            // Capped by the source's rate of about 50 kbit/s, far under Medium's 3000.
            Assert.InRange(medium.BitRate.Value, 1, 1000000);

            var video = VideoState(id);
            // Without an enabled video CDN, the encode is expected to leave the status at Active.
            Assert.Equal("Active", video.Status);
            byte[] thumbnail = Backend.Current.Query("SELECT Data FROM Images WHERE Id = $id", reader => (byte[])reader[0], ("$id", video.ThumbImageId)).Single();
            // A PNG file starts with the byte 0x89 followed by the letters PNG.
            Assert.Equal("\u0089PNG", Encoding.Latin1.GetString(thumbnail, 0, 4));
            // Outputs named after the video id must be gone from the output folder, and the
            // working folder must list the same files as before.
            Assert.Empty(Directory.GetFiles(Output, id + "*"));
            Assert.Equal(workBefore, Directory.GetFiles(Work));
        }

        [Fact]
        public void SchedulesACdnUploadWhenACdnIsEnabledForVideo()
        {
            Guid activityId = Guid.NewGuid();
            Guid id = Upload(Clip, "clip.mp4", "", (true, false));

            new Video(id, activityId, UserId).EncodeVideo();

            Assert.Equal("Scheduled", VideoState(id).Status);
            // Assert.Single needs exactly one task in the shared scheduler, so this holds only
            // while no other test in the run schedules one.
            var task = Assert.Single(Backend.Current.Scheduler.Tasks);
            Assert.Equal(("Upload Data to CDN", 13, activityId), (task.Name, task.Type, task.ExtensionIds["ActivityId"]));
        }

        [Fact]
        public void RefusesAnUploadThatIsNotAVideo()
        {
            Guid id = Upload(Encoding.UTF8.GetBytes("just some notes"), "t.txt", "Mobile");

            // Assert.Throws matches the exact type, so an exception of a subclass would fail here.
            Exception ex = Assert.Throws<Exception>(() => new Video(id, Guid.NewGuid(), UserId).EncodeVideo());

            Assert.Equal("File type isn't supported.", ex.Message);
            Assert.Empty(Versions(id));
            // Both columns read as DBNull, so neither a thumbnail nor a status was written before
            // the refusal.
            Assert.Equal((DBNull.Value, DBNull.Value), VideoState(id));
            // The refused working copy stays, and keeps the uploaded extension even where the base name occurs in it.
            Assert.Contains(Directory.GetFiles(Work), file => Path.GetExtension(file) == ".txt");
        }

        [Fact]
        public void StopsOnAnOptionThatIsNoVideoType()
        {
            Guid id = Upload(Clip, "clip.mp4", "Mobile,Huge");

            // An unknown type name is expected to abort with ArgumentException before any version
            // is stored.
            Assert.Throws<ArgumentException>(() => new Video(id, Guid.NewGuid(), UserId).EncodeVideo());
            Assert.Empty(Versions(id));
        }

        [Fact]
        public void ReadsTheUploadInRangesUntilAnEmptyOne()
        {
            byte[] data = Enumerable.Range(0, 10).Select(i => (byte)i).ToArray();
            Guid id = Upload(data, "clip.mp4", "");

            // Ranges end before to: from 4 to 8 yields bytes 4 to 7, and from 8 to 16 yields just
            // the two bytes left.
            Assert.Equal(data.Skip(4).Take(4), Backend.Current.Feeds.GetVideo(id, 4, 8, null).Data);
            Assert.Equal(data.Skip(8), Backend.Current.Feeds.GetVideo(id, 8, 16, "Original").Data);
            // A read that starts at the end gives an empty array, which a caller reading range by
            // range can take as the end of the upload.
            Assert.Empty(Backend.Current.Feeds.GetVideo(id, 10, 16, null).Data);
        }
    }
}
