// Stand-in of AndroidX.Fragment: fragments follow their host's lifecycle; transactions commit on the main looper.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.Host;
using Android.OS;
using Android.Views;

namespace AndroidX.Fragment.App
{
	public class Fragment : Java.Lang.Object
	{
		// 0 initializing, 1 created, 2 view created, 3 started, 4 resumed
		internal int State;
		internal FragmentManager Manager;
		FragmentManager childManager;

		public int Id { get; internal set; }
		public string Tag { get; internal set; }
		public bool IsHidden { get; internal set; }
		public bool IsAdded => Manager != null && !Removing;
		internal bool Removing;
		internal bool FromLayout;
		public Bundle Arguments { get; set; }

		public View View { get; internal set; }
		public Context Context => Manager?.HostContext;
		public FragmentActivity Activity => Manager?.HostActivity;
		/// <summary>
		/// Works even when the fragment is detached; AndroidX gets the resources through
		/// requireContext and throws IllegalStateException when no host is attached.
		/// </summary>
		public Resources Resources => AndroidHost.Resources;
		public FragmentManager ChildFragmentManager => childManager ??= new FragmentManager(null, this);
		public FragmentManager ParentFragmentManager => Manager;
		public FragmentManager FragmentManager => Manager;
		internal FragmentManager ChildManagerIfAny => childManager;

		public LayoutInflater LayoutInflater => new LayoutInflater(Context) { FragmentManager = ChildFragmentManager };

		public bool IsVisible => IsAdded && !IsHidden && View != null && View.IsAttachedToWindow && View.Visibility == ViewStates.Visible;
		public bool IsResumed => State == 4;

		public Context RequireContext() => Context ?? throw new Java.Lang.IllegalStateException("Fragment " + this + " not attached to a context.");

		public string GetString(int resId) => Resources.GetString(resId);
		public string GetString(int resId, params object[] formatArgs) => Resources.GetString(resId, formatArgs);

		public void StartActivity(Intent intent) => AndroidHost.StartActivity(RequireContext(), intent, -1, null);
		public void StartActivityForResult(Intent intent, int requestCode) => AndroidHost.StartActivity(RequireContext(), intent, requestCode, this);

		public virtual void OnAttach(Context context) { }
		public virtual void OnCreate(Bundle savedInstanceState) { }
		public virtual View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState) => null;
		public virtual void OnViewCreated(View view, Bundle savedInstanceState) { }
		public virtual void OnStart() { }
		public virtual void OnResume() { }
		public virtual void OnPause() { }
		public virtual void OnStop() { }
		public virtual void OnDestroyView() { }
		public virtual void OnDestroy() { }
		public virtual void OnDetach() { }
		public virtual void OnHiddenChanged(bool hidden) { }
		public virtual void OnConfigurationChanged(Configuration newConfig) { }
		public virtual void OnActivityResult(int requestCode, int resultCode, Intent data) { }

