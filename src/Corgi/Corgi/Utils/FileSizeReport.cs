/*
 * Records how much of a saved file each part of it takes up and turns those measurements into
 * text. Callers fill the FileSizeReport lists with FileSizeItem or FileObjectSizeItem entries and
 * set its header properties. Then SortAndFinalize orders the lists and builds Summary,
 * CommandLineSummary and CopyText, which stay null until it runs. Each item derives its size and
 * percentage text from Bytes and TotalBytes, and FileSizeText.Format renders byte counts in units
 * of 1024.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Rhino;
using Rhino.Geometry;

namespace Corgi
{
    internal sealed class FileSizeReport
    {

        public string Path { get; set; }
        public long FileBytes { get; set; }
        public int ArchiveVersion { get; set; }
        public DateTime AnalyzedAt { get; set; }
        public uint DocumentSerialNumber { get; set; }
        public bool DocumentModified { get; set; }
        public TimeSpan AnalysisDuration { get; set; }
        public bool ObjectRecordMappingValid { get; set; }

        public List<FileSizeItem> Tables { get; } = new List<FileSizeItem>();
        public List<FileObjectSizeItem> Objects { get; } = new List<FileObjectSizeItem>();
        public List<FileSizeItem> Layers { get; } = new List<FileSizeItem>();
        public List<FileSizeItem> Blocks { get; } = new List<FileSizeItem>();
        public List<FileSizeItem> Groups { get; } = new List<FileSizeItem>();
        public List<FileSizeItem> Textures { get; } = new List<FileSizeItem>();
        public List<FileSizeItem> PlugIns { get; } = new List<FileSizeItem>();

        public string Summary { get; private set; }
        public string CommandLineSummary { get; private set; }
        public string CopyText { get; private set; }

        /// <summary>
        /// Call this only after every list is filled; calling it again re-sorts the lists and
        /// rebuilds all three strings. Each list is sorted by Bytes, largest first, so
        /// FirstOrDefault with Bytes &gt; 0 picks the largest non-empty entry. It returns null when
        /// a list is empty or all zero, and that summary line is then skipped. Groups and Textures
        /// are sorted but are not summarized.
        /// </summary>
        public void SortAndFinalize()
        {
            Tables.Sort((a, b) => b.Bytes.CompareTo(a.Bytes));
            Objects.Sort((a, b) => b.Bytes.CompareTo(a.Bytes));
            Layers.Sort((a, b) => b.Bytes.CompareTo(a.Bytes));
            Blocks.Sort((a, b) => b.Bytes.CompareTo(a.Bytes));
            Groups.Sort((a, b) => b.Bytes.CompareTo(a.Bytes));
            Textures.Sort((a, b) => b.Bytes.CompareTo(a.Bytes));
            PlugIns.Sort((a, b) => b.Bytes.CompareTo(a.Bytes));

            var lines = new List<string>();
            var table = Tables.FirstOrDefault(item => item.Bytes > 0);
            var obj = Objects.FirstOrDefault(item => item.Bytes > 0);
            var layer = Layers.FirstOrDefault(item => item.Bytes > 0);
            var block = Blocks.FirstOrDefault(item => item.Bytes > 0);
            var plugin = PlugIns.FirstOrDefault(item => item.Bytes > 0);
            if (table != null) lines.Add("Largest table: " + table.Name + " — " + table.SizeText + " (" + table.PercentText + ")");
            if (obj != null) lines.Add("Largest object: " + obj.Name + " — " + obj.SizeText);
            if (layer != null) lines.Add("Largest layer: " + layer.Name + " — " + layer.SizeText);
            if (block != null) lines.Add("Largest block: " + block.Name + " — " + block.SizeText);
            if (plugin != null) lines.Add("Largest plug-in record: " + plugin.Name + " — " + plugin.SizeText);
            if (!ObjectRecordMappingValid) lines.Add("Object ownership could not be mapped safely; exact record sizes are listed as unmapped.");
            Summary = string.Join(Environment.NewLine, lines);
            // When no table has nonzero bytes, this reports that no archive tables were found,
            // even if Tables holds zero-byte entries.
            CommandLineSummary = "AnalyzeFileSize: " + System.IO.Path.GetFileName(Path) + " is " + FileSizeText.Format(FileBytes) + ". " + (table == null ? "No archive tables found." : table.Name + " is largest at " + table.SizeText + ".");

            var copy = new List<string>();
            copy.Add("AnalyzeFileSize");
            copy.Add("File: " + Path);
            copy.Add("Size: " + FileSizeText.Format(FileBytes));
            copy.Add("Archive version: " + ArchiveVersion);
            // "O" is the round-trip format, so the timestamp keeps full precision and its time
            // zone kind.
            copy.Add("Analyzed: " + AnalyzedAt.ToString("O"));
            copy.Add(string.Empty);
            copy.Add(Summary);
            copy.Add(string.Empty);
            copy.Add("Archive tables:");
            // Every table is listed here in sorted order, zero-byte ones included, as
            // tab-separated name, size and percentage.
            copy.AddRange(Tables.Select(item => item.Name + "\t" + item.SizeText + "\t" + item.PercentText));
            CopyText = string.Join(Environment.NewLine, copy);
        }
    }

    internal class FileSizeItem
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public long Bytes { get; set; }
        public long TotalBytes { get; set; }
        public int Count { get; set; }
        public int InstanceCount { get; set; }
        public string Detail { get; set; }
        public List<Guid> ObjectIds { get; set; }
        public string SizeText { get { return FileSizeText.Format(Bytes); } }
        /// <summary>
        /// Bytes 512 with TotalBytes 2048 gives "25.0%". A zero or negative total gives "0.0%"
        /// instead of dividing by zero.
        /// </summary>
        public string PercentText { get { return TotalBytes <= 0 ? "0.0%" : (100.0 * Bytes / TotalBytes).ToString("0.0") + "%"; } }
    }

    internal sealed class FileObjectSizeItem : FileSizeItem
    {
        public string Type { get; set; }
        public string Layer { get; set; }
        public string BlockDefinition { get; set; }
        /// <summary>
        /// Items without an id show an empty string here rather than the all-zero Guid.
        /// </summary>
        public string IdText { get { return Id == Guid.Empty ? string.Empty : Id.ToString(); } }
    }

    internal static class FileSizeText
    {
        /// <summary>
        /// Negative input is clamped to 0. Values are divided by 1024 until they fall below 1024 or
        /// reach TB. For example, 1536 becomes 1.5 and shows as "1.5 KB", while 500 stays in bytes
        /// and shows as "500 B", with culture digit grouping and no decimals. Values of 1024 TB or
        /// more stay in TB.
        /// </summary>
        public static string Format(long bytes)
        {
            double value = Math.Max(0, bytes);
            string[] units = { "B", "KB", "MB", "GB", "TB" };
            int index = 0;
            while (value >= 1024 && index < units.Length - 1) { value /= 1024; index++; }
            return index == 0 ? ((long)value).ToString("N0") + " " + units[index] : value.ToString("0.##") + " " + units[index];
        }
    }
}
