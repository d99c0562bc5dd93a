// Replacement of the maker's CoreDroid library: Tools, the helpers the app calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using AlertDialog = AndroidX.AppCompat.App.AlertDialog;

namespace CoreDroid
{
	public static class Tools
	{
		/// <summary>Writes a line to the debug log (formatted only when arguments are given).</summary>
		public static void WriteLine(string format, params object[] args)
		{
			Android.Host.AndroidHost.Log("CoreDroid", args == null || args.Length == 0 ? format : string.Format(format, args));
		}

		public static bool IsServiceRunning(Context context, Type type)
		{
			var manager = (ActivityManager)context.GetSystemService(Context.ActivityService);
			string name = Java.Lang.Class.FromType(type).Name;
			return manager.GetRunningServices(int.MaxValue).Any(s => s.Service.ClassName == name);
		}

		public static void Vibrate(Context context, long milliseconds)
		{
			var vibrator = (Vibrator)context.GetSystemService(Context.VibratorService);
			vibrator.Vibrate(VibrationEffect.CreateOneShot(milliseconds, VibrationEffect.DefaultAmplitude));
		}

		/// <summary>An alert dialog builder; <paramref name="cancelable"/>: whether the back key closes the dialog.</summary>
		public static AlertDialog.Builder CreateDialog(Context context, bool cancelable)
		{
			return new AlertDialog.Builder(context).SetCancelable(cancelable);
		}

		public static void ChangeDrawableColor(Drawable drawable, Color color)
		{
			switch (drawable)
			{
				case GradientDrawable shape:
					shape.SetColor(color);
					break;
				case ColorDrawable plain:
					plain.Color = color;
					break;
				default:
					drawable.SetColorFilter(color, PorterDuff.Mode.SrcAtop);
					break;
			}
		}

		/// <summary>Asks with OK and Cancel; true when OK is pressed, false when cancelled or closed otherwise.</summary>
		public static Task<bool> Confirm(Context context, string title, string message)
		{
			var result = new TaskCompletionSource<bool>();
			var dialog = CreateDialog(context, true)
				.SetTitle(title)
				.SetMessage(message)
				.SetPositiveButton(Android.Resource.String.Ok, (s, e) => result.TrySetResult(true))
				.SetNegativeButton(Android.Resource.String.Cancel, (s, e) => result.TrySetResult(false))
				.Create();
			dialog.DismissEvent += (s, e) => result.TrySetResult(false);
			dialog.Show();
			return result.Task;
		}

		public static Task<bool> Confirm(Context context, int titleId, int messageId)
		{
			return Confirm(context, context.GetString(titleId), context.GetString(messageId));
		}

		/// <summary>Shows a message with an OK button, on the main thread.</summary>
		public static void ShowMessage(Context context, string title, string message)
		{
			Action show = () => CreateDialog(context, true)
				.SetTitle(title)
				.SetMessage(message)
				.SetPositiveButton(Android.Resource.String.Ok, (s, e) => { })
				.Show();
			if (Looper.MyLooper() == Looper.MainLooper)
			{
				show();
			}
			else
			{
				new Handler(Looper.MainLooper).Post(show);
			}
		}

		/// <summary>A copy scaled to <paramref name="height"/>, keeping the aspect ratio.</summary>
		public static Bitmap CreateThumbnail(Bitmap bitmap, int height)
		{
			int width = Math.Max(1, (int)Math.Round((double)bitmap.Width * height / bitmap.Height));
			return Bitmap.CreateScaledBitmap(bitmap, width, height, true);
		}

		/// <summary>One CSV line; values holding the delimiter, quotes or line breaks are quoted.</summary>
		public static string CreateDelimiteredString(string[] values, char delimiter)
		{
			var special = new[] { delimiter, '"', '\r', '\n' };
			return string.Join(delimiter, values.Select(v =>
			{
				v ??= "";
				return v.IndexOfAny(special) < 0 ? v : "\"" + v.Replace("\"", "\"\"") + "\"";
			}));
		}

		/// <summary>The fields of one CSV line (RFC 4180: quoted fields may hold commas and doubled quotes).</summary>
		public static string[] ParseCsv(string line)
		{
			var fields = new List<string>();
			if (string.IsNullOrEmpty(line))
			{
				return fields.ToArray();
			}
			var field = new StringBuilder();
			bool quoted = false;
			for (int i = 0; i < line.Length; i++)
			{
				char c = line[i];
				if (quoted)
				{
					if (c != '"')
					{
						field.Append(c);
					}
					else if (i + 1 < line.Length && line[i + 1] == '"')
					{
						field.Append('"');
						i++;
					}
					else
					{
						quoted = false;
					}
				}
				else if (c == '"' && field.Length == 0)
				{
					quoted = true;
				}
				else if (c == ',')
				{
					fields.Add(field.ToString());
					field.Clear();
				}
				else
				{
					field.Append(c);
				}
			}
			fields.Add(field.ToString());
			return fields.ToArray();
		}

		public static string GetVersionName(Context context)
		{
			return context.PackageManager.GetPackageInfo(context.PackageName, 0).VersionName;
		}

		public static int GetBuildVersion(Context context)
		{
			return context.PackageManager.GetPackageInfo(context.PackageName, 0).VersionCode;
		}

		/// <summary>The hardware addresses of the network interfaces (loopback, tunnels and empty addresses left out).</summary>
		public static List<PhysicalAddress> GetPhysicalAddresses()
		{
			return NetworkInterface.GetAllNetworkInterfaces()
				.Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback && n.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
				.Select(n => n.GetPhysicalAddress())
				.Where(a => a.GetAddressBytes().Any(b => b != 0))
				.ToList();
		}

		public static string GetPhysicalAddressToString(PhysicalAddress address, string separator)
		{
			return string.Join(separator, address.GetAddressBytes().Select(b => b.ToString("X2")));
		}

		public static int dpToPx(int dp, Context context)
		{
			return (int)Math.Round(dp * context.Resources.DisplayMetrics.Density);
		}
	}
}
