/*
 * Map page that, on each location update, compares the last QZNEO fix with the phone's GPS
 * position and writes either the distance or the reason there is none into one text view. The text
 * is built on the timer thread; only the assignment runs on the UI thread.
 */
using Android.Gms.Maps.Model;
using Android.OS;
using Android.Views;
using Android.Widget;
using CoreDroid;
using System;

namespace QzDroid.Pages
{
	/// <summary>
	/// Map page that shows the distance between the QZNEO fix and the phone position
	/// </summary>
	public class ContentDistancePage : ContentMapListBasePage
	{
		private TextView textDistance;

		public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
		{
			try
			{
				return CreateView(inflater, container, savedInstanceState, Resource.Layout.content_distance);
			}
			catch (Exception ex)
			{
				Log.Message(ex);
				return null;
			}
		}

		public override void OnViewCreated(View view, Bundle savedInstanceState)
		{
			try
			{
				// Set before base.OnViewCreated; until set, updates skip the assignment.
				textDistance = view.FindViewById<TextView>(Resource.Id.textDistance);

				base.OnViewCreated(view, savedInstanceState);
			}
			catch (Exception ex)
			{
				Log.Message(ex);
			}
		}

		// Runs every second on a timer thread
		protected override void OnLocationUpdate(object startTick)
		{
			// The base update runs first, even when this page then returns early.
			base.OnLocationUpdate(startTick);

			try
			{
				var activity = Activity;
				// Null while the fragment is detached; nothing is shown then.
				if (activity == null)
				{
					return;
				}

				// read once: the UI thread may clear stale values meanwhile
				var quality = QzNeoLocation.Quality ?? 0;
				var latitude = QzNeoLocation.Latitude;
				var longitude = QzNeoLocation.Longitude;

				string text;
				// A quality of 0 or none means no fix.
				if (quality <= 0 || latitude == null || longitude == null)
				{
					text = activity.GetString(Resource.String.PageDistance_NoQzNeo);
				}
				else if (GpsLocation == null || !GpsLocation.IsLocationAvailable)
				{
					text = activity.GetString(Resource.String.PageDistance_NoGps);
				}
				else
				{
					// LatLng wraps Java objects; using disposes them after CalcDistance.
					using var qzNeo = new LatLng(latitude.Value, longitude.Value);
					using var gps = new LatLng(GpsLocation.Latitude, GpsLocation.Longitude);
					text = string.Format(activity.GetString(Resource.String.PageDistance_Format), CalcDistance(qzNeo, gps));
				}

				activity.RunOnUiThread(() =>
				{
					// Still null if OnViewCreated failed before the lookup.
					if (textDistance != null)
					{
						textDistance.Text = text;
					}
				});
			}
			catch (Exception ex)
			{
				Log.Message(ex);
			}
		}
	}
}
