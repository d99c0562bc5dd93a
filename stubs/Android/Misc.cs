// Stand-in of small platform parts: NotificationCompat.Builder, Xamarin.Essentials.Platform, MediaStore and Settings.Secure of the stand-in device.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using Android.App;
using Android.Content;
using Android.Host;
using Android.OS;

namespace AndroidX.Core.App
{
	public static class NotificationCompat
	{
		public class Builder : Java.Lang.Object
		{
			readonly string channelId;
			int smallIcon;
			string title;
			string text;
			int priority;
			bool autoCancel;
			PendingIntent contentIntent;
			readonly List<Notification.Action> actions = new List<Notification.Action>();

			/// <summary>
			/// The context is not kept here, whereas the AndroidX builder stores it.
			/// </summary>
			public Builder(Context context, string channelId) { this.channelId = channelId; }

			/// <summary>The large icon given (the notification model keeps no picture).</summary>
			public Android.Graphics.Bitmap LargeIcon { get; private set; }

			public Builder SetSmallIcon(int icon) { smallIcon = icon; return this; }
			public Builder SetLargeIcon(Android.Graphics.Bitmap icon) { LargeIcon = icon; return this; }
			public Builder SetContentTitle(string title) { this.title = title; return this; }
			public Builder SetContentText(string text) { this.text = text; return this; }
			public Builder SetPriority(int priority) { this.priority = priority; return this; }
			public Builder SetContentIntent(PendingIntent intent) { contentIntent = intent; return this; }
			public Builder SetAutoCancel(bool autoCancel) { this.autoCancel = autoCancel; return this; }

			public Builder AddAction(int icon, string title, PendingIntent intent)
			{
				actions.Add(new Notification.Action(icon, title, intent));
				return this;
			}

			public Notification Build()
			{
				var notification = new Notification
				{
					ChannelId = channelId,
					SmallIcon = smallIcon,
					Title = title,
					Text = text,
					Priority = priority,
					AutoCancel = autoCancel,
					ContentIntent = contentIntent,
				};
				foreach (var action in actions) notification.Actions.Add(action);
				return notification;
			}
		}
	}
}

namespace Xamarin.Essentials
{
	/// <summary>The Android part of Xamarin.Essentials: it keeps the activity; no Essentials permission request is ever pending here.</summary>
	public static class Platform
	{
		public static Activity CurrentActivity { get; private set; }

		public static void Init(Activity activity, Bundle bundle) => CurrentActivity = activity;

		public static void OnRequestPermissionsResult(int requestCode, string[] permissions, Android.Content.PM.Permission[] grantResults) { }
	}
}

namespace Android.Provider
{
	public static class MediaStore
	{
		public const string ActionImageCapture = "android.media.action.IMAGE_CAPTURE";
		public const string ExtraOutput = "output";
	}

	public static class Settings
	{
		/// <summary>The secure settings of the stand-in device.</summary>
		public static class Secure
		{
			public const string AndroidId = "android_id";

			static readonly object gate = new object();

			/// <summary>
			/// The resolver is ignored and any other name gives null, whereas on a device every
			/// value comes from the settings provider through the resolver.
			/// </summary>
			public static string GetString(ContentResolver resolver, string name) => name switch
			{
				"bluetooth_name" => System.Environment.GetEnvironmentVariable("QZDROID_PHONE_NAME") ?? "Android phone",
				AndroidId => DeviceId(),
				_ => null,
			};

			// 64 random bits in hex, made once per data directory and kept there.
			static string DeviceId()
			{
				string file = Path.Combine(AndroidHost.DataDirectory, "android_id");
				lock (gate)
				{
					if (!File.Exists(file)) File.WriteAllText(file, Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant());
					return File.ReadAllText(file).Trim();
				}
			}
		}
	}
}
