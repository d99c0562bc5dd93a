/*
 * Merges warning, epicenter and intensity earthquake reports that share one occurrence time into a
 * single entry, and renders that entry as one list item. IsTarget compares an incoming report's
 * occurrence time with OccurTime. UpdateInfo hands the report, by type, to a per-slot updater that
 * stores, replaces or clears that slot and returns whether anything shown changed. IsDelete
 * expires stale slots, and GetListItems builds the text and map markers from whichever slots
 * remain. OccurTime is set when a report fills an empty slot and is never reset by a cancel.
 */
using System;
using System.Collections.Generic;

using Android.Gms.Maps.Model;

using QzDroid.Pages;

namespace QzDroid.L1sParser
{
	public class DcEarthquakeInfo : DcReportInfo
	{
		public override string Title { get { return "地震情報"; } }

		/// <summary>
		/// Stays MinValue until some slot is first filled; IsTarget tests each later report's
		/// occurrence time against it for exact equality.
		/// </summary>
		public DateTime OccurTime = DateTime.MinValue;

		public DcEarthquakeWarning Warning;
		public DcEarthquakeCenter Epicenter;
		public DcEarthquakeIntensity Intensity;

		#region 包含関数
		public override bool IsSupportReport(DcReport report)
		{
			return report is DcEarthquakeWarning || report is DcEarthquakeCenter || report is DcEarthquakeIntensity;
		}
		
		public override bool IsTarget(DcReport report)
		{
			var w = report as DcEarthquakeWarning;
			// Each report type keeps its occurrence time at its own index, so the index is chosen
			// per type before comparing.
			if (w != null) return OccurTime == w.Date(DcEarthquakeWarning.IndexOccurTime);
			var c = report as DcEarthquakeCenter;
			if (c != null) return OccurTime == c.Date(DcEarthquakeCenter.IndexOccurTime);
			var i = report as DcEarthquakeIntensity;
			if (i != null) return OccurTime == i.Date(DcEarthquakeIntensity.IndexOccurTime);
			return false;
		}
		#endregion

		protected override bool UpdateInfo(DcReport report)
		{
			if (report is DcEarthquakeWarning) return UpdateWarningInfo(report);
			if (report is DcEarthquakeCenter) return UpdateCenterInfo(report);
			if (report is DcEarthquakeIntensity) return UpdateIntensityInfo(report);
			// Reached only for a report type that IsSupportReport would reject.
			throw new ArgumentException();
		}

		private bool UpdateWarningInfo(DcReport report)
		{
			// A cancel empties just this slot and counts as a change; the other slots and
			// OccurTime are left as they were.
			if (report.IsCancelReport)
			{
				Warning = null;
				return true;
			}
			if (this.Warning == null)
			{
				this.Warning = (DcEarthquakeWarning)report; this.OccurTime = report.Date(DcEarthquakeWarning.IndexOccurTime);
				return true;
			}
			// Only the codes from the first notification index through the upper-intensity index
			// decide the result. The stored report is replaced either way, so IsDelete measures
			// age from the newest report.
			bool ret = Warning.IsDifferentWith(report, DcEarthquakeWarning.IndexNotifications[0], DcEarthquakeWarning.IndexIntensityUpper);
			this.Warning = (DcEarthquakeWarning)report;
			return ret;
		}

		private bool UpdateCenterInfo(DcReport report)
		{
			if (report.IsCancelReport)
			{
				this.Epicenter = null;
				return true;
			}
			if (this.Epicenter == null)
			{
				this.Epicenter = (DcEarthquakeCenter)report; this.OccurTime = report.Date(DcEarthquakeCenter.IndexOccurTime);
				return true;
			}
			// Compares the codes from the first notification index through the longitude index.
			bool ret = Epicenter.IsDifferentWith(report, DcEarthquakeCenter.IndexNotifications[0], DcEarthquakeCenter.IndexLongitude);
			this.Epicenter = (DcEarthquakeCenter)report;
			return ret;
		}

		private bool UpdateIntensityInfo(DcReport report)
		{
			if (report.IsCancelReport)
			{
				Intensity = null;
				return true;
			}
			if (Intensity == null)
			{
				Intensity = (DcEarthquakeIntensity)report; OccurTime = report.Date(DcEarthquakeIntensity.IndexOccurTime);
				return true;
			}

			// Compares the codes from the first intensity index through the last area index.
			bool ret = Intensity.IsDifferentWith(report, DcEarthquakeIntensity.IndexIntensities[0], DcEarthquakeIntensity.IndexAreas[DcEarthquakeIntensity.IndexAreas.Length - 1]);
			Intensity = (DcEarthquakeIntensity)report;
			return ret;
		}

		/// <summary>
		/// Drops each slot whose report was last updated more than DeleteSeconds ago. removeMe
		/// becomes true whenever all three slots are empty, even if they were empty before this
		/// call. The return value only says whether this call dropped something.
		/// </summary>
		public override bool IsDelete(ref bool removeMe)
		{
			DateTime threshold = GetDeleteThreshold(DcReportInfo.DeleteSeconds);
			int deleteNum = 0;
			if (Warning != null && Warning.UpdatedTimeUTC < threshold) { Warning = null; deleteNum++; }
			if (Epicenter != null && Epicenter.UpdatedTimeUTC < threshold) { Epicenter = null; deleteNum++; }
			if (Intensity != null && Intensity.UpdatedTimeUTC < threshold) { Intensity = null; deleteNum++; }
			removeMe = Warning == null && Epicenter == null && Intensity == null;
			return deleteNum > 0;
		}

