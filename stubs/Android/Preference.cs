// Stand-in of AndroidX.Preference: preferences read from the app's preference XML, kept in the default shared preferences, shown as rows.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Android.Content;
using Android.Content.Res;
using Android.OS;
using Android.Text;
using Android.Util;
using Android.Views;
using Android.Widget;
using Orientation = Android.Widget.Orientation;

namespace AndroidX.Preference
{
	public static class PreferenceManager
	{
		public static ISharedPreferences GetDefaultSharedPreferences(Context context) => SharedPreferences.Get(context.PackageName + "_preferences");
	}

	public class Preference : Java.Lang.Object
	{
		string title;
		string summary;
		LinearLayout row;
		TextView titleView;
		TextView summaryView;

		public Preference(Context context) { Context = context; }

		public Context Context { get; }
		public string Key { get; set; }
		public bool Persistent { get; set; } = true;
		public object DefaultValue { get; set; }
		public ISharedPreferences SharedPreferences => PreferenceManager.GetDefaultSharedPreferences(Context);

		public string Title
		{
			get => title;
			set
			{
				title = value;
				NotifyChanged();
			}
		}

		public string Summary
		{
			get => summary;
			set
			{
				summary = value;
				NotifyChanged();
			}
		}

		public event EventHandler<PreferenceChangeEventArgs> PreferenceChange;

		public class PreferenceChangeEventArgs : EventArgs
		{
			public PreferenceChangeEventArgs(bool handled, Preference preference, object newValue)
			{
				Handled = handled;
				Preference = preference;
				NewValue = newValue;
			}

			/// <summary>False keeps the old value (the Java listener's return value).</summary>
			public bool Handled { get; set; }
			public Preference Preference { get; }
			public object NewValue { get; }
		}

		/// <summary>Asks the change handlers; true when the new value is to be stored.</summary>
		public bool CallChangeListener(object newValue)
		{
			if (PreferenceChange == null) return true;
			var e = new PreferenceChangeEventArgs(true, this, newValue);
			PreferenceChange(this, e);
			return e.Handled;
		}

		/// <summary>What a tap on the row does.</summary>
		public void PerformClick() => OnClick();

		protected virtual void OnClick() { }

		bool ShouldPersist => Persistent && Key != null;
		protected bool HasPersisted => ShouldPersist && SharedPreferences.Contains(Key);

		protected void Persist(Func<ISharedPreferencesEditor, ISharedPreferencesEditor> put)
		{
			if (ShouldPersist) put(SharedPreferences.Edit()).Apply();
		}

		/// <summary>Loads the stored value, or takes the default and stores it when the key is absent (as on attaching to the screen).</summary>
		internal void SetInitialValue()
		{
			if (HasPersisted) OnSetInitialValue(null);
			else if (DefaultValue != null) OnSetInitialValue(DefaultValue);
		}

		/// <summary>defaultValue null: read the stored value; else set and store the default.</summary>
		protected virtual void OnSetInitialValue(object defaultValue) { }

		/// <summary>The XML text of android:defaultValue in this preference's type.</summary>
		internal virtual object ParseDefault(string value) => value;

		/// <summary>The second line of the row: the summary, else the current value.</summary>
		protected virtual string RowSummary => Summary;

		internal virtual View CreateRow()
		{
			row = new LinearLayout(Context) { Orientation = Orientation.Vertical, Tag = Key, Clickable = true };
			row.SystemClick = PerformClick;
			titleView = new TextView(Context) { Id = Android.Resource.Id.Title };
			summaryView = new TextView(Context);
			foreach (var text in new[] { titleView, summaryView })
			{
				text.SystemClick = PerformClick;
				row.AddView(text);
			}
			NotifyChanged();
			return row;
		}

		protected void NotifyChanged()
		{
			if (row == null) return;
			titleView.Text = Title;
			summaryView.Text = RowSummary;
			summaryView.Visibility = string.IsNullOrEmpty(summaryView.Text) ? ViewStates.Gone : ViewStates.Visible;
			OnUpdateRow(row);
		}

		protected virtual void OnUpdateRow(LinearLayout row) { }

		public override string ToString() => Key ?? Title ?? base.ToString();
	}

	public abstract class PreferenceGroup : Preference
	{
		readonly List<Preference> preferences = new List<Preference>();

		protected PreferenceGroup(Context context) : base(context) { }

		public int PreferenceCount => preferences.Count;
		public Preference GetPreference(int index) => preferences[index];

		public bool AddPreference(Preference preference)
		{
			preferences.Add(preference);
			preference.SetInitialValue();
			return true;
		}