		public override string ToString() => GetType().Name + "{" + (Id > 0 ? "id=0x" + Id.ToString("x") : "") + (Tag != null ? " tag=" + Tag : "") + "}";
	}

	public class FragmentFactory : Java.Lang.Object
	{
		public virtual Fragment Instantiate(Java.Lang.ClassLoader classLoader, string className) => (Fragment)Activator.CreateInstance(Java.Lang.Class.ForName(className).Type);
	}

	/// <summary>The fragments of an activity or of a parent fragment, moved to the host's state.</summary>
	public class FragmentManager : Java.Lang.Object
	{
		readonly List<Fragment> fragments = new List<Fragment>();
		readonly FragmentActivity activity;
		readonly Fragment parent;
		int state;

		internal FragmentManager(FragmentActivity activity, Fragment parent)
		{
			this.activity = activity;
			this.parent = parent;
		}

		internal FragmentActivity HostActivity => activity ?? parent?.Activity;
		internal Context HostContext => HostActivity;

		public IList<Fragment> Fragments => fragments.Where(f => !f.Removing).ToList();
		public FragmentFactory FragmentFactory { get; set; } = new FragmentFactory();

		public FragmentTransaction BeginTransaction() => new FragmentTransaction(this);

		public Fragment FindFragmentById(int id) => fragments.LastOrDefault(f => f.Id == id && !f.Removing);

		internal void Add(Fragment f, int containerId, string tag)
		{
			// Adding a fragment that is already added just moves it again here; AndroidX throws
			// IllegalStateException ("Fragment already added").
			f.Manager = this;
			f.Removing = false;
			if (containerId != 0) f.Id = containerId;
			f.Tag = tag ?? f.Tag;
			if (!fragments.Contains(f)) fragments.Add(f);
			Move(f, state);
		}

		internal void Remove(Fragment f)
		{
			f.Removing = true;
			Move(f, 0);
			fragments.Remove(f);
			f.Manager = null;
		}

		internal void SetHidden(Fragment f, bool hidden)
		{
			if (f.IsHidden == hidden) return;
			f.IsHidden = hidden;
			if (f.View != null) f.View.Visibility = hidden ? ViewStates.Gone : ViewStates.Visible;
			f.OnHiddenChanged(hidden);
		}

		/// <summary>A fragment of a &lt;fragment&gt; tag: created with its view during inflation.</summary>
		internal View AddFromLayout(Fragment f, int id, Context context)
		{
			f.Manager = this;
			f.Id = id;
			f.FromLayout = true;
			fragments.Add(f);
			Move(f, 1);
			CreateView(f, null);
			f.View.Id = id;
			Move(f, state);
			return f.View;
		}

		internal void DispatchState(int newState)
		{
			state = newState;
			foreach (var f in fragments.ToList()) Move(f, newState);
		}

		void CreateView(Fragment f, ViewGroup container)
		{
			var inflater = new LayoutInflater(HostContext) { FragmentManager = f.ChildFragmentManager };
			f.View = f.OnCreateView(inflater, container, null) ?? (f.FromLayout ? new Android.Widget.FrameLayout(HostContext) : null);
			if (f.View != null)
			{
				if (f.IsHidden) f.View.Visibility = ViewStates.Gone;
				container?.AddView(f.View);
				f.OnViewCreated(f.View, null);
			}
		}

		ViewGroup FindContainer(int id)
		{
			if (id <= 0) return null;
			var container = activity != null ? activity.FindViewById(id) : parent.View?.FindViewById(id);
			return container as ViewGroup ?? throw new Java.Lang.IllegalArgumentException("No view found for id 0x" + id.ToString("x") + " for fragment");
		}

		void Move(Fragment f, int target)
		{
			while (f.State < target)
			{
				switch (f.State)
				{
					case 0:
						f.OnAttach(HostContext);
						// Always passes a null saved state, since this stub saves no instance
						// state; AndroidX hands over the saved bundle when a fragment is
						// recreated.
						f.OnCreate(null);
						break;
					case 1:
						if (f.View == null) CreateView(f, FindContainer(f.Id));
						break;
					case 2:
						f.OnStart();
						break;
					case 3:
						f.OnResume();
						break;
				}
				f.State++;
				f.ChildManagerIfAny?.DispatchState(f.State);
			}
			while (f.State > target)
			{
				f.ChildManagerIfAny?.DispatchState(f.State - 1);
				switch (f.State)
				{
					case 4:
						f.OnPause();
						break;
					case 3:
						f.OnStop();
						break;
					case 2:
						f.OnDestroyView();
						if (f.View?.Parent is ViewGroup g) g.RemoveView(f.View);
						f.View = null;
						break;
					case 1:
						f.OnDestroy();
						f.OnDetach();
						break;
				}
				f.State--;
			}
		}
	}

	public class FragmentTransaction : Java.Lang.Object
	{
		readonly FragmentManager manager;
		readonly List<Action> ops = new List<Action>();

		internal FragmentTransaction(FragmentManager manager) { this.manager = manager; }

		public FragmentTransaction Add(int containerViewId, Fragment fragment) => Add(containerViewId, fragment, null);

		public FragmentTransaction Add(int containerViewId, Fragment fragment, string tag)
		{
			ops.Add(() => manager.Add(fragment, containerViewId, tag));
			return this;
		}

		public FragmentTransaction Replace(int containerViewId, Fragment fragment)
		{
			ops.Add(() =>
			{
				foreach (var f in manager.Fragments.Where(f => f.Id == containerViewId).ToList()) manager.Remove(f);
				manager.Add(fragment, containerViewId, null);
			});
			return this;
		}

		public FragmentTransaction Hide(Fragment fragment)
		{
			ops.Add(() => manager.SetHidden(fragment, true));
			return this;
		}

		public FragmentTransaction Show(Fragment fragment)
		{
			ops.Add(() => manager.SetHidden(fragment, false));
			return this;
		}

		public int Commit()
		{
			// Committing the same transaction twice runs its operations again; AndroidX throws
			// IllegalStateException on a second commit.
			AndroidHost.Post(CommitNow);
			// Fixed 0 here; AndroidX returns the back stack entry's identifier, or a negative
			// number when the transaction was not added to the back stack.
			return 0;
		}

		public void CommitNow()
		{
			foreach (var op in ops) op();
			ops.Clear();
		}
	}

	public class FragmentActivity : ComponentActivityBase
	{
		FragmentManager manager;

		public FragmentManager SupportFragmentManager => manager ??= new FragmentManager(this, null);

		internal override LayoutInflater CreateLayoutInflater() => new LayoutInflater(this) { FragmentManager = SupportFragmentManager };

		internal override void PerformCreate(Bundle state)
		{
			base.PerformCreate(state);
			SupportFragmentManager.DispatchState(2);
		}

		internal override void PerformStart()
		{
			base.PerformStart();
			SupportFragmentManager.DispatchState(3);
		}

		internal override void PerformResume()
		{
			base.PerformResume();
			SupportFragmentManager.DispatchState(4);
		}

		internal override void PerformPause()
		{
			SupportFragmentManager.DispatchState(3);
			base.PerformPause();
		}

		internal override void PerformStop()
		{
			SupportFragmentManager.DispatchState(2);
			base.PerformStop();
		}

		internal override void PerformDestroy()
		{
			SupportFragmentManager.DispatchState(0);
			base.PerformDestroy();
		}

		public override void OnConfigurationChanged(Configuration newConfig)
		{
			base.OnConfigurationChanged(newConfig);
			// Only fragments added directly to the activity get the change; AndroidX also passes
			// it on through their child fragment managers.
			foreach (var f in SupportFragmentManager.Fragments) f.OnConfigurationChanged(newConfig);
		}
	}

	public class ComponentActivityBase : Activity { }

	/// <summary>Pages of a ViewPager made of fragments of the given manager.</summary>
	public abstract class FragmentStatePagerAdapter : AndroidX.ViewPager.Widget.PagerAdapter
	{
		/// <summary>
		/// The behavior argument is ignored; in AndroidX it decides whether only the current page's
		/// fragment reaches the resumed state.
		/// </summary>
		protected FragmentStatePagerAdapter(FragmentManager fm, int behavior) { Manager = fm; }

		public FragmentManager Manager { get; }
		public abstract Fragment GetItem(int position);
	}
}
