/*
 * Shows received L1s messages in a scrolling list, and on a tap opens a dialog that lists every
 * parsed field of the chosen message. The page inflates its layout, wires the adapter and
 * subscribes to the shared manager's L1sMessageReceived event in OnViewCreated, then unsubscribes
 * in OnDestroyView. Each message that arrives in between is moved to the UI thread and appended to
 * the adapter, which drops its oldest entries to stay near 200. DcReportListItem and
 * DcReportGeoInfo are plain holders for report text, times, map markers and locations.
 */
using AndroidX.AppCompat.App;
using AndroidX.Preference;
using CoreDroid;
using QzDroid.L1sParser;
using System;
using System.IO;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;

namespace QzDroid.Pages
{
    // 観測地震情報表示リストの為のクラス
    public class DcReportListItem
    {
        public string[] Texts { get; set; }
        public DcReportGeoInfo<Android.Gms.Maps.Model.Marker>[] Markers { get; set; }
        /// <summary>
        /// Compared position by position in CheckUniqueCode, so order matters.
        /// </summary>
        public int[] UniqueCodes;
        /// <summary>
        /// MinValue acts as the "not set" default.
        /// </summary>
        public DateTime ReportTime { get; set; } = DateTime.MinValue;
        public object Tag;

        public String ReportTimeString
        {
            get
            {
                DateTime dt = ReportTime;
                // ToLocalTime treats a DateTime of unspecified kind as UTC.
                dt = dt.ToLocalTime();
                return dt.ToString("yyyy年MM月dd日HH時mm分発表");
            }
        }
        /// <summary>
        /// True only when both arrays are non-null, equally long and equal at each index: {1,2}
        /// against {1,2} is true, against {2,1} false. Two null arrays give false, while two empty
        /// arrays give true.
        /// </summary>
        public bool CheckUniqueCode(DcReportListItem item)
        {
            if (item == null)
            {
                return false;
            }

            if (item.UniqueCodes == null)
            {
                return false;
            }
            if (UniqueCodes == null)
            {
                return false;
            }

            if (UniqueCodes.Length != item.UniqueCodes.Length)
            {
                return false;
            }

            for (int lp = UniqueCodes.Length - 1; lp >= 0; lp--)
            {
                if (UniqueCodes[lp] != item.UniqueCodes[lp])
                {
                    return false;
                }
            }
            return true;
        }
    }

    /// <summary>
    /// T is limited to reference types; DcReportListItem uses it with map Marker objects.
    /// </summary>
    public class DcReportGeoInfo<T> where T : class
    {
        public Android.Gms.Maps.Model.LatLng Location { get; set; }
        public string Label;
        public T Object;
        public object Tag;
    }


    public class ContentL1sPage : ContentFragmentBase
    {
        /// <summary>
        /// Resolved through MainActivity.Instance on every access, so subscribe and unsubscribe
        /// reach the same manager only while that instance is unchanged.
        /// </summary>
        private L1sParser.L1sMessageManager L1sInfo { get { return MainActivity.Instance.QzNeoLocation.L1sInfo; } }

        protected ListView l1sListView;
        protected MyListAdapter Adapter;
        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            try
            {
                // Inflated without a parent; on failure the error is logged and null is returned.
                return inflater.Inflate(Resource.Layout.Cv0ReportDesktop, null);
            } catch(Exception ex)
            {
                CoreDroid.Log.Message(ex);
            }
            return null;
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            try
            {
                base.OnViewCreated(view, savedInstanceState);
                l1sListView = view.FindViewById<ListView>(Resource.Id.l1sListView);
                Adapter = new MyListAdapter(this.Context);
                l1sListView.Adapter = Adapter;
                l1sListView.ItemClick += L1sListView_ItemClick;
                // Must be matched by the removal in OnDestroyView, or the handler keeps filling an
                // adapter whose view is gone.
                L1sInfo.L1sMessageReceived += L1sInfo_OnL1sMessage;

            } catch(Exception ex)
            {
                CoreDroid.Log.Message(ex);
            }
        }

        public override void OnDestroyView()
        {
            try
            {
                // Unsubscribed before the base teardown so no message arrives mid-destruction.
                L1sInfo.L1sMessageReceived -= L1sInfo_OnL1sMessage;
                base.OnDestroyView();
            } catch(Exception ex)
            {
                CoreDroid.Log.Message(ex);
            }
        }

        private void L1sInfo_OnL1sMessage(object sender, L1sMessage e)
        {
            // The event may be raised off the UI thread, and the adapter must be changed on it.
            // With no Activity attached, the message is dropped.
            this.Activity?.RunOnUiThread(() =>
            {
                try
                {
                    // 表示数を制限
                    while (Adapter.Count > 200)
                    {
                        Adapter.Remove(Adapter.GetItem(0));
                    }

                    // 追加
                    Adapter.Add(e); 

                } catch (Exception ex)
                {
                    CoreDroid.Log.Message(ex);
                }
            });
        }

