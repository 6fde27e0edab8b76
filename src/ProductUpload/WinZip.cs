/*
 * Unpacks a zip archive into a folder, rebuilding its folder layout and overwriting existing
 * files.
 */
using System.IO;
using System.IO.Compression;

namespace ProductUpload.Utility
{
    public static class WinZip
    {
        /// <summary>
        /// Unpack every entry of a zip file into a folder, keeping its folders and overwriting
        /// </summary>
        public static void Decompress(string zipFile, string folder)
        {
            using (ZipArchive archive = ZipFile.OpenRead(zipFile))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    string fileName = Path.Combine(folder, entry.FullName);
                    // An empty name after the last slash, as in "docs/", marks a folder entry.
                    if (entry.Name.Length == 0)
                    {
                        Directory.CreateDirectory(fileName);
                        continue;
                    }
                    // Archives may list a file without its folder's entry, so parents are made
                    // first.
                    Directory.CreateDirectory(Path.GetDirectoryName(fileName));
                    entry.ExtractToFile(fileName, true);
                }
            }
        }
    }
}
