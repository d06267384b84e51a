using System.IO.Compression;

namespace ASignClientAvalonia.Classes
{
    /// <summary>
    /// Builds a ZIP holding the top-level files of chosen folders plus one text entry built from a
    /// string.
    /// </summary>
    public class ZipHelper
    {
        /// <summary>
        /// Create a ZIP archive with specified top-level files.
        /// </summary>
        /// <param name="zipFilePath">Path of the output ZIP file</param>
        /// <param name="folderMappings">Dictionary: folder path (key) -> folder name inside ZIP (value)</param>
        public static void CreateZip(string zipFilePath, Dictionary<string, string> folderMappings, string internalFileName, string fileContent)
        {
            // Any existing archive is replaced, never appended to.
            if (File.Exists(zipFilePath))
                File.Delete(zipFilePath);

            using FileStream zipToOpen = new FileStream(zipFilePath, FileMode.Create);
            using ZipArchive archive = new ZipArchive(zipToOpen, ZipArchiveMode.Create);

            foreach (var mapping in folderMappings)
            {
                string folderPath = mapping.Key;
                string zipFolderName = mapping.Value;

                // Folders that don't exist are skipped without an error. Folders are added in the
                // dictionary's enumeration order.
                if (Directory.Exists(folderPath))
                {
                    AddTopLevelFiles(archive, folderPath, zipFolderName);
                }
            }

            // The string entry is always written last, even when no folder was added.
            AddStringAsFile(archive, internalFileName, fileContent);
        }

        private static void AddTopLevelFiles(ZipArchive archive, string folderPath, string zipFolderName)
        {
            // Only get direct files, no subdirectories
            var files = Directory.GetFiles(folderPath, "*", SearchOption.TopDirectoryOnly);

            foreach (var file in files)
            {
                // Use forward slash in ZIP entry and put it under zipFolderName
                string entryName = Path.Combine(zipFolderName, Path.GetFileName(file)).Replace('\\', '/');

                try
                {
                    // FileShare.ReadWrite lets files that other processes still hold open for
                    // writing, such as active logs, be read.
                    using var fileStream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    // The entry is created only after the source opened, so a file that can't be
                    // opened leaves no empty entry.
                    var entry = archive.CreateEntry(entryName, CompressionLevel.Optimal);
                    using var entryStream = entry.Open();
                    fileStream.CopyTo(entryStream);
                }
                catch (IOException ioEx)
                {
                    // Log warning but skip locked or unreadable files
                    Console.WriteLine($"Could not add file '{file}': {ioEx.Message}");
                }
            }
        }

        private static void AddStringAsFile(ZipArchive archive, string entryName, string content)
        {
            var entry = archive.CreateEntry(entryName, CompressionLevel.Optimal);
            // Encoding.UTF8 writes a byte-order mark at the start of the entry. Disposing the
            // writer flushes it and closes the entry stream.
            using var stream = new StreamWriter(entry.Open(), System.Text.Encoding.UTF8);
            stream.Write(content);
        }
    }
}
