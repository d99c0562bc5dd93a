// Stand-in of the AndroidX, Material and library widgets the app uses: toolbar, drawer, navigation view, tabs, pager, swipe refresh, HtmlCompat.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.Text;
using Android.Util;
using Android.Views;
using Android.Widget;

namespace AndroidX.AppCompat.Widget
{
	public class Toolbar : ViewGroup
	{
		public Toolbar(Context context) : base(context) { }
		public Toolbar(Context context, IAttributeSet attrs) : base(context, attrs) { }

		public string Title { get; set; }
		public bool ShowsUp { get; set; }
		internal Activity Activity { get; set; }

		/// <summary>What the navigation button says (the drawer toggle sets it to its open or close text).</summary>
		public string NavigationContentDescription { get; internal set; }

		/// <summary>The navigation button's listener (the drawer toggle's), as setNavigationOnClickListener.</summary>
		internal Action NavigationClick { get; set; }

		public void SetTitleMargin(int start, int top, int end, int bottom) { }

		/// <summary>A tap on the navigation button: the drawer toggle's listener, else the up arrow as the Home item.</summary>
		public bool PerformNavigationClick()
		{
			if (NavigationClick != null)
			{
				NavigationClick();
				return true;
			}
			if (!ShowsUp || Activity == null) return false;
			return Activity.OnOptionsItemSelected(new MenuItem(Android.Resource.Id.Home, Title));
		}
	}
}

namespace AndroidX.AppCompat.App
{
	/// <summary>Ties the toolbar's navigation button to the drawer: a tap opens or closes it.</summary>
	public class ActionBarDrawerToggle : Java.Lang.Object, AndroidX.DrawerLayout.Widget.DrawerLayout.IDrawerListener
	{
		readonly Activity activity;
		readonly AndroidX.DrawerLayout.Widget.DrawerLayout drawer;
		readonly AndroidX.AppCompat.Widget.Toolbar toolbar;
		readonly int openRes;
		readonly int closeRes;

		public ActionBarDrawerToggle(Activity activity, AndroidX.DrawerLayout.Widget.DrawerLayout drawerLayout, AndroidX.AppCompat.Widget.Toolbar toolbar, int openDrawerContentDescRes, int closeDrawerContentDescRes)
		{
			this.activity = activity;
			drawer = drawerLayout;
			this.toolbar = toolbar;
			openRes = openDrawerContentDescRes;
			closeRes = closeDrawerContentDescRes;
			if (toolbar != null) toolbar.NavigationClick = Toggle;
		}

		void Toggle()
		{
			if (drawer.IsDrawerOpen((int)GravityFlags.Start)) drawer.CloseDrawer((int)GravityFlags.Start);
			else drawer.OpenDrawer((int)GravityFlags.Start);
		}

		public void SyncState()
		{
			if (toolbar != null) toolbar.NavigationContentDescription = activity.GetString(drawer.IsDrawerOpen((int)GravityFlags.Start) ? closeRes : openRes);
		}

		public virtual void OnDrawerOpened(View drawerView) => SyncState();
		public virtual void OnDrawerClosed(View drawerView) => SyncState();
		public virtual void OnDrawerSlide(View drawerView, float slideOffset) { }
		public virtual void OnDrawerStateChanged(int newState) { }
	}
}

namespace AndroidX.DrawerLayout.Widget
{
	/// <summary>The child with android:layout_gravity start/left/end/right is the drawer; while closed it is gone.</summary>
	public class DrawerLayout : ViewGroup
	{
		readonly List<IDrawerListener> listeners = new List<IDrawerListener>();
		int drawerIndex = -1;
		int drawerGravity;
		View drawerView;
		bool open;

		public DrawerLayout(Context context) : base(context) { }
		public DrawerLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }

		public interface IDrawerListener
		{
			void OnDrawerOpened(View drawerView);
			void OnDrawerClosed(View drawerView);
			void OnDrawerSlide(View drawerView, float slideOffset);
			void OnDrawerStateChanged(int newState);
		}

