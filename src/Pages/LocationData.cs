/*
 * Keeps the saved-location list and its map flags in step. LocationData extends a location detail
 * record with its own map marker, which is rebuilt whenever the detail or the active state
 * changes. The map and the flag icons it uses live in static fields. LocationDataAdapter sets
 * those statics in its constructor, so it must be built before any marker is drawn. Its add,
 * update, find and remove methods keep each row's Tag, a LocationData, together with its marker.
 */
using Android.Gms.Maps;
using Android.Gms.Maps.Model;
using CoreDroid;
using QzDroid.LocationList;
using QzDroid.MessageParser;
using System;
using System.Collections.Generic;
#nullable enable

namespace QzDroid.Pages
{
	public class LocationData : LocationListManager.ItemInfoDetail
	{
		public Marker? Marker = null;
		public DateTime DateTime = DateTime.MinValue;
		/// <summary>
		/// Shared by all items and set by the LocationDataAdapter constructor; a marker built
		/// before that gets a null icon.
		/// </summary>
		public static BitmapDescriptor? ActiveFlagBitmap;
		public static BitmapDescriptor? InactiveFlagBitmap;
		private static GoogleMap? Map;
		/// <summary>
		/// False for rows added from an ItemInfo until SetDetail fills in the detail.
		/// </summary>
		public bool IsDetailDownloaded { get; private set; }

		public LocationData(LocationListManager.ItemInfo info)
		{
			Id = info.Id;
			DateTime = info.DateTime;
		}

		public static void SetMap(GoogleMap map)
		{
			Map = map;
		}

		/// <summary>
		/// Copies every detail field, then replaces any old marker with a draggable inactive flag
		/// at the new position.
		/// </summary>
		public void SetDetail(LocationListManager.ItemInfoDetail detail)
		{
			Id = detail.Id;
			Name = detail.Name;
			Latitude = detail.Latitude;
			Longitude = detail.Longitude;
			Altitude = detail.Altitude;
			Quality = detail.Quality;
			Description = detail.Description;
			Images = detail.Images;
			IsDetailDownloaded = true;

			var options = new MarkerOptions();
			options.SetPosition(new LatLng(detail.Latitude, detail.Longitude));
			options.SetIcon(InactiveFlagBitmap);
			options.SetTitle(detail.Name);
			options.Draggable(true);

			Marker?.Remove();
			Marker = Map!.AddMarker(options);
			SetInfoWindowInfo();
		}

		/// <summary>
		/// Changing the icon means removing the marker and adding a new one, so its Id changes;
		/// FindDataByMarkerID then matches the new Id.
		/// </summary>
		public void SetActiveIcon(bool Active)
		{
			var options = new MarkerOptions();
			options.SetPosition(new LatLng(Latitude, Longitude));
			options.SetIcon(Active ? ActiveFlagBitmap : InactiveFlagBitmap);
			options.SetTitle(Name);
			options.SetSnippet(GetQualityStringDetail(Quality));
			options.Draggable(true);

			Marker?.Remove();
			Marker = Map!.AddMarker(options);
			SetInfoWindowInfo();
		}

		/// <summary>
		/// Gives the shared info window adapter this item's altitude and quality text through the
		/// marker Tag.
		/// </summary>
		private void SetInfoWindowInfo()
		{
			Marker!.Tag = new ContentMapListBasePage.MyInfoWindowAdapter.Values()
			{
				Title = Name!,
				Latitude = Latitude,
				Longitude = Longitude,
				Altitude = Altitude,
				Quality = GetQualityStringDetail(Quality),
			};
		}

		/// <summary>
		/// The instance's Quality picks the branch. A negative value is formatted with
		/// FormatQualityDetail as its magnitude, so -3 shows 3; other values go through
		/// QzNmeaMessage.ToQualityString.
		/// </summary>
		public string GetQualityStringDetail(int Quality)
		{
			if (this.Quality < 0)
			{
				return string.Format(MainActivity.Instance!.GetString(Resource.String.FormatQualityDetail), -Quality);
			}
			return QzNmeaMessage.ToQualityString(Quality);
		}
	}

	public class LocationDataAdapter : TwoLinesCheckableAdapter
	{
		/// <summary>
		/// Sets the static map and flag icons that LocationData relies on, so it must run before
		/// any SetDetail or SetActiveIcon call.
		/// </summary>
		public LocationDataAdapter(Android.Widget.ListView? list, Android.Content.Context? context, List<TwoLinesCheakableData> objects, GoogleMap map) : base(list!, context!, objects)
		{
			LocationData.SetMap(map);
			LocationData.ActiveFlagBitmap = BitmapDescriptorFactory.FromResource(Resource.Drawable.ic_flag_active25);
			LocationData.InactiveFlagBitmap = BitmapDescriptorFactory.FromResource(Resource.Drawable.ic_flag_inactive25);
		}

