/*
 * Builds display list items from received disaster reports: ash fall, weather, flood, typhoon and
 * marine. It also decodes raw broadcast message bytes into field values and announcement text.
 * Four handlers plug into DcReportPerRegion by supplying region slot indexes, a rule for which
 * stored entry a new entry updates, a change test, and a builder that merges one region's stored
 * entries into one item. DcTyphoonInfo derives from DcReportInfo and keeps its own list of reports
 * for one typhoon number, which it inserts into, prunes by age and turns into a single item with
 * one map marker per report. L1sMessage picks a field layout for its message bytes once, at
 * construction. Its accessors read bit fields by name, index or bit position, turn values into
 * text through a chain of converters, and fill an announcement template through ToString.
 */
using System;
using System.Collections.Generic;

using QzLibraries.QzPozL1sLibrary.L1sDefinition;
using QzDroid.Pages;
using Android.Gms.Maps.Model;

namespace QzDroid.L1sParser
{
    /// <summary>
    /// Each Info handled here pairs a stored report with the slot index (Info.Index) used to read
    /// that report's per-region arrays. RegionIndexes supplies the place slots.
    /// </summary>
    public class DcAshFallInfo : DcReportPerRegion
    {
        public override string Title { get { return "降灰情報"; } }

        protected override uint[] RegionIndexes { get { return DcAshFall.IndexWarningPlaces; } }

        public override bool IsSupportReport(DcReport report)
        {
            return (report is DcAshFall);
        }

        public override bool IsTarget(DcReport report)
        {
            return true;
        }

        /// <summary>
        /// A stored entry is chosen for update only when both its hours-later value and its warning
        /// code equal those of the new entry. Each side is read at its own slot (info.Index for the
        /// stored report, index for the new one). Returns null when nothing matches.
        /// </summary>
        protected override Info ChooseUpdateTarget(List<Info> infos, DcReport report, int index)
        {
            foreach (Info info in infos)
            {
                int hour_info = info.Report.Code(DcAshFall.IndexWarningHourLaters[info.Index]);
                int hour_report = report.Code(DcAshFall.IndexWarningHourLaters[index]);
                int code_info = info.Report.Code(DcAshFall.IndexWarningCodes[info.Index]);
                int code_report = report.Code(DcAshFall.IndexWarningCodes[index]);

                if (hour_info == hour_report && code_info == code_report) {
                    return info;
                }
            }

            return null;
        }

        /// <summary>
        /// The base test runs first. After it, a change in this slot's warning code or in the
        /// report-wide warning type, occurrence time or volcano name counts as a difference; the
        /// first change found returns true.
        /// </summary>
        protected override bool IsDifferent(Info stored, DcReport report, int index)
        {
            if (base.IsDifferent(stored, report, index)) return true;

            // 警戒を要する期間の更新
            if (IsDiff(stored.Report, DcAshFall.IndexWarningCodes[stored.Index], report, DcAshFall.IndexWarningCodes[index]))
                return true;

            if (IsDiff(stored.Report, DcAshFall.IndexWarningType, report, uint.MaxValue))
                return true;

            if (IsDiff(stored.Report, DcAshFall.IndexOccurTime, report, uint.MaxValue))
                return true;

            if (IsDiff(stored.Report, DcAshFall.IndexVolcanoName, report, uint.MaxValue))
                return true;

            return false;
        }

        /// <summary>
        /// Merges all stored entries for one region into one item, grouping warning names by the
        /// time each warning period starts.
        /// </summary>
        protected override DcReportListItem[] GetListItems(List<Info> infoList)
        {
            DcReportListItem areaItem = new DcReportListItem();

            string forPlace = "";
            string fromPlace = "";

            // レポートID（受信地点取得の時のみ使用）
            int dcPlaceCode = -1;

            // Key: 発表開始日時（レポートの発表時刻に発表開始分の発表時間を足したもの）
            // Value: 発表開始における警戒を要する期間
            Dictionary<DateTime, List<int>> alertingPeriods = new Dictionary<DateTime,List<int>>();
            // Both dictionaries always receive the same keys. alertingPeriods keeps the codes
            // already seen for duplicate checks; the sorted alertingStrings keeps the joined
            // names, so output lines come out in time order.
            SortedDictionary<DateTime, string> alertingStrings = new SortedDictionary<DateTime, string>();

            foreach (Info info in infoList)
            {
                // 発表開始分
                int hourLater = info.Report.Code(DcAshFall.IndexWarningHourLaters[info.Index]);
                // The period start is the occurrence time in local time plus the hours-later
                // value. For example, occurrence 09:00 and hourLater 3 give the key 12:00, so
                // every entry with that start merges into one line.
                DateTime announceTime = info.Report.Date(DcAshFall.IndexOccurTime).ToLocalTime().AddHours(hourLater);

                int alertingCode = info.Report.Code(DcAshFall.IndexWarningCodes[info.Index]);
                string alertingString = info.Report.Value(DcAshFall.IndexWarningCodes[info.Index]);

                // 既出警戒の検索
                if (alertingPeriods.ContainsKey(announceTime)) {
                    List<int> stored = alertingPeriods[announceTime];

                    // A code already recorded for the same start time is skipped, so a repeated
                    // entry adds nothing. Codes 2 and 3 with names A and B at 12:00 yield "A、B".
                    int index = stored.IndexOf(alertingCode);
                    if (index == -1) { // 新規
                        stored.Add(alertingCode);
                        alertingStrings[announceTime] += "、" + alertingString;
                    }
                }
                else {
                    List<int> newList = new List<int>();

                    newList.Add(alertingCode);
                    alertingPeriods[announceTime] = newList;
                    alertingStrings[announceTime] = alertingString;
                }

                // 最新の情報表示のための項目更新
                if (info.Report.AnnounceTime >= areaItem.ReportTime) {
                    // The comparison uses >=, so among equal announce times the later entry in the
                    // list supplies the place, volcano name and place code.
                    forPlace = info.Report.Value(DcAshFall.IndexWarningPlaces[info.Index]);
                    fromPlace = info.Report.Value(DcAshFall.IndexVolcanoName);

                    dcPlaceCode = info.Report.Code(DcAshFall.IndexWarningPlaces[info.Index]);
                    areaItem.ReportTime = info.Report.AnnounceTime;
                }
            }

            // 文字列の作成
            string alertingsOutput = "";
            foreach (DateTime period in alertingStrings.Keys) {
                // Each line reads like "・05日12時00分 A、B". TrimEnd removes the final newline before
                // the report time string is appended.
                alertingsOutput += String.Format("・{0:dd日HH時mm分} {1}\n", period, alertingStrings[period]);
            }

            // Holds the place code of the newest entry; it stays -1 only when infoList is empty.
            areaItem.UniqueCodes = new int[] { dcPlaceCode };

            // Texts[0] is the heading (the place name); Texts[1] is the body: volcano name, the
            // period lines and the report time.
            areaItem.Texts = new string[]{
                forPlace,
                fromPlace + "からの降灰が予想されます。\n" + alertingsOutput.TrimEnd() + "\n" + areaItem.ReportTimeString
            };
            // The marker position comes from looking up the place name text through
            // PlaceToLatLng.Find.
            areaItem.Markers = new DcReportGeoInfo<Marker>[] {
                new DcReportGeoInfo<Marker>
                {
                    Label = forPlace,
                    Location = PlaceToLatLng.Find(forPlace),
                }
            };

            return new DcReportListItem[] { areaItem };
        }
    }

