/*
 * Aggregates reports by region code. Infos maps each nonzero region code to a list of Info
 * entries, each holding the latest report and the slot position where the region appeared.
 * UpdateInfo walks RegionIndexes and adds, replaces or removes entries. IsDelete expires old
 * entries, and GetListItems flattens every entry into list items through a per-region hook that
 * subclasses override.
 */
using System;
using System.Collections.Generic;

using Android.Gms.Maps;

using QzDroid.Pages;

namespace QzDroid.L1sParser
{
	public class DcReportPerRegion : DcReportInfo
	{
		protected virtual uint[] RegionIndexes { get { return new uint[0]; } }

		public readonly Dictionary<int, List<Info>> Infos = new Dictionary<int, List<Info>>();

		public class Info
		{
			public DcReport Report { set; get; }

			/// <summary>
			/// Position within RegionIndexes where the region was found; subclasses use it to read
			/// the matching arrival-time, height or place index.
			/// </summary>
			public int Index { set; get; }
		}

		protected virtual bool IsDifferent(Info stored, DcReport report, int index) {
			if (IsDiff(stored.Report, DcReport.IndexReportClass, report)) return true;
			return false;
		}

		/// <summary>
		/// Returns the first entry with the same announce time. A different announce time yields
		/// null, so the region gains a new entry and can hold several.
		/// </summary>
		protected virtual Info ChooseUpdateTarget(List<Info> infos, DcReport report, int index)
		{
			foreach (var info in infos)
			{
				if (info.Report.AnnounceTime != report.AnnounceTime) continue;
				return info;
			}
			return null;
		}

		protected override bool UpdateInfo(DcReport report)
		{
			int diffNum = 0;
			for (int j = 0; j < this.RegionIndexes.Length; j++)
			{
				uint regionIndex = this.RegionIndexes[j];
				int regionCode = report.Code(regionIndex);
				// A region code of zero marks an unused slot.
				if (regionCode == 0) continue;

				List<Info> list = null;
				if (this.Infos.ContainsKey(regionCode)) list = this.Infos[regionCode];
				Info info = list != null ? ChooseUpdateTarget(list, report, j) : null;
				if (report.IsCancelReport)
				{
					if (list != null)
					{
						// A cancel removes the matching entry, or failing a match the first one in
						// the list, and drops the key once its list is empty.
						if (info != null) list.Remove(info);
						else if (list.Count > 0) list.RemoveAt(0);
						if (list.Count == 0) this.Infos.Remove(regionCode);
						diffNum++;
					}
				}
				else
				{
					if (list == null)
					{
						list = new List<Info>();
						this.Infos[regionCode] = list;
					}
					if (info == null)
					{
						list.Add(new Info { Report = report, Index = j });
						diffNum++;
					}
					else
					{
						// The entry is overwritten even when nothing differs, so expiry is
						// measured from this report.
						if (this.IsDifferent(info, report, j)) diffNum++;
						info.Report = report;
						info.Index = j;
					}
				}
			}
			return diffNum > 0;
		}

		/// <summary>
		/// Removes entries older than DeleteSeconds and collects empty keys, which are removed
		/// after the loop because the dictionary cannot change while its keys are enumerated.
		/// </summary>
		public override bool IsDelete(ref bool removeMe)
		{
			DateTime threshold = GetDeleteThreshold(DcReportInfo.DeleteSeconds);

			int deleteNum = 0;
			List<int> removeKeys = new List<int>();
			foreach(int key in Infos.Keys)
			{
				List<Info> infoList = Infos[key];
				// Walks backwards so RemoveAt does not shift entries not yet visited.
				for (int i = infoList.Count - 1; 0 <= i; i--)
				{
					Info info = infoList[i];
					if (info == null || info.Report.UpdatedTimeUTC >= threshold) continue;
					infoList.RemoveAt(i);
					deleteNum++;
				}
				if (infoList.Count == 0) removeKeys.Add(key);
			}
			foreach (var key in removeKeys) Infos.Remove(key);
			return deleteNum > 0;
		}

		public override DcReportListItem[] GetListItems()
		{
			var list = new List<DcReportListItem>();
			foreach (int key in Infos.Keys)
			{
				List<Info> infoList = Infos[key];
				if (infoList == null) continue;
				DcReportListItem[] items = GetListItems(infoList);
				if (items != null) list.AddRange(items);
			}
			return list.ToArray();
		}

		protected virtual DcReportListItem[] GetListItems(List<Info> infoList)
		{
			var list = new List<DcReportListItem>();
			foreach (var info in infoList)
			{
				if (info == null) continue;
				// Reads the region name from the slot recorded when the entry was stored.
				string regionName = info.Report.Value(RegionIndexes[info.Index]);
				DcReportListItem[] items = GetListItems(regionName, info);
				if (items != null) list.AddRange(items);
			}
			return list.ToArray();
		}

		/// <summary>
		/// The base yields null, which callers skip.
		/// </summary>
		protected virtual DcReportListItem[] GetListItems(string regionName, Info info)
		{
			return null;
		}
	}
}
