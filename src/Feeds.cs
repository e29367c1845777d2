/*
 * Stores and reads the data around an encode: ranged reads of the uploaded file, encoded versions,
 * thumbnail images, and the upload's thumbnail and status fields. Each method is a single
 * statement through Backend, so nothing is kept between calls.
 */
using System;
using System.IO;
using System.Linq;
using Pulse.Data;

namespace Pulse
{
    public class Feeds
    {
        private readonly Backend _backend;

        internal Feeds(Backend backend) { _backend = backend; }

        /// <summary>
        /// The upload's file name and its bytes from <paramref name="from"/> up to
        /// <paramref name="to"/>; Data is empty past the end. Only the upload is stored here, so
        /// the Original type and a null type read it alike.
        /// </summary>
        public VideoRow GetVideo(Guid videoId, long from, long to, string videoType)
        {
            // SQLite's substr counts from 1, hence $from + 1; from 4 to 8 gives bytes 4 to 7, and
            // from 10 on a 10-byte upload gives an empty blob. Single throws when the id matches
            // no row.
            return _backend.Query("SELECT FileName, substr(Data, $from + 1, $length) FROM Videos WHERE Id = $id",
                reader => new VideoRow { Id = videoId, FileName = reader.GetString(0), Data = (byte[])reader[1] },
                ("$id", videoId), ("$from", from), ("$length", to - from)).Single();
        }

        public void CreateVideoVersion(Stream data, Guid videoId, string videoType, string fileName, Guid userId)
        {
            using (MemoryStream memory = new MemoryStream())
            {
                // The stream is read from its current position to its end into memory, because the
                // data goes in as one BLOB parameter.
                data.CopyTo(memory);
                _backend.Execute("INSERT INTO VideoVersions (VideoId, VideoType, FileName, UserId, Data) VALUES ($videoId, $videoType, $fileName, $userId, $data)",
                    ("$videoId", videoId), ("$videoType", videoType), ("$fileName", fileName), ("$userId", userId), ("$data", memory.ToArray()));
            }
        }

        public Guid CreateImage(byte[] data, Guid userId)
        {
            // The id is made here and returned so the caller can link the image, e.g. through
            // UpdateVideoThumbImageId.
            Guid id = Guid.NewGuid();
            _backend.Execute("INSERT INTO Images (Id, UserId, Data) VALUES ($id, $userId, $data)",
                ("$id", id), ("$userId", userId), ("$data", data));
            return id;
        }

        public void UpdateVideoThumbImageId(Guid videoId, Guid imageId)
        {
            _backend.Execute("UPDATE Videos SET ThumbImageId = $imageId WHERE Id = $videoId", ("$imageId", imageId), ("$videoId", videoId));
        }

        public void UpdateFileProcessingStatus(Guid videoId, int? progress, FileProcessingStatusType status, string message)
        {
            // Status is stored as the enum member's name, e.g. "Scheduled", which is the text the
            // tests compare against.
            _backend.Execute("UPDATE Videos SET Progress = $progress, Status = $status, Message = $message WHERE Id = $videoId",
                ("$progress", progress), ("$status", status.ToString()), ("$message", message), ("$videoId", videoId));
        }
    }
}