    public class DcWeatherInfo : DcReportPerRegion
    {
        public override string Title { get { return "気象情報"; } }

        protected override uint[] RegionIndexes { get { return DcWeather.IndexWarningPlaces; } }

        public override bool IsSupportReport(DcReport report)
        {
            return (report is DcWeather);
        }

        public override bool IsTarget(DcReport report)
        {
            return true;
        }

        /// <summary>
        /// Entries are matched by disaster code alone, so one stored entry exists per disaster kind
        /// within a region.
        /// </summary>
        protected override Info ChooseUpdateTarget(List<Info> infos, DcReport report, int index)
        {
            foreach (Info info in infos)
            {
                int disasters_info = info.Report.Code(DcWeather.IndexWarningDisasters[info.Index]);
                int dissasters_new = report.Code(DcWeather.IndexWarningDisasters[index]);

                if (disasters_info == dissasters_new) {
                    return info;
                }
            }

            return null;
        }

        /// <summary>
        /// Adds a change in the report-wide warning status to the base difference test.
        /// </summary>
        protected override bool IsDifferent(Info stored, DcReport report, int index)
        {
            if (base.IsDifferent(stored, report, index)) return true;

            // 発表種別の更新（発表時間単位）
            if (IsDiff(stored.Report, DcWeather.IndexWarningStatus, report, uint.MaxValue))
                return true;

            return false;
        }

        /// <summary>
        /// Splits the entries into issued (status code 1) and cleared (any other code) lists, each
        /// line tagged with its announce time.
        /// </summary>
        protected override DcReportListItem[] GetListItems(List<Info> infoList)
        {
            DcReportListItem areaItem = new DcReportListItem();

            // これはレポート毎に違う可能性がある
            string place = "";
            string published = "";
            string unpublished = "";
            int dcPlaceCode = -1;

            foreach (Info info in infoList)
            {
                // The place and code are overwritten on every pass, so the last entry in list
                // order supplies them, not necessarily the newest one.
                place = info.Report.Value(DcWeather.IndexWarningPlaces[info.Index]);
                dcPlaceCode = info.Report.Code(DcWeather.IndexWarningPlaces[info.Index]);
                // Yields text such as "2024/05/01 13:20発表" in local time.
                string time = info.Report.AnnounceTime.ToLocalTime().ToString("yyyy/MM/dd HH:mm") + "発表";

                if (info.Report.Code(DcWeather.IndexWarningStatus) == 1) { // 警報・注意報の発表
                    published += "・" + info.Report.Value(DcWeather.IndexWarningDisasters[info.Index])
                                + "(" + time + ")\n";
                } else { // 警報・注意報の解除
                    unpublished += "・" + info.Report.Value(DcWeather.IndexWarningDisasters[info.Index])
                                + "(" + time + ")\n";
                }
                // ReportTime ends as the largest announce time among the entries.
                areaItem.ReportTime = (areaItem.ReportTime.Ticks < info.Report.AnnounceTime.Ticks)
                                        ? info.Report.AnnounceTime : areaItem.ReportTime;
            }

            // A heading is added only to a non-empty section, so a region with nothing cleared
            // shows no cleared heading. The final TrimEnd removes the trailing newline that is
            // left over.
            if (published.Length > 0) {
                published = "以下の警報・注意報が発表されました。\n"
                            + published.TrimEnd('\n') + "\n";
            }
            if (unpublished.Length > 0) {
                unpublished = "以下の警報・注意報が解除されました。\n"
                                + unpublished.TrimEnd('\n') + "\n";
            }

            areaItem.UniqueCodes = new int[] { dcPlaceCode };
            areaItem.Texts = new string[]{place, (published + unpublished).TrimEnd('\n')};
            areaItem.Markers = new DcReportGeoInfo<Marker>[] {
                new DcReportGeoInfo<Marker>
                {
                    Label = place,
                    Location = PlaceToLatLng.Find(place),
                }
            };

            return new DcReportListItem[] { areaItem };
        }
    }

    /// <summary>
    /// No ChooseUpdateTarget override is given here, so the base class's matching rule applies to
    /// flood entries.
    /// </summary>
    public class DcFloodInfo : DcReportPerRegion
    {
        public override string Title { get { return "洪水情報"; } }

        protected override uint[] RegionIndexes { get { return DcFlood.IndexWarningPlaces; } }

        public override bool IsSupportReport(DcReport report)
        {
            return (report is DcFlood);
        }

        public override bool IsTarget(DcReport report)
        {
            return true;
        }

