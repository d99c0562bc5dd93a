// Stand-in of Android.OS: the main looper (a message queue on one thread), Handler, Bundle, Build.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace Android.OS
{
	public class Looper : Java.Lang.Object
	{
		class Message
		{
			public long Due;
			public long Order;
			public Action Action;
			public object Token;
		}

		readonly List<Message> queue = new List<Message>();
		long order;
		int running;

		[ThreadStatic] static Looper current;

		public static Looper MainLooper { get; private set; }
		public Thread Thread { get; private set; }

		/// <summary>Raised with every exception that escapes a message; Android would end the app.</summary>
		public static event EventHandler<System.Exception> UncaughtException;

		public static Looper MyLooper() => current;

		public static void PrepareMainLooper()
		{
			current = new Looper { Thread = Thread.CurrentThread };
			SynchronizationContext.SetSynchronizationContext(new LooperSynchronizationContext(current));
			MainLooper = current;
		}

		public static void Loop() => current.Run();

		public bool IsCurrentThread => Thread == Thread.CurrentThread;

		internal void Post(Action action, long delayMillis, object token)
		{
			lock (queue)
			{
				var message = new Message { Due = SystemClock.UptimeMillis() + delayMillis, Order = order++, Action = action, Token = token };
				int i = queue.FindIndex(m => m.Due > message.Due);
				queue.Insert(i < 0 ? queue.Count : i, message);
				Monitor.PulseAll(queue);
			}
		}

		internal void Remove(object token)
		{
			lock (queue)
			{
				queue.RemoveAll(m => token == null || m.Token == token || m.Action.Equals(token));
			}
		}

		/// <summary>True when no message is due now and none is being handled.</summary>
		public bool IsIdle
		{
			get
			{
				lock (queue)
				{
					return running == 0 && (queue.Count == 0 || queue[0].Due > SystemClock.UptimeMillis());
				}
			}
		}

		void Run()
		{
			while (true)
			{
				Message next;
				lock (queue)
				{
					while (queue.Count == 0 || queue[0].Due > SystemClock.UptimeMillis())
					{
						Monitor.Wait(queue, queue.Count == 0 ? 1000 : (int)Math.Max(1, queue[0].Due - SystemClock.UptimeMillis()));
					}
					next = queue[0];
					queue.RemoveAt(0);
					running++;
				}
				try
				{
					next.Action();
				}
				catch (System.Exception e)
				{
					UncaughtException?.Invoke(this, e);
				}
				finally
				{
					lock (queue)
					{
						running--;
						Monitor.PulseAll(queue);
					}
				}
			}
		}

		sealed class LooperSynchronizationContext : SynchronizationContext
		{
			readonly Looper looper;
			public LooperSynchronizationContext(Looper looper) { this.looper = looper; }
			public override void Post(SendOrPostCallback d, object state) => looper.Post(() => d(state), 0, null);
			public override void Send(SendOrPostCallback d, object state)
			{
				if (looper.IsCurrentThread)
				{
					d(state);
					return;
				}
				using var done = new ManualResetEventSlim();
				looper.Post(() => { try { d(state); } finally { done.Set(); } }, 0, null);
				done.Wait();
			}
			public override SynchronizationContext CreateCopy() => this;
		}
	}

	public class Handler : Java.Lang.Object
	{
		public Handler() : this(Looper.MyLooper() ?? Looper.MainLooper) { }
		public Handler(Looper looper) { Looper = looper; }

		public Looper Looper { get; }

		public bool Post(Action action)
		{
			// Returns true every time, where Android's Handler returns false once its looper has
			// quit.
			Looper.Post(action, 0, action);
			return true;
		}

		public bool PostDelayed(Action action, long delayMillis)
		{
			Looper.Post(action, delayMillis, action);
			return true;
		}

		public void RemoveCallbacks(Action action) => Looper.Remove(action);
	}

	public static class SystemClock
	{
		/// <summary>
		/// Uptime and elapsed realtime here both count from the first use of this class, not from
		/// device boot as on Android, and uptime does not pause during deep sleep as Android's
		/// does.
		/// </summary>
		static readonly Stopwatch clock = Stopwatch.StartNew();
		public static long UptimeMillis() => clock.ElapsedMilliseconds;
		public static long ElapsedRealtime() => clock.ElapsedMilliseconds;
		public static long ElapsedRealtimeNanos() => clock.Elapsed.Ticks * 100;
	}

	public enum BuildVersionCodes
	{
		Lollipop = 21,
		M = 23,
		O = 26,
		R = 30,
	}

	public static class Build
	{
		public static class VERSION
		{
			/// <summary>
			/// A fixed version (R, API 30) whatever runs it, as are Release and Model below, where
			/// Android reports the device's own.
			/// </summary>
			public static BuildVersionCodes SdkInt => BuildVersionCodes.R;
			public static string Release => "11";
		}
		public static string Model => "stand-in";
	}

	public static class Process
	{
		/// <summary>
		/// A fixed value, where Android returns the uid the calling process runs under.
		/// </summary>
		public static int MyUid() => 10100;
	}

	public static class Environment
	{
		public const string DirectoryPictures = "Pictures";
		public const string DirectoryDownloads = "Download";
	}

	public interface IParcelable { }

	public interface IBinder { }

	/// <summary>Keyed values of any type; Get returns them boxed as they were put.</summary>
	public class Bundle : Java.Lang.Object
	{
		readonly Dictionary<string, object> values = new Dictionary<string, object>();

		public Bundle() { }
		public Bundle(Bundle other)
		{
			if (other != null)
			{
				foreach (var kv in other.values) values[kv.Key] = kv.Value;
			}
		}

		public bool IsEmpty => values.Count == 0;
		public ICollection<string> KeySet() => values.Keys.ToList();
		public object Get(string key) => values.TryGetValue(key, out var v) ? v : null;
		public void PutAll(Bundle bundle) { foreach (var kv in bundle.values) values[kv.Key] = kv.Value; }

		internal void Put(string key, object value) => values[key] = value;
		internal T Get<T>(string key, T defaultValue) => values.TryGetValue(key, out var v) && v is T t ? t : defaultValue;

		public void PutString(string key, string value) => Put(key, value);
		public string GetString(string key) => Get<string>(key, null);
		public string GetString(string key, string defaultValue) => Get(key, defaultValue);
		public int GetInt(string key, int defaultValue = 0) => Get(key, defaultValue);
		public long GetLong(string key, long defaultValue = 0) => Get(key, defaultValue);
		public bool GetBoolean(string key, bool defaultValue = false) => Get(key, defaultValue);
		public byte[] GetByteArray(string key) => Get<byte[]>(key, null);
		public IParcelable GetParcelable(string key) => Get<IParcelable>(key, null);
	}
}
