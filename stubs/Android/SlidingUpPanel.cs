// Stand-in of the SlidingUpPanelLayout library (com.sothree.slidinguppanel): the panel's state, changed by a tap on its drag view.
using System;
using System.Globalization;
using Android.Content;
using Android.Content.Res;
using Android.Util;
using Android.Views;

namespace SOThree.SlidingUpPanelLib
{
	/// <summary>
	/// The main content and a panel over it. A tap on the drag view stands in for the drag:
	/// Collapsed -> Anchored -> Expanded -> Collapsed.
	/// </summary>
	public class SlidingUpPanelLayout : ViewGroup
	{
		PanelState state = PanelState.Collapsed;
		View dragView;

		public SlidingUpPanelLayout(Context context) : base(context) { }
		public SlidingUpPanelLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }

		public enum PanelState
		{
			Expanded,
			Collapsed,
			Anchored,
			Hidden,
			Dragging,
		}

		/// <summary>Height of the panel's part shown while collapsed, in pixels.</summary>
		public int PanelHeight { get; set; }

		/// <summary>Where the panel stops when anchored, as a fraction of the layout's height.</summary>
		public float AnchorPoint { get; set; } = 1f;

		public event EventHandler<PanelStateChangedEventArgs> PanelStateChanged;

		protected internal override void ApplyAttributes(XmlAttributeSet attrs)
		{
			base.ApplyAttributes(attrs);
			if (attrs.GetAttributeValue(XmlAttributeSet.AppNs, "umanoPanelHeight") is string height) PanelHeight = ResourceTable.Dimension(height);
			if (attrs.GetAttributeValue(XmlAttributeSet.AppNs, "umanoAnchorPoint") is string anchor) AnchorPoint = float.Parse(anchor, CultureInfo.InvariantCulture);
			if (attrs.GetAttributeValue(XmlAttributeSet.AppNs, "umanoInitialState") is string initial) state = Enum.Parse<PanelState>(initial, true);
		}

		public PanelState GetPanelState() => state;

		public void SetPanelState(PanelState newState)
		{
			if (newState == PanelState.Dragging) throw new Java.Lang.IllegalArgumentException("Panel state cannot be null or DRAGGING.");
			if (!Enabled || newState == state) return;
			var previous = state;
			state = newState;
			RequestLayout();
			PanelStateChanged?.Invoke(this, new PanelStateChangedEventArgs(this, previous, newState));
		}

		public void SetDragView(int dragViewResId) => SetDragView(FindViewById(dragViewResId));

		public void SetDragView(View view)
		{
			if (dragView != null) dragView.SystemClick = null;
			dragView = view;
			if (view != null)
			{
				view.Clickable = true;
				view.SystemClick = OnDragViewTap;
			}
		}

		void OnDragViewTap()
		{
			switch (state)
			{
				case PanelState.Collapsed:
					SetPanelState(PanelState.Anchored);
					break;
				case PanelState.Anchored:
					SetPanelState(PanelState.Expanded);
					break;
				case PanelState.Expanded:
					SetPanelState(PanelState.Collapsed);
					break;
			}
		}

		public class PanelStateChangedEventArgs : EventArgs
		{
			public PanelStateChangedEventArgs(View panel, PanelState previousState, PanelState newState)
			{
				Panel = panel;
				PreviousState = previousState;
				NewState = newState;
			}

			public View Panel { get; }
			public PanelState PreviousState { get; }
			public PanelState NewState { get; }
		}
	}
}
