/*
 * Wraps System.IO and ZipFile calls so that every path passes through GetFullPath. Deleting,
 * copying a folder and unzipping do nothing when the source is missing, while CopyFile and
 * GetFilePaths throw in that case. GetFilePaths returns relative paths and GetEmptyFolderPaths
 * full ones.
 */
using System.IO.Compression;

namespace Migration.Core.Services
{
    /// <summary>
    /// Files, folders and zips; a relative path resolves against the program's folder.
    /// </summary>
    public class FileService : BaseService
    {
        /// <summary>
        /// Path.Combine keeps a rooted path as it is, so absolute paths pass through; GetFullPath
        /// then resolves dot segments, e.g. base /app/ and "temp/../x" give /app/x.
        /// </summary>
        private static string GetFullPath(string path) => Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, path));

        /// <summary>
        /// The full path of an existing folder; null for an empty path or a missing folder.
        /// </summary>
        public string? GetFolderPath(string path)
        {
            // Checked before combining, because an empty path would resolve to the program's
            // folder itself, which exists and would pass as a configured folder.
            if (string.IsNullOrWhiteSpace(path))
            {
                return null;
            }

            var folderPath = GetFullPath(path);
            return Directory.Exists(folderPath) ? folderPath : null;
        }

        public string CreateFolder(string folderName, string parentFolderPath)
        {
            // Creating a folder that already exists is not an error; with an empty parent the
            // folder name alone resolves against the program's folder.
            return Directory.CreateDirectory(GetFullPath(Path.Combine(parentFolderPath, folderName))).FullName;
        }

        public void DeleteFolder(string path)
        {
            var folderPath = GetFullPath(path);
            if (Directory.Exists(folderPath))
            {
                Directory.Delete(folderPath, true);
            }
        }

        public void DeleteFile(string path)
        {
            var filePath = GetFullPath(path);
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }
        }

        /// <summary>
        /// Copies the content of the source folder into the destination folder, overwriting; nothing when the source is missing.
        /// </summary>
        public void CopyFilesAndFolders(string sourceFolderPath, string destinationFolderPath)
        {
            var source = GetFullPath(sourceFolderPath);
            if (!Directory.Exists(source))
            {
                return;
            }

            var destination = Directory.CreateDirectory(GetFullPath(destinationFolderPath)).FullName;
            // Folders are created before files so every file's parent exists and empty folders are
            // carried over too.
            foreach (var folder in Directory.GetDirectories(source, "*", SearchOption.AllDirectories))
            {
                Directory.CreateDirectory(Path.Combine(destination, Path.GetRelativePath(source, folder)));
            }

            foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                // Overwrites same-named files; files already in the destination but absent from
                // the source stay.
                File.Copy(file, Path.Combine(destination, Path.GetRelativePath(source, file)), true);
            }
        }

        public void CopyFile(string sourceFilePath, string destinationFilePath, bool overwrite, bool createFolder)
        {
            var destination = GetFullPath(destinationFilePath);
            if (createFolder)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            }

            // Throws when the source is missing, or when the destination exists and overwrite is
            // false.
            File.Copy(GetFullPath(sourceFilePath), destination, overwrite);
        }

        public string CombinePaths(params string[] paths) => Path.Combine(paths);

        public bool HasFile(string path) => File.Exists(GetFullPath(path));

        /// <summary>
        /// Every file below the folder, as a path relative to it.
        /// </summary>
        public string[] GetFilePaths(string folderPath)
        {
            var folder = GetFullPath(folderPath);
            // Throws DirectoryNotFoundException on a missing folder, unlike GetEmptyFolderPaths.
            return Directory.GetFiles(folder, "*", SearchOption.AllDirectories)
                .Select(file => Path.GetRelativePath(folder, file))
                .ToArray();
        }

        /// <summary>
        /// The folders below the folder that hold no file at any depth.
        /// </summary>
        public string[] GetEmptyFolderPaths(string folderPath)
        {
            var folder = GetFullPath(folderPath);
            if (!Directory.Exists(folder))
            {
                return [];
            }

            // A folder holding only empty subfolders counts, so a parent and its children can both
            // be listed, e.g. a/ and a/b/ when neither holds a file.
            return Directory.GetDirectories(folder, "*", SearchOption.AllDirectories)
                .Where(subfolder => Directory.GetFiles(subfolder, "*", SearchOption.AllDirectories).Length == 0)
                .ToArray();
        }

        public void GetFilesAndFoldersFromZip(string zipFilePath, string folderPath)
        {
            var zipFile = GetFullPath(zipFilePath);
            if (File.Exists(zipFile))
            {
                ZipFile.ExtractToDirectory(zipFile, GetFullPath(folderPath), true);
            }
        }

        public void GenerateFilesAndFoldersToZip(string folderPath, string zipFilePath)
        {
            // CreateFromDirectory throws when the zip file exists, so an earlier zip is deleted
            // first.
            DeleteFile(zipFilePath);
            ZipFile.CreateFromDirectory(GetFullPath(folderPath), GetFullPath(zipFilePath));
        }
    }
}
