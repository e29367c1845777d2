/*
 * Gives the rest of the program one SQLite gateway: a shared instance made on first use, the
 * schema created in the constructor, and two helpers that run a parameterised statement or read
 * rows through a caller's mapping. Execute and Query each open their own connection and close it
 * before returning, so no connection or transaction is shared between calls. Feeds and Settings
 * receive the Backend itself and reach the database only through these two helpers.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using Nordetra.Scheduling;

namespace Pulse
{
    public class Backend
    {
        private static Backend _current;
        private readonly string _connectionString;

        /// <summary>Made on first use from PulseConfiguration.Current.</summary>
        public static Backend Current
        {
            get
            {
                // Once the instance exists, later changes to PulseConfiguration.Current do not
                // reach it; it keeps the first connection string.
                if (_current == null) { _current = new Backend(PulseConfiguration.Current.ConnectionString); }
                return _current;
            }
        }

        public Backend(string connectionString)
        {
            _connectionString = connectionString;
            Feeds = new Feeds(this);
            Settings = new Settings(this);
            Scheduler = new Scheduler();
            // Every statement here can run again without effect, so a second Backend on the same
            // file leaves the data alone; the INSERT adds the single Settings row only when the
            // table is empty, and Settings.GetSettings depends on that row existing.
            Execute(@"
CREATE TABLE IF NOT EXISTS Videos (Id TEXT PRIMARY KEY, FileName TEXT NOT NULL, Data BLOB NOT NULL,
    ThumbImageId TEXT, Progress INTEGER, Status TEXT, Message TEXT);
CREATE TABLE IF NOT EXISTS VideoVersions (VideoId TEXT NOT NULL, VideoType TEXT NOT NULL, FileName TEXT NOT NULL,
    UserId TEXT NOT NULL, Data BLOB NOT NULL);
CREATE TABLE IF NOT EXISTS Images (Id TEXT PRIMARY KEY, UserId TEXT NOT NULL, Data BLOB NOT NULL);
CREATE TABLE IF NOT EXISTS Settings (EncodingOptions TEXT NOT NULL);
INSERT INTO Settings (EncodingOptions) SELECT '' WHERE NOT EXISTS (SELECT 1 FROM Settings);
CREATE TABLE IF NOT EXISTS CdnConfigs (ForVideo INTEGER NOT NULL, Disabled INTEGER NOT NULL);");
        }

        public Feeds Feeds { get; private set; }
        public Settings Settings { get; private set; }
        public Scheduler Scheduler { get; private set; }

        internal void Execute(string sql, params (string Name, object Value)[] parameters)
        {
            using (SqliteConnection connection = new SqliteConnection(_connectionString))
            using (SqliteCommand command = CreateCommand(connection, sql, parameters))
            {
                command.ExecuteNonQuery();
            }
        }

        internal List<T> Query<T>(string sql, Func<SqliteDataReader, T> read, params (string Name, object Value)[] parameters)
        {
            List<T> rows = new List<T>();
            using (SqliteConnection connection = new SqliteConnection(_connectionString))
            using (SqliteCommand command = CreateCommand(connection, sql, parameters))
            using (SqliteDataReader reader = command.ExecuteReader())
            {
                // Each row is mapped while the reader is still open and the connection closes
                // right after, so the mapping must copy out what it needs rather than return the
                // reader.
                while (reader.Read()) { rows.Add(read(reader)); }
            }
            return rows;
        }

        private static SqliteCommand CreateCommand(SqliteConnection connection, string sql, (string Name, object Value)[] parameters)
        {
            connection.Open();
            SqliteCommand command = connection.CreateCommand();
            command.CommandText = sql;
            foreach (var parameter in parameters)
            {
                // A null value is sent as DBNull, so nullable arguments such as a missing progress
                // or message are stored as NULL.
                command.Parameters.AddWithValue(parameter.Name, parameter.Value ?? DBNull.Value);
            }
            return command;
        }
    }
}
