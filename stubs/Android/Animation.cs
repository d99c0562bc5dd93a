// Stand-in of Android.Animation: animators run on the main looper and set the target property to its start and end values (no frames between).
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Host;
using Android.OS;

namespace Android.Animation
{
	public abstract class Animator : Java.Lang.Object
	{
		Action pendingBegin;
		Action pendingEnd;

		public long Duration { get; protected set; } = 300;
		public long StartDelay { get; set; }
		public bool IsRunning { get; private set; }
		public bool IsStarted => pendingBegin != null || IsRunning;

		/// <summary>How often Start was called, for tests and the screen dump.</summary>
		public int StartCount { get; private set; }

		/// <summary>Length of one run from begin to end; negative when it never ends by itself.</summary>
		internal virtual long TotalDuration => Duration;

		public Animator SetDuration(long duration)
		{
			Duration = duration;
			return this;
		}

		/// <summary>Begins after StartDelay on the main looper, ends after the run; a start while started restarts.</summary>
		public void Start()
		{
			Unschedule();
			StartCount++;
			OnStart();
			var handler = new Handler(Looper.MainLooper);
			pendingBegin = () =>
			{
				pendingBegin = null;
				IsRunning = true;
				OnBegin();
				if (TotalDuration < 0) return;
				pendingEnd = () =>
				{
					pendingEnd = null;
					Finish();
				};
				handler.PostDelayed(pendingEnd, TotalDuration);
			};
			handler.PostDelayed(pendingBegin, StartDelay);
		}

		/// <summary>Stops where the values are.</summary>
		public void Cancel()
		{
			Unschedule();
			IsRunning = false;
		}

		/// <summary>Stops and sets the end values at once.</summary>
		public virtual void End()
		{
			Unschedule();
			Finish();
		}

		void Finish()
		{
			IsRunning = false;
			OnEnd();
		}

		void Unschedule()
		{
			var handler = new Handler(Looper.MainLooper);
			if (pendingBegin != null) handler.RemoveCallbacks(pendingBegin);
			if (pendingEnd != null) handler.RemoveCallbacks(pendingEnd);
			pendingBegin = pendingEnd = null;
		}

		/// <summary>Called by Start at once.</summary>
		protected virtual void OnStart() { }

		/// <summary>Called when the start delay is over.</summary>
		protected abstract void OnBegin();

		protected abstract void OnEnd();
	}

	public class ValueAnimator : Animator
	{
		public const int Infinite = -1;

		public int RepeatCount { get; set; }

		internal override long TotalDuration => RepeatCount < 0 ? -1 : Duration * (RepeatCount + 1);

		protected override void OnBegin() { }
		protected override void OnEnd() { }
	}

	public class ObjectAnimator : ValueAnimator
	{
		Java.Lang.Object target;
		string propertyName;
		float[] values;

		public static ObjectAnimator OfFloat(Java.Lang.Object target, string propertyName, params float[] values) => new ObjectAnimator { target = target, propertyName = propertyName, values = values };

		public Java.Lang.Object Target => target;
		public string PropertyName => propertyName;

		public new ObjectAnimator SetDuration(long duration)
		{
			base.SetDuration(duration);
			return this;
		}

		protected override void OnBegin() => SetValue(values[0]);
		protected override void OnEnd() => SetValue(values[^1]);

		internal void SetValue(float value)
		{
			// "translationY" -> TranslationY
			string name = char.ToUpperInvariant(propertyName[0]) + propertyName.Substring(1);
			var property = target?.GetType().GetProperty(name);
			if (property == null || !property.CanWrite)
			{
				AndroidHost.Log("PropertyValuesHolder", "Method set" + name + "() with type float not found on target class " + target?.GetType().Name);
				return;
			}
			property.SetValue(target, Convert.ChangeType(value, property.PropertyType));
		}

		internal void SetStartValue() => SetValue(values[0]);
	}

	/// <summary>Plays its animators together: start values when started, end values when done.</summary>
	public class AnimatorSet : Animator
	{
		readonly List<Animator> animators = new List<Animator>();
		bool durationSet;

		public IList<Animator> ChildAnimations => animators.ToList();

		public new AnimatorSet SetDuration(long duration)
		{
			base.SetDuration(duration);
			durationSet = true;
			foreach (var a in animators) a.SetDuration(duration);
			return this;
		}

		public void PlayTogether(params Animator[] items)
		{
			foreach (var a in items)
			{
				if (durationSet) a.SetDuration(Duration);
				animators.Add(a);
			}
		}

		internal override long TotalDuration => animators.Count == 0 ? 0 : animators.Max(a => a.StartDelay + a.TotalDuration);

		// As on Android 8+, a started set puts its animators at their start values before its delay.
		protected override void OnStart()
		{
			foreach (var a in animators.OfType<ObjectAnimator>()) a.SetStartValue();
		}

		protected override void OnBegin() { }

		protected override void OnEnd()
		{
			foreach (var a in animators) a.End();
		}

		/// <summary>As on Android 8+, ending a set that was not started does nothing.</summary>
		public override void End()
		{
			if (IsStarted) base.End();
		}
	}
}
