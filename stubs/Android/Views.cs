// Stand-in of Android.Views: the view tree, layout inflation from the app's layout files, menus, windows.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Util;
using AndroidX.Fragment.App;

namespace Android.Util
{
	public interface IAttributeSet { }

	/// <summary>The attributes of one element of a layout file.</summary>
	public sealed class XmlAttributeSet : Java.Lang.Object, IAttributeSet
	{
		public const string AndroidNs = "http://schemas.android.com/apk/res/android";
		public const string AppNs = "http://schemas.android.com/apk/res-auto";

		public XmlAttributeSet(XElement element) { Element = element; }

		public XElement Element { get; }
		public string GetAttributeValue(string namespaceUri, string name) => (string)Element.Attribute(XName.Get(name, namespaceUri ?? ""));

		/// <summary>An android: attribute with its @-reference resolved (string, colour int, id), or null.</summary>
		public object Get(string name, string namespaceUri = AndroidNs) => ResourceTable.Resolve(GetAttributeValue(namespaceUri, name));
	}
}

namespace Android.Views
{
	public enum ViewStates
	{
		Visible = 0,
		Invisible = 4,
		Gone = 8,
	}

	[Flags]
	public enum GravityFlags
	{
		NoGravity = 0,
		Center = 17,
		Top = 48,
		Bottom = 80,
		Left = 3,
		Right = 5,
		Start = 8388611,
		End = 8388613,
	}

	public interface IViewParent { }

	public class InflateException : Java.Lang.RuntimeException
	{
		public InflateException(string message) : base(message) { }
	}

	public class View : Java.Lang.Object
	{
		EventHandler click;
		EventHandler<LongClickEventArgs> longClick;
		ViewStates visibility;
		ViewTreeObserver observer;

		public View(Context context) { Context = context; }

		public View(Context context, IAttributeSet attrs) : this(context)
		{
			if (attrs is XmlAttributeSet x) ApplyAttributes(x);
		}

		/// <summary>
		/// The style attribute and style resource are ignored here, so only the element's own
		/// attributes apply; Android also applies the values of the style.
		/// </summary>
		public View(Context context, IAttributeSet attrs, int defStyleAttr) : this(context, attrs) { }
		public View(Context context, IAttributeSet attrs, int defStyleAttr, int defStyleRes) : this(context, attrs) { }
		protected View(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer) : base(javaReference, transfer) { }

		public Context Context { get; }
		public int Id { get; set; } = -1;
		public Java.Lang.Object Tag { get; set; }
		public ViewGroup.LayoutParams LayoutParameters { get; set; }
		public Drawable Background { get; set; }
		public bool Enabled { get; set; } = true;
		public bool Clickable { get; set; }
		public bool LongClickable { get; set; }
		public bool Focusable { get; set; }
		public float Alpha { get; set; } = 1f;
		public float TranslationX { get; set; }
		public float TranslationY { get; set; }
		public int PaddingLeft { get; private set; }
		public int PaddingTop { get; private set; }
		public int PaddingRight { get; private set; }
		public int PaddingBottom { get; private set; }
		public IViewParent Parent { get; internal set; }

		/// <summary>The window this view is shown in, through its parents.</summary>
		internal virtual Window AttachedWindow => (Parent as View)?.AttachedWindow;
		public bool IsAttachedToWindow => AttachedWindow != null;
		public bool IsShown => Visibility == ViewStates.Visible && (Parent is View p ? p.IsShown : AttachedWindow != null);

		public virtual ViewStates Visibility
		{
			get => visibility;
			set
			{
				visibility = value;
				RequestLayout();
			}
		}

		// A simple layout: explicit sizes in pixels, else the parent's size (the screen at the top).
		public int Width => LayoutParameters != null && LayoutParameters.Width >= 0 ? LayoutParameters.Width : (Parent as View)?.Width ?? Resources.DisplayMetrics.WidthPixels;
		public int Height => LayoutParameters != null && LayoutParameters.Height >= 0 ? LayoutParameters.Height : (Parent as View)?.Height ?? Resources.DisplayMetrics.HeightPixels;
		/// <summary>
		/// Left and Top are always 0 here, and sizes come from the layout parameters, the parent or
		/// the screen rather than from a layout pass; Android reports the position within the
		/// parent and sizes that stay 0 until the view is laid out.
		/// </summary>
		public int Left => 0;
		public int Top => 0;
		public int Right => Left + Width;
		public int Bottom => Top + Height;
		public int MeasuredWidth => Width;
		public int MeasuredHeight => Height;

