/*
 * Plain data carriers for rows that Feeds and Settings read, plus the enums for video types and
 * processing status.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Pulse.Data
{
    /// <summary>The numbers name the encoded files, e.g. "&lt;Id&gt;_2.mp4" for Mobile.</summary>
    public enum VideoType { Original, HighResolution, Mobile, Low, Medium, Poster, LogoHolder }

    public enum FileProcessingStatusType { Scheduled, Active }

    public class VideoRow
    {
        public Guid Id { get; set; }
        public string FileName { get; set; }
        public byte[] Data { get; set; }
    }

    public class SettingsRow
    {
        /// <summary>VideoType names separated by ','.</summary>
        public string EncodingOptions { get; set; }

        /// <summary>
        /// Split keeps empty entries, so an empty EncodingOptions gives one empty string and "a,,b"
        /// gives three items; a null EncodingOptions throws.
        /// </summary>
        public List<string> EncodingOptionsList { get { return EncodingOptions.Split(',').ToList(); } }
    }

    public class CdnConfigRow
    {
        public bool ForVideo { get; set; }
        public bool Disabled { get; set; }
    }
}