        /// <summary>
        /// Besides the base test, a change in this slot's warning level counts as a difference.
        /// </summary>
        protected override bool IsDifferent(Info stored, DcReport report, int index)
        {
            if (base.IsDifferent(stored, report, index)) return true;

            // 洪水警報等の危険度分布コード　片方でもかわれば即変更
            if (IsDiff(stored.Report, DcFlood.IndexWarningLevels[stored.Index], report, DcFlood.IndexWarningLevels[index]))
                return true;

            return false;
        }

        /// <summary>
        /// Only the newest entry is shown.
        /// </summary>
        protected override DcReportListItem[] GetListItems(List<Info> infoList)
        {
            // 新しいものを使用する
            DcReportListItem areaItem = new DcReportListItem();
            string place = "";
            string warningLevel = "";
            int dcPlaceCode = -1;

            foreach (Info info in infoList)
            {
                // With <=, ties go to the later entry in the list. Inside the branch the ternary
                // always yields the entry's AnnounceTime, because the guard has already ensured
                // that ReportTime is not greater.
                if (areaItem.ReportTime.Ticks <= info.Report.AnnounceTime.Ticks) {
                    place = info.Report.Value(DcFlood.IndexWarningPlaces[info.Index]);
                    dcPlaceCode = info.Report.Code(DcFlood.IndexWarningPlaces[info.Index]);
                    warningLevel = info.Report.Value(DcFlood.IndexWarningLevels[info.Index]);
                    areaItem.ReportTime = (areaItem.ReportTime.Ticks > info.Report.AnnounceTime.Ticks)
                                            ? areaItem.ReportTime : info.Report.AnnounceTime;
                }
            }
            areaItem.UniqueCodes = new int[] { dcPlaceCode };
            // A null place becomes "" in the text, but the marker label and lookup take place as
            // it is.
            areaItem.Texts = new string[]{
                place??"",
                warningLevel + "\n氾濫注意水位・流量に到達しました。\n" + areaItem.ReportTimeString
            };
            areaItem.Markers = new DcReportGeoInfo<Marker>[] {
                new DcReportGeoInfo<Marker>
                {
                    Label = place,
                    Location = PlaceToLatLng.Find(place),
                }
            };

            return new DcReportListItem[] { areaItem };
        }
    }

    /// <summary>
    /// Tracks one typhoon. IsTarget accepts a report only when its typhoon number equals TyphoonNo,
    /// and Infos keeps one report per hours-after-base-time value.
    /// </summary>
    public class DcTyphoonInfo : DcReportInfo
    {
        public override string Title { get { return "台風情報"; } }

        /// <summary>
        /// Set from every report passed to UpdateInfo, so it holds the announce time of the last
        /// report received, not the latest one.
        /// </summary>
        public DateTime AnnounceTime = DateTime.MinValue;
        public int TyphoonNo;
        public readonly List<DcReport> Infos = new List<DcReport>();

        public override bool IsSupportReport(DcReport report)
        {
            return (report is DcTyphoon);
        }

        public override bool IsTarget(DcReport report)
        {
            return (TyphoonNo == report.Code(DcTyphoon.IndexTyphoonNo));
        }

        /// <summary>
        /// A report with an hours value already stored replaces that entry and returns whether
        /// IsDifferentWith found a change. Any other report is inserted and returns true.
        /// </summary>
        protected override bool UpdateInfo(DcReport report)
        {
            bool updated = false;

            AnnounceTime = report.AnnounceTime;
            TyphoonNo = report.Code(DcTyphoon.IndexTyphoonNo);

            int report_no = report.Code(DcTyphoon.IndexHoursAfterBaseTime);

            int index_to_insert = -1;
            int count = Infos.Count;
            // Records the last position whose stored hours value is below the new one, then
            // inserts just after it. Example: stored hours [0, 12, 24] and a new 18 give candidate
            // 1, so the insert goes at 2 and the list becomes [0, 12, 18, 24]. A new 30 gives 3,
            // which equals count, so it is appended. No smaller value leaves -1, which becomes an
            // insert at 0.
            for (int i = 0; i < count; i++) {
                DcReport stroedReport = Infos[i];
                int stored_no = stroedReport.Code(DcTyphoon.IndexHoursAfterBaseTime);

                // 挿入位置を探す
                if (report_no > stored_no) {
                    index_to_insert = i;     // 挿入の候補位置
                }

                // The single | evaluates both IsDifferentWith calls even when the first one
                // already reports a change. The replacement happens whether or not anything
                // differs.
                if (report_no == stored_no) {
                    // 比較
                    updated = updated
                        | (stroedReport.IsDifferentWith(report, DcTyphoon.IndexBaseTime, DcTyphoon.IndexBaseTimeType))
                        | (stroedReport.IsDifferentWith(report, DcTyphoon.IndexHoursAfterBaseTime, DcTyphoon.IndexMaxInstantWindSpeed));

                    Infos[i] = report;
                    return updated;
                }
            }
            index_to_insert++;

            // 見つからなかったので新しいのを入れる場所を探す
            if (index_to_insert == count) {
                Infos.Add(report);
            } else {
                Infos.Insert(index_to_insert, report);
            }

            return true;
        }

        /// <summary>
        /// Removes reports whose UpdatedTimeUTC is older than the delete threshold. Walking
        /// backwards keeps RemoveAt from shifting entries not yet visited. removeMe is set when
        /// nothing remains, and the return value tells whether anything was removed.
        /// </summary>
        public override bool IsDelete(ref bool removeMe)
        {
            DateTime threshold = GetDeleteThreshold(DeleteSeconds);

            int count = 0;

            // 後ろから調べる
            for (int i = Infos.Count - 1; i >= 0; i--) {
                if (Infos[i] != null) {
                    if (Infos[i].UpdatedTimeUTC < threshold) {
                        Infos.RemoveAt(i);
                        count++;
                    }
                }
            }

            removeMe = (Infos.Count == 0);

            return (count > 0);
        }