		public Resources Resources => Context?.Resources ?? Android.Host.AndroidHost.Resources;
		public ViewTreeObserver ViewTreeObserver => observer ??= new ViewTreeObserver();
		internal ViewTreeObserver ObserverIfAny => observer;

		public event EventHandler Click
		{
			add
			{
				click += value;
				Clickable = true;
			}
			remove => click -= value;
		}

		public event EventHandler<LongClickEventArgs> LongClick
		{
			add
			{
				longClick += value;
				LongClickable = true;
			}
			remove => longClick -= value;
		}

		/// <summary>The framework's own click listener, replaced once the app adds a Click handler (as a Java listener would be).</summary>
		internal Action SystemClick { get; set; }

		public virtual bool PerformClick()
		{
			if (click != null)
			{
				click(this, EventArgs.Empty);
				return true;
			}
			if (SystemClick != null)
			{
				SystemClick();
				return true;
			}
			return false;
		}

		public bool PerformLongClick()
		{
			if (longClick == null) return false;
			var e = new LongClickEventArgs(true);
			longClick(this, e);
			return e.Handled;
		}

		public bool HasClickHandlers => click != null || SystemClick != null;
		public bool HasLongClickHandlers => longClick != null;

		public View FindViewById(int id) => FindViewTraversal(id);
		public T FindViewById<T>(int id) where T : View => (T)FindViewTraversal(id);

		internal virtual View FindViewTraversal(int id) => id == Id ? this : null;

		public void SetBackgroundColor(Color color) => Background = new ColorDrawable(color);

		public void SetPadding(int left, int top, int right, int bottom)
		{
			PaddingLeft = left;
			PaddingTop = top;
			PaddingRight = right;
			PaddingBottom = bottom;
		}

		public void RequestLayout() => AttachedWindow?.ScheduleLayout();
		/// <summary>
		/// Here Invalidate schedules a layout pass; Android's invalidate only asks for a redraw.
		/// </summary>
		public void Invalidate() => RequestLayout();

		public static View Inflate(Context context, int resource, ViewGroup root) => LayoutInflater.From(context).Inflate(resource, root);

		/// <summary>Reads the attributes of a layout element; subclasses read their own after these.</summary>
		protected internal virtual void ApplyAttributes(XmlAttributeSet attrs)
		{
			if (attrs.Get("id") is int id) Id = id;
			if (attrs.Get("visibility") is string v) visibility = v switch { "gone" => ViewStates.Gone, "invisible" => ViewStates.Invisible, _ => ViewStates.Visible };
			if (attrs.GetAttributeValue(XmlAttributeSet.AndroidNs, "enabled") is string e) Enabled = e != "false";
			if (attrs.GetAttributeValue(XmlAttributeSet.AndroidNs, "clickable") is string c) Clickable = c != "false";
			if (attrs.Get("tag") is string tag) Tag = tag;
			switch (attrs.Get("background"))
			{
				case int color when attrs.GetAttributeValue(XmlAttributeSet.AndroidNs, "background").StartsWith("@color"):
					Background = new ColorDrawable(new Color(color));
					break;
				case int res when res != 0:
					Background = Context.GetDrawable(res);
					break;
				case string hex when hex.StartsWith("#"):
					Background = new ColorDrawable(Color.ParseColor(hex));
					break;
			}
			var width = attrs.GetAttributeValue(XmlAttributeSet.AndroidNs, "layout_width");
			var height = attrs.GetAttributeValue(XmlAttributeSet.AndroidNs, "layout_height");
			if (width != null || height != null)
			{
				LayoutParameters = new ViewGroup.MarginLayoutParams(ViewGroup.LayoutParams.Size(width), ViewGroup.LayoutParams.Size(height));
			}
		}

		public class LongClickEventArgs : EventArgs
		{
			public LongClickEventArgs(bool handled) { Handled = handled; }
			public bool Handled { get; set; }
		}

		public override string ToString() => GetType().Name + (Id > 0 ? " #" + Id : "");
	}

	public class ViewGroup : View, IViewParent
	{
		readonly List<View> children = new List<View>();

		public ViewGroup(Context context) : base(context) { }
		public ViewGroup(Context context, IAttributeSet attrs) : base(context, attrs) { }
		public ViewGroup(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs) { }
		public ViewGroup(Context context, IAttributeSet attrs, int defStyleAttr, int defStyleRes) : base(context, attrs) { }
		protected ViewGroup(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer) : base(javaReference, transfer) { }

		public int ChildCount => children.Count;
		public View GetChildAt(int index) => index >= 0 && index < children.Count ? children[index] : null;
		public int IndexOfChild(View child) => children.IndexOf(child);

