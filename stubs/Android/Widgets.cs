// Stand-in of Android.Widget: the framework widgets, list views with their adapters, toasts.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Host;
using Android.Text;
using Android.Util;
using Android.Views;

namespace Android.Text
{
	[Flags]
	public enum InputTypes
	{
		Null = 0,
		ClassText = 1,
		ClassNumber = 2,
		ClassPhone = 3,
		NumberFlagSigned = 0x1000,
		NumberFlagDecimal = 0x2000,
		TextVariationPassword = 0x80,
	}

	public interface ISpanned : Java.Lang.ICharSequence { }
}

namespace Android.Database
{
	public abstract class DataSetObserver : Java.Lang.Object
	{
		public virtual void OnChanged() { }
	}
}

namespace Android.Widget
{
	public enum Orientation
	{
		Horizontal = 0,
		Vertical = 1,
	}

	public enum ToastLength
	{
		Short = 0,
		Long = 1,
	}

	public class FrameLayout : ViewGroup
	{
		public FrameLayout(Context context) : base(context) { }
		public FrameLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }

		public new class LayoutParams : MarginLayoutParams
		{
			public LayoutParams(int width, int height) : base(width, height) { }
		}
	}

	public class LinearLayout : ViewGroup
	{
		public LinearLayout(Context context) : base(context) { }
		public LinearLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }
		/// <summary>
		/// The defStyleAttr argument, and defStyleRes in the next constructor, are ignored in this
		/// stub, unlike Android, which applies the default style they name.
		/// </summary>
		public LinearLayout(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs) { }
		public LinearLayout(Context context, IAttributeSet attrs, int defStyleAttr, int defStyleRes) : base(context, attrs) { }
		protected LinearLayout(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer) : base(javaReference, transfer) { }

		public Orientation Orientation { get; set; }

		protected internal override void ApplyAttributes(XmlAttributeSet attrs)
		{
			base.ApplyAttributes(attrs);
			Orientation = attrs.GetAttributeValue(XmlAttributeSet.AndroidNs, "orientation") == "vertical" ? Orientation.Vertical : Orientation.Horizontal;
		}

		public new class LayoutParams : MarginLayoutParams
		{
			public LayoutParams(int width, int height) : base(width, height) { }
			public LayoutParams(int width, int height, float weight) : base(width, height) { Weight = weight; }
			public float Weight { get; set; }
		}
	}

	public class TableLayout : LinearLayout
	{
		public TableLayout(Context context) : base(context) { Orientation = Orientation.Vertical; }
		public TableLayout(Context context, IAttributeSet attrs) : base(context, attrs) { Orientation = Orientation.Vertical; }
	}

	public class TableRow : LinearLayout
	{
		public TableRow(Context context) : base(context) { }
		public TableRow(Context context, IAttributeSet attrs) : base(context, attrs) { }
	}

	public class ScrollView : FrameLayout
	{
		public ScrollView(Context context) : base(context) { }
		public ScrollView(Context context, IAttributeSet attrs) : base(context, attrs) { }
	}

	public class TextView : View
	{
		string text = "";

		public TextView(Context context) : base(context) { }
		public TextView(Context context, IAttributeSet attrs) : base(context, attrs) { }
		public TextView(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs) { }

		public virtual string Text
		{
			get => text;
			set
			{
				text = value ?? "";
				RequestLayout();
			}
		}

		public Java.Lang.ICharSequence TextFormatted
		{
			// The getter wraps the plain string, so spans given to the setter are lost, unlike
			// Android, which returns the stored CharSequence with its styling.
			get => new Java.Lang.String(Text);
			set => Text = value?.ToString();
		}

		public string Hint { get; set; }
		public int CurrentTextColor { get; private set; } = unchecked((int)0xDE000000);
		public float TextSize { get; set; } = 14;
		public int TextAppearance { get; private set; }
		public GravityFlags Gravity { get; set; }
		public InputTypes InputType { get; set; } = InputTypes.ClassText;

		public void SetTextColor(Color color) => CurrentTextColor = color;
		/// <summary>
		/// Only records the id in this stub, while Android applies the appearance's text size,
		/// colour and style to the view.
		/// </summary>
		public void SetTextAppearance(int resId) => TextAppearance = resId;

		protected internal override void ApplyAttributes(XmlAttributeSet attrs)
		{
			base.ApplyAttributes(attrs);
			if (attrs.Get("text") is string t) text = ResourceTable.Unescape(t);
			if (attrs.Get("hint") is string h) Hint = h;
			if (attrs.Get("textColor") is object c) CurrentTextColor = c is int argb ? argb : Color.ParseColor((string)c);
			if (attrs.GetAttributeValue(XmlAttributeSet.AndroidNs, "inputType") is string type)
			{
				InputType = type.Split('|').Aggregate(InputTypes.Null, (all, one) => all | one switch
				{
					"number" => InputTypes.ClassNumber,
					"numberSigned" => InputTypes.ClassNumber | InputTypes.NumberFlagSigned,
					"numberDecimal" => InputTypes.ClassNumber | InputTypes.NumberFlagDecimal,
					"phone" => InputTypes.ClassPhone,
					"textPassword" => InputTypes.ClassText | InputTypes.TextVariationPassword,
					_ => InputTypes.ClassText,
				});
			}
		}
	}

	public class EditText : TextView
	{
		public EditText(Context context) : base(context) { }
		public EditText(Context context, IAttributeSet attrs) : base(context, attrs) { }

		/// <summary>Text typed on the keyboard that the input type brings up: a number field takes digits (and sign, point).</summary>
		public void Type(string typed)
		{
			if ((InputType & (InputTypes)0xF) == InputTypes.ClassNumber)
			{
				typed = new string(typed.Where(c => char.IsDigit(c)
					|| c == '-' && InputType.HasFlag(InputTypes.NumberFlagSigned)
					|| c == '.' && InputType.HasFlag(InputTypes.NumberFlagDecimal)).ToArray());
			}
			Text = typed;
		}
	}

	public class Button : TextView
	{
		public Button(Context context) : base(context) { }
		public Button(Context context, IAttributeSet attrs) : base(context, attrs) { }
	}

	public class CompoundButton : Button
	{
		bool isChecked;

		public CompoundButton(Context context) : base(context) { }
		public CompoundButton(Context context, IAttributeSet attrs) : base(context, attrs) { }

		public event EventHandler<CheckedChangeEventArgs> CheckedChange;

		public bool Checked
		{
			get => isChecked;
			set
			{
				if (isChecked == value) return;
				isChecked = value;
				CheckedChange?.Invoke(this, new CheckedChangeEventArgs(value));
			}
		}

		public void Toggle() => Checked = !Checked;

		public override bool PerformClick()
		{
			Toggle();
			base.PerformClick();
			// Always reports true in this stub, unlike Android, which toggles and then returns
			// whatever the base click handling returned, false when no click listener is set.
			return true;
		}

		protected internal override void ApplyAttributes(XmlAttributeSet attrs)
		{
			base.ApplyAttributes(attrs);
			isChecked = attrs.GetAttributeValue(XmlAttributeSet.AndroidNs, "checked") == "true";
		}

		public class CheckedChangeEventArgs : EventArgs
		{
			public CheckedChangeEventArgs(bool isChecked) { IsChecked = isChecked; }
			public bool IsChecked { get; }
		}
	}

	public class CheckBox : CompoundButton
	{
		public CheckBox(Context context) : base(context) { }
		public CheckBox(Context context, IAttributeSet attrs) : base(context, attrs) { }
	}

	public class ImageView : View
	{
		public ImageView(Context context) : base(context) { }
		public ImageView(Context context, IAttributeSet attrs) : base(context, attrs) { }

		/// <summary>What the view shows, for the screen dump.</summary>
		public string Image { get; private set; }
		public Bitmap Bitmap { get; private set; }

		public void SetImageBitmap(Bitmap bitmap)
		{
			Bitmap = bitmap;
			Image = bitmap == null ? null : "bitmap " + bitmap.Width + "x" + bitmap.Height;
		}

		public void SetImageResource(int resId) => Image = resId == 0 ? null : ResourceTable.Name(resId)?.name ?? "#" + resId;

		protected internal override void ApplyAttributes(XmlAttributeSet attrs)
		{
			base.ApplyAttributes(attrs);
			if (attrs.Get("src") is int res && res != 0) SetImageResource(res);
		}
	}

	public class ImageButton : ImageView
	{
		public ImageButton(Context context) : base(context) { }
		public ImageButton(Context context, IAttributeSet attrs) : base(context, attrs) { }
	}

	public class ProgressBar : View
	{
		public ProgressBar(Context context) : base(context) { }
		public ProgressBar(Context context, IAttributeSet attrs) : base(context, attrs) { }

		public int Max { get; set; } = 100;
		/// <summary>
		/// Progress is stored as given, unlike Android, which clamps it into the range up to Max.
		/// </summary>
		public int Progress { get; set; }
		public bool Indeterminate { get; set; }
	}

	public interface IListAdapter
	{
		int Count { get; }
		View GetView(int position, View convertView, ViewGroup parent);
		bool IsEnabled(int position);
		void RegisterDataSetObserver(Android.Database.DataSetObserver observer);
		void UnregisterDataSetObserver(Android.Database.DataSetObserver observer);
	}

	public class ArrayAdapter<T> : Java.Lang.Object, IListAdapter
	{
		readonly List<T> items;
		readonly List<Android.Database.DataSetObserver> observers = new List<Android.Database.DataSetObserver>();
		readonly int resource;
		readonly int textViewResourceId;

		public ArrayAdapter(Context context, int resource) : this(context, resource, 0, new List<T>()) { }
		public ArrayAdapter(Context context, int resource, IList<T> objects) : this(context, resource, 0, objects) { }

		public ArrayAdapter(Context context, int resource, int textViewResourceId, IList<T> objects)
		{
			Context = context;
			this.resource = resource;
			this.textViewResourceId = textViewResourceId;
			items = objects as List<T> ?? new List<T>(objects);
		}

		public Context Context { get; }
		public int Count { get { lock (items) return items.Count; } }
		public T GetItem(int position) { lock (items) return items[position]; }
		public int GetPosition(T item) { lock (items) return items.IndexOf(item); }

		public void Add(T item) => Change(() => items.Add(item));
		public void Insert(T item, int index) => Change(() => items.Insert(index, item));
		public void Remove(T item) => Change(() => items.Remove(item));
		public virtual void Clear() => Change(() => items.Clear());

		void Change(Action change)
		{
			lock (items) change();
			NotifyDataSetChanged();
		}

		public virtual void NotifyDataSetChanged()
		{
			foreach (var o in observers.ToArray()) o.OnChanged();
		}

		public void RegisterDataSetObserver(Android.Database.DataSetObserver observer) => observers.Add(observer);
		public void UnregisterDataSetObserver(Android.Database.DataSetObserver observer) => observers.Remove(observer);
		public virtual bool IsEnabled(int position) => true;

		/// <summary>Inflates the resource and shows the item's ToString in its TextView, as Android's ArrayAdapter does.</summary>
		public virtual View GetView(int position, View convertView, ViewGroup parent)
		{
			var view = convertView ?? LayoutInflater.From(Context).Inflate(resource, parent, false);
			var text = textViewResourceId == 0 ? view as TextView : view.FindViewById<TextView>(textViewResourceId);
			if (text == null) throw new Java.Lang.IllegalStateException("ArrayAdapter requires the resource ID to be a TextView");
			text.Text = GetItem(position)?.ToString();
			return view;
		}
	}

	public abstract class AdapterView : ViewGroup
	{
		protected AdapterView(Context context) : base(context) { }
		protected AdapterView(Context context, IAttributeSet attrs) : base(context, attrs) { }

		public event EventHandler<ItemClickEventArgs> ItemClick;
		public event EventHandler<ItemLongClickEventArgs> ItemLongClick;

		public bool PerformItemClick(View view, int position, long id)
		{
			if (ItemClick == null) return false;
			ItemClick(this, new ItemClickEventArgs(this, view, position, id));
			return true;
		}

		public bool PerformItemLongClick(View view, int position, long id)
		{
			if (ItemLongClick == null) return false;
			var e = new ItemLongClickEventArgs(this, view, position, id);
			ItemLongClick(this, e);
			return e.Handled;
		}

		public class ItemClickEventArgs : EventArgs
		{
			public ItemClickEventArgs(AdapterView parent, View view, int position, long id)
			{
				Parent = parent;
				View = view;
				Position = position;
				Id = id;
			}

			public AdapterView Parent { get; }
			public View View { get; }
			public int Position { get; }
			public long Id { get; }
		}

		public class ItemLongClickEventArgs : ItemClickEventArgs
		{
			public ItemLongClickEventArgs(AdapterView parent, View view, int position, long id) : base(parent, view, position, id) { }
			public bool Handled { get; set; } = true;
		}
	}

	/// <summary>Shows one row per adapter item; rows are rebuilt by the window's layout pass after a change.</summary>
	public class ListView : AdapterView
	{
		IListAdapter adapter;
		readonly Observer observer;
		bool dirty;

		public ListView(Context context) : base(context) { observer = new Observer(this); }
		public ListView(Context context, IAttributeSet attrs) : base(context, attrs) { observer = new Observer(this); }

		public IListAdapter Adapter
		{
			get => adapter;
			set
			{
				adapter?.UnregisterDataSetObserver(observer);
				adapter = value;
				adapter?.RegisterDataSetObserver(observer);
				Changed();
			}
		}

		public int Count => adapter?.Count ?? 0;

		void Changed()
		{
			dirty = true;
			RequestLayout();
		}

		protected internal override void OnLayoutPass()
		{
			if (!dirty) return;
			dirty = false;
			var old = Enumerable.Range(0, ChildCount).Select(GetChildAt).ToList();
			base.RemoveAllViews();
			// Every adapter item gets a row here, whereas Android's ListView only creates and
			// recycles rows for the items on screen.
			for (int i = 0; adapter != null && i < adapter.Count; i++)
			{
				var row = adapter.GetView(i, i < old.Count ? old[i] : null, this);
				if (row.Parent is ViewGroup p) p.RemoveView(row);
				AddView(row);
			}
		}

		/// <summary>Taps row <paramref name="position"/>, laying the rows out first if they are stale.</summary>
		public bool PerformItemClick(int position)
		{
			OnLayoutPass();
			if (adapter == null || position < 0 || position >= adapter.Count || !adapter.IsEnabled(position)) return false;
			return PerformItemClick(GetChildAt(position), position, position);
		}

		sealed class Observer : Android.Database.DataSetObserver
		{
			readonly ListView list;
			public Observer(ListView list) { this.list = list; }
			public override void OnChanged() => list.Changed();
		}
	}

	public class Toast : Java.Lang.Object
	{
		readonly string text;

		Toast(string text) { this.text = text; }

		/// <summary>
		/// The duration argument is ignored in this stub, unlike Android, which shows the toast for
		/// a short or long time accordingly.
		/// </summary>
		public static Toast MakeText(Context context, string text, ToastLength duration) => new Toast(text);
		public static Toast MakeText(Context context, int resId, ToastLength duration) => new Toast(context.GetString(resId));
		public static Toast MakeText(Context context, Java.Lang.ICharSequence text, ToastLength duration) => new Toast(text?.ToString());

		/// <summary>
		/// Hands the text to the host instead of putting a window on screen, as Android does.
		/// </summary>
		public void Show() => AndroidHost.ShowToast(text);
	}
}
