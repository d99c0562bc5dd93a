// Stand-in of Android.App: activities, services, notifications, pending intents, app ops.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.Host;
using Android.OS;
using Android.Views;

namespace Android.App
{
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class ActivityAttribute : Attribute
	{
		public bool MainLauncher { get; set; }
		public string Label { get; set; }
		public string Theme { get; set; }
		public string Name { get; set; }
		public ConfigChanges ConfigurationChanges { get; set; }
	}

	[AttributeUsage(AttributeTargets.Class)]
	public sealed class ServiceAttribute : Attribute
	{
		public string Name { get; set; }
		public bool IsolatedProcess { get; set; }
		public bool Exported { get; set; }
	}

	public enum Result
	{
		Canceled = 0,
		Ok = -1,
	}

	public class Application : ContextWrapper
	{
		public static Context Context => AndroidHost.Application;
	}

	public class Activity : ContextWrapper
	{
		LayoutInflater inflater;
		string title;

		public Activity()
		{
			Window = new Window(this);
		}

		public Intent Intent { get; set; }
		public Window Window { get; }
		public bool IsFinishing { get; internal set; }
		public bool IsDestroyed { get; internal set; }
		public int ThemeResId { get; private set; }

		/// <summary>The options menu once created, for the launcher.</summary>
		public IMenu OptionsMenu { get; private set; }

		public LayoutInflater LayoutInflater => inflater ??= CreateLayoutInflater();
		public MenuInflater MenuInflater => new MenuInflater(this);

		internal virtual LayoutInflater CreateLayoutInflater() => new LayoutInflater(this);

		public string Title
		{
			get => title ?? Label();
			set
			{
				title = value;
				OnTitleChanged(value);
			}
		}

		string Label()
		{
			var attr = (ActivityAttribute)GetType().GetCustomAttributes(typeof(ActivityAttribute), true).FirstOrDefault();
			return attr?.Label == null ? null : ResourceTable.Resolve(attr.Label) as string;
		}

		protected virtual void OnTitleChanged(string title) { }

		public void SetTitle(int titleId) => Title = GetString(titleId);
		/// <summary>
		/// This stub only records the id, while Android applies the theme to the activity.
		/// </summary>
		public virtual void SetTheme(int resid) => ThemeResId = resid;

		public void SetContentView(int layoutResID)
		{
			Window.DecorView.RemoveAllViews();
			LayoutInflater.Inflate(layoutResID, Window.DecorView, true);
			OnContentChanged();
		}

		public void SetContentView(View view)
		{
			Window.DecorView.RemoveAllViews();
			Window.DecorView.AddView(view);
			OnContentChanged();
		}

		public virtual void OnContentChanged() { }

		public View FindViewById(int id) => Window.DecorView.FindViewById(id);
		public T FindViewById<T>(int id) where T : View => Window.DecorView.FindViewById<T>(id);

		public void RunOnUiThread(Action action)
		{
			if (Looper.MainLooper.IsCurrentThread) action();
			else new Handler(Looper.MainLooper).Post(action);
		}

		public void Finish() => AndroidHost.FinishActivity(this);

		public override void StartActivity(Intent intent) => AndroidHost.StartActivity(this, intent, -1, null);
		public void StartActivityForResult(Intent intent, int requestCode) => AndroidHost.StartActivity(this, intent, requestCode, null);

		internal void CreateOptionsMenu()
		{
			var menu = new Menu();
			if (OnCreateOptionsMenu(menu)) OnPrepareOptionsMenu(menu);
			OptionsMenu = menu;
		}

		protected virtual void OnCreate(Bundle savedInstanceState) { }
		protected virtual void OnRestart() { }
		protected virtual void OnStart() { }
		protected virtual void OnResume() { }
		protected virtual void OnPause() { }
		protected virtual void OnStop() { }
		protected virtual void OnDestroy() { }
		protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent data) { }