        // 保持データからリストアイテムを構築する
        public override DcReportListItem[] GetListItems()
        {
            DcReportListItem typhoonItem = new DcReportListItem();

            // An empty list yields null rather than an item.
            if (Infos.Count == 0)
            {
                // データが一つもない
                return null;
            }

            // 所定のフィールドでソートする
            Infos.Sort(new Comparison<DcReport>(
                delegate(DcReport a, DcReport b)
                {
                    // Sorting reorders Infos itself by BroadcastTime, so after this call the
                    // stored list is in broadcast order, and that is the order UpdateInfo scans
                    // next time.
                    return DateTime.Compare(((DcTyphoon)a).BroadcastTime, ((DcTyphoon)b).BroadcastTime);
                }
            ));

            // Starting at MinValue makes the first report always pass the newest-report check
            // below.
            typhoonItem.ReportTime = DateTime.MinValue;

            // 接近報告
            string nearAreaReports = "";
            string typhoonName = "";
            string typhoonSummary = "";
            int uniqueCode = -1;
            List<DcReportGeoInfo<Marker>> centerIcons = new List<DcReportGeoInfo<Marker>>();

            // 所定のフィールドを返す
            foreach (DcTyphoon info in Infos)
            {
                // 中心位置の緯度と経度をストリング化
                int deg = info.Code(0x14);
                int min = info.Code(0x15);
                int sec = info.Code(0x16);
                // The latitude text is the value text at IndexLatitude followed by the codes at
                // 0x14, 0x15 and 0x16, formatted as 度/分/秒. The longitude text is built the same
                // way from IndexLongitude and 0x18 to 0x1A.
                string latitude = String.Format("{0}{1}度{2}分{3}秒", info.Value(DcTyphoon.IndexLatitude), deg, min, sec);

                deg = info.Code(0x18);
                min = info.Code(0x19);
                sec = info.Code(0x1A);
                string longitude = String.Format("{0}{1}度{2}分{3}秒", info.Value(DcTyphoon.IndexLongitude), deg, min, sec);

                // 接近報告
                DateTime time = info.BroadcastTime.ToLocalTime();

                // The broadcast time is shown in local time, as in "05月01日15時00分".
                string broadcastTime = time.ToString("MM月dd日HH時mm分");
                int center_pressure = info.Code(DcTyphoon.IndexPressure);
                int max_wind_speed = info.Code(DcTyphoon.IndexMaxWindSpeed);
                int max_momentary_wind_speed = info.Code(DcTyphoon.IndexMaxInstantWindSpeed);
                string baseTimeType = info.Value(DcTyphoon.IndexBaseTimeType);

                // Each report adds a block of four lines: pressure, wind speeds, position with
                // base time type, and announce time.
                nearAreaReports += String.Format("・{0}には中心気圧は{1}hPa\n", broadcastTime, center_pressure)
                                + String.Format("　最大風速は秒速{0}m / 最大瞬間風速は秒速{1}m\n", max_wind_speed, max_momentary_wind_speed)
                                + "　" + latitude + " / " + longitude + " (" + baseTimeType + ")\n"
                                + String.Format("　({0:yyyy年MM月dd日HH時mm分発表})\n", info.AnnounceTime.ToLocalTime());
                // One marker is added per report, placed at the LatLng conversion of the latitude
                // and longitude fields. Its label repeats the time, pressure and wind values.
                centerIcons.Add(new DcReportGeoInfo<Marker>
                {
                    Label = String.Format(
                        "{0}\n中心気圧：{1}hPa\n最大風速：秒速{2}m\n最大瞬間風速：秒速{3}m",
                        broadcastTime, center_pressure, max_wind_speed, max_momentary_wind_speed),
                    Location = new LatLng(info.LatLng(DcTyphoon.IndexLatitude), info.LatLng(DcTyphoon.IndexLongitude)),
                });

                // 最新のレポートを探しておく
                time = typhoonItem.ReportTime;
                // With <=, the newest announce time wins, and ties go to the report that comes
                // later in broadcast order.
                if (time.Ticks <= info.AnnounceTime.Ticks)
                {
                    int scale_code = info.Code(DcTyphoon.IndexScale);
                    int intensity_code = info.Code(DcTyphoon.IndexIntensity);
                    int typhoon_no = info.Code(DcTyphoon.IndexTyphoonNo);
                    string scale_name = info.Value(DcTyphoon.IndexScale);
                    string intensity_name = info.Value(DcTyphoon.IndexIntensity);

                    uniqueCode = typhoon_no;
                    typhoonName = "台風" + typhoon_no + "号";
                    // The intensity name is used only for a nonzero intensity code, and the scale
                    // name only for a nonzero scale code. When both codes are 0 the summary is
                    // empty and the heading is just "台風N号".
                    typhoonSummary = ((intensity_code == 0 ? "" : intensity_name) + (scale_code == 0 ? "" : scale_name));
                    typhoonItem.ReportTime = info.AnnounceTime;
                }
            }
            // The newline is added only when the summary has text, so an empty summary leaves no
            // blank first line.
            typhoonSummary = (typhoonSummary.Length > 0) ? typhoonSummary + "\n" : "";

            typhoonItem.Texts = new string[]{
                typhoonSummary + typhoonName,
                "今後の進路は\n" + nearAreaReports.TrimEnd('\n')
            };
            typhoonItem.Markers = centerIcons.ToArray();
            // The typhoon number of the newest report serves as the item's unique code; it stays
            // -1 only if the loop sets nothing.
            typhoonItem.UniqueCodes = new int[] { uniqueCode };

            return new DcReportListItem[] { typhoonItem };
        }
    }

    public class DcMarineInfo : DcReportPerRegion
    {
        public override string Title { get { return "海上情報"; } }

        protected override uint[] RegionIndexes { get { return DcMarine.IndexRegions; } }

        public override bool IsSupportReport(DcReport report)
        {
            return (report is DcMarine);
        }

        public override bool IsTarget(DcReport report)
        {
            return true;
        }