		public virtual void AddView(View child) => AddView(child, -1);
		public void AddView(View child, ViewGroup.LayoutParams layoutParams)
		{
			child.LayoutParameters = layoutParams;
			AddView(child, -1);
		}

		public virtual void AddView(View child, int index)
		{
			if (child.Parent != null)
			{
				throw new Java.Lang.IllegalStateException("The specified child already has a parent. You must call removeView() on the child's parent first.");
			}
			child.Parent = this;
			children.Insert(index < 0 || index > children.Count ? children.Count : index, child);
			RequestLayout();
		}

		public virtual void RemoveView(View child)
		{
			if (children.Remove(child))
			{
				RequestLayout();
				child.Parent = null;
			}
		}

		public virtual void RemoveAllViews()
		{
			RequestLayout();
			foreach (var child in children) child.Parent = null;
			children.Clear();
		}

		internal override View FindViewTraversal(int id)
		{
			if (id == Id) return this;
			foreach (var child in children.ToArray())
			{
				var found = child.FindViewTraversal(id);
				if (found != null) return found;
			}
			return null;
		}

		/// <summary>Called by the window's layout pass before its children are laid out.</summary>
		protected internal virtual void OnLayoutPass() { }

		public class LayoutParams : Java.Lang.Object
		{
			public const int MatchParent = -1;
			public const int FillParent = -1;
			public const int WrapContent = -2;

			public LayoutParams(int width, int height)
			{
				Width = width;
				Height = height;
			}

			public int Width { get; set; }
			public int Height { get; set; }

			/// <summary>
			/// A missing dimension becomes WrapContent here; Android's inflater throws for a layout
			/// element without layout_width or layout_height.
			/// </summary>
			internal static int Size(string value) => value switch
			{
				null => WrapContent,
				"match_parent" or "fill_parent" => MatchParent,
				"wrap_content" => WrapContent,
				_ => ResourceTable.Dimension(value),
			};
		}

		public class MarginLayoutParams : LayoutParams
		{
			public MarginLayoutParams(int width, int height) : base(width, height) { }

			public int LeftMargin { get; set; }
			public int TopMargin { get; set; }
			public int RightMargin { get; set; }
			public int BottomMargin { get; set; }

			public void SetMargins(int left, int top, int right, int bottom)
			{
				LeftMargin = left;
				TopMargin = top;
				RightMargin = right;
				BottomMargin = bottom;
			}
		}
	}

	public class ViewTreeObserver : Java.Lang.Object
	{
		readonly List<IOnGlobalLayoutListener> listeners = new List<IOnGlobalLayoutListener>();

		public interface IOnGlobalLayoutListener
		{
			void OnGlobalLayout();
		}

		public void AddOnGlobalLayoutListener(IOnGlobalLayoutListener listener) => listeners.Add(listener);

		internal void DispatchOnGlobalLayout()
		{
			foreach (var listener in listeners.ToArray()) listener.OnGlobalLayout();
		}
	}

	public class WindowManagerLayoutParams : ViewGroup.LayoutParams
	{
		public WindowManagerLayoutParams() : base(MatchParent, MatchParent) { }
		public GravityFlags Gravity { get; set; }
	}

	/// <summary>A window: the decor view of an activity or dialog; a layout pass runs after the tree changes.</summary>
	public class Window : Java.Lang.Object
	{
		bool layoutScheduled;

		public Window(Context context)
		{
			Context = context;
			DecorView = new DecorFrame(context, this) { Id = Android.Resource.Id.Content };
		}

		public Context Context { get; }
		public ViewGroup DecorView { get; }
		public WindowManagerLayoutParams Attributes { get; set; } = new WindowManagerLayoutParams();

		/// <summary>True while the window is on the screen.</summary>
		public bool IsShown { get; internal set; }

		internal void ScheduleLayout()
		{
			if (!IsShown || layoutScheduled || Looper.MainLooper == null) return;
			layoutScheduled = true;
			new Handler(Looper.MainLooper).Post(PerformLayout);
		}

		/// <summary>Lays out adapter views, then tells every view's global-layout listeners.</summary>
		public void PerformLayout()
		{
			// No measuring or positioning runs in this pass, only each group's OnLayoutPass and
			// then the global-layout listeners; Android runs a measure and layout traversal first.
			layoutScheduled = false;
			if (!IsShown) return;
			var all = new List<View>();
			void Walk(View v)
			{
				all.Add(v);
				if (v is ViewGroup g)
				{
					g.OnLayoutPass();
					for (int i = 0; i < g.ChildCount; i++) Walk(g.GetChildAt(i));
				}
			}
			Walk(DecorView);
			foreach (var v in all) v.ObserverIfAny?.DispatchOnGlobalLayout();
		}

