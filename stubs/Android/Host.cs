// Stand-in of the Android system's part for the one app process: the main looper thread, the activity
// stack, services, broadcasts, permissions, implicit intents and toasts. The launcher and the tests
// drive the app through it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.OS;
using AndroidX.Fragment.App;

namespace Android.Host
{
	/// <summary>An intent that no activity of the app handles, given to the "other app" (browser, mail, camera).</summary>
	public sealed class StartedIntent
	{
		public Intent Intent { get; internal set; }
		public int RequestCode { get; internal set; }
		internal Activity Activity;
		internal Fragment Fragment;
		public bool Answered { get; internal set; }
		public override string ToString() => Intent.ToString() + (RequestCode >= 0 ? " (for result " + RequestCode + ")" : "");
	}

	public static class AndroidHost
	{
		static readonly object gate = new object();
		static readonly List<Activity> activities = new List<Activity>();
		static readonly Dictionary<Type, Service> services = new Dictionary<Type, Service>();
		static readonly List<(Context context, BroadcastReceiver receiver, IntentFilter filter)> receivers = new List<(Context, BroadcastReceiver, IntentFilter)>();
		static readonly HashSet<string> granted = new HashSet<string>();
		static readonly Dictionary<string, Java.Lang.Object> systemServices = new Dictionary<string, Java.Lang.Object>();
		static int startId;

		public static string DataDirectory { get; private set; }
		public static string PackageName { get; private set; }
		public static XDocument Manifest { get; private set; }
		public static Resources Resources { get; } = new Resources();
		public static PackageManager PackageManager { get; } = new PackageManager();
		public static ContentResolver ContentResolver { get; } = new ContentResolver();
		public static Application Application { get; private set; }
		public static Context BaseContext { get; } = new ContextImpl();

		public static List<string> Toasts { get; } = new List<string>();
		public static List<StartedIntent> StartedIntents { get; } = new List<StartedIntent>();
		public static List<Exception> Crashes { get; } = new List<Exception>();

		public static IReadOnlyList<Activity> Activities { get { lock (gate) return activities.ToList(); } }
		public static Activity CurrentActivity { get { lock (gate) return activities.LastOrDefault(); } }
		public static IReadOnlyList<Service> RunningServices { get { lock (gate) return services.Values.ToList(); } }

