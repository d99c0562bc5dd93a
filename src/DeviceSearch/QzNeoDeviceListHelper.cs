/*
 * Drives a pull-to-refresh list of discovered devices. The constructor installs a
 * DeviceSearchInfoArrayAdapter on the ListView, forwards the list's item clicks to ItemClick,
 * makes every pull call UpdateList, and runs one update straight away. UpdateList rebuilds the USB
 * entries, then lets a QzNeoSearcher report network and, optionally, Bluetooth devices through
 * OnDeviceFound. Each reported device is merged into the adapter by MAC address. The adapter is
 * the only store of results: GetItem and Count read it, and GetView turns each entry into two text
 * lines and an icon.
 */
#nullable enable
using Android.Graphics;
using Android.Net.Wifi;
using Android.Views;
using Android.Widget;
using AndroidX.SwipeRefreshLayout.Widget;
using CoreDroid;
using QzDroid.L1sParser;
using QzDroid.Sensors;
using System;
using System.Collections.Generic;

namespace QzDroid.DeviceSearch
{
    /// <summary>
    /// QzNeoデバイス一覧表示を操作するクラス
    /// </summary>
    public class QzNeoDeviceListHelper
    {
        #region プロパティ
        private readonly ListView list;
        private readonly SwipeRefreshLayout swipe;

        /// <summary>
        /// Bluetoothを表示対象に加えるならtrue
        /// </summary>
        public bool IsBluetoothDeviceEnabled { get; set; } = false;

        /// <summary>
        /// Usbハードウェアを表示対象に加えるならtrue
        /// </summary>
        public bool IsUsbDeviceEnabled { get; set; } = false;

        #endregion

        #region イベント

        /// <summary>
        /// 項目がクリックされると発生する
        /// </summary>
        public event EventHandler<AdapterView.ItemClickEventArgs>? ItemClick;

        #endregion

        /// <summary>
        /// コントロールを指定してインスタンスを初期化する
        /// </summary>
        /// <param name="list"></param>
        /// <param name="swipe"></param>
        public QzNeoDeviceListHelper(ListView list, SwipeRefreshLayout swipe, bool IsBluetooth = false, bool IsUsb = false)
        {
            try
            {
                // The flags are set before the UpdateList call at the end of the constructor, so
                // the first search already honours them.
                IsBluetoothDeviceEnabled = IsBluetooth;
                IsUsbDeviceEnabled = IsUsb;

                // ===== 更新ボタン初期化 =====
                this.swipe = swipe;
                swipe.Refresh += Swipe_Refresh;

                // ===== リスト初期化 =====
                this.list = list;
                // UpdateList and GetItem cast the adapter to ArrayAdapter<DeviceSearchInfo>, so
                // whatever adapter is installed here must be of that type.
                this.list.Adapter = new DeviceSearchInfoArrayAdapter(list.Context!);

                // ===== イベント =====
                this.list.ItemClick += (s, e) =>
                {
                    // The position in e indexes the adapter, so handlers can pass it straight to
                    // GetItem.
                    ItemClick?.Invoke(s, e);
                };

                UpdateList();
            }
            catch (Exception ex)
            {
                Log.Message(ex);
            }
        }

        private void Swipe_Refresh(object? sender, EventArgs e)
        {
            UpdateList();
        }

