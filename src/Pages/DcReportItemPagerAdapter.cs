/*
 * Keeps a fixed list of DcReportFragment instances, one for each entry of
 * DcReportManager.DummyReportInfos that has a Title, in that order, and serves them to the
 * ViewPager as pages and page titles. The two GetFragmentIndex overloads map a report or a fragment
 * back to its position, which is also its tab index.
 */
using AndroidX.Fragment.App;
using AndroidX.ViewPager.Widget;
using Java.Lang;
using System.Collections.Generic;
using CoreDroid;

namespace QzDroid.Pages
{
    public class DcReportItemPagerAdapter : FragmentStatePagerAdapter
    {
        /// <summary>
        /// Filled once in the constructor; GetItem returns these instances instead of creating new
        /// ones, so handlers subscribed on them keep working.
        /// </summary>
        public readonly List<DcReportFragment> Fragments = new List<DcReportFragment>();

        public DcReportItemPagerAdapter(AndroidX.Fragment.App.FragmentManager fm, int behavior) : base(fm, behavior)
        {
            try
            {
                foreach (var report in L1sParser.DcReportManager.DummyReportInfos)
                {
                    if (report.Title == null) continue;
                    Fragments.Add(new DcReportFragment(report));
                }
            }
            catch (System.Exception ex)
            {
                Log.Message(ex);
            }
        }


        public override int Count
        {
            get { return Fragments.Count; }
        }

        public override Fragment GetItem(int position)
        {
            return Fragments[position];
        }

        public override ICharSequence GetPageTitleFormatted(int position)
        {
            return new Java.Lang.String(Fragments[position].Title);
        }

        /// <summary>
        /// The first fragment whose report type supports the report wins; -1 when none does.
        /// </summary>
        public int GetFragmentIndex(L1sParser.DcReport report)
        {
            for (int j = 0; j < Count; j++)
            {
                if (Fragments[j].DummyReport.IsSupportReport(report))
                {
                    return j;
                }
            }
            return -1;
        }

        /// <summary>
        /// Compares references; -1 when the fragment is not in the list.
        /// </summary>
        public int GetFragmentIndex(DcReportFragment fragment)
        {
            for (int i = Fragments.Count - 1; i >= 0; i--)
            {
                if (Fragments[i] == fragment)
                {
                    return i;
                }
            }
            return -1;
        }
    }
}
