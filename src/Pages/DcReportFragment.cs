/*
 * Shows the list items of one report type as table rows and passes row clicks to the page.
 * UpdateList rebuilds the rows from a DcReportManager, keeping only infos of exactly the runtime
 * type of DummyReport, restores the highlighted row by matching unique codes, and raises
 * TabTitleChanged when the item count changes. UpdateList reads and changes the rows, so it runs
 * on the UI thread; without a view it only counts items.
 * ListHeight is stored even without a view and applied once the view exists.
 */
using Android.Widget;

using Android.Gms.Maps.Model;
using Android.Graphics.Drawables;
using AndroidX.Fragment.App;
using Android.OS;
using Android.Views;

using CoreDroid;
using System.Collections.Generic;
using Android.Locations;
using AndroidX.Core.Content;

using System;
using QzDroid.L1sParser;
using System.Linq;

namespace QzDroid.Pages
{
    public class DcReportFragment : Fragment
    {
        /// <summary>
        /// Static, so all fragments share the two drawables, loaded from the context of the first
        /// fragment that creates its view.
        /// </summary>
        static Drawable NormalBackground;
        static Drawable SelectBackground;

        public ScrollViewWithMaxHeight scrollView;
        public TableLayout tableLayout;

        public int ListHeight
        {
            get
            {
                return _ListHeight;
            }
            set
            {
                // Stored even when the view is missing, so OnResume can apply it later.
                _ListHeight = value;

                if (scrollView != null && scrollView.MaxHeight != _ListHeight)
                {
                    scrollView.MaxHeight = _ListHeight;
                    // Both the maximum and the layout height are set; -1 makes the layout height
                    // MatchParent.
                    scrollView.LayoutParameters.Height = _ListHeight;
                    scrollView.RequestLayout();
                }
            }
        }
        int _ListHeight = ViewGroup.LayoutParams.MatchParent;

        public string Title
        {
            get
            {
                // e.g. three items give the type title followed by " (3)"; with no items the count
                // is left out.
                return DummyReport.Title + (ItemCount > 0 ? string.Format(" ({0})", ItemCount) : "");
            }
        }
        public int ItemCount
        {
            // Changed only by UpdateList.
            get; private set;
        }

        /// <summary>
        /// For the system, which re-creates fragments with this constructor; OnCreate then takes
        /// DummyReport back from the arguments.
        /// </summary>
        public DcReportFragment()
        {
        }

        public DcReportFragment(DcReportInfo info)
        {
            DummyReport = info;
            Arguments = new Bundle();
            Arguments.PutString("DummyReport", info.GetType().FullName);
        }

        public override void OnCreate(Bundle? savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            DummyReport ??= DcReportManager.DummyReportInfos.Find(i => i.GetType().FullName == Arguments?.GetString("DummyReport"));
        }

        public override View? OnCreateView(LayoutInflater? inflater, ViewGroup? container, Bundle? savedInstanceState)
        {
            return inflater.Inflate(Resource.Layout.content_dcreport_item, null);
        }

        public override void OnViewCreated(View view, Bundle? savedInstanceState)
        {
            try
            {
                if (NormalBackground == null)
                {
                    NormalBackground = Context.GetDrawable(Resource.Drawable.content_dcreport_tab_item_normal);
                }
                if (SelectBackground == null)
                {
                    SelectBackground = Context.GetDrawable(Resource.Drawable.content_dcreport_tab_item_selected);
                }
                scrollView = view.FindViewById<ScrollViewWithMaxHeight>(Resource.Id.ScrollView);
                tableLayout = view.FindViewById<TableLayout>(Resource.Id.TableLayout);
            }
            catch (System.Exception ex)
            {
                Log.Message(ex);
            }
        }

        public override void OnResume()
        {
            base.OnResume();

            try
            {
                // Applies a height that was set while the view did not exist.
                ListHeight = _ListHeight;

                //現在、画面表示していない箇所は空の可能性がある
                if (tableLayout.ChildCount == 0)
                {
                    UpdateList(MainActivity.Instance.QzNeoLocation.L1sInfo.DcReports);
                }
            }
            catch (System.Exception ex)
            {
                Log.Message(ex);
            }
        }

        public event EventHandler TabTitleChanged;
        public event EventHandler<DcReportListItem> ItemClicked;

        public DcReportInfo DummyReport { get; private set; }

