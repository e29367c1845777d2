// The host's part: configuration, the upload and the settings (kept by other parts of the program,
// so plain SQL does it here), then one encode and a printout of what came back.
using System;
using System.IO;
using System.Linq;
using Pulse;

class Program
{
    static int Main(string[] args)
    {
        // Without a file path there is nothing to upload; exit code 2 marks wrong usage, apart
        // from 1 for a failed encode.
        if (args.Length == 0)
        {
            Console.Error.WriteLine("usage: dotnet run --project example -- <video file> [encoding options, e.g. Mobile,Low]");
            return 2;
        }
        // This must be set before Backend.Current is first read below, because the Backend takes
        // its connection string from it once and keeps it.
        PulseConfiguration.Current = new PulseConfiguration
        {
            VideoEncodingWorkingDirectory = Path.GetFullPath("work"),
            VideoEncodingOutputDirectory = Path.GetFullPath("output"),
            ConnectionString = "Data Source=" + Path.GetFullPath("pulse.db")
        };
        Guid videoId = Guid.NewGuid(), activityId = Guid.NewGuid(), userId = Guid.NewGuid();
        Backend backend = Backend.Current;

        // One command stores the whole file as a Videos row and overwrites the single Settings
        // row's options; with no second argument the options become an empty string.
        backend.Execute("INSERT INTO Videos (Id, FileName, Data) VALUES ($id, $name, $data); UPDATE Settings SET EncodingOptions = $options",
            ("$id", videoId), ("$name", Path.GetFileName(args[0])), ("$data", File.ReadAllBytes(args[0])), ("$options", args.Length > 1 ? args[1] : ""));
        try
        {
            new Video(videoId, activityId, userId).EncodeVideo();
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex.Message);
            return 1;
        }

        // Each version prints its type, file name and stored byte count from SQLite's length(),
        // then the Videos line follows; a NULL ThumbImageId or Status reads as DBNull and prints
        // as empty text.
        foreach (string line in backend.Query("SELECT VideoType, FileName, length(Data) FROM VideoVersions WHERE VideoId = $id",
                     reader => string.Format("version {0}: {1}, {2} bytes", reader[0], reader[1], reader[2]), ("$id", videoId))
                 .Concat(backend.Query("SELECT ThumbImageId, Status FROM Videos WHERE Id = $id",
                     reader => string.Format("thumbnail image: {0}\nstatus: {1}", reader[0], reader[1]), ("$id", videoId))))
        {
            Console.WriteLine(line);
        }
        foreach (Nordetra.Scheduling.Data.Task task in backend.Scheduler.Tasks)
        {
            // The indexer throws KeyNotFoundException for a task without an ActivityId entry.
            Console.WriteLine("task: {0} (type {1}), ActivityId {2}", task.Name, task.Type, task.ExtensionIds["ActivityId"]);
        }
        return 0;
    }
}
