/*
 * Stores volcano reports per place code through DcReportPerRegion, then regroups them for display.
 * ConvertToVolcanoList gathers entries from all places whose reports share the same
 * occurrence-time codes and volcano-name code. GetListItems turns each group into one item listing
 * the affected places under the volcano name, the warning text and the occurrence time.
 */
using System;
using System.Collections.Generic;

using Android.Gms.Maps.Model;

using QzDroid.Pages;

namespace QzDroid.L1sParser
{
	public class DcVolcanoInfo : DcReportPerRegion
	{
		public override string Title { get { return "火山情報"; } }

		protected override uint[] RegionIndexes { get { return DcVolcano.IndexPlaces; } }

		public override bool IsSupportReport(DcReport report)
		{
			return report is DcVolcano;
		}

		public override bool IsTarget(DcReport report)
		{
			return true;
		}

		/// <summary>
		/// Also counts as changed when the occurrence time, warning code or volcano name code
		/// differs.
		/// </summary>
		protected override bool IsDifferent(Info stored, DcReport report, int index)
		{
			if (base.IsDifferent(stored, report, index)) return true;
			if (IsDiff(stored.Report, DcVolcano.IndexOccurTime, report)) return true;
			if (IsDiff(stored.Report, DcVolcano.IndexWarningCode, report)) return true;
			if (IsDiff(stored.Report, DcVolcano.IndexVolcanoName, report)) return true;
			return false;
		}

		public override DcReportListItem[] GetListItems()
		{
			var list = new List<DcReportListItem>();
			foreach(var volcanoList in ConvertToVolcanoList())
			{
				// Time and name come from the group's first entry, and every entry shares these
				// through the grouping key. The warning text, which is not part of the key, is
				// taken from the first entry only.
				if (volcanoList == null || volcanoList.Count == 0) continue;
				string strTime = "不明";
				if (volcanoList[0].Report.Value(DcVolcano.IndexOccurTime) != "--") strTime = volcanoList[0].Report.Date(DcVolcano.IndexOccurTime).ToLocalTime().ToString("MM月dd日HH時mm分ころ");
				string strHead = volcanoList[0].Report.Value(DcVolcano.IndexVolcanoName);
				string headline = volcanoList[0].Report.Value(DcVolcano.IndexWarningCode);
				string strInfo = "";
				foreach(var info in volcanoList)
				{
					if (info == null || info.Report == null) continue;
					// Place slots with code zero are skipped; the rest are joined with 、 and the
					// trailing one is removed.
					if (info.Report.Code(DcVolcano.IndexPlaces[info.Index]) == 0) continue;
					strInfo += info.Report.Value(DcVolcano.IndexPlaces[info.Index]) + "、";
				}
				if(strInfo.EndsWith("、")) strInfo = strInfo.Substring(0, strInfo.Length - 1);

				var item = new DcReportListItem();
				item.ReportTime = volcanoList[0].Report.AnnounceTime;
				// The item is identified by the volcano name code.
				item.UniqueCodes = new int[] { volcanoList[0].Report.Code(DcVolcano.IndexVolcanoName) };
				item.Texts = new string[] { strTime + "\n" + strHead + "\n", headline + "\n" + strInfo.TrimEnd() + "\n" + item.ReportTimeString };
				item.Markers = new DcReportGeoInfo<Marker>[] { new DcReportGeoInfo<Marker> { Label = strHead, Location = PlaceToLatLng.Find(strHead) } };
				list.Add(item);
			}
			return list.ToArray();
		}

		private List<Info>[] ConvertToVolcanoList()
		{
			Dictionary<ulong, List<Info>> vl = new Dictionary<ulong, List<Info>>();
			foreach (int key in Infos.Keys)
			{
				List<Info> infoList = Infos[key];
				if (infoList == null) continue;
				foreach (var info in infoList)
				{
					if (info == null) continue;
					// The key packs three byte-truncated codes at bits 32, 24 and 16 plus the
					// 16-bit name code. For example, 5, 10, 30 and name code 7 give
					// (5<<32)+(10<<24)+(30<<16)+7.
					byte day = (byte)info.Report.Code(DcVolcano.IndexOccurTime);
					byte hour = (byte)info.Report.Code(131083u);
					byte minute = (byte)info.Report.Code(131084u);
					ushort code = (ushort)info.Report.Code(DcVolcano.IndexVolcanoName);
					ulong u = (((ulong)day) << 32) + (((ulong)hour) << 24) + (((ulong)minute) << 16) + code;
					if (vl.ContainsKey(u)) vl[u].Add(info);
					else vl.Add(u, new List<Info>() { info });
				}
			}
			var list = new List<List<Info>>();
			// Groups come out in the dictionary's enumeration order.
			foreach (var key in vl.Keys) { list.Add(vl[key]); }
			return list.ToArray();
		}
	}
}
