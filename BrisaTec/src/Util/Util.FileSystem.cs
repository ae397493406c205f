using System;
using System.IO;
using System.Text;
using System.Security;
using System.Threading;
using System.Reflection;
using System.Collections.Generic;

namespace BrisaTec.Util
{
	/// <summary>
	/// FileSystem provides platform independent APIs for common File IO operations.
	/// </summary>
	public static class FileSystem
	{
		private const string gameDataCSVPath = "CSV/";
		private const string gameDataResourcePath = "GameData/";

		/// <summary>
		/// Returns the path that is always safe to write to.
		/// Datta written in this directory is highlighty likely to be preservd through application updates.
		/// Only under rare circumstances is this directory deleted or moved by an update/install.
		/// </summary>
		public static string PersistentDataPath
		{
			get
			{
				string path = UnityEngine.Application.persistentDataPath;

				// An empty persistentDataPath falls back to the user's ApplicationData folder.
				// WriteableAssetsPath has no such fallback.
				if (path == null || path == "")
				{
					path = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
				}

				return path;
			}
		}

		public static string WriteableAssetsPath
		{
			get
			{
				return UnityEngine.Application.persistentDataPath;
			}
		}

		public static string WriteableResourcePath
		{
			get
			{
				return PathCombine(WriteableAssetsPath, "Resources/");
			}
		}

		public static string WriteableGameDataCSVPath
		{
			get
			{
				return PathCombine(WriteableAssetsPath, gameDataCSVPath);
			}
		}

		public static string WriteableGameDataJsonPath
		{
			get
			{
				return PathCombine(WriteableResourcePath, gameDataResourcePath);
			}
		}

		public static string GameDataResourcePath
		{
			get
			{
				return gameDataResourcePath;
			}
		}

		public static string GetGameDataJsonPath(string resourcePath) { return null; }

		private static bool CompareDirectoryInfo(DirectoryInfo d1, DirectoryInfo d2)
		{
			// Trailing backslashes are trimmed and the comparison ignores case, so "C:\A\" and
			// "c:\a" are treated as equal.
			return string.Compare(d1.FullName.TrimEnd('\\'), d2.FullName.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase) == 0;
		}

		public static void Copy(string source, string destination, bool allowOverwrite = false)
		{
			File.Copy(source, destination, allowOverwrite);
		}

		public static void CopyRelative(string source, string destination, string relativePath, bool allowOverwrite = false)
		{
			Copy(PathCombine(source, relativePath), PathCombine(destination, relativePath), allowOverwrite: allowOverwrite);
		}

		public static void SetLastWriteTime(string path, DateTime lastWriteTime)
		{
			File.SetLastWriteTime(path, lastWriteTime);
		}

		public static bool FileExists(string path)
		{
			return path != null && File.Exists(path);
		}

		public static bool DirectoryExists(string path)
		{
			return path != null && Directory.Exists(path);
		}

		public static void VerifyDirectoryExists(string path)
		{
			if (!Directory.Exists(path))
			{
				XDebug.Log("Create directory: {0}", path);
				Directory.CreateDirectory(path);
			}
		}

		public static string GetDirectoryFromFilePath(string filepath)
		{
			return Path.GetDirectoryName(filepath);
		}

		public static string[] GetFilesInDirectory(string filepath)
		{
			// A missing directory yields an empty array.
			if (!(DirectoryExists(filepath)))
			{
				return new string[0];
			}
			return Directory.GetFiles(filepath);
		}

		public static void DeleteFilesInPathOlderThanXDays(string path, int days, string fmt)
		{
			DateTime now = DateTime.Now;
			string[] logfiles = GetFilesInDirectory(path);

			foreach (var item in logfiles)
			{
				// Age is measured from the last access time, not the write time. Only files with
				// an age strictly greater than days are deleted; the fmt argument is not used.
				DateTime lastModified = Directory.GetLastAccessTime(item);

				if (now.Subtract(lastModified).TotalDays > days)
				{
					File.Delete(item);
				}
			}
		}