		/// <summary>
		/// Removes the row's marker from the map before dropping the row, so no flag is left behind
		/// on the map.
		/// </summary>
		public void Remove(TwoLinesCheakableData data)
		{
			if (data != null && data.Tag != null)
			{
				var locationdata = (LocationData)data.Tag;
				locationdata.Marker?.Remove();
				locationdata.Marker = null;
			}
			base.Remove(data);
		}

		public override void Clear()
		{
			SelectedIndex = -1;
			IsSelectableMode = false;

			// Walks backwards so removing an item does not shift the indices still to be visited.
			for (var i = Count - 1; i >= 0; --i)
			{
				this.Remove(GetItem(i));
			}
			base.Clear();
		}

		/// <summary>
		/// Adds a placeholder row named "-" with no marker; UpdateDetail later fills in the name
		/// and draws the flag.
		/// </summary>
		public void Add(LocationListManager.ItemInfo info)
		{
			var newData = new TwoLinesCheakableData()
			{
				Text1 = "-",
				Text2 = $"{info.DateTime.ToLocalTime()}",
				Checked = false,
				Tag = new LocationData(info),
			};
			base.Add(newData);
		}

		public void Add(LocationListManager.ItemInfoDetail detail)
		{
			// The row is stamped with the current UTC time rather than a server time, and its
			// marker is drawn at once.
			var locationdata = new LocationData(new LocationListManager.ItemInfo { Id = detail.Id, DateTime = DateTime.UtcNow });
			locationdata.SetDetail(detail);

			var newData = new TwoLinesCheakableData()
			{
				Text1 = (locationdata.Name ?? ""),
				Text2 = $"{locationdata.DateTime.ToLocalTime()}",
				Checked = false,
				Tag = locationdata,
			};
			base.Add(newData);
		}

		/// <summary>
		/// Linear search over the rows; a missing ID throws an ApplicationException with a
		/// localized message instead of returning -1.
		/// </summary>
		public int FindDataIndexByID(string ID)
		{
			var count = Count;
			for (var i = 0; i < count; ++i)
			{
				var item = GetItem(i);
				if (item == null)
				{
					continue;
				}
				var data = (LocationData)item.Tag;
				if (data.Id == ID)
				{
					return i;
				}
			}
			throw new ApplicationException(string.Format(Context.GetString(Resource.String.FormatErrorSpotRegistNotFoundGID), ID));
		}

		public TwoLinesCheakableData FindDataByID(string ID)
		{
			var count = Count;
			for (var i = 0; i < count; ++i)
			{
				var item = GetItem(i);
				if (item == null)
				{
					continue;
				}
				var data = (LocationData)item.Tag;
				if (data.Id == ID)
				{
					return item;
				}
			}
			throw new ApplicationException(string.Format(Context.GetString(Resource.String.FormatErrorSpotRegistNotFoundGID), ID));
		}

		public LocationListManager.ItemInfoDetail FindInfoDetailByID(string ID)
		{
			return (LocationListManager.ItemInfoDetail)FindDataByID(ID).Tag;
		}

		/// <summary>
		/// Rows without a marker never match, because their Id compares as null; no match throws
		/// KeyNotFoundException.
		/// </summary>
		public LocationData FindDataByMarkerID(string MarkerID)
		{
			var count = Count;
			for (var i = 0; i < count; ++i)
			{
				var item = GetItem(i);
				if (item == null)
				{
					continue;
				}
				if (item.Tag == null)
				{
					continue;
				}

				var data = (LocationData)item.Tag;
				if (data.Marker?.Id == MarkerID)
				{
					return data;
				}
			}
			throw new KeyNotFoundException();
		}

		/// <summary>
		/// Throws if the ID is not found. Otherwise it refreshes both text lines, redraws the
		/// marker through SetDetail and tells the list to redraw.
		/// </summary>
		public void UpdateDetail(string ID, LocationListManager.ItemInfoDetail detail)
		{
			var item = FindDataByID(ID);
			var locationData = (LocationData)item.Tag;

			item.Text1 = detail.Name;
			item.Text2 = $"{locationData.DateTime.ToLocalTime()}";
			locationData.SetDetail(detail);

			NotifyDataSetChanged();
		}
	}
}
