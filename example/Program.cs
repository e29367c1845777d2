// The host's part: configuration, the upload and the settings (kept by other parts of the program,
// so plain SQL does it here), then one encode and a printout of what came back.
using System;
using System.IO;
using Microsoft.Data.Sqlite;
using Pulse;

class Program
{
    static int Main(string[] args)
    {
        if (args.Length == 0)
        {
            Console.Error.WriteLine("usage: dotnet run --project example -- <video file> [encoding options, e.g. Mobile,Low]");
            return 2;
        }
        PulseConfiguration.Current = new PulseConfiguration
        {
            VideoEncodingWorkingDirectory = Path.GetFullPath("work"),
            VideoEncodingOutputDirectory = Path.GetFullPath("output"),
            ConnectionString = "Data Source=" + Path.GetFullPath("pulse.db")
        };
        Guid videoId = Guid.NewGuid(), activityId = Guid.NewGuid(), userId = Guid.NewGuid();
        Backend backend = Backend.Current;

        using (SqliteConnection connection = new SqliteConnection(PulseConfiguration.Current.ConnectionString))
        {
            connection.Open();
            SqliteCommand command = connection.CreateCommand();
            command.CommandText = "INSERT INTO Videos (Id, FileName, Data) VALUES ($id, $name, $data); UPDATE Settings SET EncodingOptions = $options";
            command.Parameters.AddWithValue("$id", videoId);
            command.Parameters.AddWithValue("$name", Path.GetFileName(args[0]));
            command.Parameters.AddWithValue("$data", File.ReadAllBytes(args[0]));
            command.Parameters.AddWithValue("$options", args.Length > 1 ? args[1] : "");
            command.ExecuteNonQuery();

            try
            {
                new Video(videoId, activityId, userId).EncodeVideo();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return 1;
            }

            command.Parameters.Clear();
            command.Parameters.AddWithValue("$id", videoId);
            command.CommandText = "SELECT VideoType, FileName, length(Data) FROM VideoVersions WHERE VideoId = $id";
            using (SqliteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read()) { Console.WriteLine("version {0}: {1}, {2} bytes", reader[0], reader[1], reader[2]); }
            }
            command.CommandText = "SELECT ThumbImageId, Status FROM Videos WHERE Id = $id";
            using (SqliteDataReader reader = command.ExecuteReader())
            {
                reader.Read();
                Console.WriteLine("thumbnail image: {0}\nstatus: {1}", reader[0], reader[1]);
            }
        }
        foreach (Nordetra.Scheduling.Data.Task task in backend.Scheduler.Tasks)
        {
            Console.WriteLine("task: {0} (type {1}), ActivityId {2}", task.Name, task.Type, task.ExtensionIds["ActivityId"]);
        }
        return 0;
    }
}
