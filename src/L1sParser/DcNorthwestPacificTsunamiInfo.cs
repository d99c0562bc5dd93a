/*
 * Tracks Northwest Pacific tsunami information per region through DcReportPerRegion. Every report
 * of this type is accepted, each nonzero region code gets its own stored entry, and each entry
 * becomes one list item with arrival time, height and a map marker.
 */
using System;

using Android.Gms.Maps.Model;

using QzDroid.Pages;

namespace QzDroid.L1sParser
{
	public class DcNorthwestPacificTsunamiInfo : DcReportPerRegion
	{
		public override string Title { get { return "北西太平洋津波情報"; } }

		protected override uint[] RegionIndexes { get { return DcNorthwestPacificTsunami.IndexRegions; } }

		public override bool IsSupportReport(DcReport report)
		{
			return report is DcNorthwestPacificTsunami;
		}

		public override bool IsTarget(DcReport report)
		{
			return true;
		}

		/// <summary>
		/// Besides the report-class check, compares the potential code and the arrival time and
		/// height. Each side reads these at its own slot position, so a region that moved to
		/// another slot is still compared like for like.
		/// </summary>
		protected override bool IsDifferent(Info stored, DcReport report, int index)
		{
			if (base.IsDifferent(stored, report, index)) return true;
			if(IsDiff(stored.Report, DcNorthwestPacificTsunami.IndexPotential, report)) return true;
			if (IsDiff(stored.Report, DcNorthwestPacificTsunami.IndexArrivalTimes[stored.Index], report, DcNorthwestPacificTsunami.IndexArrivalTimes[index])) return true;
			if (IsDiff(stored.Report, DcNorthwestPacificTsunami.IndexHeights[stored.Index], report, DcNorthwestPacificTsunami.IndexHeights[index])) return true;
			return false;
		}

		protected override DcReportListItem[] GetListItems(string regionName, DcReportPerRegion.Info info)
		{
			string strTime = "不明";
			// An arrival-time value of "--" is shown as 不明 instead of being parsed as a date.
			if (info.Report.Value(DcNorthwestPacificTsunami.IndexArrivalTimes[info.Index]) != "--")
				strTime = info.Report.Date(DcNorthwestPacificTsunami.IndexArrivalTimes[info.Index]).ToLocalTime().ToString("MM月dd日 HH時mm分");
			string strHeight = info.Report.Value(DcNorthwestPacificTsunami.IndexHeights[info.Index]);
			var item = new DcReportListItem();
			item.ReportTime = info.Report.AnnounceTime;
			// The item is identified by the region code alone.
			item.UniqueCodes = new int[] { info.Report.Code(DcNorthwestPacificTsunami.IndexRegions[info.Index]) };
			item.Texts = new string[] { regionName, "津波到達予想時刻は" + strTime + "\n津波の高さは" + strHeight + "\n" + item.ReportTimeString };
			item.Markers = new DcReportGeoInfo<Marker>[] { new DcReportGeoInfo<Marker> { Label = regionName, Location = PlaceToLatLng.Find(regionName) } };
			return new DcReportListItem[] { item };
		}
	}
}
