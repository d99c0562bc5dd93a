// Stand-in of Android.Content: Context, Intent, broadcasts, shared preferences.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Android.Content.PM;
using Android.Content.Res;
using Android.Graphics.Drawables;
using Android.Host;
using Android.OS;

namespace Android.Content
{
	public enum FileCreationMode
	{
		Private = 0,
	}

	[Flags]
	public enum ActivityFlags
	{
		ClearTop = 0x04000000,
		NoHistory = 0x40000000,
		NewTask = 0x10000000,
		GrantReadUriPermission = 0x00000001,
	}

	/// <summary>Every context of the one app process: the state behind it lives in AndroidHost.</summary>
	public abstract class Context : Java.Lang.Object
	{
		public const string LocationService = "location";
		public const string BluetoothService = "bluetooth";
		public const string UsbService = "usb";
		public const string WifiService = "wifi";
		public const string LayoutInflaterService = "layout_inflater";
		public const string NotificationService = "notification";
		public const string AppOpsService = "appops";
		public const string ActivityService = "activity";
		public const string VibratorService = "vibrator";
		public const string ConnectivityService = "connectivity";

		public virtual Context ApplicationContext => AndroidHost.Application;
		public virtual string PackageName => AndroidHost.PackageName;
		public virtual Resources Resources => AndroidHost.Resources;
		public virtual PackageManager PackageManager => AndroidHost.PackageManager;
		public virtual ContentResolver ContentResolver => AndroidHost.ContentResolver;
		public virtual Java.Lang.ClassLoader ClassLoader { get; } = new Java.Lang.ClassLoader();
		public virtual Java.IO.File FilesDir => AndroidHost.Directory("files");
		public virtual Java.IO.File CacheDir => AndroidHost.Directory("cache");

		public virtual Java.IO.File GetExternalFilesDir(string type) => AndroidHost.Directory(type == null ? "files" : Path.Combine("files", type));

		public string GetString(int resId) => Resources.GetString(resId);
		public string GetString(int resId, params object[] formatArgs) => Resources.GetString(resId, formatArgs);
		public Drawable GetDrawable(int id) => Resources.GetDrawable(id);

		public virtual Java.Lang.Object GetSystemService(string name) => AndroidHost.GetSystemService(this, name);

		public virtual Intent RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter)
		{
			AndroidHost.RegisterReceiver(this, receiver, filter);
			return null;
		}

		public virtual void UnregisterReceiver(BroadcastReceiver receiver)
		{
			if (!AndroidHost.UnregisterReceiver(receiver))
			{
				throw new Java.Lang.IllegalArgumentException("Receiver not registered: " + receiver);
			}
		}

		public virtual void SendBroadcast(Intent intent) => AndroidHost.SendBroadcast(intent);
		public virtual ComponentName StartService(Intent intent) => AndroidHost.StartService(intent);
		public virtual bool StopService(Intent intent) => AndroidHost.StopService(intent);
		public virtual void StartActivity(Intent intent) => AndroidHost.StartActivity(this, intent, -1, null);

		public virtual ISharedPreferences GetSharedPreferences(string name, FileCreationMode mode) => SharedPreferences.Get(name);