		/// <summary>
		/// Returns the time the file was last written to, as local time.
		/// </summary>
		/// <returns>The last write time.</returns>
		/// <param name="filepath">Filepath.</param>
		public static DateTime GetLastWriteTime(string filepath)
		{
			if (!File.Exists(filepath))
			{
				// DateTime.MinValue stands for a missing file, so callers comparing times will see
				// it as older than any real file.
				return DateTime.MinValue;
			}

			return File.GetLastWriteTime(filepath);
		}

		public static FileInfo GetFileInfo(string path)
		{
			return new FileInfo(path);
		}

		public static string PathCombine(string path1, string path2)
		{
			return Path.Combine(path1, path2);
		}

		/// <summary>
		/// Variadic equivalent of Path.Combine(string, string)
		/// 
		/// Arguments: String[] paths
		/// Returns  : The combined paths.  If one of the specified paths is a
		///            zero-length string, this method returns the other path.  If
		///            path2 contains an absolute path, this method returns path2.
		///            If there are no args, returns empty string
		/// Example  : PathCombine ("path1","path2","path3");
		///            path1\path2\path3 
		/// </summary>
		public static string PathCombine(params string[] paths)
		{
			// With no arguments this returns an empty string. Each later absolute path replaces
			// everything combined so far.
			string path = String.Empty;
			var enumerator = paths.GetEnumerator();
			if (enumerator.MoveNext())
			{
				path = (string)enumerator.Current;
				while (enumerator.MoveNext())
				{
					path = Path.Combine(path, (string)enumerator.Current);
				}
			}
			return path;
		}


		public static string MakeRelativePath(string fromPath, string toPath)
		{
			if (string.IsNullOrEmpty(fromPath)) throw new ArgumentNullException("fromPath");
			if (string.IsNullOrEmpty(toPath)) throw new ArgumentNullException("toPath");

			Uri fromUri = new Uri(fromPath);
			Uri toUri = new Uri(toPath);

			// Paths with different URI schemes cannot be related, so toPath is returned unchanged.
			if (fromUri.Scheme != toUri.Scheme) { return toPath; } // path can't be made relative.

			string relativePath = Uri.UnescapeDataString(fromUri.MakeRelativeUri(toUri).ToString());

			if (toUri.Scheme.Equals("file", StringComparison.OrdinalIgnoreCase))
			{
				// Uri output uses forward slashes, so file paths are converted back to the
				// platform separator.
				relativePath = relativePath.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
			}

			return relativePath;
		}

		public static string CanonicalizePath(string path)
		{
			return Path.GetFullPath(path);
		}

		public static string MakeResourceFilePath(string directory, string filename, string extension)
		{
			// The extension parameter is ignored, and directory must already end with a separator.
			return directory + filename;
		}

		public static bool Delete(string filepath)
		{
			try
			{
				// Note: Delete will do nothing if the file doesn't exist.
				//		 It will throw if we don't have sufficent permissions,
				//		 or if the file is currently open for reading/writing.
				File.Delete(filepath);
			}
			catch (UnauthorizedAccessException e)
			{
				XDebug.LogWarning<string,UnauthorizedAccessException>("UnauthorizedAccessException trying to delete file: {0} error: {1}", filepath, e);
				return false;
			}
			catch (Exception e)
			{
				XDebug.LogWarning<string, Exception>("Failed to delete file with exception: {0} error: {1}", filepath, e);
				return false;
			}

			return true;
		}

		/// <summary>
		/// Writes the string as UTF8 bytes to the given filepath.
		/// Will create any directories that are necessary for the write to succeed.
		/// </summary>
		/// <param name="filepath">File path.</param>
		/// <param name="text">Text.</param>
		public static void WriteAllText(string filepath, string text)
		{
			WriteAllBytes(filepath, Encoding.UTF8.GetBytes(text));
		}