		/// <summary>
		/// Only the children are searched, descending into nested groups; AndroidX also returns the
		/// group itself when its own key matches, and throws on a null key.
		/// </summary>
		public Preference FindPreference(string key)
		{
			foreach (var p in preferences)
			{
				if (p.Key == key) return p;
				if (p is PreferenceGroup g && g.FindPreference(key) is Preference found) return found;
			}
			return null;
		}

		/// <summary>A header row with the group's title (none for the screen), then the rows of its preferences.</summary>
		internal void AddRows(ViewGroup list)
		{
			if (this is PreferenceCategory && Title != null) list.AddView(new TextView(Context) { Text = Title });
			foreach (var p in preferences)
			{
				if (p is PreferenceGroup g) g.AddRows(list);
				else list.AddView(p.CreateRow());
			}
		}
	}

	public class PreferenceScreen : PreferenceGroup
	{
		public PreferenceScreen(Context context) : base(context) { }
	}

	public class PreferenceCategory : PreferenceGroup
	{
		public PreferenceCategory(Context context) : base(context) { }
	}

	public abstract class TwoStatePreference : Preference
	{
		bool isChecked;
		CheckBox box;

		protected TwoStatePreference(Context context) : base(context) { }

		public bool Checked
		{
			get => isChecked;
			// Stores and refreshes the row on every set, even when the value is unchanged, where
			// AndroidX skips the write when the value is the same and was already set.
			set
			{
				isChecked = value;
				Persist(e => e.PutBoolean(Key, value));
				NotifyChanged();
			}
		}

		protected override void OnClick()
		{
			bool newValue = !Checked;
			if (CallChangeListener(newValue)) Checked = newValue;
			else NotifyChanged();
		}

		protected override void OnSetInitialValue(object defaultValue)
		{
			Checked = defaultValue == null ? SharedPreferences.GetBoolean(Key, false) : (bool)defaultValue;
		}

		internal override object ParseDefault(string value) => value == "true";

		internal override View CreateRow()
		{
			box = null;
			return base.CreateRow();
		}

		protected override void OnUpdateRow(LinearLayout row)
		{
			if (box == null)
			{
				// The box toggles itself when tapped; the preference then decides and sets it back to its value.
				box = new CheckBox(Context);
				box.SystemClick = PerformClick;
				row.AddView(box);
			}
			box.Checked = Checked;
		}
	}

	public class CheckBoxPreference : TwoStatePreference
	{
		public CheckBoxPreference(Context context) : base(context) { }
	}

	/// <summary>Preferences whose tap opens a dialog with a text field; OK offers the typed text.</summary>
	public abstract class DialogPreference : Preference
	{
		protected DialogPreference(Context context) : base(context) { }

		public string DialogTitle { get; set; }

		protected abstract string DialogText { get; }
		protected abstract void OnDialogOk(string text);
		protected virtual void OnBindEditText(EditText editText) { }

		/// <summary>
		/// Builds and shows the AlertDialog directly on tap; in AndroidX the fragment shows a
		/// dialog fragment for it through OnDisplayPreferenceDialog.
		/// </summary>
		protected override void OnClick()
		{
			var edit = new EditText(Context) { Id = EditId, Text = DialogText };
			OnBindEditText(edit);
			new AndroidX.AppCompat.App.AlertDialog.Builder(Context)
				.SetTitle(DialogTitle ?? Title)
				.SetView(edit)
				.SetPositiveButton(Android.Resource.String.Ok, (s, e) => OnDialogOk(edit.Text))
				.SetNegativeButton(Android.Resource.String.Cancel, null)
				.Show();
		}

		/// <summary>android.R.id.edit, the id of the dialog's text field.</summary>
		public const int EditId = Android.Resource.Id.Edit;
	}

	public class EditTextPreference : DialogPreference
	{
		string text;

		public EditTextPreference(Context context) : base(context) { }

		public string Text
		{
			get => text;
			set
			{
				text = value;
				Persist(e => e.PutString(Key, value));
				NotifyChanged();
			}
		}

		public event EventHandler<BindEditTextEventArgs> BindEditText;

		public class BindEditTextEventArgs : EventArgs
		{
			public BindEditTextEventArgs(EditText p0) { P0 = p0; }
			public EditText P0 { get; }
		}

		protected override string DialogText => Text;
		/// <summary>
		/// Falls back to the stored text when no summary is set; AndroidX shows the text as the
		/// summary only when a summary provider is attached.
		/// </summary>
		protected override string RowSummary => Summary ?? Text;
		protected override void OnBindEditText(EditText editText) => BindEditText?.Invoke(this, new BindEditTextEventArgs(editText));

		protected override void OnDialogOk(string value)
		{
			if (CallChangeListener(value)) Text = value;
		}

		protected override void OnSetInitialValue(object defaultValue)
		{
			Text = defaultValue == null ? SharedPreferences.GetString(Key, null) : (string)defaultValue;
		}
	}