		public virtual Permission CheckSelfPermission(string permission) => AndroidHost.IsGranted(permission) ? Permission.Granted : Permission.Denied;
	}

	public class ContextWrapper : Context
	{
		Context baseContext;

		public ContextWrapper() { }
		public ContextWrapper(Context baseContext) { this.baseContext = baseContext; }

		public Context BaseContext => baseContext;

		protected virtual void AttachBaseContext(Context context) => baseContext = context;
		internal void Attach(Context context) => AttachBaseContext(context);
	}

	/// <summary>The app's base context.</summary>
	public sealed class ContextImpl : Context { }

	public sealed class ComponentName : Java.Lang.Object
	{
		public ComponentName(string packageName, string className)
		{
			PackageName = packageName;
			ClassName = className;
		}

		public string PackageName { get; }
		public string ClassName { get; }
		public override string ToString() => PackageName + "/" + ClassName;
	}

	public class Intent : Java.Lang.Object, IParcelable
	{
		public const string ActionView = "android.intent.action.VIEW";
		public const string ActionSend = "android.intent.action.SEND";
		public const string ActionMain = "android.intent.action.MAIN";
		public const string ExtraStream = "android.intent.extra.STREAM";
		public const string ExtraEmail = "android.intent.extra.EMAIL";
		public const string ExtraSubject = "android.intent.extra.SUBJECT";
		public const string ExtraText = "android.intent.extra.TEXT";

		Bundle extras;

		public Intent() { }
		public Intent(string action) { Action = action; }
		public Intent(string action, Android.Net.Uri uri)
		{
			Action = action;
			Data = uri;
		}
		public Intent(Context context, Type type) { ComponentType = type; }
		public Intent(Context context, Java.Lang.Class type) { ComponentType = type.Type; }
		public Intent(Intent other)
		{
			Action = other.Action;
			Data = other.Data;
			Type = other.Type;
			Flags = other.Flags;
			ComponentType = other.ComponentType;
			if (other.extras != null) extras = new Bundle(other.extras);
		}

		public string Action { get; set; }
		public Android.Net.Uri Data { get; set; }
		public string Type { get; set; }
		public ActivityFlags Flags { get; set; }

		/// <summary>The managed class of an explicit intent.</summary>
		public Type ComponentType { get; set; }

		public ComponentName Component => ComponentType == null ? null : new ComponentName(AndroidHost.PackageName, Java.Lang.Class.FromType(ComponentType).Name);

		public Bundle Extras => extras == null || extras.IsEmpty ? null : new Bundle(extras);

		public Intent SetAction(string action)
		{
			Action = action;
			return this;
		}

		public Intent SetType(string type)
		{
			Type = type;
			return this;
		}

		public Intent SetFlags(ActivityFlags flags)
		{
			Flags = flags;
			return this;
		}

		public Intent AddFlags(ActivityFlags flags)
		{
			Flags |= flags;
			return this;
		}

		Intent Put(string name, object value)
		{
			(extras ??= new Bundle()).Put(name, value);
			return this;
		}

		public Intent PutExtra(string name, string value) => Put(name, value);
		public Intent PutExtra(string name, bool value) => Put(name, value);
		public Intent PutExtra(string name, int value) => Put(name, value);
		public Intent PutExtra(string name, long value) => Put(name, value);
		public Intent PutExtra(string name, double value) => Put(name, value);
		public Intent PutExtra(string name, byte[] value) => Put(name, value);
		public Intent PutExtra(string name, string[] value) => Put(name, value);
		public Intent PutExtra(string name, IParcelable value) => Put(name, value);
		public Intent PutExtras(Bundle bundle)
		{
			(extras ??= new Bundle()).PutAll(bundle);
			return this;
		}

		public string GetStringExtra(string name) => extras?.GetString(name);
		public bool GetBooleanExtra(string name, bool defaultValue) => extras == null ? defaultValue : extras.GetBoolean(name, defaultValue);
		public int GetIntExtra(string name, int defaultValue) => extras == null ? defaultValue : extras.GetInt(name, defaultValue);
		public long GetLongExtra(string name, long defaultValue) => extras == null ? defaultValue : extras.GetLong(name, defaultValue);
		public byte[] GetByteArrayExtra(string name) => extras?.GetByteArray(name);
		public Java.Lang.Object GetParcelableExtra(string name) => extras?.GetParcelable(name) as Java.Lang.Object;

		/// <summary>Explicit intents and the actions a stand-in app handles (browser, share, camera) resolve.</summary>
		public ComponentName ResolveActivity(PackageManager pm) => ComponentType != null || Action != null ? new ComponentName("android", Action ?? Component.ClassName) : null;

		public override string ToString()
		{
			var parts = new List<string>();
			if (Action != null) parts.Add("act=" + Action);
			if (Data != null) parts.Add("dat=" + Data);
			if (Type != null) parts.Add("typ=" + Type);
			if (ComponentType != null) parts.Add("cmp=" + Component.ClassName);
			if (extras != null)
			{
				parts.Add("extras={" + string.Join(", ", extras.KeySet().Select(k => k + "=" + Show(extras.Get(k)))) + "}");
			}
			return "Intent { " + string.Join(" ", parts) + " }";
		}

		static string Show(object value) => value is string[] a ? "[" + string.Join(",", a) + "]" : value is byte[] b ? "byte[" + b.Length + "]" : value?.ToString();
	}

	public class IntentFilter : Java.Lang.Object
	{
		readonly List<string> actions = new List<string>();

		public IntentFilter() { }
		public IntentFilter(string action) { actions.Add(action); }

		public void AddAction(string action) => actions.Add(action);
		public bool HasAction(string action) => actions.Contains(action);
	}

	public abstract class BroadcastReceiver : Java.Lang.Object
	{
		public abstract void OnReceive(Context context, Intent intent);
	}

	public interface IDialogInterface
	{
		void Dismiss();
		void Cancel();
	}

	public enum DialogButtonType
	{
		Positive = -1,
		Negative = -2,
		Neutral = -3,
	}

	public class DialogClickEventArgs : EventArgs
	{
		public DialogClickEventArgs(DialogButtonType which) { Which = which; }
		public DialogButtonType Which { get; }
	}

	public class ContentResolver : Java.Lang.Object { }

	public interface ISharedPreferences
	{
		bool Contains(string key);
		int GetInt(string key, int defValue);
		bool GetBoolean(string key, bool defValue);
		string GetString(string key, string defValue);
		ISharedPreferencesEditor Edit();
	}

	public interface ISharedPreferencesEditor
	{
		ISharedPreferencesEditor PutInt(string key, int value);
		ISharedPreferencesEditor PutBoolean(string key, bool value);
		ISharedPreferencesEditor PutString(string key, string value);
		void Apply();
		bool Commit();
	}

	/// <summary>Preferences kept in shared_prefs/NAME.xml of the data directory, in Android's file format.</summary>
	public sealed class SharedPreferences : Java.Lang.Object, ISharedPreferences
	{
		static readonly Dictionary<string, SharedPreferences> opened = new Dictionary<string, SharedPreferences>();

		readonly string file;
		readonly Dictionary<string, object> values = new Dictionary<string, object>();

		/// <summary>Raised after a commit with the changed key.</summary>
		public event EventHandler<string> Changed;

		SharedPreferences(string file)
		{
			this.file = file;
			if (!File.Exists(file)) return;
			foreach (var e in XDocument.Load(file).Root.Elements())
			{
				string key = (string)e.Attribute("name");
				string v = (string)e.Attribute("value");
				values[key] = e.Name.LocalName switch
				{
					"int" => int.Parse(v),
					"long" => long.Parse(v),
					"boolean" => bool.Parse(v),
					_ => e.Value,
				};
			}
		}

		public static SharedPreferences Get(string name)
		{
			string file = Path.Combine(AndroidHost.Directory("shared_prefs").AbsolutePath, name + ".xml");
			lock (opened)
			{
				if (!opened.TryGetValue(file, out var prefs))
				{
					opened[file] = prefs = new SharedPreferences(file);
				}
				return prefs;
			}
		}

		T Read<T>(string key, T defValue)
		{
			lock (values)
			{
				if (!values.TryGetValue(key, out var v)) return defValue;
				if (v is T t) return t;
				throw new InvalidCastException(v.GetType().Name + " cannot be cast to " + typeof(T).Name + " (" + key + ")");
			}
		}

		public bool Contains(string key) { lock (values) return values.ContainsKey(key); }
		public int GetInt(string key, int defValue) => Read(key, defValue);
		public bool GetBoolean(string key, bool defValue) => Read(key, defValue);
		public string GetString(string key, string defValue) => Read(key, defValue);
		public ISharedPreferencesEditor Edit() => new Editor(this);

		void Write(Dictionary<string, object> changes)
		{
			lock (values)
			{
				foreach (var kv in changes)
				{
					if (kv.Value == null) values.Remove(kv.Key);
					else values[kv.Key] = kv.Value;
				}
				var root = new XElement("map", values.Select(kv => kv.Value switch
				{
					string s => new XElement("string", new XAttribute("name", kv.Key), s),
					bool b => new XElement("boolean", new XAttribute("name", kv.Key), new XAttribute("value", b ? "true" : "false")),
					long l => new XElement("long", new XAttribute("name", kv.Key), new XAttribute("value", l)),
					_ => new XElement("int", new XAttribute("name", kv.Key), new XAttribute("value", kv.Value)),
				}));
				new XDocument(root).Save(file);
			}
			foreach (var key in changes.Keys) Changed?.Invoke(this, key);
		}

		sealed class Editor : ISharedPreferencesEditor
		{
			readonly SharedPreferences prefs;
			readonly Dictionary<string, object> changes = new Dictionary<string, object>();

			public Editor(SharedPreferences prefs) { this.prefs = prefs; }

			ISharedPreferencesEditor Put(string key, object value)
			{
				changes[key] = value;
				return this;
			}

			public ISharedPreferencesEditor PutInt(string key, int value) => Put(key, value);
			public ISharedPreferencesEditor PutBoolean(string key, bool value) => Put(key, value);
			public ISharedPreferencesEditor PutString(string key, string value) => Put(key, value);
			public void Apply() => Commit();

			public bool Commit()
			{
				if (changes.Count == 0) return true;
				var copy = new Dictionary<string, object>(changes);
				changes.Clear();
				prefs.Write(copy);
				return true;
			}
		}
	}
}

