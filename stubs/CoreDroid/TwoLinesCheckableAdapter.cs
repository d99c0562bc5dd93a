// Replacement of the maker's CoreDroid library: a list adapter of two-line rows that can be checked.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Views;
using Android.Widget;

namespace CoreDroid
{
	public class TwoLinesCheakableData
	{
		public string Text1 { get; set; }
		public string Text2 { get; set; }
		public bool Checked { get; set; }
		public object Tag { get; set; }
	}

	/// <summary>
	/// Rows with a check box (shown in selectable mode only) and two texts (ids Text1, Text2).
	/// A long press enters selectable mode and checks the row; in selectable mode a tap toggles the row,
	/// otherwise it selects it. Check changes raise ItemChecked.
	/// </summary>
	public class TwoLinesCheckableAdapter : ArrayAdapter<TwoLinesCheakableData>
	{
		bool selectableMode;
		TwoLinesCheakableData selected;

		public TwoLinesCheckableAdapter(ListView list, Context context, List<TwoLinesCheakableData> objects) : base(context, 0, objects)
		{
			list.Adapter = this;
			list.ItemClick += List_ItemClick;
			list.ItemLongClick += List_ItemLongClick;
		}

		public event EventHandler ItemChecked;

		/// <summary>The row tapped outside selectable mode; -1 when none (or when it has been removed).</summary>
		public int SelectedIndex
		{
			get => selected == null ? -1 : GetPosition(selected);
			set => selected = value >= 0 && value < Count ? GetItem(value) : null;
		}

		/// <summary>Leaving selectable mode unchecks every row.</summary>
		public bool IsSelectableMode
		{
			get => selectableMode;
			set
			{
				if (selectableMode == value)
				{
					return;
				}
				selectableMode = value;
				if (!value)
				{
					for (int i = 0; i < Count; i++)
					{
						GetItem(i).Checked = false;
					}
					selected = null;
				}
				NotifyDataSetChanged();
				if (!value)
				{
					OnItemChecked();
				}
			}
		}

		public override void Clear()
		{
			selected = null;
			base.Clear();
		}

		public override View GetView(int position, View convertView, ViewGroup parent)
		{
			var row = convertView as Row ?? new Row(this);
			var item = GetItem(position);
			row.Position = position;
			row.Binding = true;
			row.Check.Checked = item.Checked;
			row.Binding = false;
			row.Check.Visibility = selectableMode ? ViewStates.Visible : ViewStates.Gone;
			row.Text1.Text = item.Text1;
			row.Text2.Text = item.Text2;
			return row;
		}

		protected virtual void OnItemChecked()
		{
			ItemChecked?.Invoke(this, EventArgs.Empty);
		}

		void List_ItemClick(object sender, AdapterView.ItemClickEventArgs e)
		{
			if (selectableMode)
			{
				var item = GetItem(e.Position);
				item.Checked = !item.Checked;
				NotifyDataSetChanged();
				OnItemChecked();
			}
			else
			{
				SelectedIndex = e.Position;
			}
		}

		void List_ItemLongClick(object sender, AdapterView.ItemLongClickEventArgs e)
		{
			IsSelectableMode = true;
			GetItem(e.Position).Checked = true;
			NotifyDataSetChanged();
			OnItemChecked();
			e.Handled = true;
		}

		sealed class Row : LinearLayout
		{
			public readonly CheckBox Check;
			public readonly TextView Text1;
			public readonly TextView Text2;
			public int Position;
			public bool Binding;

			public Row(TwoLinesCheckableAdapter adapter) : base(adapter.Context)
			{
				Orientation = Orientation.Horizontal;
				Check = new CheckBox(Context) { Focusable = false };
				Check.CheckedChange += (s, e) =>
				{
					if (Binding)
					{
						return;
					}
					adapter.GetItem(Position).Checked = e.IsChecked;
					adapter.OnItemChecked();
				};
				AddView(Check);

				var texts = new LinearLayout(Context) { Orientation = Orientation.Vertical };
				Text1 = new TextView(Context) { Id = Android.Resource.Id.Text1 };
				Text1.SetTextAppearance(Android.Resource.Attribute.TextAppearanceMedium);
				Text2 = new TextView(Context) { Id = Android.Resource.Id.Text2 };
				Text2.SetTextAppearance(Android.Resource.Attribute.TextAppearanceSmall);
				texts.AddView(Text1);
				texts.AddView(Text2);
				AddView(texts);
			}
		}
	}
}
