/*
 * Sorts file names into kinds. Pictures, videos and audio are told by the MIME type MimeTypeHelper
 * gives; the rest by matching the extension against the fixed lists below. The checks are
 * independent, so a name can match none of them.
 */
using System.IO;
using System.Linq;

namespace Midanix.Plus.Util
{
    /// <summary>
    /// Kinds of phone files by name, for their icons. A null or empty name is none of them.
    /// </summary>
    public static class BrowseContentHelper
    {
        private static readonly string[] Documents = { ".doc", ".docx", ".pdf", ".txt", ".rtf", ".odt" };
        private static readonly string[] Presentations = { ".ppt", ".pptx", ".pps", ".ppsx", ".odp" };
        private static readonly string[] Spreadsheets = { ".xls", ".xlsx", ".csv", ".ods" };
        private static readonly string[] Archives = { ".zip", ".rar", ".7z", ".gz", ".tar" };

        public static bool IsPicutre(string name) => IsMimeType(name, "image/");

        public static bool IsVideo(string name) => IsMimeType(name, "video/");

        public static bool IsAudio(string name) => IsMimeType(name, "audio/");

        public static bool IsDocument(string name) => HasExtension(name, Documents);

        public static bool IsPPT(string name) => HasExtension(name, Presentations);

        public static bool IsExcel(string name) => HasExtension(name, Spreadsheets);

        public static bool IsZip(string name) => HasExtension(name, Archives);

        private static bool IsMimeType(string name, string prefix)
        {
            // Only the prefix is compared, so image/png and image/jpeg both count as pictures.
            return !string.IsNullOrEmpty(name) && MimeTypeHelper.GetMimeType(name).StartsWith(prefix);
        }

        private static bool HasExtension(string name, string[] extensions)
        {
            // The extension keeps its dot and is lowercased, so Report.PDF matches .pdf.
            // backup.tar.gz gives .gz and counts as an archive, and a name with no extension gives
            // an empty string that no list holds.
            return !string.IsNullOrEmpty(name) && extensions.Contains(Path.GetExtension(name).ToLowerInvariant());
        }
    }
}
