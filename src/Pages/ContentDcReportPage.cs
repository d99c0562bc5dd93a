/*
 * Runs the report screen: a pager holds one DcReportFragment per report type, and its tab strip
 * doubles as the drag handle of a sliding panel over the map. OnViewCreated wires things in a
 * fixed order: pager and tabs first, then the panel, which needs the tab view, then report
 * handling, which fills the fragments and raises title events that touch the tabs. Lists are
 * refreshed on the UI thread from three sources: an initial fill, the report-updated event, and a
 * one-minute timer that prunes old reports. Clicking a row or a tab draws the matching areas on
 * Map and moves the camera there, while selecting another tab clears the other tabs' areas.
 */
using Android.Widget;
using Android.Graphics;
using Android.Gms.Maps.Model;
using Android.Content;
using AndroidX.Core.Content;
using Android.Locations;
using System.Text;
using QzDroid.L1sParser;

using AndroidX.Fragment.App;
using AndroidX.ViewPager.Widget;
using Google.Android.Material.Tabs;
using Android.OS;
using Android.Views;
using System.Threading.Tasks;
using System.Timers;
using SOThree.SlidingUpPanelLib;
using System.IO;
using System;
using System.Collections.Generic;
using System.Globalization;
using Java.Util;
using System.Reflection;
using CoreDroid;

namespace QzDroid.Pages
{
    public class ContentDcReportPage : ContentMapListBasePage
    {
        SlidingUpPanelLayout slidingUpPanel;
        ViewPager Pager;
        TabLayout Tab;

        public DcReportItemPagerAdapter Adapter;
        /// <summary>
        /// Repeating pruning timer; with no synchronizing object it raises Elapsed on a thread-pool
        /// thread, so its handler posts the pruning and the list updates to the UI thread, where
        /// reports are added and UpdateList reads and changes the rows.
        /// </summary>
        private System.Timers.Timer DeleteTimer = new System.Timers.Timer();

        public override View? OnCreateView(LayoutInflater? inflater, ViewGroup? container, Bundle? savedInstanceState)
        {
            try
            {
                // On failure the exception is logged and null is returned, so the page has no
                // view.
                return CreateView(inflater, container, savedInstanceState, Resource.Layout.content_dcreport);
            }
            catch (Exception ex)
            {
                Log.Message(ex);
            }
            return null;
        }

        public override void OnViewCreated(View view, Bundle? savedInstanceState)
        {
            try
            {
                base.OnViewCreated(view, savedInstanceState);

                // Order matters: InitializeSlideUpPanel uses Tab, which InitializePager creates,
                // and InitializeDcReport uses Adapter and may raise TabTitleChanged, which reads
                // Tab.
                InitializePager();
                InitializeSlideUpPanel();
                InitializeDcReport();
            }
            catch (Exception ex)
            {
                Log.Message(ex);
            }
        }

        public override void OnDestroyView()
        {
            try
            {
                // Undoes InitializeDcReport; OnViewCreated subscribes and starts again.
                L1sInfo.DcReportUpdated -= L1sInfo_DcReportUpdated;
                DeleteTimer.Elapsed -= DeleteTimer_Elapsed;
                DeleteTimer.Stop();
                base.OnDestroyView();
            }
            catch (Exception ex)
            {
                Log.Message(ex);
            }
        }

        private void InitializeSlideUpPanel()
        {
            slidingUpPanel = viewThis.FindViewById<SlidingUpPanelLayout>(Resource.Id.Layout_SlidingUpPanel);
            // Dragging the panel is tied to the tab strip.
            slidingUpPanel.SetDragView(Tab);
            slidingUpPanel.PanelStateChanged += SlidingUpPanel_PanelStateChanged;
        }

        private void SlidingUpPanel_PanelStateChanged(object? sender, SlidingUpPanelLayout.PanelStateChangedEventArgs e)
        {
            try
            {
                AdjustListSizeInSlidePanel(e.NewState);
            }
            catch (Exception ex)
            {
                Log.Message(ex);
            }
        }

        private void AdjustListSizeInSlidePanel(SlidingUpPanelLayout.PanelState NewState)
        {
            // The collapsed height equals the tab strip height, so only the tabs stay visible when
            // the panel is collapsed.
            slidingUpPanel.PanelHeight = Tab.Height;

            // -1, the value of ViewGroup.LayoutParams.MatchParent, is used for every state except
            // Anchored.
            int listHeight = ViewGroup.LayoutParams.MatchParent;
            if (NewState == SlidingUpPanelLayout.PanelState.Anchored)
            {
                // Anchored: the list gets the space from the bottom of the tab strip to the bottom
                // of the page; e.g. Pager.Top 400, Tab.Height 120 and Bottom 1600 give top 520 and
                // a height of 1080.
                int top = Pager.Top + Tab.Height;
                listHeight = viewThis.Bottom - top;
            }

            // Off-screen fragments without a view also get the height; they store it and apply it
            // in OnResume.
            foreach (DcReportFragment fragment in Adapter.Fragments)
            {
                fragment.ListHeight = listHeight;
            }
        }