		#region ReportをListItemsにして返すアクセッサ
		public override DcReportListItem[] GetListItems()
		{
			// With every slot empty, for example after cancels, the base returns an empty array.
			if (Warning == null && Epicenter == null && Intensity == null) return base.GetListItems();	// cancelled
			var item = new DcReportListItem();
			string strOccurTime = OccurTime.ToLocalTime().ToString("yyyy年MM月dd日HH時mm分ごろ");
			string hypocenter = "不明";
			string depth = "不明";
			string magnitude = "不明";
			string intensity = "震度不明";
			string textInfo = "";
			string textArea = "";
			var markers = new List<DcReportGeoInfo<Marker>>();
			if (Warning != null)
			{
				item.ReportTime = Warning.Date(DcReport.IndexAnnounceTime);
				hypocenter = Warning.Value(DcEarthquakeWarning.IndexEpicenter);
				depth = Warning.Value(DcEarthquakeWarning.IndexDepth);
				magnitude = Warning.Value(DcEarthquakeWarning.IndexMagnitude);
				// Joins the lower and upper intensity with a wave dash, then strips any doubled
				// dash.
				intensity = Warning.Value(DcEarthquakeWarning.IndexIntensityLower) + "～" + Warning.Value(DcEarthquakeWarning.IndexIntensityUpper);
				intensity = intensity.Replace("～～", "");
				// The name-based hypocenter marker is added only when an intensity slot also
				// exists; the epicenter block below adds its own coordinate-based marker.
				if (Intensity != null) markers.Add(new DcReportGeoInfo<Marker> { Label = "震源", Location = PlaceToLatLng.Find(hypocenter) });
				textInfo = "";
				for (int i = 0; i < DcEarthquakeWarning.IndexNotifications.Length; i++)
				{
					// Notification slots whose code is zero are skipped; each remaining one
					// becomes a bulleted line.
					if (Warning.Code(DcEarthquakeWarning.IndexNotifications[i]) == 0) continue;
					textInfo += "・" + Warning.Value(DcEarthquakeWarning.IndexNotifications[i]) + "\n";
				}
				textInfo = textInfo.TrimEnd('\n');
				textArea = "地震のエリアは\n ";
				foreach (var area in Warning.Areas) textArea += area + "、";
				if (textArea.EndsWith("、")) textArea = textArea.Substring(0, textArea.Length - 1);
			}
			// Blocks run in the order warning, epicenter, intensity, so later slots overwrite
			// ReportTime, hypocenter, depth, magnitude and textInfo. The intensity range text from
			// the warning survives because this block does not set it.
			if (Epicenter != null)
			{
				item.ReportTime = Epicenter.Date(DcReport.IndexAnnounceTime);
				hypocenter = Epicenter.Value(DcEarthquakeCenter.IndexEpicenter);
				depth = Epicenter.Value(DcEarthquakeCenter.IndexDepth);
				magnitude = Epicenter.Value(DcEarthquakeCenter.IndexMagnitude);
				textInfo = "";
				for (int i = 0; i < DcEarthquakeCenter.IndexNotifications.Length; i++)
				{
					if (Epicenter.Code(DcEarthquakeCenter.IndexNotifications[i]) == 0) continue;
					textInfo += "・" + Epicenter.Value(DcEarthquakeCenter.IndexNotifications[i]) + "\n";
				}
				textInfo = textInfo.TrimEnd('\n');
				// Places the marker from the report's own latitude and longitude codes rather than
				// from a place-name lookup.
				markers.Add(new DcReportGeoInfo<Marker> { Label = "震源", Location = new LatLng(Epicenter.LatLng(DcEarthquakeCenter.IndexLatitude), Epicenter.LatLng(DcEarthquakeCenter.IndexLongitude)) });
			}
			if (Intensity != null)
			{
				item.ReportTime = Intensity.Date(DcReport.IndexAnnounceTime);
				// Replaces the warning's area list with area and intensity pairs. Area index i is
				// paired with intensity index i, and area codes of zero are skipped.
				textArea = "各地の震度は\n ";
				for (int i = 0; i < DcEarthquakeIntensity.IndexAreas.Length; i++)
				{
					if (Intensity.Code(DcEarthquakeIntensity.IndexAreas[i]) == 0) continue;
					string area = Intensity.Value(DcEarthquakeIntensity.IndexAreas[i]);
					string scale = Intensity.Value(DcEarthquakeIntensity.IndexIntensities[i]);
					textArea += area + " " + scale + "、";
					markers.Add(new DcReportGeoInfo<Marker> { Label = area, Location = PlaceToLatLng.Find(area) });
				}
				if (textArea.EndsWith("、")) textArea = textArea.Substring(0, textArea.Length - 1);
			}
			// Identity is OccurTime truncated to the minute.
			item.UniqueCodes = new int[] { OccurTime.Year, OccurTime.Month, OccurTime.Day, OccurTime.Hour, OccurTime.Minute };
			// The first text is the headline sentence; the second joins the notification lines,
			// the area text and the report time.
			item.Texts = new string[] {
					strOccurTime + "\n" + hypocenter + "の\n深さ" + depth + "を震源地とする\n" + intensity + "\nマグニチュード" + magnitude + "の\n地震がありました。",
					textInfo + "\n" + textArea + "\n" + item.ReportTimeString
					};
			item.Markers = markers.ToArray();
			return new DcReportListItem[] { item };
		}
		#endregion
	}
}