        /// <summary>
        /// A stored entry is matched by warning code alone, giving one entry per warning kind
        /// within a region.
        /// </summary>
        protected override Info ChooseUpdateTarget(List<Info> infos, DcReport report, int index)
        {
            foreach (Info info in infos) {
                int warningCode_info = info.Report.Code(DcMarine.IndexWarningCodes[info.Index]);
                int warningCode_new = report.Code(DcMarine.IndexWarningCodes[index]);

                if (warningCode_info == warningCode_new) {
                    return info;
                }
            }

            return null;
        }

        /// <summary>
        /// Every stored entry is listed as its own line. The region name and code come from the
        /// newest entry.
        /// </summary>
        protected override DcReportListItem[] GetListItems(List<Info> infoList)
        {
            DcReportListItem areaItem = new DcReportListItem();

            // 海上警報の種類
            string warningCodes = "";
            // 海上警報発表地域
            string regions = "";
            
            // レポートID（受信地点取得の時のみ使用）
            int dcPlaceCode = -1;

            foreach (Info info in infoList)
            {
                string warningCode = info.Report.Value(DcMarine.IndexWarningCodes[info.Index]);
                string reportTime = info.Report.AnnounceTime.ToLocalTime().ToString("yyyy/MM/dd HH:mm");

                // Each line reads like "・name (2024/05/01 13:20発表)".
                warningCodes += "・" + warningCode + " (" + reportTime + "発表)\n";

                // 新しい情報で項目取得
                if (info.Report.AnnounceTime >= areaItem.ReportTime) {
                    // Since the test above uses >=, equal announce times let the later entry
                    // replace the region.
                    regions = info.Report.Value(DcMarine.IndexRegions[info.Index]);

                    dcPlaceCode = info.Report.Code(DcMarine.IndexRegions[info.Index]);
                    areaItem.ReportTime = info.Report.AnnounceTime;
                }
            }
            areaItem.UniqueCodes = new int[] { dcPlaceCode };

            areaItem.Texts = new string[] { regions, warningCodes.TrimEnd('\n') };
            areaItem.Markers = new DcReportGeoInfo<Marker>[] {
                new DcReportGeoInfo<Marker>
                {
                    Label = regions,
                    Location = PlaceToLatLng.Find(regions),
                }
            };

            return new DcReportListItem[] { areaItem };
        }
    }

    public class L1sMessage
    {
        /// <summary>
        /// Supplies the layout matching, the code tables and the announcement templates used by the
        /// converters and ToString.
        /// </summary>
        L1sDefinitionManager Definitions = null;
        public BroadcastNavigationDataSubframe Subframe { get; private set; }
        public byte[] Message { get { return Subframe.L1sMessage; } }
        /// <summary>
        /// May be null. The accessors that check it throw ApplicationException, and
        /// IsSupportedFormat reports whether it is set.
        /// </summary>
        public readonly QzLibraries.QzPozL1sLibrary.L1sDefinition.L1sFieldsDefinitions FieldsDefinitionToParse;

        /// <summary>
        /// Subframeの配列からL1メッセージを構築する
        /// </summary>
        /// <param name="subframe">データ生成元Subframe</param>
        public L1sMessage(BroadcastNavigationDataSubframe subframe, L1sDefinitionManager Definitions)
        {
            Subframe = subframe;
            this.Definitions = Definitions;
            // The layout is chosen once from the message bytes; the readonly field keeps it fixed
            // for this instance.
            FieldsDefinitionToParse = Definitions.MatchDefinitions.GetFieldsDefinitionName(Message);
        }

        /// <summary>
        /// パラメータ名からL1メッセージに格納されているフィールドを取り出す
        /// </summary>
        /// <param name="ParamName">フィールド名</param>
        public ulong GetFieldValue(string ParamName)
        {
            // The name match is exact and case-sensitive, and the first match wins. ulong.MaxValue
            // is returned when the name is absent, and the converters below treat that value as
            // "field missing".
            int Count = this.FieldsDefinitionToParse.Count;
            for (int i = 0; i < Count; i++) {
                if (this.FieldsDefinitionToParse[i].ParamName == ParamName) {
                    return GetFieldValue(i);
                }
            }
            return ulong.MaxValue;
        }
        /// <summary>
        /// 指定のインデックスから、L1メッセージに格納されているフィールドを取り出す
        /// </summary>
        /// <param name="Index">フィールドのインデックス</param>
        public ulong GetFieldValue(int Index)
        {
            if (this.FieldsDefinitionToParse == null)
                throw new ApplicationException("不明なデータ・フォーマットです。");

            L1sFields fields = this.FieldsDefinitionToParse[Index];
            // Resolves the index to the layout's start bit and bit length, then reads the bits
            // from the message.
            return this.GetFieldValue(fields.StartBit, fields.BitLength);
        }
        /// <summary>
        /// フィールドの開始bit位置とbit長からメッセージ本体に格納されているフィールドを取り出す
        /// </summary>
        /// <param name="StartBit">フィールドが先頭bitから何番目に開始されているか（1から）</param>
        /// <param name="BitLength">フィールドのbit長</param>
        public ulong GetFieldValue(int StartBit, int BitLength)
        {
            ulong Result = 0;

            // Bits are numbered from 1 at the most significant bit of byte 0, and the result is
            // assembled most significant bit first. Example: message byte 0xB0 (10110000),
            // StartBit 2, BitLength 3 reads bits 0, 1, 1 and returns 3. A field may span byte
            // boundaries.
            ulong Mask = (ulong)1 << (BitLength - 1);
            for (int i = StartBit - 1, end = BitLength + (StartBit - 1); i < end; i++) {
                int ArrayIndex = i / 8;
                int BitIndex = i % 8;

                // 0x80 >> BitIndex tests the bit inside the byte counting from its top bit. The
                // matching bit of Result sits at BitLength-1 minus the offset into the field.
                if ((this.Message[ArrayIndex] & (0x80 >> BitIndex)) > 0) {
                    Result |= (Mask >> (i - (StartBit - 1)));
                }
            }

            return Result;
        }
        /// <summary>
        /// 指定のインデックスからL1メッセージに格納されているパラメータ名を取り出す
        /// </summary>
        /// <param name="Index">フィールドのインデックス</param>
        public string GetFieldParamName(int Index)
        {
            if (this.FieldsDefinitionToParse == null) {
                throw new ApplicationException ("不明なデータ・フォーマットです。");
            }

            return FieldsDefinitionToParse[Index].ParamName;
        }

