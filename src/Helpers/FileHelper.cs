// Facade to File with stable simplified API.

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace MiniReader.Helpers
{
	internal static class FileHelper
	{
		public static void CreateDirectoryIfNotExists(string path)
		{
			if (!Directory.Exists(path))
			{
				Directory.CreateDirectory(path);
			}
		}

		public static void ClearDirectoryIfExists(string path)
		{
			// Deletes recursively, then recreates the directory, so it exists and is empty
			// afterwards even if it was absent before.
			DeleteDirectoryIfExists(path);
			Directory.CreateDirectory(path);
		}

		public static void DeleteDirectoryIfExists(string path)
		{
			if (Directory.Exists(path))
			{
				Directory.Delete(path, true);
			}
		}

		public static List<string> GetAllFilesInDirectory(string directoryPath)
		{
			if (Directory.Exists(directoryPath))
			{
				// Lists only the top level, as full paths; a missing directory gives an empty
				// list.
				var fileInfos = Directory.EnumerateFiles(directoryPath);
				return fileInfos.ToList();
			}

			return new List<string>();
		}

		public static byte[] ReadAllBytesIfFileExists(string filePath)
		{
			try
			{
				// Both a missing file and any read exception give null, so callers cannot tell
				// them apart.
				return File.Exists(filePath) ? File.ReadAllBytes(filePath) : null;
			}
			catch (Exception)
			{
				return null;
			}
		}

		public static string ReadAllTextIfFileExists(string filePath)
		{
			try
			{
				return File.Exists(filePath) ? File.ReadAllText(filePath) : null;
			}
			catch (Exception)
			{
				return null;
			}
		}

		public static bool TryToWriteFile(string filePath, string content)
		{
			// Encoding.UTF8.GetBytes writes no byte-order mark.
			return TryToWriteFile(filePath, Encoding.UTF8.GetBytes(content));
		}

		public static bool TryToWriteFile(string filePath, byte[] content)
		{
			try
			{
				CreateDirectoryIfNotExists(Path.GetDirectoryName(filePath));
				File.WriteAllBytes(filePath, content);
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		public static bool TryToCopyFile(string sourcePath, string targetPath)
		{
			try
			{
				// File.Copy and File.Move throw when the target exists, so an existing target is
				// deleted first, even if the later step fails.
				DeleteFileIfExists(targetPath);
				CreateDirectoryIfNotExists(Path.GetDirectoryName(targetPath));
				File.Copy(sourcePath, targetPath);
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

        public static bool TryToMoveFile(string sourcePath, string targetPath)
        {
            try
            {
	            DeleteFileIfExists(targetPath);
                CreateDirectoryIfNotExists(Path.GetDirectoryName(targetPath));
                File.Move(sourcePath, targetPath);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

		public static void DeleteFileIfExists(string path)
		{
			if (File.Exists(path))
			{
				File.Delete(path);
			}
		}
	}
}
