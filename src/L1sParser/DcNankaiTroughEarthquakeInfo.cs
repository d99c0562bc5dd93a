/*
 * Reassembles a Nankai Trough text message that arrives as numbered pages. Each report carries a
 * page number, a total page count and a run of byte codes, and each page is stored at its page
 * index. UpdateInfo stores or clears one page and rebuilds the decoded text through
 * ConvertToString. IsDelete drops aged pages, and GetListItems shows the received pages with
 * placeholders for the missing ones. Information code 3 matches any instance and clears it.
 */
using System;
using System.Text;

using QzDroid.Pages;

namespace QzDroid.L1sParser
{
	public class DcNankaiTroughEarthquakeInfo : DcReportInfo
	{
		public override string Title { get { return "南海トラフ地震情報"; } }

		public DateTime AnnounceTime = DateTime.MinValue;
		public int TotalPageNum;
		public string TextInfo;
		public string[] TextInfos;
		public DcNankaiTroughEarthquake[] Reports;

		public override bool IsSupportReport(DcReport report)
		{
			return report is DcNankaiTroughEarthquake;
		}

		public override bool IsTarget(DcReport report)
		{
			// Code 3 is accepted whatever its time. Any other report must match both the announce
			// time and the total page count fixed by the first page.
			if (report.Code(DcNankaiTroughEarthquake.IndexInformationCode) == 3) return true;
			if (AnnounceTime != report.AnnounceTime) return false;
			if (report.Code(DcNankaiTroughEarthquake.IndexTotalPageNum) != TotalPageNum) return false;
			return true;
		}

		protected override bool UpdateInfo(DcReport report)
		{
			if (report.Code(DcNankaiTroughEarthquake.IndexInformationCode) == 3)
			{
				Reports = null;
				TextInfo = null;
				TextInfos = null;
				AnnounceTime = DateTime.MinValue;
				return true;
			}
			// Page numbers start at 1, so page 1 of 3 gives index 0. An index outside 0..total-1,
			// or beyond an already sized array, is rejected as no change.
			int index = report.Code(DcNankaiTroughEarthquake.IndexPageNo) - 1;
			int totalNum = report.Code(DcNankaiTroughEarthquake.IndexTotalPageNum);
			if (totalNum <= 0 || index < 0 || index >= totalNum) return false;
			if (Reports != null && index >= Reports.Length) return false;
			// Information type 2 clears that page's slot and the joined text. Before any page is
			// held, it is ignored.
			if (report.Code(DcReport.IndexInformationType) == 2)	// 未受信
			{
				if (Reports == null) return false;
				Reports[index] = null;
				TextInfos[index] = null;
				TextInfo = null;
				return true;
			}
			if (Reports == null)
			{
				// The first accepted page sizes both arrays from its total and fixes AnnounceTime
				// and TotalPageNum for later IsTarget checks.
				Reports = new DcNankaiTroughEarthquake[totalNum];
				TextInfos = new string[totalNum];
				AnnounceTime = report.AnnounceTime;
				TotalPageNum = report.Code(DcNankaiTroughEarthquake.IndexTotalPageNum);
			}
			bool update = false;
			if(Reports[index] == null) update = true;
			else
			{
				// Only the text byte codes decide whether a replaced page counts as a change.
				if(Reports[index].IsDifferentWith(report, DcNankaiTroughEarthquake.IndexTextInfo[0], DcNankaiTroughEarthquake.IndexTextInfo[DcNankaiTroughEarthquake.IndexTextInfo.Length - 1])) update = true;
			}
			Reports[index] = (DcNankaiTroughEarthquake)report;
			TextInfo = ConvertToString();

			return update;
		}

		private string ConvertToString()
		{
			// Each page yields one byte per text index, and j walks from the first to the last
			// index. When all pages are present they sit back to back in page order, so with N
			// bytes per page, page 2 fills textBytes[N..2N-1].
			int totalSize = DcNankaiTroughEarthquake.IndexTextInfo.Length;
			uint startIndex = DcNankaiTroughEarthquake.IndexTextInfo[0];
			uint endIndex = DcNankaiTroughEarthquake.IndexTextInfo[DcNankaiTroughEarthquake.IndexTextInfo.Length - 1];
			byte[] textBytes = new byte[totalSize * TotalPageNum];
			byte[] pageBytes = new byte[totalSize];
			int ii = 0;
			bool isAllExist = true;
			for (int i = 0; i < TotalPageNum; i++)
			{
				DcReport report = Reports[i];
				if (report == null)
				{
					TextInfos[i] = null;
					isAllExist = false;
					continue;
				}
				
				for (uint j = startIndex, k = 0; j <= endIndex; j++, ii++, k++)
				{
					textBytes[ii] = (byte)report.Code(j);
					pageBytes[k] = textBytes[ii];
				}
				// Each present page is also decoded alone as UTF-8 for per-page display.
				TextInfos[i] = Encoding.UTF8.GetString(pageBytes);
			}
			// The joined text exists only once every page is present.
			if (!isAllExist) return null;
			return Encoding.UTF8.GetString(textBytes);
		}

		#region
		public override bool IsDelete(ref bool removeMe)
		{
			DateTime threshold = GetDeleteThreshold(DcReportInfo.DeleteSeconds);
			int deleteNum = 0;
			bool someExist = false;
			// With no pages held, the instance asks to be removed without counting a deletion.
			if (Reports == null) { removeMe = true; return false; }	// cleared by information code 3
			for (int i = Reports.Length - 1; 0 <= i; i--)
			{
				if (Reports[i] != null && Reports[i].UpdatedTimeUTC < threshold)
				{
					Reports[i] = null;
					TextInfos[i] = null;
					TextInfo = null;
					deleteNum++;
				}
				// Checked after a possible removal, so only pages that are still fresh keep the
				// instance alive.
				if (Reports[i] != null) someExist = true;
			}
			removeMe = !someExist;
			return deleteNum > 0;
		}
		#endregion

		#region ReportをListItemsにして返すアクセッサ
		public override DcReportListItem[] GetListItems()
		{
			if (TextInfos == null) return base.GetListItems();
			var item = new DcReportListItem();
			item.ReportTime = AnnounceTime;
			item.UniqueCodes = new int[] { AnnounceTime.Year, AnnounceTime.Month, AnnounceTime.Day, AnnounceTime.Hour, AnnounceTime.Minute };
			string strInfo = "";
			// A missing page shows as a row of placeholder squares, and a line break follows every
			// third page.
			for (int i = 0; i < TextInfos.Length; i++)
			{
				if (TextInfos[i] != null) strInfo += TextInfos[i];
				else strInfo += "□□□□□□";
				strInfo += (i + 1) % 3 == 0 ? "\n" : "";
			}
			item.Texts = new string[] { item.ReportTimeString, strInfo };
			return new DcReportListItem[] { item };
		}
		#endregion
	}
}
