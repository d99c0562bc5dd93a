// Stand-in of small Java and Android value types: java.io.File, java.util.UUID and Locale, android.net.Uri, the vibrator.
using System;
using System.Globalization;
using System.IO;

namespace Java.IO
{
	public class File : Java.Lang.Object
	{
		public File(string path) { Path = path; }
		public File(File dir, string name) : this(System.IO.Path.Combine(dir.Path, name)) { }

		public string Path { get; }
		public string AbsolutePath => System.IO.Path.GetFullPath(Path);

		/// <summary>
		/// Unlike Java, a prefix shorter than three characters is not rejected, and a missing
		/// directory is created here instead of causing an IOException.
		/// </summary>
		public static File CreateTempFile(string prefix, string suffix, File directory)
		{
			string dir = directory?.Path ?? System.IO.Path.GetTempPath();
			Directory.CreateDirectory(dir);
			var random = new Random();
			while (true)
			{
				string path = System.IO.Path.Combine(dir, prefix + (long)(random.NextDouble() * long.MaxValue) + (suffix ?? ".tmp"));
				try
				{
					using (new FileStream(path, FileMode.CreateNew)) { }
					return new File(path);
				}
				catch (IOException) when (System.IO.File.Exists(path))
				{
				}
			}
		}

		public override string ToString() => Path;
	}

	public class IOException : Java.Lang.Exception
	{
		public IOException(string message) : base(message) { }
	}
}

namespace Java.Util
{
	public sealed class UUID : Java.Lang.Object
	{
		readonly Guid value;

		UUID(Guid value) { this.value = value; }

		public static UUID RandomUUID() => new UUID(Guid.NewGuid());
		public static UUID FromString(string name) => new UUID(Guid.Parse(name));
		public override string ToString() => value.ToString("D");
	}

	public sealed class Locale : Java.Lang.Object
	{
		public Locale(string language) { Language = language; }

		public string Language { get; }

		/// <summary>From the LANG of the environment (ja_JP.UTF-8 gives "ja"); "en" when it names none.</summary>
		public static Locale Default { get; set; } = new Locale(FromEnvironment());

		static string FromEnvironment()
		{
			string lang = System.Environment.GetEnvironmentVariable("LC_ALL") ?? System.Environment.GetEnvironmentVariable("LANG") ?? "";
			lang = lang.Split('_', '.', '-')[0].ToLowerInvariant();
			return lang.Length == 2 ? lang : "en";
		}

		public override string ToString() => Language;
	}
}

namespace Android.Net
{
	public sealed class Uri : Java.Lang.Object, Android.OS.IParcelable
	{
		readonly string value;

		Uri(string value) { this.value = value; }

		public static Uri Parse(string uriString) => new Uri(uriString);
		public override string ToString() => value;
		public override bool Equals(object obj) => obj is Uri u && u.value == value;
		public override int GetHashCode() => value.GetHashCode();
	}
}

namespace Android.OS
{
	/// <summary>The vibrator motor: the stand-in records the last vibration.</summary>
	public class Vibrator : Java.Lang.Object
	{
		public long LastMillis { get; private set; }
		public int Count { get; private set; }
		public bool HasVibrator => true;

		public void Vibrate(long milliseconds)
		{
			LastMillis = milliseconds;
			Count++;
		}

		public void Vibrate(VibrationEffect effect) => Vibrate(effect.Millis);
	}

	public sealed class VibrationEffect : Java.Lang.Object
	{
		public const int DefaultAmplitude = -1;

		VibrationEffect(long millis) { Millis = millis; }

		internal long Millis { get; }
		/// <summary>
		/// The amplitude is ignored and nothing is checked, whereas Android throws
		/// IllegalArgumentException for a non-positive duration or for an amplitude outside 1 to
		/// 255 other than DefaultAmplitude.
		/// </summary>
		public static VibrationEffect CreateOneShot(long milliseconds, int amplitude) => new VibrationEffect(milliseconds);
	}
}
