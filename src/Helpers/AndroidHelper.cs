/*
 * Wraps Android platform calls for file I/O, HTML text, screen orientation, time zone and sound
 * playback in static methods. The file methods work on Java.IO.File objects and go through
 * CreateNewFileIfNotExists, which creates missing parent directories before it creates the file.
 * Each sound call creates its own MediaPlayer and attaches MediaPlayer_Completion, which releases
 * that player when playback ends, so callers keep no reference to it.
 */
using System;
using System.IO;
using Android;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Media;
using Android.OS;
using Android.Support.V4.Content;
using Android.Text;
using Android.Util;
using Android.Views;
using MiniReader.Application;
using Java.IO;
using Debug = System.Diagnostics.Debug;
using Exception = System.Exception;
using File = Java.IO.File;
using IOException = Java.IO.IOException;
using Path = System.IO.Path;
using Thread = System.Threading.Thread;

namespace MiniReader.Helpers
{
	internal static class AndroidHelper
	{
		public static string StoragePath => Android.OS.Environment.ExternalStorageDirectory.AbsolutePath;
		
		public static bool IsUsing64BitArchitecture()
		{
			// IntPtr is 8 bytes in a 64-bit process and 4 in a 32-bit one, so the result reflects
			// the running process.
			return IntPtr.Size == 8;
		}
		
		public static ISpanned GetFormattedTextFromHtml(string html)
		{
			// API 24 added the options overload, and ModeLegacy keeps the block-element spacing of
			// the older overload. That older overload is obsolete, hence warning 618 is suppressed
			// around it.
			if ((int)Build.VERSION.SdkInt >= 24)
			{
				return Html.FromHtml(html, FromHtmlOptions.ModeLegacy);
			}
			else
			{
#pragma warning disable 618
				return Html.FromHtml(html);
#pragma warning restore 618
			}
		}
		
		public static ISpanned GetFormattedTextLink(string url, string label = null)
		{
			// A null or empty label falls back to the url, so the link shows the address itself;
			// both values go into the anchor unescaped.
			if (string.IsNullOrEmpty(label))
			{
				label = url;
			}

			var htmlString = $"<a href=\"{url}\">{label}</a>";
			return GetFormattedTextFromHtml(htmlString);
		}
		
		public static ScreenOrientation GetScreenOrientation(Activity activity)
		{
			var orientation = activity.WindowManager.DefaultDisplay.Rotation;
			var displayMetrics = new DisplayMetrics();
			activity.WindowManager.DefaultDisplay.GetMetrics(displayMetrics);
			
			// True when the natural orientation is portrait (taller at 0 or 180 degrees, wider at
			// 90 or 270), so rotation maps directly. For example, a phone at Rotation90 reporting
			// 1920x1080 returns Landscape.
			if (((int)orientation == (int)SurfaceOrientation.Rotation0 || 
			     (int)orientation == (int)SurfaceOrientation.Rotation180) && displayMetrics.HeightPixels > displayMetrics.WidthPixels || 
			    ((int)orientation == (int)SurfaceOrientation.Rotation90 || (int)orientation == (int)SurfaceOrientation.Rotation270) && displayMetrics.WidthPixels > displayMetrics.HeightPixels)
			{
				switch (orientation)
				{
					case SurfaceOrientation.Rotation0:
						return ScreenOrientation.Portrait;
                    
					case SurfaceOrientation.Rotation90:
						return ScreenOrientation.Landscape;
                    
					case SurfaceOrientation.Rotation180:
						return ScreenOrientation.ReversePortrait;
                    
					case SurfaceOrientation.Rotation270:
						return ScreenOrientation.ReverseLandscape;
                    
					default:
						return ScreenOrientation.Portrait;
				}
			}
			else
			{
				// The natural orientation is landscape, so each mapping shifts by 90 degrees. A
				// tablet at Rotation0 reporting 1280x800 returns Landscape, and at Rotation90
				// reporting 800x1280 it returns Portrait.
				switch (orientation)
				{
					case SurfaceOrientation.Rotation0:
						return ScreenOrientation.Landscape;
                    
					case SurfaceOrientation.Rotation90:
						return ScreenOrientation.Portrait;
                    
					case SurfaceOrientation.Rotation180:
						return ScreenOrientation.ReverseLandscape;
                    
					case SurfaceOrientation.Rotation270:
						return ScreenOrientation.ReversePortrait;
                    
					default:
						return ScreenOrientation.Landscape;
				}
			}
		}
		
