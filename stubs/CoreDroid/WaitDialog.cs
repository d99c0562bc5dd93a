// Replacement of the maker's CoreDroid library: a plain "please wait" progress dialog.
using Android.Content;
using Android.Widget;

namespace CoreDroid
{
	public class WaitDialog : Android.App.Dialog
	{
		public WaitDialog(Context context) : base(context)
		{
			SetCancelable(false);
			var layout = new LinearLayout(context) { Orientation = Orientation.Horizontal };
			layout.AddView(new ProgressBar(context) { Indeterminate = true });
			layout.AddView(new TextView(context) { Text = "Please wait..." });
			SetContentView(layout);
		}

		/// <summary>Closes the dialog if it is showing.</summary>
		public void Close()
		{
			Dismiss();
		}
	}
}