		/// <summary>Boots the process: data directory, manifest, the main looper on its own thread.</summary>
		public static void Start(string dataDirectory)
		{
			DataDirectory = Path.GetFullPath(dataDirectory);
			System.IO.Directory.CreateDirectory(DataDirectory);
			Manifest = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "Properties", "AndroidManifest.xml"));
			PackageName = (string)Manifest.Root.Attribute("package");
			System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
			if (Looper.MainLooper == null)
			{
				Looper.UncaughtException += (s, e) =>
				{
					lock (gate) Crashes.Add(e);
					Log("AndroidRuntime", "FATAL EXCEPTION: main " + e);
				};
				using var ready = new ManualResetEventSlim();
				var thread = new Thread(() =>
				{
					Looper.PrepareMainLooper();
					ready.Set();
					Looper.Loop();
				}) { IsBackground = true, Name = "main" };
				thread.Start();
				ready.Wait();
			}
			Application = new Application();
			Application.Attach(BaseContext);
		}

		/// <summary>The system log (logcat), written to standard error.</summary>
		public static void Log(string tag, string message)
		{
			Console.Error.WriteLine(tag + ": " + message);
		}

		public static Java.IO.File Directory(string relative)
		{
			string path = Path.Combine(DataDirectory, relative);
			System.IO.Directory.CreateDirectory(path);
			return new Java.IO.File(path);
		}

		/// <summary>Starts the activity that the manifest launches (the one marked MainLauncher) and waits until it has settled.</summary>
		public static Activity Launch(Assembly app)
		{
			var type = app.GetTypes().First(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
			// The intent carries only ACTION_MAIN; a launcher's intent also has the LAUNCHER
			// category and the new-task flag.
			Run(() => StartActivity(BaseContext, new Intent(BaseContext, type).SetAction(Intent.ActionMain), -1, null));
			WaitIdle();
			return CurrentActivity;
		}

		public static void Post(Action action) => new Handler(Looper.MainLooper).Post(action);

		/// <summary>Runs the action on the main thread and waits for it; its exception is thrown here.</summary>
		public static void Run(Action action) => Run<object>(() => { action(); return null; });

		public static T Run<T>(Func<T> func)
		{
			if (Looper.MainLooper.IsCurrentThread) return func();
			T result = default;
			Exception error = null;
			using var done = new ManualResetEventSlim();
			Post(() =>
			{
				try { result = func(); }
				catch (Exception e) { error = e; }
				finally { done.Set(); }
			});
			done.Wait();
			if (error != null) throw new TargetInvocationException(error.Message, error);
			return result;
		}

		/// <summary>Waits until the main looper has nothing due for <paramref name="settleMillis"/>.</summary>
		public static bool WaitIdle(int timeoutMillis = 10000, int settleMillis = 100)
		{
			var end = DateTime.UtcNow.AddMilliseconds(timeoutMillis);
			var idleSince = DateTime.MaxValue;
			while (DateTime.UtcNow < end)
			{
				if (Looper.MainLooper.IsIdle)
				{
					if (idleSince == DateTime.MaxValue) idleSince = DateTime.UtcNow;
					if ((DateTime.UtcNow - idleSince).TotalMilliseconds >= settleMillis) return true;
				}
				else
				{
					idleSince = DateTime.MaxValue;
				}
				Thread.Sleep(10);
			}
			return false;
		}

		/// <summary>Ends every activity and service, as when the process is killed; the looper stays for the next launch.</summary>
		public static void Stop()
		{
			Run(() =>
			{
				// Each activity is stopped and destroyed with its callbacks here, while a killed
				// Android process runs no callbacks at all.
				foreach (var activity in Activities.AsEnumerable().Reverse()) Destroy(activity);
				foreach (var service in RunningServices) StopService(new Intent(service, service.GetType()));
			});
			WaitIdle();
			lock (gate)
			{
				receivers.Clear();
				Toasts.Clear();
				StartedIntents.Clear();
				Dialogs.Clear();
			}
			NotificationManager.Instance.CancelAll();
		}

		public static void ShowToast(string text)
		{
			lock (gate) Toasts.Add(text);
			Log("Toast", text);
		}

		#region system services

		public static Java.Lang.Object GetSystemService(Context context, string name)
		{
			if (name == Context.LayoutInflaterService) return Views.LayoutInflater.From(context);
			lock (gate)
			{
				if (!systemServices.TryGetValue(name, out var service))
				{
					systemServices[name] = service = CreateSystemService(name);
				}
				return service;
			}
		}

		static Java.Lang.Object CreateSystemService(string name) => name switch
		{
			Context.NotificationService => NotificationManager.Instance,
			Context.ActivityService => new ActivityManager(),
			Context.AppOpsService => new AppOpsManager(),
			Context.LocationService => new Locations.LocationManager(),
			Context.BluetoothService => new Bluetooth.BluetoothManager(),
			Context.UsbService => new Hardware.Usb.UsbManager(),
			Context.WifiService => new Net.Wifi.WifiManager(),
			Context.VibratorService => new Vibrator(),
			_ => null,
		};

		#endregion

		#region broadcasts

		internal static void RegisterReceiver(Context context, BroadcastReceiver receiver, IntentFilter filter)
		{
			lock (gate) receivers.Add((context, receiver, filter));
		}

		internal static bool UnregisterReceiver(BroadcastReceiver receiver)
		{
			lock (gate) return receivers.RemoveAll(r => r.receiver == receiver) > 0;
		}

		/// <summary>Delivers to every registered receiver whose filter has the action, on the main thread.</summary>
		internal static void SendBroadcast(Intent intent)
		{
			List<(Context context, BroadcastReceiver receiver, IntentFilter filter)> targets;
			// Filters are matched by action alone; Android also checks the filter's categories and
			// data.
			lock (gate) targets = receivers.Where(r => r.filter.HasAction(intent.Action)).ToList();
			foreach (var target in targets)
			{
				Post(() =>
				{
					bool stillRegistered;
					lock (gate) stillRegistered = receivers.Any(r => r.receiver == target.receiver);
					if (stillRegistered) target.receiver.OnReceive(target.context, new Intent(intent));
				});
			}
		}

		#endregion

		#region services

		internal static ComponentName StartService(Intent intent)
		{
			var type = intent.ComponentType ?? throw new Java.Lang.IllegalArgumentException("Service Intent must be explicit: " + intent);
			var copy = new Intent(intent);
			Post(() =>
			{
				Service service;
				lock (gate) services.TryGetValue(type, out service);
				if (service == null)
				{
					service = (Service)Activator.CreateInstance(type);
					service.Attach(BaseContext);
					lock (gate) services[type] = service;
					service.OnCreate();
				}
				// One counter serves all services, so start ids do not count from 1 per service as
				// Android's do.
				service.OnStartCommand(copy, 0, Interlocked.Increment(ref startId));
			});
			return intent.Component;
		}

		internal static bool StopService(Intent intent)
		{
			var type = intent.ComponentType;
			bool running;
			lock (gate) running = type != null && services.ContainsKey(type);
			Post(() =>
			{
				Service service;
				lock (gate)
				{
					if (!services.Remove(type, out service)) return;
				}
				service.OnDestroy();
				service.StopForeground(true);
			});
			return running;
		}

		#endregion

		#region activities

		/// <summary>Explicit intents start the app's activity; any other is handed to the stand-in's other apps and listed.</summary>
		public static void StartActivity(Context from, Intent intent, int requestCode, Fragment fragment)
		{
			// Any implicit intent is only listed, even when nothing could handle it; Android
			// throws ActivityNotFoundException when no activity resolves it.
			if (intent.ComponentType == null)
			{
				lock (gate) StartedIntents.Add(new StartedIntent { Intent = new Intent(intent), RequestCode = requestCode, Activity = from as Activity, Fragment = fragment });
				Log("ActivityTaskManager", "START " + intent);
				return;
			}
			var copy = new Intent(intent);
			Post(() =>
			{
				var previous = CurrentActivity;
				previous?.PerformPause();
				// Any activity type is created, declared in the manifest or not; Android throws
				// ActivityNotFoundException for an undeclared one.
				var activity = (Activity)Activator.CreateInstance(copy.ComponentType);
				activity.Attach(BaseContext);
				activity.Intent = copy;
				lock (gate) activities.Add(activity);
				activity.PerformCreate(null);
				activity.PerformStart();
				Resume(activity);
				previous?.PerformStop();
			});
		}

		static void Resume(Activity activity)
		{
			activity.Window.IsShown = true;
			activity.PerformResume();
			if (activity.OptionsMenu == null) activity.CreateOptionsMenu();
			activity.Window.ScheduleLayout();
		}

		internal static void FinishActivity(Activity activity)
		{
			activity.IsFinishing = true;
			Post(() =>
			{
				if (activity.IsDestroyed) return;
				bool current = CurrentActivity == activity;
				// The finishing activity is stopped and destroyed before the next one restarts;
				// Android resumes the next one first and stops and destroys the finishing one
				// afterwards.
				Destroy(activity);
				var next = CurrentActivity;
				if (current && next != null)
				{
					next.PerformRestart();
					next.PerformStart();
					Resume(next);
				}
			});
		}

		static void Destroy(Activity activity)
		{
			activity.IsFinishing = true;
			if (activity.Window.IsShown) activity.PerformPause();
			activity.Window.IsShown = false;
			activity.PerformStop();
			activity.PerformDestroy();
			activity.IsDestroyed = true;
			lock (gate)
			{
				activities.Remove(activity);
				Dialogs.RemoveAll(d => d.Context == activity);
			}
		}

		/// <summary>The other app answers an intent started for a result.</summary>
		public static void DeliverResult(StartedIntent started, Result result, Intent data)
		{
			started.Answered = true;
			Post(() =>
			{
				// The result arrives at once, whatever state the activity is in; Android delivers
				// it just before the activity resumes.
				if (started.Fragment != null) started.Fragment.OnActivityResult(started.RequestCode, (int)result, data);
				else started.Activity?.PerformActivityResult(started.RequestCode, result, data);
			});
		}

		/// <summary>The back key: the top dialog takes it if cancelable, else the current activity.</summary>
		public static void PressBack()
		{
			Post(() =>
			{
				var dialog = TopDialog;
				if (dialog != null)
				{
					if (dialog.Cancelable) dialog.Cancel();
					return;
				}
				CurrentActivity?.OnBackPressed();
			});
		}

		/// <summary>Dialogs on the screen, the top one last.</summary>
		public static List<Dialog> Dialogs { get; } = new List<Dialog>();

		/// <summary>The top dialog over the current activity, if any.</summary>
		public static Dialog TopDialog { get { lock (Dialogs) return Dialogs.LastOrDefault(d => d.Context == CurrentActivity); } }

		#endregion

		#region permissions

		public static bool IsGranted(string permission) { lock (gate) return granted.Contains(permission); }

		/// <summary>The permission dialog: the stand-in user allows every request.</summary>
		public static void RequestPermissions(Activity activity, string[] permissions, int requestCode)
		{
			Post(() =>
			{
				lock (gate) granted.UnionWith(permissions);
				// The activity is neither paused nor resumed around the answer, while Android's
				// permission dialog pauses it until the user replies.
				activity.OnRequestPermissionsResult(requestCode, permissions, permissions.Select(p => Permission.Granted).ToArray());
			});
		}

		#endregion
	}
}
