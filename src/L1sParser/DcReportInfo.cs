/*
 * Base for all report aggregates. Create finds the first prototype in
 * DcReportManager.DummyReportInfos that supports a report, makes a fresh instance of the same type
 * and feeds it that report. Update returns the instance only when UpdateInfo reports a change.
 * Subclasses override the support, target, update, expiry and list-item hooks. The base also
 * compares report codes and places or removes map markers for list items.
 */
using System;
using System.Collections.Generic;

using Android.Gms.Maps;
using Android.Gms.Maps.Model;

using QzDroid.Pages;

namespace QzDroid.L1sParser
{
	public class DcReportInfo
	{
		/// <summary>
		/// Ten minutes; subclasses' IsDelete drop anything not updated within this window.
		/// </summary>
		public const int DeleteSeconds = 10 * 60;

		public virtual string Title { get { return null; } }

		protected DateTime GetDeleteThreshold(int seconds = DeleteSeconds)
		{
			return DateTime.UtcNow.AddSeconds(-seconds);
		}

		/// <summary>
		/// Compares codes of two reports, and index2 defaults to index1. If index2 has the
		/// FlagFromDHM bit, three consecutive codes from each index are compared; with
		/// FlagFromMDHM, four. Only index2 is tested for these flags.
		/// </summary>
		protected bool IsDiff(DcReport report1, uint index1, DcReport report2, uint index2 = uint.MaxValue)
		{
			if (index2 == uint.MaxValue) index2 = index1;
			if ((index2 & DcReport.FlagFromDHM) > 0)
			{
				for (uint i = 0; i < 3; i++)
				{
					if (report1.Code(index1 + i) != report2.Code(index2 + i)) return true;
				}
				return false;
			}
			if ((index2 & DcReport.FlagFromMDHM) > 0)
			{
				for (uint i = 0; i < 4; i++)
				{
					if (report1.Code(index1 + i) != report2.Code(index2 + i)) return true;
				}
				return false;
			}
			return report1.Code(index1) != report2.Code(index2);
		}

		public DcReportInfo Update(DcReport report)
		{
			// Null tells the caller the report changed nothing.
			if (!UpdateInfo(report)) return null;
			return this;
		}

		public static DcReportInfo Create(DcReport report)
		{
			foreach(var info in DcReportManager.DummyReportInfos)
			{
				if (!info.IsSupportReport(report)) continue;
				var root = System.Activator.CreateInstance(info.GetType()) as DcReportInfo;
				// Stops at the first supporting prototype, and still returns null if that new
				// instance reports no change.
				return root?.Update(report);
			}
			return null;
		}

		#region DcReportInfo更新
		public virtual bool IsSupportReport(DcReport report) { return false; }

		public virtual bool IsTarget(DcReport report) { return false; }

		protected virtual bool UpdateInfo(DcReport report) { return false; }
		#endregion

		#region DcReportInfo削除確認
		/// <summary>
		/// インスタンス内情報を更新し、情報を削除した場合のみtrueを返す
		/// </summary>
		public virtual bool IsDelete(ref bool removeMe)
		{
			return false;
		}
		#endregion

		#region DcReportInfoアクセッサ
		public virtual DcReportListItem[] GetListItems() { return new DcReportListItem[0] { }; }
		#endregion

		#region マーカー表示補助
		BitmapDescriptor _MarkerIcon = null;
		BitmapDescriptor MarkerIcon
		{
			get
			{
				// Loaded once from a resource on first use, then reused for every marker this
				// instance adds.
				if (_MarkerIcon == null) _MarkerIcon = BitmapDescriptorFactory.FromResource(2131165312);
				return _MarkerIcon;
			}
		}

		/// <summary>
		/// ジオ情報をマーカー表示します。
		/// </summary>
		/// <param name="map"></param>
		/// <param name="item"></param>
		/// <param name="bounds">GoogleMapsのCameraアップデートで利用するオプション</param>
		public virtual string ShowGeoInfo(GoogleMap map, DcReportListItem item, List<LatLng> bounds)
		{
			// Returns the labels of markers that have no location, each followed by ", ". Every
			// placed marker replaces its previous map marker, and its position is appended to
			// bounds for the camera update.
			if (item.Markers == null) return "";
			string except = "";
			foreach (var marker in item.Markers)
			{
				if (marker.Location == null)
				{
					if (marker.Label != null) except += marker.Label + ", ";
					continue;
				}
				// Removing the earlier marker first stops repeated calls from stacking duplicates
				// on the map.
				if (marker.Object != null) marker.Object.Remove();
				var mo = new MarkerOptions();
				mo.SetPosition(marker.Location);
				mo.SetTitle(marker.Label);
				mo.SetIcon(this.MarkerIcon);
				mo.Anchor(0.5f, 0.5f);
				marker.Object = map.AddMarker(mo);
				bounds.Add(marker.Location);
			}
			return except;
		}

		/// <summary>
		/// ジオ情報をマーカー表示から除外します。
		/// </summary>
		/// <param name="item"></param>
		public virtual void RemoveGeoInfo(DcReportListItem item)
		{
			if (item.Markers == null) return;
			foreach (var marker in item.Markers)
			{
				if (marker.Object != null)
				{
					marker.Object.Remove();
					marker.Object = null;
				}
			}
		}
		#endregion
	}
}