		protected internal override void ApplyAttributes(XmlAttributeSet attrs)
		{
			base.ApplyAttributes(attrs);
			// The layout element's children arrive one by one through AddView; note which one is the drawer.
			var children = attrs.Element.Elements().Where(e => e.Name.LocalName != "requestFocus").ToList();
			for (int i = 0; i < children.Count; i++)
			{
				var gravity = new XmlAttributeSet(children[i]).GetAttributeValue(XmlAttributeSet.AndroidNs, "layout_gravity")?.Split('|') ?? new string[0];
				int g = gravity.Contains("start") ? (int)GravityFlags.Start : gravity.Contains("left") ? (int)GravityFlags.Left
					: gravity.Contains("end") ? (int)GravityFlags.End : gravity.Contains("right") ? (int)GravityFlags.Right : 0;
				if (g != 0)
				{
					drawerIndex = i;
					drawerGravity = g;
					break;
				}
			}
		}

		public override void AddView(View child, int index)
		{
			if ((index < 0 ? ChildCount : index) == drawerIndex && drawerView == null)
			{
				drawerView = child;
				child.Visibility = ViewStates.Gone;
			}
			base.AddView(child, index);
		}

		// Start and Left share the low bits (3), End and Right too (5): the layout direction is left to right.
		View FindDrawer(int gravity) => drawerView != null && (gravity & 7) == (drawerGravity & 7) ? drawerView : null;

		View RequireDrawer(int gravity) => FindDrawer(gravity) ?? throw new Java.Lang.IllegalArgumentException("No drawer view found with gravity " + (GravityFlags)gravity);

		public bool IsDrawerOpen(int drawerGravity) => FindDrawer(drawerGravity) != null && open;

		public void AddDrawerListener(IDrawerListener listener) => listeners.Add(listener);
		public void RemoveDrawerListener(IDrawerListener listener) => listeners.Remove(listener);

		public void OpenDrawer(int gravity)
		{
			var view = RequireDrawer(gravity);
			if (open) return;
			open = true;
			view.Visibility = ViewStates.Visible;
			foreach (var l in listeners.ToArray())
			{
				l.OnDrawerSlide(view, 1f);
				l.OnDrawerOpened(view);
			}
		}

		public void CloseDrawer(int gravity)
		{
			var view = RequireDrawer(gravity);
			if (!open) return;
			open = false;
			view.Visibility = ViewStates.Gone;
			foreach (var l in listeners.ToArray())
			{
				l.OnDrawerSlide(view, 0f);
				l.OnDrawerClosed(view);
			}
		}
	}
}

namespace Google.Android.Material.Navigation
{
	/// <summary>The drawer's menu (app:menu); a tap on an entry tells the listener and checks the entry when it says so.</summary>
	public class NavigationView : FrameLayout
	{
		IOnNavigationItemSelectedListener listener;

		public NavigationView(Context context) : base(context) { }
		public NavigationView(Context context, IAttributeSet attrs) : base(context, attrs) { }

		public IMenu Menu { get; } = new global::Android.Views.Menu();

		public interface IOnNavigationItemSelectedListener
		{
			bool OnNavigationItemSelected(IMenuItem menuItem);
		}

		protected internal override void ApplyAttributes(XmlAttributeSet attrs)
		{
			base.ApplyAttributes(attrs);
			if (attrs.Get("menu", XmlAttributeSet.AppNs) is int menu && menu != 0) new MenuInflater(Context).Inflate(menu, Menu);
		}

		public void SetNavigationItemSelectedListener(IOnNavigationItemSelectedListener listener) => this.listener = listener;

		public void SetCheckedItem(int id)
		{
			if (Menu.FindItem(id) is not global::Android.Views.MenuItem item) return;
			foreach (var other in ((global::Android.Views.Menu)Menu).Items.OfType<global::Android.Views.MenuItem>())
			{
				if (other.IsCheckable && other != item) other.SetChecked(false);
			}
			item.SetChecked(true);
		}

		/// <summary>A tap on the drawer entry <paramref name="itemId"/>; false when the drawer is not shown or the entry is not there.</summary>
		public bool SelectItem(int itemId)
		{
			var item = Menu.FindItem(itemId);
			if (!IsShown || item == null || !item.IsVisible || !item.IsEnabled) return false;
			bool result = listener != null && listener.OnNavigationItemSelected(item);
			if (result && item is global::Android.Views.MenuItem m && m.IsCheckable) SetCheckedItem(itemId);
			return true;
		}
	}
}

namespace Google.Android.Material.FloatingActionButton
{
	public class FloatingActionButton : ImageButton
	{
		public FloatingActionButton(Context context) : base(context) { }
		public FloatingActionButton(Context context, IAttributeSet attrs) : base(context, attrs) { }
	}
}