		public virtual void OnBackPressed() => Finish();
		public virtual bool OnCreateOptionsMenu(IMenu menu) => true;
		public virtual bool OnPrepareOptionsMenu(IMenu menu) => true;
		public virtual bool OnOptionsItemSelected(IMenuItem item) => false;
		public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, [Android.Runtime.GeneratedEnum] Permission[] grantResults) { }
		public virtual void OnConfigurationChanged(Configuration newConfig) { }

		// Lifecycle steps the host runs; subclasses in the libraries hook their fragments in here.
		internal virtual void PerformCreate(Bundle state) => OnCreate(state);
		internal virtual void PerformStart() => OnStart();
		internal void PerformRestart() => OnRestart();
		internal virtual void PerformResume() => OnResume();
		internal virtual void PerformPause() => OnPause();
		internal virtual void PerformStop() => OnStop();
		internal virtual void PerformDestroy() => OnDestroy();
		internal void PerformActivityResult(int requestCode, Result resultCode, Intent data) => OnActivityResult(requestCode, resultCode, data);
	}

	public enum StartCommandResult
	{
		Sticky = 1,
	}

	[Flags]
	public enum StartCommandFlags
	{
	}

	public abstract class Service : ContextWrapper
	{
		public virtual void OnCreate() { }
		public virtual StartCommandResult OnStartCommand(Intent intent, [Android.Runtime.GeneratedEnum] StartCommandFlags flags, int startId) => StartCommandResult.Sticky;
		public abstract IBinder OnBind(Intent intent);
		public virtual bool OnUnbind(Intent intent) => false;
		public virtual void OnDestroy() { }

		/// <summary>Id of the notification shown while the service runs in the foreground, or 0.</summary>
		public int ForegroundId { get; private set; }

		public void StartForeground(int id, Notification notification)
		{
			ForegroundId = id;
			NotificationManager.Instance.Notify(id, notification);
		}

		public void StopForeground(bool removeNotification)
		{
			if (removeNotification && ForegroundId != 0) NotificationManager.Instance.Cancel(ForegroundId);
			ForegroundId = 0;
		}
	}

	public class ActivityManager : Java.Lang.Object
	{
		public class RunningServiceInfo : Java.Lang.Object
		{
			public ComponentName Service { get; internal set; }
			public bool Foreground { get; internal set; }
		}

		public IList<RunningServiceInfo> GetRunningServices(int maxNum) => AndroidHost.RunningServices
			.Take(maxNum)
			.Select(s => new RunningServiceInfo { Service = new Intent(s, s.GetType()).Component, Foreground = s.ForegroundId != 0 })
			.ToList();
	}

	public enum NotificationImportance
	{
		Low = 2,
		Default = 3,
		High = 4,
	}

	public enum NotificationPriority
	{
		Low = -1,
		Default = 0,
		High = 1,
	}

	public class NotificationChannel : Java.Lang.Object
	{
		public NotificationChannel(string id, string name, NotificationImportance importance)
		{
			Id = id;
			Name = name;
			Importance = importance;
		}

		public string Id { get; }
		public string Name { get; }
		public NotificationImportance Importance { get; }
		public string Description { get; set; }
	}

	public class Notification : Java.Lang.Object
	{
		public sealed class Action : Java.Lang.Object
		{
			public Action(int icon, string title, PendingIntent intent)
			{
				Icon = icon;
				Title = title;
				ActionIntent = intent;
			}

			public int Icon { get; }
			public string Title { get; }
			public PendingIntent ActionIntent { get; }
		}

		public string ChannelId { get; internal set; }
		public int SmallIcon { get; internal set; }
		public string Title { get; internal set; }
		public string Text { get; internal set; }
		public int Priority { get; internal set; }
		public bool AutoCancel { get; internal set; }
		public PendingIntent ContentIntent { get; internal set; }
		public IList<Action> Actions { get; } = new List<Action>();

		public override string ToString() => $"{Title}: {Text}" + string.Concat(Actions.Select(a => " [" + a.Title + "]"));
	}

	/// <summary>The status bar: posted notifications by id.</summary>
	public class NotificationManager : Java.Lang.Object
	{
		public static readonly NotificationManager Instance = new NotificationManager();

		readonly Dictionary<int, Notification> posted = new Dictionary<int, Notification>();
		readonly Dictionary<string, NotificationChannel> channels = new Dictionary<string, NotificationChannel>();

		public IReadOnlyDictionary<int, Notification> Posted { get { lock (posted) return new Dictionary<int, Notification>(posted); } }

		public void CreateNotificationChannel(NotificationChannel channel) { lock (posted) channels[channel.Id] = channel; }

		public void Notify(int id, Notification notification)
		{
			lock (posted)
			{
				// A notification with a null channel id is posted here, while on Android 8 and
				// later an app targeting that level has it dropped, as with an unknown channel.
				if (notification.ChannelId != null && !channels.ContainsKey(notification.ChannelId))
				{
					AndroidHost.Log("notification", "No Channel found for channel " + notification.ChannelId);
					return;
				}
				posted[id] = notification;
			}
		}

		public void Cancel(int id) { lock (posted) posted.Remove(id); }
		public void CancelAll() { lock (posted) posted.Clear(); }
	}

	[Flags]
	public enum PendingIntentFlags
	{
		UpdateCurrent = 0x08000000,
		Immutable = 0x04000000,
		Mutable = 0x02000000,
	}

	public class PendingIntent : Java.Lang.Object
	{
		enum Kind { Activity, Service, Broadcast }

		readonly Kind kind;
		readonly Context context;

		PendingIntent(Kind kind, Context context, Intent intent)
		{
			this.kind = kind;
			this.context = context;
			Intent = new Intent(intent);
		}

		public Intent Intent { get; }

		/// <summary>
		/// The request code and flags are ignored, and each call makes a new PendingIntent. On
		/// Android, equal intents with the same request code share one, UpdateCurrent replaces its
		/// extras, and from Android 12 a missing Immutable or Mutable flag throws.
		/// </summary>
		public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags) => new PendingIntent(Kind.Activity, context, intent);
		public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, int flags) => new PendingIntent(Kind.Activity, context, intent);
		public static PendingIntent GetService(Context context, int requestCode, Intent intent, PendingIntentFlags flags) => new PendingIntent(Kind.Service, context, intent);
		public static PendingIntent GetBroadcast(Context context, int requestCode, Intent intent, PendingIntentFlags flags) => new PendingIntent(Kind.Broadcast, context, intent);
		public static PendingIntent GetBroadcast(Context context, int requestCode, Intent intent, int flags) => new PendingIntent(Kind.Broadcast, context, intent);

		/// <summary>Performs the operation, with extras filled in by the sender.</summary>
		public void Send(Intent fillIn = null)
		{
			var intent = new Intent(Intent);
			if (fillIn?.Extras != null) intent.PutExtras(fillIn.Extras);
			switch (kind)
			{
				case Kind.Activity:
					context.StartActivity(intent);
					break;
				case Kind.Service:
					context.StartService(intent);
					break;
				default:
					context.SendBroadcast(intent);
					break;
			}
		}
	}

	public enum AppOpsManagerMode
	{
		Allowed = 0,
		Ignored = 1,
		Errored = 2,
		Default = 3,
	}

	/// <summary>App ops; the stand-in device lets this app be the mock location app.</summary>
	public class AppOpsManager : Java.Lang.Object
	{
		/// <summary>
		/// The op and uid are ignored: the own package is always Allowed and any other package
		/// Errored, while Android looks up the mode set for that op and uid.
		/// </summary>
		public AppOpsManagerMode CheckOp(string op, int uid, string packageName) => packageName == AndroidHost.PackageName ? AppOpsManagerMode.Allowed : AppOpsManagerMode.Errored;
	}
}