        /// <summary>
        /// リストを非同期で更新する
        /// </summary>
        private async void UpdateList()
        {
            try
            {
                // Refreshing stays true until the network search, and the Bluetooth wait when
                // enabled, have both finished or thrown. The finally block clears it in every
                // case.
                swipe.Refreshing = true;

                // 検索クラスインスタンスを初期化
                QzNeoSearcher searcher = new();

                // アダプターを取得
                var adapter = (ArrayAdapter<DeviceSearchInfo>)list.Adapter!;

                // USBデバイスをリストに登録開始
                if (IsUsbDeviceEnabled)
                {
                    // Removing while walking backwards keeps the remaining lower indices valid.
                    // Only USB entries are cleared, so network and Bluetooth entries from earlier
                    // refreshes stay until the same MAC address is reported again.
                    for (int i = adapter.Count - 1; i >= 0; i--)
                    {
                        DeviceSearchInfo item = adapter.GetItem(i)!;
                        if (item.IsUsbDevice) adapter.Remove(item);
                    }

                    foreach (DeviceSearchInfo info in searcher.SerachUsbDevices(list.Context!))
                    {
                        // Each device is inserted at the top. Devices enumerated as A then B
                        // therefore end up as B, A ahead of all other entries.
                        adapter.Insert(info, 0);
                    }
                }

                list.Invalidate();

                // QzNEO検出時のイベントハンドラ
                searcher.OnDeviceFound += (s, e) =>
                {
                    // アダプターの最後をチェック。入れ替える場合はアダプター情報を書き換える
                    bool IsInsertedSameMacAddress = false;
                    int NetworkIndex = -1;
                    // The scan runs from the end of the list. It stops at the first entry with the
                    // same MAC address, and otherwise visits every entry.
                    for (int i = adapter.Count - 1; i >= 0; i--)
                    {
                        DeviceSearchInfo item = adapter.GetItem(i)!;
                        // NetworkIndex keeps the highest index of any non-Bluetooth entry. It is
                        // only used when nothing matched, and in that case the whole list was
                        // scanned. For example, [USB, Net1, BT1] gives NetworkIndex 1.
                        if (!item.IsBluetooth && NetworkIndex < i) NetworkIndex = i;

                        if (item.MacAddress == e.MacAddress)
                        {
                            // Inserting at i pushes the old entry to i+1 before it is removed, so
                            // the new report takes over the old slot.
                            adapter.Insert(e, i);
                            adapter.Remove(item);
                            IsInsertedSameMacAddress = true;
                            break;
                        }
                    }

                    // Mac アドレスが一致する項目が無いとき、追加する
                    if (!IsInsertedSameMacAddress)
                    {
                        // Bluetooth devices are appended. Other devices go right after the last
                        // non-Bluetooth entry: with [USB, Net1, BT1], Net2 is inserted at 2,
                        // giving [USB, Net1, Net2, BT1]. In an empty list NetworkIndex is -1, so
                        // the device is inserted at 0.
                        if (e.IsBluetooth) adapter.Add(e);
                        else adapter.Insert(e, NetworkIndex + 1);
                    }

                    // アダプターを再描画
                    list.Invalidate();
                };

                // Bluetooth検出開始
                if (IsBluetoothDeviceEnabled) searcher.SearchBluetooth(list.Context!);

                // ネットワーク検出
                await searcher.SearchAsync();

                // Bluetooth検出完了を待機する
                if (IsBluetoothDeviceEnabled) await searcher.WaitForBluetoothSearch();
            }
            catch (Exception ex)
            {
                Log.Message(ex);
            }
            finally
            {
                swipe.Refreshing = false;
            }
        }

        /// <summary>
        /// Reads straight from the adapter, so positions match those delivered by ItemClick.
        /// </summary>
        public DeviceSearchInfo GetItem(int Position)
        {
            return ((ArrayAdapter<DeviceSearchInfo>)list.Adapter!).GetItem(Position)!;
        }

        public int Count => list.Adapter!.Count;
    }

    /// <summary>
    /// QzNEOの一覧表示用アダプター
    /// </summary>
    public class DeviceSearchInfoArrayAdapter : ArrayAdapter<DeviceSearchInfo>
    {
        private readonly int resId = Resource.Layout.spn_row_devicesearch_info;
        private readonly Android.Content.Context context;
        private readonly LayoutInflater? inflater;

        public DeviceSearchInfoArrayAdapter(Android.Content.Context context) : base(context, Resource.Layout.spn_row_devicesearch_info)
        {
            this.context = context;
            inflater = (LayoutInflater?)context.GetSystemService(Android.Content.Context.LayoutInflaterService);
        }

        /// <summary>
        /// A recycled convertView is reused as it is. A new row is inflated only when none is
        /// supplied.
        /// </summary>
        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            DeviceSearchInfo info = GetItem(position)!;

            if (convertView == null)
            {
                convertView = inflater!.Inflate(resId, null)!;
            }

            string textName, textDetail;
            int resIcon;
            // IsBluetooth is tested before IsUsbDevice, so an entry flagged as both is shown as
            // Bluetooth.
            if (info.IsBluetooth)
            {
                textName = info.DeviceName + "(" + info.MacAddress + ")";
                textDetail = context.GetString(Resource.String.DeviceType) + context.GetString(Resource.String.DeviceType_Bluetooth);
                resIcon = Resource.Drawable.ic_bluetooth_24px;
            }
            else if (info.IsUsbDevice)
            {
                // USB rows show only the product name, or an empty string when it is null.
                textName = info.ProductName ?? "";
                textDetail = context.GetString(Resource.String.DeviceType) + context.GetString(Resource.String.DeviceType_UsbDevice);
                resIcon = Resource.Drawable.ic_usbmemory_24px;
            }
            else
            {
                textName = info.DeviceName + "(" + info.MacAddress + ")";
                textDetail = context.GetString(Resource.String.DeviceType) + context.GetString(Resource.String.DeviceType_Network);
                textDetail += " / " + info.IP + ":" + info.TcpServerPort;
                resIcon = Resource.Drawable.ic_router_24px;
            }

            // The row layout must contain the platform ids Text1, Text2 and Icon1; otherwise these
            // dereferences throw.
            convertView.FindViewById<TextView>(Android.Resource.Id.Text1)!.Text = textName;
            convertView.FindViewById<TextView>(Android.Resource.Id.Text2)!.Text = textDetail;
            convertView.FindViewById<ImageView>(Android.Resource.Id.Icon1)!.SetImageResource(resIcon);

            return convertView;
        }
    }
}