namespace Android.Content.PM
{
	public enum Permission
	{
		Granted = 0,
		Denied = -1,
	}

	[Flags]
	public enum ConfigChanges
	{
		Orientation = 0x80,
		ScreenSize = 0x400,
	}

	public class PackageInfo : Java.Lang.Object
	{
		public string PackageName { get; internal set; }
		public string VersionName { get; internal set; }
		public long LongVersionCode { get; internal set; }
		public int VersionCode => (int)LongVersionCode;
	}

	public enum PackageInfoFlags
	{
		None = 0,
	}

	/// <summary>Knows the one installed app from its manifest.</summary>
	public class PackageManager : Java.Lang.Object
	{
		public PackageInfo GetPackageInfo(string packageName, PackageInfoFlags flags)
		{
			if (packageName != AndroidHost.PackageName)
			{
				throw new Java.Lang.Exception("NameNotFoundException: " + packageName);
			}
			XNamespace android = "http://schemas.android.com/apk/res/android";
			var manifest = AndroidHost.Manifest.Root;
			return new PackageInfo
			{
				PackageName = packageName,
				VersionName = (string)manifest.Attribute(android + "versionName"),
				LongVersionCode = (long?)manifest.Attribute(android + "versionCode") ?? 0,
			};
		}

		public PackageInfo GetPackageInfo(string packageName, int flags) => GetPackageInfo(packageName, (PackageInfoFlags)flags);
	}
}