		sealed class DecorFrame : Android.Widget.FrameLayout
		{
			readonly Window window;
			public DecorFrame(Context context, Window window) : base(context) { this.window = window; }
			internal override Window AttachedWindow => window.IsShown ? window : null;
		}
	}

	public class LayoutInflater : Java.Lang.Object
	{
		static Dictionary<string, Type> viewTypes;

		public LayoutInflater(Context context) { Context = context; }

		public Context Context { get; }

		/// <summary>Where fragments of &lt;fragment&gt; tags go: the activity's or the parent fragment's manager.</summary>
		internal FragmentManager FragmentManager { get; set; }

		public static LayoutInflater From(Context context) => context is Android.App.Activity a ? a.LayoutInflater : new LayoutInflater(context);
		public static LayoutInflater FromContext(Context context) => From(context);

		public View Inflate(int resource, ViewGroup root) => Inflate(resource, root, root != null);

		public View Inflate(int resource, ViewGroup root, bool attachToRoot)
		{
			var xml = ResourceTable.Xml(resource).Root;
			if (xml.Name.LocalName == "merge")
			{
				// With attachToRoot false, a merge root is still inflated into root here; Android
				// throws InflateException for that case.
				if (root == null) throw new InflateException("<merge /> can be used only with a valid ViewGroup root and attachToRoot=true");
				InflateChildren(xml, root);
				return root;
			}
			var view = CreateView(xml);
			if (view is ViewGroup group) InflateChildren(xml, group);
			if (root != null && attachToRoot)
			{
				root.AddView(view);
				return root;
			}
			return view;
		}

		void InflateChildren(XElement parent, ViewGroup group)
		{
			foreach (var e in parent.Elements())
			{
				switch (e.Name.LocalName)
				{
					case "requestFocus":
						continue;
					case "include":
						// Only the include's id is carried over, and only when exactly one view
						// was added; its layout_width, layout_height and visibility, which Android
						// applies to the included root, are dropped here.
						int layout = (int)ResourceTable.Resolve((string)e.Attribute("layout"));
						int count = group.ChildCount;
						Inflate(layout, group, true);
						if (new XmlAttributeSet(e).Get("id") is int id && group.ChildCount == count + 1) group.GetChildAt(count).Id = id;
						continue;
				}
				var view = CreateView(e);
				group.AddView(view);
				if (view is ViewGroup g && e.Name.LocalName != "fragment") InflateChildren(e, g);
			}
		}

		View CreateView(XElement e)
		{
			var attrs = new XmlAttributeSet(e);
			string tag = e.Name.LocalName == "view" ? (string)e.Attribute("class") : e.Name.LocalName;
			try
			{
				if (tag == "fragment" || tag == "androidx.fragment.app.FragmentContainerView" && e.Attribute(XName.Get("name", XmlAttributeSet.AndroidNs)) != null)
				{
					return CreateFragmentView(attrs);
				}
				var type = FindViewType(tag) ?? throw new InflateException("Error inflating class " + tag);
				var ctor = type.GetConstructor(new[] { typeof(Context), typeof(IAttributeSet) });
				// Without a (Context, IAttributeSet) constructor, the view is built from its
				// Context constructor and given the attributes afterwards; Android's inflater
				// needs the two-argument constructor and fails without it.
				if (ctor != null) return (View)ctor.Invoke(new object[] { Context, attrs });
				var view = (View)Activator.CreateInstance(type, Context);
				view.ApplyAttributes(attrs);
				return view;
			}
			catch (TargetInvocationException ex)
			{
				throw new InflateException("Binary XML file line #" + ((IXmlLineInfo)e).LineNumber + ": Error inflating class " + tag + ": " + ex.InnerException?.Message);
			}
		}

		View CreateFragmentView(XmlAttributeSet attrs)
		{
			if (FragmentManager == null) throw new InflateException("<fragment> needs a fragment host");
			string name = attrs.GetAttributeValue(XmlAttributeSet.AndroidNs, "name") ?? attrs.GetAttributeValue(null, "class");
			var type = FindType(name, typeof(Fragment)) ?? throw new InflateException("Error inflating fragment " + name);
			var fragment = (Fragment)Activator.CreateInstance(type);
			return FragmentManager.AddFromLayout(fragment, attrs.Get("id") is int id ? id : -1, Context);
		}

		internal static Type FindViewType(string tag)
		{
			if (!tag.Contains('.'))
			{
				return FindType("android.widget." + tag, typeof(View)) ?? FindType("android.views." + tag, typeof(View));
			}
			return FindType(tag, typeof(View));
		}