        Dictionary<TableRow, DcReportListItem> RowItems = new Dictionary<TableRow, DcReportListItem>();
        TableRow SelectedRow = null;
        public void UpdateList(L1sParser.DcReportManager manager)
        {
            // False before the view exists or after the fragment is detached; the loop below then
            // only counts items.
            bool isShowReport = Context != null && tableLayout != null;

            DcReportListItem prevItem = null;
            // The rows are rebuilt below, so the selected item is remembered in order to highlight
            // its replacement row.
            if (SelectedRow != null && RowItems.ContainsKey(SelectedRow))
            {
                prevItem = RowItems[SelectedRow];
            }

            //ゴミを残しておいたら、マップから消えない
            foreach (var row in RowItems.Keys)
            {
                DummyReport.RemoveGeoInfo(RowItems[row]);
            }

            if (isShowReport)
            {
                Activity.RunOnUiThread(() => {
                    // Posted before the row additions below, so the clear runs before the new rows
                    // are added.
                    tableLayout.RemoveAllViews();
                    RowItems.Clear();
                });
            }

            int CountItem = 0;
            Type LocalType = DummyReport.GetType();
            foreach (DcReportInfo info in manager.Infos)
            {
                // Exact type match: infos whose type is a subclass or base type of DummyReport's
                // type are skipped.
                if (LocalType != info.GetType()) continue;

                DcReportListItem[] items = info.GetListItems();
                if (items == null) continue;

                foreach (var Item in items)
                {
                    if (isShowReport)
                    {
                        TableRow row = CreateTableRow(Item);

                        // CheckUniqueCode finds the new item that matches the previously selected
                        // one.
                        if (prevItem != null && Item.CheckUniqueCode(prevItem))
                        {
                            row.Background = SelectBackground;
                            SelectedRow = row;
                        }

                        Activity.RunOnUiThread(() => {
                            tableLayout.AddView(row);
                            RowItems.Add(row, Item);
                        });
                    }

                    CountItem++;
                }
            }

            if (isShowReport)
            {
                Activity.RunOnUiThread(() => {
                    tableLayout.RequestLayout();
                });
            }

            // Raised only on a change; e.g. going from 2 to 3 items raises it, 3 to 3 does not.
            if (CountItem != ItemCount)
            {
                ItemCount = CountItem;
                TabTitleChanged?.Invoke(this, new EventArgs());
            }
        }

        private TableRow CreateTableRow(DcReportListItem item)
        {
            TableRow row = new TableRow(Context);
            row.LayoutParameters = new ViewGroup.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);
            row.Background = NormalBackground;
            row.Clickable = true;
            row.Click += Row_Click;

            int Padding = Tools.dpToPx(5, Context);

            // An item without texts still gets an empty, clickable row.
            if (item.Texts == null) return row;
            foreach (string Text in item.Texts)
            {
                TextView tv = new TextView(Context);
                tv.SetTextAppearance(Android.Resource.Attribute.TextAppearanceSmall);
                tv.SetPadding(Padding, Padding, Padding, Padding);

                tv.Text = Text;
                // Cells are not clickable, so taps reach the row's Click handler.
                tv.Clickable = false;

                row.AddView(tv);
            }

            return row;
        }

        private void Row_Click(object sender, EventArgs e)
        {
            try
            {
                if (SelectedRow != null)
                {
                    SelectedRow.Background = NormalBackground;
                }

                // Clears all of this tab's areas from the map before ItemClicked lets the page
                // draw the clicked item.
                foreach (var item in RowItems.Values)
                {
                    DummyReport.RemoveGeoInfo(item);
                }

                SelectedRow = (TableRow)sender;
                SelectedRow.Background = SelectBackground;
                // A row whose add is still pending on the UI thread is highlighted but raises no
                // event.
                if (RowItems.ContainsKey(SelectedRow))
                {
                    ItemClicked?.Invoke(this, RowItems[SelectedRow]);
                }
            }
            catch (System.Exception ex)
            {
                Log.Message(ex);
            }
        }

        public DcReportListItem[] GetAllListItem()
        {
            // Callers get an array that later changes to RowItems do not affect.
            List<DcReportListItem> rtn = new List<DcReportListItem>();
            foreach (var item in RowItems.Values)
            {
                rtn.Add(item);
            }
            return rtn.ToArray();
        }
    }
}