		/// <summary>
		/// Handles UnauthorizedAccess and Sharing/Locking violations.
		/// Do not use this method if you expect additional errors to be generated.
		/// Retries every 0ms until timeout occurs.
		/// 5 seconds default timeout.
		/// </summary>
		/// <returns><c>true</c>, if all bytes robust was written, <c>false</c> otherwise.</returns>
		/// <param name="filepath">Filepath.</param>
		/// <param name="text">Text.</param>
		public static bool WriteAllTextRobust(string filepath, string text)
		{
			return WriteAllTextRobust(filepath, text, System.TimeSpan.FromSeconds(5/* seconds */));
		}

		/// <summary>
		/// Handles UnauthorizedAccess and Sharing/Locking violations.
		/// Do not use this method if you expect additional errors to be generated.
		/// Will try to continue until timeout.
		/// Retries every 0ms until timeout occurs.
		/// </summary>
		/// <returns><c>true</c>, if all text robust was written, <c>false</c> otherwise.</returns>
		/// <param name="filepath">Filepath.</param>
		/// <param name="text">Text.</param>
		/// <param name="timeout">Timeout.</param>
		public static bool WriteAllTextRobust(string filepath, string text, System.TimeSpan timeout)
		{
			return WriteAllBytesRobust(filepath, Encoding.UTF8.GetBytes(text), timeout);
		}

		public static void WriteAllBytes(string filepath, byte[] data)
		{
			string directory = FileSystem.GetDirectoryFromFilePath(filepath);
			// Missing parent directories are created before the write. Writing to a bare filename
			// with no directory part would pass an empty directory here.
			FileSystem.VerifyDirectoryExists(directory);

			// Get the file attributes for the directory.
			FileAttributes attributes = File.GetAttributes(directory);
			// Make it writable if it's read-only.
			File.SetAttributes(directory, attributes & ~FileAttributes.ReadOnly);
			File.WriteAllBytes(filepath, data);
		}

		/// <summary>
		/// Handles UnauthorizedAccess and Sharing/Locking violations.
		/// Do not use this method if you expect additional errors to be generated.
		/// Retries every 0ms until timeout occurs.
		/// 5 seconds default timeout.
		/// </summary>
		/// <returns><c>true</c>, if all bytes robust was written, <c>false</c> otherwise.</returns>
		/// <param name="filepath">Filepath.</param>
		/// <param name="data">Data.</param>
		public static bool WriteAllBytesRobust(string filepath, byte[] data)
		{
			return WriteAllBytesRobust(filepath, data, System.TimeSpan.FromSeconds(5/* seconds */));
		}

		/// <summary>
		/// Handles UnauthorizedAccess and Sharing/Locking violations.
		/// Do not use this method if you expect additional errors to be generated.
		/// Will try to continue until timeout.
		/// Retries every 0ms until timeout occurs.
		/// </summary>
		/// <returns><c>true</c>, if all bytes robust was written, <c>false</c> otherwise.</returns>
		/// <param name="filepath">Filepath.</param>
		/// <param name="data">Data.</param>
		/// <param name="timeout">Timeout.</param>
		public static bool WriteAllBytesRobust(string filepath, byte[] data, System.TimeSpan timeout)
		{
			bool success = false;
			DateTime errTime = DateTime.UtcNow;
			while (!success)
			{
				try
				{
					WriteAllBytes(filepath, data);
					success = true;
				}
				catch (IOException e)
				{
					// Only sharing violations are retried, and only until the timeout measured
					// from the first attempt. Any other IOException is rethrown at once.
					bool stopRetrying = !HResultUtil.IsSharingViolation(e) || (DateTime.UtcNow > (errTime + timeout));

					// Sharing Violation, retry until timeout.
					if (!stopRetrying)
					{
						// Sharing Violation == File is locked by something else.
						Thread.Sleep(0);
					}
					else
					{
						// Timeout or a different error.
						throw;
					}
				}
				catch (UnauthorizedAccessException)
				{
					// Unauthorized access, don't retry.
					XDebug.Log("UnauthorizedAccessException trying to write: {0}", filepath);
					// Access-denied errors end the loop with a false result instead of throwing.
					break;
				}
			}

			return success;
		}