	/// <summary>An int between Min and Max; a tap opens a dialog with a number field for it.</summary>
	public class SeekBarPreference : DialogPreference
	{
		int value;

		public SeekBarPreference(Context context) : base(context) { }

		public int Min { get; set; }
		public int Max { get; set; } = 100;

		public int Value
		{
			get => value;
			set
			{
				this.value = Math.Clamp(value, Min, Max);
				Persist(e => e.PutInt(Key, this.value));
				NotifyChanged();
			}
		}

		protected override string DialogText => Value.ToString(CultureInfo.InvariantCulture);
		protected override string RowSummary => Summary ?? DialogText;

		protected override void OnBindEditText(EditText editText)
		{
			editText.InputType = InputTypes.ClassNumber | (Min < 0 ? InputTypes.NumberFlagSigned : 0);
		}

		/// <summary>
		/// AndroidX shows an inline seek bar in the row instead of this dialog.
		/// </summary>
		protected override void OnDialogOk(string text)
		{
			if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v)) return;
			v = Math.Clamp(v, Min, Max);
			if (CallChangeListener(v)) Value = v;
		}

		protected override void OnSetInitialValue(object defaultValue)
		{
			Value = defaultValue == null ? SharedPreferences.GetInt(Key, 0) : (int)defaultValue;
		}

		internal override object ParseDefault(string value) => int.Parse(value, CultureInfo.InvariantCulture);
	}

	public abstract class PreferenceFragmentCompat : AndroidX.Fragment.App.Fragment
	{
		public const string ArgPreferenceRoot = "androidx.preference.PreferenceFragmentCompat.PREFERENCE_ROOT";

		public PreferenceScreen PreferenceScreen { get; set; }

		public abstract void OnCreatePreferences(Bundle savedInstanceState, string rootKey);

		public override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);
			OnCreatePreferences(savedInstanceState, Arguments?.GetString(ArgPreferenceRoot));
		}

		public Preference FindPreference(string key) => PreferenceScreen?.FindPreference(key);

		/// <summary>Inflates the preference XML into the screen (added to the screen there is already).</summary>
		public void AddPreferencesFromResource(int preferencesResId)
		{
			var root = ResourceTable.Xml(preferencesResId).Root;
			PreferenceScreen ??= new PreferenceScreen(RequireContext());
			foreach (var e in root.Elements()) PreferenceScreen.AddPreference(Inflate(e));
		}

		Preference Inflate(XElement e)
		{
			var context = RequireContext();
			string name = e.Name.LocalName;
			if (name.StartsWith("androidx.preference.")) name = name.Substring("androidx.preference.".Length);
			Preference p = name switch
			{
				"PreferenceScreen" => new PreferenceScreen(context),
				"PreferenceCategory" => new PreferenceCategory(context),
				"CheckBoxPreference" => new CheckBoxPreference(context),
				"EditTextPreference" => new EditTextPreference(context),
				"SeekBarPreference" => new SeekBarPreference(context),
				"Preference" => new Preference(context),
				_ => throw new InflateException("Binary XML file: Error inflating class " + e.Name.LocalName),
			};
			var a = new XmlAttributeSet(e);
			// AndroidX takes each attribute in the android: or the app: namespace
			object Attr(string attr) => a.Get(attr) ?? a.Get(attr, XmlAttributeSet.AppNs);
			p.Key = Attr("key") as string;
			p.Title = Attr("title") as string;
			p.Summary = Attr("summary") as string;
			if (Attr("persistent") is string persistent) p.Persistent = persistent != "false";
			if (p is DialogPreference d) d.DialogTitle = Attr("dialogTitle") as string;
			if (p is SeekBarPreference seek)
			{
				if (Attr("min") is string min) seek.Min = int.Parse(min, CultureInfo.InvariantCulture);
				if (Attr("max") is string max) seek.Max = int.Parse(max, CultureInfo.InvariantCulture);
			}
			if (Attr("defaultValue") is string value) p.DefaultValue = p.ParseDefault(value);
			if (p is PreferenceGroup group)
			{
				foreach (var child in e.Elements()) group.AddPreference(Inflate(child));
			}
			return p;
		}

		/// <summary>A scrolling list with one row per preference; tap a row (its Tag is the key) or its title.</summary>
		public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
		{
			// A plain LinearLayout inside a ScrollView with every row built at once, where
			// AndroidX uses a RecyclerView.
			var list = new LinearLayout(RequireContext()) { Orientation = Orientation.Vertical, Id = Android.Resource.Id.List };
			PreferenceScreen?.AddRows(list);
			var scroll = new ScrollView(RequireContext());
			scroll.AddView(list);
			return scroll;
		}
	}
}