		/// <summary>Java class names to managed types: known library packages map to their namespaces, then case is ignored.</summary>
		static Type FindType(string javaName, Type baseType)
		{
			lock (typeof(LayoutInflater))
			{
				if (viewTypes == null)
				{
					viewTypes = new Dictionary<string, Type>();
					foreach (var type in AppDomain.CurrentDomain.GetAssemblies().SelectMany(Java.Lang.Class.SafeTypes))
					{
						if (type.IsAbstract || !(type.IsSubclassOf(typeof(View)) || type.IsSubclassOf(typeof(Fragment)))) continue;
						viewTypes[type.FullName.ToLowerInvariant()] = type;
						viewTypes[Java.Lang.Class.FromType(type).Name.ToLowerInvariant()] = type;
					}
				}
				// Names are compared lowercased, so a tag matches whatever its case; Android
				// matches class names exactly.
				string name = javaName.ToLowerInvariant();
				foreach (var (java, managed) in new[] { ("com.google.android.material.", "google.android.material."), ("com.google.android.gms.", "android.gms."), ("com.sothree.slidinguppanel.", "sothree.slidinguppanellib.") })
				{
					if (name.StartsWith(java)) name = managed + name.Substring(java.Length);
				}
				return viewTypes.TryGetValue(name, out var t) && t.IsSubclassOf(baseType) ? t : null;
			}
		}
	}

	public interface IMenuItem
	{
		int ItemId { get; }
		string Title { get; }
		bool IsChecked { get; }
		bool IsVisible { get; }
		bool IsEnabled { get; }
	}

	public interface IMenu
	{
		int Size();
		IMenuItem GetItem(int index);
		IMenuItem FindItem(int id);
		IMenuItem Add(int groupId, int itemId, int order, string title);
	}

	public sealed class MenuItem : Java.Lang.Object, IMenuItem
	{
		public MenuItem(int itemId, string title)
		{
			ItemId = itemId;
			Title = title;
		}

		public int ItemId { get; }
		public string Title { get; }
		public bool IsCheckable { get; set; }
		public bool IsChecked { get; private set; }
		public bool IsVisible { get; private set; } = true;
		/// <summary>
		/// Always true in this stub; Android menu items can be disabled through setEnabled or
		/// android:enabled, and the menu inflater here does not read that attribute.
		/// </summary>
		public bool IsEnabled => true;

		/// <summary>
		/// Other items of a single-choice group stay checked here; Android unchecks them when one
		/// item is checked.
		/// </summary>
		public IMenuItem SetChecked(bool isChecked) { IsChecked = isChecked; return this; }
		public IMenuItem SetVisible(bool visible) { IsVisible = visible; return this; }
		public override string ToString() => Title;
	}

	public sealed class Menu : Java.Lang.Object, IMenu
	{
		readonly List<IMenuItem> items = new List<IMenuItem>();

		public int Size() => items.Count;
		public IMenuItem GetItem(int index) => items[index];
		public IMenuItem FindItem(int id) => items.FirstOrDefault(i => i.ItemId == id);

		public IMenuItem Add(int groupId, int itemId, int order, string title)
		{
			// groupId and order are not used, so items stay in insertion order; Android places
			// items by their order.
			var item = new MenuItem(itemId, title);
			items.Add(item);
			return item;
		}

		public IEnumerable<IMenuItem> Items => items;
	}

	public class MenuInflater : Java.Lang.Object
	{
		readonly Context context;

		public MenuInflater(Context context) { this.context = context; }

		public void Inflate(int menuRes, IMenu menu)
		{
			void Read(XElement parent, int groupId)
			{
				foreach (var e in parent.Elements())
				{
					var attrs = new XmlAttributeSet(e);
					if (e.Name.LocalName == "group")
					{
						Read(e, attrs.Get("id") is int g ? g : 0);
					}
					else if (e.Name.LocalName == "item")
					{
						var item = (MenuItem)menu.Add(groupId, attrs.Get("id") is int id ? id : 0, 0, attrs.Get("title") as string);
						// Any checkableBehavior on the parent makes the item checkable here,
						// including none, which leaves items not checkable on Android.
						item.IsCheckable = attrs.GetAttributeValue(XmlAttributeSet.AndroidNs, "checkable") == "true" || parent.Attribute(XName.Get("checkableBehavior", XmlAttributeSet.AndroidNs)) != null;
						if (attrs.GetAttributeValue(XmlAttributeSet.AndroidNs, "visible") == "false") item.SetVisible(false);
					}
				}
			}
			Read(ResourceTable.Xml(menuRes).Root, 0);
		}
	}
}