namespace Google.Android.Material.Tabs
{
	/// <summary>A strip of tab views; set up with a pager it has one tab per page and follows the pager's current item.</summary>
	public class TabLayout : FrameLayout
	{
		public const int ModeScrollable = 0;
		public const int ModeFixed = 1;

		readonly List<Tab> tabs = new List<Tab>();
		AndroidX.ViewPager.Widget.ViewPager pager;

		public TabLayout(Context context) : base(context) { }
		public TabLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }

		public int TabMode { get; set; } = ModeFixed;
		public int TabCount => tabs.Count;
		public int SelectedTabPosition { get; private set; } = -1;

		public event EventHandler<TabSelectedEventArgs> TabSelected;

		public Tab GetTabAt(int index) => index >= 0 && index < tabs.Count ? tabs[index] : null;

		public void SetupWithViewPager(AndroidX.ViewPager.Widget.ViewPager viewPager)
		{
			if (pager != null)
			{
				pager.CurrentItemChanged -= SelectFromPager;
				pager.AdapterChanged -= Populate;
			}
			pager = viewPager;
			if (pager != null)
			{
				pager.CurrentItemChanged += SelectFromPager;
				pager.AdapterChanged += Populate;
			}
			Populate();
		}

		void Populate()
		{
			RemoveAllViews();
			tabs.Clear();
			SelectedTabPosition = -1;
			var adapter = pager?.Adapter;
			for (int i = 0; adapter != null && i < adapter.Count; i++)
			{
				var tab = new Tab(this, i) { Text = adapter.GetPageTitleFormatted(i)?.ToString() };
				tabs.Add(tab);
				AddView(tab.View);
			}
			if (tabs.Count > 0) SelectTab(tabs[Math.Min(pager.CurrentItem, tabs.Count - 1)]);
		}

		void SelectFromPager(int position)
		{
			if (GetTabAt(position) is Tab tab) SelectTab(tab);
		}

		internal void SelectTab(Tab tab)
		{
			if (tab.Position == SelectedTabPosition) return;
			SelectedTabPosition = tab.Position;
			if (pager != null) pager.CurrentItem = tab.Position;
			TabSelected?.Invoke(this, new TabSelectedEventArgs(tab));
		}

		public class Tab : Java.Lang.Object
		{
			string text;

			internal Tab(TabLayout parent, int position)
			{
				Parent = parent;
				Position = position;
				View = new TabView(parent.Context, this);
			}

			public TabLayout Parent { get; }
			public int Position { get; }
			public TabView View { get; }
			public global::Android.Views.View CustomView { get; private set; }
			public bool IsSelected => Parent.SelectedTabPosition == Position;

			public string Text
			{
				get => text;
				set
				{
					text = value;
					View.Update();
				}
			}

			public Tab SetCustomView(global::Android.Views.View view)
			{
				CustomView = view;
				View.Update();
				return this;
			}

			public void Select() => Parent.SelectTab(this);
		}

		/// <summary>The view of a tab: its title, or its custom view. A tap selects the tab, then runs the Click handlers.</summary>
		public class TabView : LinearLayout
		{
			readonly TextView title;

			internal TabView(Context context, Tab tab) : base(context)
			{
				Tab = tab;
				Clickable = true;
				title = new TextView(context);
				AddView(title);
			}

			public Tab Tab { get; }

			internal void Update()
			{
				RemoveAllViews();
				var custom = Tab.CustomView;
				if (custom != null)
				{
					if (custom.Parent is ViewGroup p) p.RemoveView(custom);
					AddView(custom);
				}
				else
				{
					title.Text = Tab.Text;
					AddView(title);
				}
			}

			public override bool PerformClick()
			{
				Tab.Select();
				base.PerformClick();
				return true;
			}
		}

		public class TabSelectedEventArgs : EventArgs
		{
			public TabSelectedEventArgs(Tab tab) { Tab = tab; }
			public Tab Tab { get; }
		}
	}
}

namespace AndroidX.ViewPager.Widget
{
	public abstract class PagerAdapter : Java.Lang.Object
	{
		public abstract int Count { get; }
		public virtual Java.Lang.ICharSequence GetPageTitleFormatted(int position) => null;
		public void NotifyDataSetChanged() => Changed?.Invoke();

