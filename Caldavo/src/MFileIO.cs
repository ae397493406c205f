using System.IO;

namespace Caldavo
{
    public class MFileIO
    {
        public static bool DoesFileExist(string filePath)
        {
            FileInfo fileInfo = new FileInfo(filePath);

            if (fileInfo.Exists)
            {
                UnityEngine.Debug.Log("Reading the file \"" + filePath + "\"");
                return true;
            }
            else
            {
                UnityEngine.Debug.LogWarning("The file \"" + filePath + "\" does not exist!");
                return false;
            }
        }
        /// <summary>
        /// Writes the Data to the defaultPath with the given filename
        /// </summary>
        public static void ExportStringData(string filename, string data, string defaultPath)
        {
            filename += "_" + Caldavo.MTimer.DateStamp;
            WriteStream(defaultPath + filename + ".csv", data);
        }
        public static void SaveFilePanel(ref string filename, ref string path, string extension = "", string defaultPath = "Assets/Audio/Caldavo", string customTitle = "Save File")
        {
#if UNITY_EDITOR
            path = UnityEditor.EditorUtility.SaveFilePanel(customTitle, defaultPath, string.IsNullOrEmpty(filename) ? "default" : filename, extension);
#endif
        }
        /// <summary>
        /// Attempts to return the data at the filePath. Will return null if there's no path or no file found
        /// </summary>
        public static string ImportStringData(string filePath)
        {
            if (!string.IsNullOrEmpty(filePath) && DoesFileExist(filePath))
            {
                return ReadStream(filePath);
            }
            return null;
        }

        //Shared
        public static string ReadStream(string path) { using (FileStream fileStream = new FileStream(path, FileMode.Open)) { using (StreamReader reader = new StreamReader(fileStream)) { return reader.ReadToEnd(); } } }

        /// <summary>
        /// Writes to a file given a Path and some Data
        /// </summary>
        public static void WriteStream(string path, string output)
        {
            if (path == string.Empty) return;
            EnsurePath(path);
            using (FileStream fs = new FileStream(path, FileMode.Create))
            {
                using (StreamWriter writer = new StreamWriter(fs))
                {
                    writer.Write(output);
                }
            }
        }
        /// <summary>
        /// Creates the folder of path, joined with folder if given, and returns that folder.
        /// </summary>
        public static string EnsurePath(string path, string folder = "")
        {
            string directory = Path.Combine(Path.GetDirectoryName(path), folder);
            if (directory.Length > 0)
            {
                Directory.CreateDirectory(directory);
            }
            return directory;
        }
    }
}
