/*
 * Extracts a zip file into a directory: UnpackZipFile opens the file, UnpackZipFileStream walks
 * the entries with the Java ZipInputStream, and GetEntryTargetPath resolves each entry inside the
 * target directory. Directory entries are skipped, and each file entry's parent directories are
 * created as needed. Files already written before an exception stay on disk.
 */
using System;
using System.IO;
using Java.Util.Zip;
using MiniReader.Application;

namespace MiniReader.Helpers
{
	internal class ZipHelper
	{
		private const string TAG = nameof(ZipHelper);

		public static bool TryToUnpackZipFile(string sourceFilePath, string targetDirectoryPath)
		{
			try
			{
				UnpackZipFile(sourceFilePath, targetDirectoryPath);
				return true;
			}
			catch (IOException ex)
			{
				// Only I/O exceptions (.NET or Java) become false, including a rejected entry path; other
				// exceptions propagate to the caller.
				Logger.Warn(TAG, nameof(TryToUnpackZipFile), ex);
				return false;
			}
			catch (Java.IO.IOException ex)
			{
				Logger.Warn(TAG, nameof(TryToUnpackZipFile), ex);
				return false;
			}
		}
		
		private static void UnpackZipFile(string sourceFilePath, string targetDirectoryPath)
		{
			using (var input = new FileStream(sourceFilePath, FileMode.Open, FileAccess.Read))
			{
				UnpackZipFileStream(input, targetDirectoryPath);
			}
		}
		
		private static void UnpackZipFileStream(Stream contentStream, string targetDirectoryPath)
		{
			using (var zipInputStream = new ZipInputStream(contentStream))
			{
				ZipEntry zipEntry;
				while ((zipEntry = zipInputStream.NextEntry) != null)
				{
					if (!zipEntry.IsDirectory)
					{
						var targetPath = GetEntryTargetPath(targetDirectoryPath, zipEntry.Name);
						if (!Directory.Exists(targetPath))
						{
							Directory.CreateDirectory(Path.GetDirectoryName(targetPath));
						}

						// File.Create overwrites an existing file, so a repeated entry name keeps
						// the last copy.
						using (var outputStream = File.Create(targetPath))
						{
							int bytes;
							var buffer = new byte[1024];
							// Java Read returns -1 at the end of the current entry, not of the
							// archive.
							while ((bytes = zipInputStream.Read(buffer)) != -1)
							{
								outputStream.Write(buffer, 0, bytes);
							}
						}

						zipInputStream.CloseEntry();
					}
				}
			}
		}

		private static string GetEntryTargetPath(string targetDirectoryPath, string entryName)
		{
			var basePath = Path.GetFullPath(string.IsNullOrEmpty(targetDirectoryPath) ? "." : targetDirectoryPath);
			// The trailing separator keeps a base of "/data/out" from also accepting
			// "/data/output/x".
			var basePrefix = basePath.EndsWith(Path.DirectorySeparatorChar.ToString()) ? basePath : basePath + Path.DirectorySeparatorChar;
			var targetPath = Path.GetFullPath(Path.Combine(basePath, entryName));
			// For base "/data/out", entry "../x.txt" resolves to "/data/x.txt", fails this check
			// and throws, which TryToUnpackZipFile turns into false.
			if (!targetPath.StartsWith(basePrefix, StringComparison.Ordinal))
			{
				throw new IOException($"Zip entry '{entryName}' is outside of the target directory");
			}

			return targetPath;
		}
	}
}