		internal event Action Changed;
	}

	/// <summary>
	/// Pages of a FragmentStatePagerAdapter: the current page and its neighbours within OffscreenPageLimit are added
	/// to the adapter's manager with this pager as container and stay added; only the current page's view is shown.
	/// </summary>
	public class ViewPager : ViewGroup
	{
		readonly Dictionary<int, AndroidX.Fragment.App.Fragment> pages = new Dictionary<int, AndroidX.Fragment.App.Fragment>();
		PagerAdapter adapter;
		int current;

		public ViewPager(Context context) : base(context) { }
		public ViewPager(Context context, IAttributeSet attrs) : base(context, attrs) { }

		public int OffscreenPageLimit { get; set; } = 1;

		internal event Action<int> CurrentItemChanged;
		internal event Action AdapterChanged;

		public PagerAdapter Adapter
		{
			get => adapter;
			set
			{
				if (adapter != null) adapter.Changed -= DataSetChanged;
				adapter = value;
				current = 0;
				pages.Clear();
				if (adapter != null) adapter.Changed += DataSetChanged;
				Populate();
				AdapterChanged?.Invoke();
			}
		}

		public int CurrentItem
		{
			get => current;
			set
			{
				int item = Clamp(value);
				if (item == current) return;
				current = item;
				Populate();
				CurrentItemChanged?.Invoke(item);
			}
		}

		int Clamp(int item) => Math.Max(0, Math.Min(item, (adapter?.Count ?? 0) - 1));

		void DataSetChanged()
		{
			current = Clamp(current);
			Populate();
			AdapterChanged?.Invoke();
		}

		void Populate()
		{
			if (adapter is AndroidX.Fragment.App.FragmentStatePagerAdapter fragments)
			{
				int limit = Math.Max(1, OffscreenPageLimit);
				for (int i = Math.Max(0, current - limit); i <= Math.Min(fragments.Count - 1, current + limit); i++)
				{
					if (pages.ContainsKey(i)) continue;
					var fragment = pages[i] = fragments.GetItem(i);
					if (!fragment.IsAdded) fragments.Manager.BeginTransaction().Add(Id, fragment).CommitNow();
				}
			}
			for (int i = 0; i < ChildCount; i++) ShowIfCurrent(GetChildAt(i));
		}

		void ShowIfCurrent(View child)
		{
			var visibility = pages.TryGetValue(current, out var f) && f.View == child ? ViewStates.Visible : ViewStates.Gone;
			if (child.Visibility != visibility) child.Visibility = visibility;
		}

		// A page's fragment puts its view here once its host is far enough in its lifecycle.
		public override void AddView(View child, int index)
		{
			base.AddView(child, index);
			ShowIfCurrent(child);
		}
	}
}

namespace AndroidX.SwipeRefreshLayout.Widget
{
	public class SwipeRefreshLayout : ViewGroup
	{
		public SwipeRefreshLayout(Context context) : base(context) { }
		public SwipeRefreshLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }

		/// <summary>Whether the spinner shows; setting it does not tell the app.</summary>
		public bool Refreshing { get; set; }

		public event EventHandler Refresh;

		/// <summary>The user's pull-down gesture: starts refreshing and raises Refresh; ignored while refreshing or disabled.</summary>
		public bool PullToRefresh()
		{
			if (!Enabled || Refreshing) return false;
			Refreshing = true;
			Refresh?.Invoke(this, EventArgs.Empty);
			return true;
		}
	}
}

namespace AndroidX.Core.Text
{
	public static class HtmlCompat
	{
		public const int FromHtmlModeLegacy = 0;
		public const int FromHtmlModeCompact = 63;

		/// <summary>The text of the HTML: line breaks kept, tags dropped, entities decoded (no styles are kept).</summary>
		public static ISpanned FromHtml(string source, int flags)
		{
			string text = Regex.Replace(source ?? "", @"<br\s*/?>", "\n", RegexOptions.IgnoreCase);
			return new Spanned(WebUtility.HtmlDecode(Regex.Replace(text, "<[^>]+>", "")));
		}

		sealed class Spanned : Java.Lang.Object, ISpanned
		{
			readonly string text;
			public Spanned(string text) { this.text = text; }
			public override string ToString() => text;
		}
	}
}