		public static string GetCurrentDeviceTimezoneId()
		{
			var timeZone = TimeZoneInfo.Local;
			
			return timeZone.Id;
		}
		
		public static void PlaySound(Context context, int resourceId)
		{
			var mediaPlayer = MediaPlayer.Create(context, resourceId);
			mediaPlayer.Completion += MediaPlayer_Completion;
			mediaPlayer.Start();
		}
		
		/// <summary>
		/// Reuses one player and sleeps intervalMs on the calling thread between starts, so 3
		/// repetitions at 500 ms block for about 1000 ms.
		/// </summary>
		public static void RepeatSound(Context context, int resourceId, int repetitions, int intervalMs)
		{
			var mediaPlayer = MediaPlayer.Create(context, resourceId);

			for (var i = 0; i < repetitions; i++)
			{
				mediaPlayer.SeekTo(0); // Reset to start
				mediaPlayer.Start();

				// Only the final start gets the release handler, so the player stays usable
				// through the earlier repetitions. With zero repetitions no handler is attached.
				if (i == repetitions - 1)
				{
					mediaPlayer.Completion += MediaPlayer_Completion;
				}
				else
				{
					Thread.Sleep(intervalMs); // Wait for the specified interval before starting the next repetition
				}
			}
		}
        
		/// <summary>
		/// The sender is the finished MediaPlayer; after Release it must not be used again.
		/// </summary>
		private static void MediaPlayer_Completion(object sender, EventArgs e)
		{
			var mediaPlayer = (MediaPlayer)sender;
			mediaPlayer.Release();
		}

		public static void CreateDirectoryIfNotExists(string path)
		{
			using (var directory = new File(path))
			{
				if (!directory.Exists())
				{
					directory.Mkdirs();
				}
			}
		}
		
		public static void CreateFileIfNotExists(string path)
		{
			using (var file = new File(path))
			{
				CreateNewFileIfNotExists(file);
			}
		}

		public static void AppendAllText(string filePath, string text)
		{
			System.IO.File.AppendAllText(filePath, text);
		}
		
		public static string[] GetFileList(string path)
		{
			return Directory.GetFiles(path, "*", SearchOption.AllDirectories);
		}
		
		public static string GetAllText(string filePath)
		{
			return System.IO.File.ReadAllText(filePath);
		}

		/// <summary>
		/// Copies through Java streams in 1024-byte chunks. The target and its parent directories
		/// are created first, and FileOutputStream then overwrites the target from the start.
		/// </summary>
		public static void CopyFile(string sourcePath, string targetPath)
		{
			var sourceFile = new File(sourcePath);
			var targetFile = new File(targetPath);
			CreateNewFileIfNotExists(targetFile);
			InputStream s = new FileInputStream(sourceFile);
			try
			{
				OutputStream output = new FileOutputStream(targetFile);
				try
				{
					var data = new byte[1024];
					int length;
					// Java Read returns -1 at end of stream, which ends the loop; each write uses
					// only the bytes actually read.
					while ((length = s.Read(data)) > 0)
					{
						output.Write(data, 0, length);
					}
				}
				finally
				{
					output.Close();
				}
			}
			finally
			{
				s.Close();
			}
		}
        
		public static void DeleteFile(string path)
		{
			using (var file = new File(path))
			{
				file.Delete();
			}
		}
		
		private static void CreateParentDirectoryIfNotExists(File file)
		{
			if (!file.ParentFile.Exists())
				file.ParentFile.Mkdirs();
		}
        
		/// <summary>
		/// Parents come first because CreateNewFile fails when the parent directory is missing.
		/// </summary>
		private static void CreateNewFileIfNotExists(File file)
		{
			if (!file.Exists())
			{
				CreateParentDirectoryIfNotExists(file);
				file.CreateNewFile();
			}
		}
	}
}
