/*
 * Tracks tsunami information per region through DcReportPerRegion. Every tsunami report is
 * accepted, and each region entry becomes a list item with expected arrival time, height and a
 * marker at the location looked up for the region name.
 */
using System;

using Android.Gms.Maps.Model;

using QzDroid.Pages;

namespace QzDroid.L1sParser
{
	public class DcTsunamiInfo : DcReportPerRegion
	{
		public override string Title { get { return "津波情報"; } }

		protected override uint[] RegionIndexes { get { return DcTsunami.IndexRegions; } }

		public override bool IsSupportReport(DcReport report)
		{
			return report is DcTsunami;
		}

		public override bool IsTarget(DcReport report)
		{
			return true;
		}

		/// <summary>
		/// Counts as changed if the report class, any notification code or the warning code
		/// differs, or if the arrival time or height read at each side's own slot differs.
		/// </summary>
		protected override bool IsDifferent(Info stored, DcReport report, int index)
		{
			if (base.IsDifferent(stored, report, index)) return true;
			for (int i = 0; i < DcTsunami.IndexNotifications.Length; i++)
			{ if (IsDiff(stored.Report, DcTsunami.IndexNotifications[i], report)) return true; }
			if (IsDiff(stored.Report, DcTsunami.IndexWarningCode, report)) return true;

			if (IsDiff(stored.Report, DcTsunami.IndexArrivalTimes[stored.Index], report, DcTsunami.IndexArrivalTimes[index])) return true;
			if (IsDiff(stored.Report, DcTsunami.IndexHeights[stored.Index], report, DcTsunami.IndexHeights[index])) return true;
			return false;
		}

		protected override DcReportListItem[] GetListItems(string regionName, DcReportPerRegion.Info info)
		{
			string strTime = "不明";
			// An arrival-time value of "--" keeps the text 不明 instead of being parsed.
			if (info.Report.Value(DcTsunami.IndexArrivalTimes[info.Index]) != "--")
			{
				DateTime arrivalTime = info.Report.Date(DcTsunami.IndexArrivalTimes[info.Index]);
				arrivalTime = arrivalTime.ToLocalTime();
				strTime = arrivalTime.ToString("MM月dd日 HH時mm分");
			}
			string strHeight = info.Report.Value(DcTsunami.IndexHeights[info.Index]);
			var item = new DcReportListItem();
			item.ReportTime = info.Report.AnnounceTime;
			// The item is identified by the region code alone.
			item.UniqueCodes = new int[] { info.Report.Code(DcTsunami.IndexRegions[info.Index]) };
			item.Texts = new string[] { regionName, "津波到達予想時刻は" + strTime + "\n津波の高さは" + strHeight + "\n" + item.ReportTimeString };
			item.Markers = new DcReportGeoInfo<Marker>[] { new DcReportGeoInfo<Marker> { Label = regionName, Location = PlaceToLatLng.Find(regionName) } };
			return new DcReportListItem[] { item };
		}
	}
}