		/// <summary>
		/// Reads the all text if the file exists. Otherwise returns null.
		/// </summary>
		/// <returns>The all text.</returns>
		/// <param name="filepath">Filepath.</param>
		public static string ReadAllText(string filepath)
		{
			// File existence is checked first, and the catch covers a file deleted between the
			// check and the read. Other IO errors still throw.
			if (filepath == null || !FileExists(filepath))
			{
				return null;
			}

			try
			{
				return File.ReadAllText(filepath);
			}
			catch (FileNotFoundException)
			{
				return null;
			}
		}

		public static byte[] ReadAllBytes(string filepath)
		{
			if (filepath == null || !FileExists(filepath))
			{
				return null;
			}

			try
			{
				return File.ReadAllBytes(filepath);
			}
			catch (FileNotFoundException)
			{
				return null;
			}
		}

		public static string GetExecutableSettingsPath()
		{
			Assembly executingAssembly = Assembly.GetExecutingAssembly();
			XDebug.Verify(executingAssembly != null);

			return Path.GetDirectoryName(executingAssembly.Location);
		}

		/// <summary>
		/// Given a file path, search through all parent directories for a file or a folder with the given name.
		/// </summary>
		/// <param name="searchRoot">Search root. If searchRoot is a file, that file's directory will be the starting point.</param>
		/// <param name="relativePathToFind">Relative path to find. Example "a/b/c.txt"</param>
		/// <returns>Either the path to the file, the directory name with relativePath appended, or null if not found.</returns>
		public static string FindPathInParentDirectories(string searchRoot, string relativePathToFind)
		{
			// A file path as the search root starts the search from its containing directory.
			if (File.Exists(searchRoot))
			{
				searchRoot = Path.GetDirectoryName(searchRoot);
			}

			DirectoryInfo directoryInfo = new DirectoryInfo(searchRoot);

			while (directoryInfo != null && directoryInfo.Exists)
			{
				string fullSearchPath = Path.Combine(directoryInfo.FullName, relativePathToFind);

				if (File.Exists(fullSearchPath) || Directory.Exists(fullSearchPath))
				{
					return fullSearchPath;
				}

				// The search walks up to the filesystem root. Parent is null there, which ends the
				// loop.
				directoryInfo = directoryInfo.Parent;
			}

			return null;
		}

		/// <summary>
		/// Returns the directory and all subdirectories recursively
		/// </summary>
		/// <param name="rootDirectory">Root directory.</param>
		public static IEnumerable<DirectoryInfo> GetDirectoriesRecursively(string rootDirectory)
		{
			return GetDirectoriesRecursively(new DirectoryInfo(rootDirectory));
		}

		/// <summary>
		/// Returns the directory and all subdirectories recursively
		/// </summary>
		/// <param name="rootDirectory">Root directory.</param>
		public static IEnumerable<DirectoryInfo> GetDirectoriesRecursively(DirectoryInfo rootDirectory)
		{
			return GetDirectoriesRecursively(rootDirectory, new HashSet<DirectoryInfo>());
		}

		private static IEnumerable<DirectoryInfo> GetDirectoriesRecursively(DirectoryInfo rootDirectory, HashSet<DirectoryInfo> seen)
		{
			// The seen set guards against revisiting directories. Because DirectoryInfo uses
			// reference equality, it only catches repeated objects, not repeated paths.
			if (seen.Add(rootDirectory))
			{
				yield return rootDirectory;
				foreach (DirectoryInfo childDir in rootDirectory.GetDirectories())
				{
					foreach (DirectoryInfo childsDirectoryInfo in GetDirectoriesRecursively(childDir, seen))
					{
						yield return childsDirectoryInfo;
					}
				}
			}
		}
	}
}
