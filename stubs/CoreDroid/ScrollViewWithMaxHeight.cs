// Replacement of the maker's CoreDroid library: a scroll view whose height can be capped.
using Android.Content;
using Android.Util;
using Android.Widget;

namespace CoreDroid
{
	public class ScrollViewWithMaxHeight : ScrollView
	{
		public ScrollViewWithMaxHeight(Context context) : base(context) { }
		public ScrollViewWithMaxHeight(Context context, IAttributeSet attrs) : base(context, attrs) { }

		/// <summary>The greatest height in pixels; -1 for none.</summary>
		public int MaxHeight { get; set; } = -1;
	}
}
