// Replacement of the maker's CoreDroid library: Log shows messages as toasts and keeps them in log files.
using System;
using System.IO;
using System.IO.Compression;
using Android.OS;
using Android.Widget;

namespace CoreDroid
{
	public static class Log
	{
		static readonly object gate = new object();

		static string FilesDirectory => Android.App.Application.Context.GetExternalFilesDir(null).AbsolutePath;
		static string LogDirectory => Path.Combine(FilesDirectory, "log");

		public static void Message(string message)
		{
			ShowToast(message);
			Write(message);
		}

		public static void Message(Exception exception)
		{
			ShowToast(exception?.Message);
			Write(exception?.ToString());
		}

		/// <summary>Packs every log file into one zip under the files directory and returns its path.</summary>
		public static string GetPackedLogFiles()
		{
			lock (gate)
			{
				Directory.CreateDirectory(LogDirectory);
				string zip = Path.Combine(FilesDirectory, "log.zip");
				File.Delete(zip);
				using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
				{
					foreach (string file in Directory.GetFiles(LogDirectory))
					{
						archive.CreateEntryFromFile(file, Path.GetFileName(file));
					}
				}
				return zip;
			}
		}

		static void ShowToast(string text)
		{
			var context = Android.App.Application.Context;
			Action show = () => Toast.MakeText(context, text, ToastLength.Long).Show();
			if (Looper.MyLooper() == Looper.MainLooper)
			{
				show();
			}
			else
			{
				new Handler(Looper.MainLooper).Post(show);
			}
		}

		static void Write(string text)
		{
			DateTime now = DateTime.Now;
			string line = now.ToString("yyyy/MM/dd HH:mm:ss.fff ") + text;
			try
			{
				lock (gate)
				{
					Directory.CreateDirectory(LogDirectory);
					File.AppendAllText(Path.Combine(LogDirectory, now.ToString("yyyyMMdd") + ".log"), line + System.Environment.NewLine);
				}
			}
			catch (Exception e)
			{
				// The logger is called from catch blocks: it must not throw itself.
				Console.Error.WriteLine(line + " (not logged: " + e.Message + ")");
			}
		}
	}
}
