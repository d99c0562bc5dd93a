/*
 * Keeps the live report infos. Add hands a report to the first stored info that supports it and
 * treats it as a target; otherwise it asks DcReportInfo.Create for a new one. DeleteOldInfo prunes
 * infos that ask to be removed. A static list holding one instance per DcReportInfo subclass is
 * used only to ask which reports some info type supports.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace QzDroid.L1sParser
{
    public class DcReportManager
    {
        public List<DcReportInfo> Infos { get; private set; } = new List<DcReportInfo>();
        public static readonly List<DcReportInfo> DummyReportInfos = new List<DcReportInfo>();

        /// <summary>
        /// Reflection finds each subclass in the running assembly and builds it with its
        /// parameterless constructor.
        /// </summary>
        static DcReportManager()
        {
            var assembly = Assembly.GetExecutingAssembly();
            foreach (var type in assembly.GetTypes())
            {
                if (type.IsSubclassOf(typeof(DcReportInfo)))
                {
                    DummyReportInfos.Add((DcReportInfo)Activator.CreateInstance(type));
                }
            }
        }



        /// <summary>
        /// The result reports whether stored state changed: either Update returned non-null or a
        /// new info was added.
        /// </summary>
        public bool Add(DcReport report)
        {
            foreach (var info in Infos)
            {
                if (info.IsSupportReport(report))
                {
                    if (info.IsTarget(report) == true)
                    {
                        return info.Update(report) != null;
                    }
                }
            }

            DcReportInfo newInfo = DcReportInfo.Create(report);
            if (newInfo == null)
            {
                // a supported report that changes nothing, e.g. a cancel with no stored info
                if (DummyReportInfos.Exists(i => i.IsSupportReport(report))) return false;
                throw new NotSupportedException();
            }
            Infos.Add(newInfo);
            return true;
        }

        public bool DeleteOldInfo()
        {
            bool ret = false;

            // Walks backward so RemoveAt does not shift entries not yet visited. The result is
            // true if any IsDelete call returned true.
            for (int i = Infos.Count - 1; i >= 0; i--)
            {
                bool removeInfo = false;
                ret |= Infos[i].IsDelete(ref removeInfo);

                if (removeInfo == true)
                {
                    Infos.RemoveAt(i);
                }
            }

            return ret;
        }
    }
}