        private L1sMessageManager L1sInfo { get => MainActivity.Instance.QzNeoLocation.L1sInfo; }

        private void InitializeDcReport()
        {
            // Each updated report refreshes only the tab of its type.
            L1sInfo.DcReportUpdated += L1sInfo_DcReportUpdated;

            DeleteTimer.Elapsed += DeleteTimer_Elapsed;
            // 60000 ms is one minute; AutoReset repeats the check until the timer is stopped.
            DeleteTimer.Interval = 60000;
            DeleteTimer.AutoReset = true;
            DeleteTimer.Start();

            // The first fill runs on the UI thread; fragments without a view only count their
            // items, which still sets their tab titles.
            Activity.RunOnUiThread(() => {
                foreach (DcReportFragment fragment in Adapter.Fragments)
                {
                    fragment.UpdateList(L1sInfo.DcReports);
                }
            });
        }

        private void DeleteTimer_Elapsed(object? sender, ElapsedEventArgs e)
        {
            Activity?.RunOnUiThread(() =>
            {
                try
                {
                    // Lists are rebuilt only when DeleteOldInfo reports a removal; all fragments are
                    // refreshed because a pruned report may belong to any type.
                    if (L1sInfo.DcReports.DeleteOldInfo())
                    {
                        foreach (DcReportFragment fragment in Adapter.Fragments)
                        {
                            fragment.UpdateList(L1sInfo.DcReports);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Message(ex);
                }
            });
        }

        private async void GetPlaceLocationAsync()
        {
            await Task.Run(() => {
                GetPlaceLocation();
            });
        }

        private void GetPlaceLocation()
        {
            try
            {
                string input_path = "QzDroid.L1sParser.Configs.places_1.txt";
                string output_path = System.IO.Path.Combine(MainActivity.BaseDirectory, "places_2.csv");

                if (File.Exists(output_path))
                {
                    File.Delete(output_path);
                }

                Geocoder geo = new Geocoder(Context, Locale.Default);
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(input_path))
                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                using (Stream outputStream = new FileStream(output_path, FileMode.Create, FileAccess.Write, FileShare.Read))
                using (StreamWriter writer = new StreamWriter(outputStream, Encoding.UTF8))
                {
                    string RawLine;
                    while ((RawLine = reader.ReadLine()) != null)
                    {
                        string Line = RawLine.Trim();
                        if (Line.Length == 0)
                        {
                            continue;
                        }

                        string lat = "-";
                        string lon = "-";
                        try
                        {
                            var results = geo.GetFromLocationName(Line, 1);
                            if (results.Count > 0)
                            {
                                lat = results[0].Latitude.ToString("F8", CultureInfo.InvariantCulture);
                                lon = results[0].Longitude.ToString("F8", CultureInfo.InvariantCulture);
                            }
                        }
                        catch (Exception ex)
                        {
                            Tools.WriteLine(ex.Message);
                        }

                        string[] col = [lat, lon, Line];
                        string CsvLine = string.Join(",", col);
                        writer.WriteLine(CsvLine);
                        writer.Flush();

                        AddToList(CsvLine);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Message(ex);
            }
        }

        private void AddToList(string message)
        {
        }

        private void L1sInfo_DcReportUpdated(object? sender, DcReport e)
        {
            try
            {
                // Only the fragment whose report type supports e is refreshed; a report no tab
                // supports is ignored.
                int index = Adapter.GetFragmentIndex(e);
                if (index == -1)
                {
                    return;
                }

                Adapter.Fragments[index].UpdateList(L1sInfo.DcReports);
                // List heights are recomputed from the current panel state after the refresh.
                AdjustListSizeInSlidePanel(slidingUpPanel.GetPanelState());
            }
            catch (Exception ex)
            {
                Log.Message(ex);
            }
        }

        private void InitializePager()
        {
            // The adapter creates all fragments in its constructor, so Adapter.Fragments is
            // complete from here on.
            Adapter = new DcReportItemPagerAdapter(ChildFragmentManager, 0);

            Pager = viewThis.FindViewById<ViewPager>(Resource.Id.Pager);
            Pager.Adapter = Adapter;

            // Tabs are set up after Pager.Adapter is assigned because SetupWithViewPager builds
            // one tab per adapter page, titled by GetPageTitleFormatted.
            InitializeTab();

            for (int i = Adapter.Fragments.Count - 1; i >= 0; i--)
            {
                Adapter.Fragments[i].TabTitleChanged += ContentDcReportPage_TabTitleChanged;
                Adapter.Fragments[i].ItemClicked += ContentDcReportPage_ItemClicked;
            }
        }

        void InitializeTab()
        {
            Tab = viewThis.FindViewById<TabLayout>(Resource.Id.Tab);
            // Tabs keep their width and the strip scrolls when more tabs exist than fit.
            Tab.TabMode = TabLayout.ModeScrollable;

            Tab.SetupWithViewPager(Pager);

            for (int i = 0; i < Tab.TabCount; i++)
            {
                // A Click handler on each tab view fires on every click, so clicking the already
                // selected tab still draws its areas, which TabSelected alone would not do.
                Tab.GetTabAt(i).View.Click += TabView_Click;
            }
            Tab.TabSelected += Tab_TabSelected;
        }

        private void Tab_TabSelected(object? sender, TabLayout.TabSelectedEventArgs e)
        {
            try
            {
                // Clears the map areas of every tab except the new one; e.g. with tabs 0 to 3 and
                // tab 2 selected, tabs 3, 1 and 0 are cleared. Nothing is drawn here for the
                // selected tab.
                for (int i = Adapter.Fragments.Count - 1; i >= 0; i--)
                {
                    if (i != e.Tab.Position)
                    {
                        DcReportFragment fragment = Adapter.Fragments[i];

                        foreach (var item in fragment.GetAllListItem())
                        {
                            fragment.DummyReport.RemoveGeoInfo(item);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Message(ex);
            }
        }

        private void TabView_Click(object? sender, EventArgs e)
        {
            Activity.RunOnUiThread(() =>
            {
                try
                {
                    // sender is the tab view because the handler was attached to GetTabAt(i).View.
                    var tab = ((TabLayout.TabView)sender).Tab;

                    DcReportFragment fragment = Adapter.Fragments[tab.Position];

                    List<LatLng> locations = new List<LatLng>();
                    string UnknownLocations = "";

                    var list = fragment.GetAllListItem();

                    foreach (var Item in list)
                    {
                        // ShowGeoInfo draws an item's areas on Map, appends known coordinates to
                        // locations and returns names without coordinates, which are concatenated
                        // over all items.
                        UnknownLocations += fragment.DummyReport.ShowGeoInfo(Map, Item, locations);
                    }

                    if (UnknownLocations.Length > 0)
                    {
                        // The trailing separator is trimmed before the names of areas with unknown
                        // coordinates are logged.
                        Log.Message("以下の地域の座標は不明です。" + UnknownLocations.TrimEnd(' ', ','));
                    }

                    IsTracing = false;
                    // The camera moves to cover all coordinates collected from the tab's items.
                    JumpToLocation([.. locations], 5);
                }
                catch (Exception ex)
                {
                    Log.Message(ex);
                }
            });
        }

        private void ContentDcReportPage_TabTitleChanged(object? sender, EventArgs e)
        {
            try
            {
                // Tabs were created from Adapter.Fragments in order, so the fragment's index is
                // also its tab index.
                int index = Adapter.GetFragmentIndex((DcReportFragment)sender);
                if (index == -1)
                {
                    return;
                }

                Activity.RunOnUiThread(() => {
                    // TabTitleChanged comes from UpdateList, which runs on the UI thread, as the
                    // tab view change here does.
                    TabLayout.Tab tab = Tab.GetTabAt(index);

                    // The custom view is inflated once per tab and reused; later calls only update
                    // its text and colour.
                    if (tab.CustomView == null)
                    {
                        tab.SetCustomView(LayoutInflater.From(Context).Inflate(Resource.Layout.content_dcreport_tab_item, null));
                    }

                    int colorid;
                    // Colour precedence: selected first, then empty (count 0), then normal.
                    if (tab.IsSelected)
                    {
                        colorid = Resource.Color.TabTextSelect;
                    }
                    else if (Adapter.Fragments[index].ItemCount == 0)
                    {
                        colorid = Resource.Color.TabTextNoItem;
                    }
                    else
                    {
                        colorid = Resource.Color.TabText;
                    }

                    TextView tabView = (TextView)tab.CustomView;
                    // The title carries the item count, as built by DcReportFragment.Title.
                    tabView.Text = Adapter.Fragments[index].Title;
                    tabView.SetTextColor(new Color(ContextCompat.GetColor(Context, colorid)));
                });
            }
            catch (Exception ex)
            {
                Log.Message(ex);
            }
        }

        private void ContentDcReportPage_ItemClicked(object? sender, DcReportListItem e)
        {
            try
            {
                // Only the clicked item is drawn; the fragment removed all its items' areas before
                // raising ItemClicked.
                DcReportFragment fragment = (DcReportFragment)sender;

                List<LatLng> locations = new List<LatLng>();
                string UnknownLocation = fragment.DummyReport.ShowGeoInfo(Map, e, locations);


                if (UnknownLocation.Length > 0)
                {
                    Log.Message("以下の地域の座標は不明です。" + UnknownLocation.TrimEnd(' ', ','));
                }

                IsTracing = false;
                JumpToLocation([.. locations], 5);
            }
            catch (Exception ex)
            {
                Log.Message(ex);
            }
        }
    }
}