        private void L1sListView_ItemClick(object sender, AdapterView.ItemClickEventArgs e)
        {
            try
            {
                // The Cancel button only closes the dialog.
                AndroidX.AppCompat.App.AlertDialog dialog = CoreDroid.Tools.CreateDialog(this.Context, false).SetView(Resource.Layout.Cv0ReportTsunamiPopup)
                    .SetNegativeButton(Android.Resource.String.Cancel, (s, args) =>
                    {
                    }).Create();
                dialog.Window.Attributes.Gravity = GravityFlags.Right;
                // Shown before looking up views, because the dialog's content view is only
                // installed once it is shown.
                dialog.Show();

                L1sParser.L1sMessage msg = Adapter.GetItem(e.Position);
                TableLayout layout = dialog.FindViewById<TableLayout>(Resource.Id.tsunamiPopup);
                int fieldCount = msg.FieldsDefinitionToParse.Count;
                for (int index = 0; index < fieldCount; index++)
                {
                    string description1 = msg.GetFieldDescription1(index);
                    string description2 = msg.GetFieldDescription2(index);
                    string valueText = msg.GetFieldString(index);
                    // Description1 "A" with description2 "B" gives the label "A(B)"; an empty
                    // description2 gives just "A".
                    AddInfoRow(layout, description1 + (description2.Length > 0 ? ("(" + description2 + ")") : ""), valueText);
                }
            } catch (Exception ex)
            {
                CoreDroid.Log.Message(ex);
            }
        }
        private void AddInfoRow(TableLayout layout, string name, string value)
        {
            // Inflate with a root attaches the row and returns that root, so the new row is the
            // table's last child.
            TableLayout table = (TableLayout)LayoutInflater.Inflate(Resource.Layout.DcReportTableRowItem, layout);
            TableRow row = (TableRow)table.GetChildAt(table.ChildCount - 1);

            // The row layout is expected to hold the name view first and the value view second.
            TextView nameView = (TextView)row.GetChildAt(0);
            nameView.Text = name;
            TextView valueView = (TextView)row.GetChildAt(1);
            valueView.Text = value;
        }

        protected class MyListAdapter : ArrayAdapter<L1sMessage>
        {
            /// <summary>
            /// The same layout serves the base constructor and the inflation in GetView.
            /// </summary>
            private const int resId = Resource.Layout.DcReportListViewItem;
            private LayoutInflater inflater;

            public MyListAdapter(Context context) : base(context, resId)
            {
                inflater = (LayoutInflater)context.GetSystemService(Context.LayoutInflaterService);
            }

            public override View GetView(int position, View convertView, ViewGroup parent)
            {
                try
                {
                    // Reuses a recycled row view when the list provides one.
                    if (convertView == null)
                    {
                        convertView = inflater.Inflate(resId, null);
                    }

                    L1sParser.L1sMessage item = GetItem(position);

                    string sIndex = "";

                    // A type of 0 skips the switch. Only 0x2b fills the extra column with the
                    // disaster category; the listed types and any other type leave it empty.
                    ulong type = item.GetFieldValue((int)DcReport.IndexMessageType);
                    if(type != 0) {

                        switch (type) 
                        {
                            case 0x2b:
                                sIndex = item.GetFieldString((int)DcReport.IndexDisasterCategory);
                                break;
                            case 0x2c:
                            case 0x2d:
                            case 0x2e:
                            case 0x2f:
                            case 0x30:
                            case 0x31:
                            case 0x32:
                            case 0x33:
                            case 0x34:
                            case 0x3f:
                                sIndex = "";
                                break;
                        }
                    }
                    // Formatted as stored, without the local-time conversion that ReportTimeString
                    // applies.
                    SetText(convertView, Resource.Id.received_time, item.Subframe.ReceiveTime.ToString("yyyy/MM/dd HH:mm:ss"));
                    SetText(convertView, Resource.Id.type, item.Subframe.GnssName);
                    SetText(convertView, Resource.Id.message, item.GetFieldString((int)DcReport.IndexMessageType));
                    SetText(convertView, Resource.Id.sIndex, sIndex);
                } catch (Exception ex)
                {
                    CoreDroid.Log.Message(ex);
                }
                // After an exception the view is still returned, possibly only partly filled.
                return convertView;
            }
            private void SetText(View view, int id, string text)
            {
                // Throws if the id is missing from the row layout; GetView's catch logs the error.
                view.FindViewById<TextView>(id).Text = text;
            }
        }
    }
}