        public string GetFieldDescription1(int Index)
        {
            if (this.FieldsDefinitionToParse == null) {
                throw new ApplicationException("不明なデータ・フォーマットです。");
            }

            return FieldsDefinitionToParse[Index].Description1;
        }

        public string GetFieldDescription2(int Index)
        {
            if (this.FieldsDefinitionToParse == null) {
                throw new ApplicationException("不明なデータ・フォーマットです。");
            }

            return FieldsDefinitionToParse[Index].Description2;
        }

        /// <summary>
        /// フィールド名からインデックスを検索する
        /// </summary>
        /// <param name="ParamName">フィールド名</param>
        public int GetFieldIndex(string ParamName)
        {
            // Unlike GetFieldValue(string), this comparison ignores case, so template names
            // resolve regardless of case. Returns -1 when nothing matches.
            for (int i = 0; i < this.FieldsDefinitionToParse.Count; i++) {
                if (String.Compare(FieldsDefinitionToParse[i].ParamName, ParamName, true) == 0) {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// L1メッセージは処理されたか
        /// </summary>
        public bool IsSupportedFormat
        {
            get { return (this.FieldsDefinitionToParse != null); }
        }

        /// <summary>
        /// 規定のフィールド名ならば、そのフィールドの文字列表記を返す
        /// </summary>
        /// <param name="ParamName">フィールド名</param>
        public string GetFieldString(string ParamName)
        {
            if (this.FieldsDefinitionToParse == null)
                throw new ApplicationException("不明なデータ・フォーマットです。");

            // Searches from the end, so when names repeat the last field wins; returns null for an
            // unknown name.
            for (int i = this.FieldsDefinitionToParse.Count - 1; i >= 0; i--) {
                if (this.FieldsDefinitionToParse[i].ParamName == ParamName) {
                    return GetFieldString(i);
                }
            }

            return null;
        }
        /// <summary>
        /// 規定のインデックスならば、そのフィールドの文字列表記を返す
        /// </summary>
        /// <param name="Index">フィールドのインデックス</param>
        public string GetFieldString(int Index)
        {
            if (this.FieldsDefinitionToParse == null)
                throw new ApplicationException("不明なデータ・フォーマットです。");
            ulong Value = this.GetFieldValue(Index);
            string StringValue = "";

            // The converters are tried in order and the first one returning true decides. A code
            // table entry therefore overrides the date and type-specific rules, and the plain
            // decimal value is the fallback.
            if (this.ConvertWithCodeDefinition(Index, Value, ref StringValue)) {
                return StringValue;
            } else if (this.ConvertReportDate(Index, Value, ref StringValue)) {
                return StringValue;
            } else if (this.ConvertOccurDate(Index, Value, ref StringValue)) {
                return StringValue;
            } else if (this.ConvertForEarthQuake(Index, Value, ref StringValue)) {
                return StringValue;
            } else if (this.ConvertForTsunami(Index, Value, ref StringValue)) {
                return StringValue;
            } else if (this.ConvertForVolcano(Index, Value, ref StringValue)) {
                return StringValue;
            } else if (this.ConvertForTyphoon(Index, Value, ref StringValue)) {
                return StringValue;
            } else {
                return Value.ToString();
            }
        }

        /// <summary>
        /// コード定義に基づく文字列変換
        /// </summary>
        private bool ConvertWithCodeDefinition(int Index, ulong Value, ref string Result)
        {
            // This is a two-level lookup: table name from the layout, then the decimal text of the
            // value. An empty table name, an unknown table or an unlisted value each return false.
            string CodeDefinition = this.FieldsDefinitionToParse[Index].CodeDefinition;
            string StrValue = Value.ToString();

            if (CodeDefinition == "")
                return false;
            if (!this.Definitions.CodeDefinitions.ContainsKey(CodeDefinition))
                return false;
            if (!this.Definitions.CodeDefinitions[CodeDefinition].ContainsKey(StrValue))
                return false;

            Result = this.Definitions.CodeDefinitions[CodeDefinition][StrValue];
            return true;
        }
        /// <summary>
        /// 電文発信時刻の日時取得
        /// </summary>
        private bool ConvertReportDate(int Index, ulong Value, ref string Result)
        {
            // Applies only to the four announce-time fields. It builds a UTC date in the current
            // year and returns the requested component. A value outside DateTime's range, such as
            // day 29 of month 2 in a non-leap current year, makes the constructor throw
            // ArgumentOutOfRangeException.
            string ParamName = this.GetFieldParamName(Index);

            bool MatchAtMo = (ParamName == "AtMo");
            bool MatchAtD = (ParamName == "AtD");
            bool MatchAtH = (ParamName == "AtH");
            bool MatchAtMi = (ParamName == "AtMi");
            if ((!MatchAtMo) && (!MatchAtD) && (!MatchAtH) && (!MatchAtMi)) {
                return false;
            }

            ulong AtMo = this.GetFieldValue("AtMo");
            ulong AtD = this.GetFieldValue("AtD");
            ulong AtH = this.GetFieldValue("AtH");
            ulong AtMi = this.GetFieldValue("AtMi");
            if ((AtMo == ulong.MaxValue) || (AtD == ulong.MaxValue) || (AtH == ulong.MaxValue) || (AtMi == ulong.MaxValue)) {
                return false;
            }

            DateTime AtDT = new DateTime (DateTime.Now.Year, (int)AtMo, (int)AtD, (int)AtH, (int)AtMi, 0, DateTimeKind.Utc);

            if (MatchAtMo) {
                Result = AtDT.Month.ToString();
            } else if (MatchAtD) {
                Result = AtDT.Day.ToString();
            } else if (MatchAtH) {
                Result = AtDT.Hour.ToString();
            } else if (MatchAtMi) {
                Result = AtDT.Minute.ToString();
            }

            return true;
        }
        /// <summary>
        /// 地震の発生日時取得
        /// </summary>
        private bool ConvertOccurDate(int Index, ulong Value, ref string Result)
        {
            string ParamName = this.GetFieldParamName(Index);

            bool MatchOtD = (ParamName == "OtD1");
            bool MatchOtH = (ParamName == "OtH1");
            bool MatchOtM = (ParamName == "OtM1");
            if (!MatchOtD && !MatchOtH && !MatchOtM) {
                return false;
            }

            ulong AtMo = this.GetFieldValue("AtMo");
            ulong AtD = this.GetFieldValue("AtD");
            ulong OtD = this.GetFieldValue("OtD1");
            ulong OtH = this.GetFieldValue("OtH1");
            ulong OtM = this.GetFieldValue("OtM1");
            if ((AtMo == ulong.MaxValue) || (AtD == ulong.MaxValue) || (OtD == ulong.MaxValue) || (OtH == ulong.MaxValue) || (OtM == ulong.MaxValue)) {
                return false;
            }

            int Year = DateTime.Now.Year;
            // An occurrence day later than the announce day is taken to fall in the previous
            // month. Example: announced month 3 day 1 with occurrence day 28 gives month 2. Month
            // 1 wraps to month 12 of the previous year.
            if (OtD > AtD) {
                AtMo--;
                if (AtMo == 0) {
                    AtMo = 12;
                    Year--;
                }
            }

            DateTime OtDT = new DateTime(Year, (int)AtMo, (int)OtD, (int)OtH, (int)OtM, 0, DateTimeKind.Utc);

            if (MatchOtD) {
                Result = OtDT.Day.ToString();
            } else if (MatchOtH) {
                Result = OtDT.Hour.ToString();
            } else if (MatchOtM) {
                Result = OtDT.Minute.ToString();
            }

            return true;
        }
        /// <summary>
        /// 地震情報独自コードの文字列取得
        /// </summary>
        private bool ConvertForEarthQuake(int Index, ulong Value, ref string Result)
        {
            ulong Dc = GetFieldValue("Dc");
            // Only reports with Dc 1 or 2 use the depth and magnitude rules; a missing Dc reads as
            // ulong.MaxValue and fails this test.
            if ((Dc != 1) && (Dc != 2)) return false;

            string ParamName = this.GetFieldParamName(Index);
            if (ParamName == "De") {
                // A depth from 0 to 500 prints as "Nkm", 501 prints as "500km以上", and anything
                // else prints as "不明".
                if ((Value >= 0) && (Value <= 500)) {
                    Result = Value.ToString() + "km";
                } else if (Value == 501) {
                    Result = "500km以上";
                } else {
                    Result = "不明";
                }
                return true;
            } else if (ParamName == "Ma") {
                // A magnitude from 0 to 100 is divided by ten with one decimal, so 65 prints as
                // "6.5". 127 prints as "10.0以上" and any other value as "不明".
                if ((Value >= 0) && (Value <= 100)) {
                    Result = ((double)Value / 10.0).ToString("F1");
                } else if (Value == 127) {
                    Result = "10.0以上";
                } else {
                    Result = "不明";
                }
                return true;
            }

            return false;
        }
        /// <summary>
        /// 津波情報独自コードの文字列取得
        /// </summary>
        private bool ConvertForTsunami(int Index, ulong Value, ref string Result)
        {
            // 津波情報、沖合の津波観測に関する情報が対象
            ulong Dc = GetFieldValue("Dc");
            // Both Dc 5 and Dc 6 use the time rules below; only Dc 6 reaches the height rule.
            if ((Dc != 5) && (Dc != 6)) return false;

            string ParamName = this.GetFieldParamName(Index);

            ulong AtMo = this.GetFieldValue("AtMo");
            ulong AtD = this.GetFieldValue("AtD");

            if ((Dc == 5) || (Dc == 6)) { // 津波情報
                // Slots 1 to 5 each have their own day, hour and minute fields. Whichever of the
                // three is asked for, all three are read to build one date.
                for (int i = 1; i <= 5; i++) {
                    string TaD1 = "TaD1_" + i.ToString();
                    string TaH1 = "TaH1_" + i.ToString();
                    string TaM1 = "TaM1_" + i.ToString();

                    bool MatchTaD1 = (ParamName == TaD1);
                    bool MatchTaH1 = (ParamName == TaH1);
                    bool MatchTaMi = (ParamName == TaM1);
                    if (MatchTaMi || MatchTaH1 || MatchTaD1) {
                        ulong TaD1_i = this.GetFieldValue(TaD1);
                        ulong TaH1_i = this.GetFieldValue(TaH1);
                        ulong TaMi_i = this.GetFieldValue(TaM1);

                        // 不明時
                        if ((TaH1_i == 31) || (TaMi_i == 63)) {
                            Result = "--";
                            return true;
                        }

                        // The date starts from the current year and the announce month and day
                        // with the slot's hour and minute, then the day field is added as an
                        // offset. Example: announced 3/31 with offset 1 and hour 2 gives April 1
                        // at 02:xx, so the day field prints as "1".
                        DateTime TaD1_i_dt = new DateTime(DateTime.Now.Year, (int)AtMo, (int)AtD, (int)TaH1_i, (int)TaMi_i, 0, DateTimeKind.Utc).AddDays((int)TaD1_i);

                        if (MatchTaD1) {
                            Result = TaD1_i_dt.Day.ToString();
                        } else if (MatchTaH1) {
                            Result = TaD1_i_dt.Hour.ToString();
                        } else if (MatchTaMi) {
                            Result = TaD1_i_dt.Minute.ToString();
                        }

                        return true;
                    }
                }
            }

            if (Dc == 6) { // 沖合の津波観測に関する情報
                for (int i = 1; i <= 5; i++) {
                    string Th = "Th_" + i.ToString();
                    bool MatchTh = (ParamName == Th);
                    if (MatchTh) {
                        // 501 prints as "50m以上" and 511 as "不明". Other values are tenths of a
                        // metre, so 35 prints as "3.5".
                        if (Value == 501) {
                            Result = "50m以上";
                        } else if (Value == 511) {
                            Result = "不明";
                        } else {
                            Result = ((double)Value / 10.0).ToString("F1");
                        }
                        return true;
                    }
                }

            }

            return false;
        }
        /// <summary>
        /// 火山情報独自コードの文字列取得
        /// </summary>
        private bool ConvertForVolcano(int Index, ulong Value, ref string Result)
        {
            ulong Dc = GetFieldValue("Dc");
            if (Dc != 8) return false;

            string ParamName = this.GetFieldParamName(Index);
            bool MatchTyD = (ParamName == "TdD1");
            bool MatchTyH = (ParamName == "TdH1");
            bool MatchTyM = (ParamName == "TdM1");
            if (MatchTyD || MatchTyH || MatchTyM) {
                ulong TyD = this.GetFieldValue("TdD1");
                ulong TyH = this.GetFieldValue("TdH1");
                ulong TyM = this.GetFieldValue("TdM1");
                // A day of 0, hour 31 or minute 63 prints as "--". Otherwise false is returned and
                // the value falls through to the later converters or the plain decimal text.
                if ((TyD == 0) || (TyH == 31) || (TyM == 63)) {
                    Result = "--";
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// 台風情報独自コードの文字列取得
        /// </summary>
        private bool ConvertForTyphoon(int Index, ulong Value, ref string Result)
        {
            ulong Dc = GetFieldValue("Dc");
            if (Dc != 12) return false;

            string ParamName = this.GetFieldParamName(Index);

            // For Dc 12 only, a zero in W1 or W2 prints as "--"; any nonzero value falls back to
            // the later rules.
            if (ParamName == "W1") {
                if (Value == 0) {
                    Result = "--";
                    return true;
                }
            }

            if (ParamName == "W2") {
                if (Value == 0) {
                    Result = "--";
                    return true;
                }
            }

            return false;
        }
        public override string ToString()
        {
            // アナウンス文面作成
            if ( ! this.Definitions.AnnouceDefinitions.ContainsKey(this.FieldsDefinitionToParse.DefinitionName)) {
                return null;
            }
            string Announce = this.Definitions.AnnouceDefinitions[this.FieldsDefinitionToParse.DefinitionName].AnnouceMessage;

            // フィールド埋め込み
            this.FillFieldValues(ref Announce);

            // 改行等を実際に改める
            this.FormatAnnouce(ref Announce);

            return Announce;
        }

        /// <summary>
        /// Scans the template for markers made of doubled brackets: [[name]] inserts the field
        /// string, {{name}} Description1, ((name)) Description2. &lt;&lt;name&gt;&gt; drops the
        /// text after the marker up to and including the next newline when the field value is 0.
        /// Text outside markers is copied in slices from StartWord.
        /// </summary>
        private void FillFieldValues(ref string Announce)
        {
            string Output = "";
            string TargetWord = "";
            int Mode = -1;
            int StartWord = 0;
            bool SkipLine = false;

            int Length = Announce.Length;
            // Pairs of adjacent characters are compared, so the loop stops one character early. A
            // consumed pair advances i past its second character.
            for (int i = 0; i < Length - 1; i++) {
                char Char0 = Announce[i];
                char Char1 = Announce[i + 1];

                if (SkipLine) {
                    if (Char0 == '\n') {
                        SkipLine = false;
                        StartWord = i + 1;
                    }
                } else if (Char0 == Char1) {
                    if (Mode == -1) {
                        int NextMode;
                        // The opening pair's position in "[{(<" becomes Mode. Text before the
                        // marker is flushed and the name starts after the pair.
                        if ((NextMode = "[{(<".IndexOf(Char0)) != -1) {
                            Output += Announce.Substring(StartWord, i - StartWord);
                            Mode = NextMode;
                            StartWord = i + 2;
                            i++;
                            continue;
                        }
                    }

                    // The closing character must sit at the same position in "]})> " as the
                    // opening one did in "[{(<", so mismatched pairs such as "[[name}}" never
                    // close.
                    if (Mode != -1 && "]})> ".IndexOf(Char0) == Mode) {
                        TargetWord = Announce.Substring(StartWord, i - StartWord);
                        int index = this.GetFieldIndex(TargetWord);

                        if (index != -1) { // パラメータ名検出
                            switch (Mode) {
                                case 0:
                                    Output += this.GetFieldString(index);
                                    break;
                                case 1:
                                    Output += this.GetFieldDescription1(index);
                                    break;
                                case 2:
                                    Output += this.GetFieldDescription2(index);
                                    break;
                                case 3:
                                    // Only the rest of the line is dropped; text before the marker
                                    // on the same line has already been copied to Output.
                                    if (this.GetFieldValue(index) == 0) {
                                        SkipLine = true;
                                    }
                                    break;
                                default:
                                    break;
                            }
                        } else { // 定義ファイル記載のコマンド配置
                            // An unknown name is copied back with both delimiter pairs.
                            // StartWord-2 reaches back over the opening pair and +4 covers both
                            // pairs, so "[[Foo]]" stays "[[Foo]]".
                            Output += Announce.Substring(StartWord - 2, i - StartWord + 4);
                        }

                        Mode = -1;
                        StartWord = i + 2;
                        i++;
                    }
                }
            }

            // Copies the tail after the last marker. An unclosed marker loses its opening pair but
            // keeps its text, and a skip still pending at the end drops the tail.
            if ((!SkipLine) && (Length > StartWord)) {
                Output += Announce.Substring(StartWord, Length - StartWord);
            }

            Announce = Output;
        }

        private void FormatAnnouce(ref string Announce)
        {
            // Real CR and LF characters in the template are removed. Only the two-character
            // sequence backslash-n becomes a CRLF line break in the result.
            Announce = Announce.Replace("\r", "")
                                .Replace("\n", "")
                                .Replace("\\n", "\r\n");
        }


    }
}
