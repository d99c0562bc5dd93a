/*
 * Device search screen: the list and its pull-to-refresh are handed to QzNeoDeviceListHelper,
 * which fills the list. A tap stores the chosen DeviceSearchInfo and shows its name, kind, address
 * and IP:port in the detail panel, and the connect button passes that device's connection string
 * to QzNeoLocation.StartService. Every handler catches and logs exceptions, so a failure leaves
 * the screen as it was.
 */
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.SwipeRefreshLayout.Widget;
using CoreDroid;
using QzDroid.DeviceSearch;
using System;

namespace QzDroid.Pages
{
    /// <summary>
    /// Lists the QZNEO boxes found on the network, Bluetooth and USB; a tap shows the details and offers to connect
    /// </summary>
    public class ContentDeviceSearchPage : ContentFragmentBase
    {
        private QzNeoDeviceListHelper listDevice;
        /// <summary>
        /// Null until a row is tapped.
        /// </summary>
        private DeviceSearchInfo selectedDevice;
        private LinearLayout layoutDetail;
        private DeviceSearchItemValue itemName, itemType, itemAddress, itemIpPort;

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            try
            {
                // Inflated without a parent, so the root's layout parameters are not applied.
                return inflater.Inflate(Resource.Layout.content_device_search, null);
            }
            catch (Exception ex)
            {
                Log.Message(ex);
                return null;
            }
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            try
            {
                // A missing view id makes the lines below throw; the exception is logged and the
                // click handlers are then not attached.
                base.OnViewCreated(view, savedInstanceState);

                layoutDetail = view.FindViewById<LinearLayout>(Resource.Id.layoutDeviceDetail);
                itemName = view.FindViewById<DeviceSearchItemValue>(Resource.Id.itemDeviceName);
                itemType = view.FindViewById<DeviceSearchItemValue>(Resource.Id.itemDeviceType);
                itemAddress = view.FindViewById<DeviceSearchItemValue>(Resource.Id.itemDeviceAddress);
                itemIpPort = view.FindViewById<DeviceSearchItemValue>(Resource.Id.itemDeviceIpPort);

                // Captions come from string resources; the values are filled on each tap.
                itemName.ItemName = GetString(Resource.String.PageDeviceSearch_Name);
                itemType.ItemName = GetString(Resource.String.PageDeviceSearch_Type);
                itemAddress.ItemName = GetString(Resource.String.PageDeviceSearch_Address);
                itemIpPort.ItemName = GetString(Resource.String.PageDeviceSearch_IpPort);

                view.FindViewById<Button>(Resource.Id.buttonDeviceConnect).Click += ButtonConnect_Click;

                var swipe = view.FindViewById<SwipeRefreshLayout>(Resource.Id.swipeDeviceSearch);
                var list = view.FindViewById<ListView>(Resource.Id.listDeviceSearch);
                // The helper fills the list; this page only handles its clicks.
                listDevice = new QzNeoDeviceListHelper(list, swipe, true, true);
                listDevice.ItemClick += ListDevice_ItemClick;
            }
            catch (Exception ex)
            {
                Log.Message(ex);
            }
        }

        private void ListDevice_ItemClick(object sender, AdapterView.ItemClickEventArgs e)
        {
            try
            {
                // Position is the row index into the helper's items.
                selectedDevice = listDevice.GetItem(e.Position);

                string type;
                string address;
                // Only network devices have an IP and port; the others show "-".
                string ipPort = "-";
                if (selectedDevice.IsUsbDevice)
                {
                    type = GetString(Resource.String.DeviceType_UsbDevice);
                    address = selectedDevice.UsbAddress;
                }
                else if (selectedDevice.IsBluetooth)
                {
                    type = GetString(Resource.String.DeviceType_Bluetooth);
                    address = selectedDevice.MacAddress;
                }
                else
                {
                    type = GetString(Resource.String.DeviceType_Network);
                    // For a network device this is the Wi-Fi MAC the box reported, while IP and
                    // port are where it was reached.
                    address = selectedDevice.MacAddress;
                    ipPort = selectedDevice.IP + ":" + selectedDevice.TcpServerPort;
                }

                // USB devices carry a product name instead of a device name; a null name shows
                // empty.
                itemName.ItemValue = (selectedDevice.IsUsbDevice ? selectedDevice.ProductName : selectedDevice.DeviceName) ?? "";
                itemType.ItemValue = type;
                itemAddress.ItemValue = address ?? "";
                itemIpPort.ItemValue = ipPort;
                // The panel appears on the first tap and stays visible.
                layoutDetail.Visibility = ViewStates.Visible;
            }
            catch (Exception ex)
            {
                Log.Message(ex);
            }
        }

        private void ButtonConnect_Click(object sender, EventArgs e)
        {
            try
            {
                // A press before any tap does nothing.
                if (selectedDevice == null)
                    return;

                // The string starts with the kind prefix, e.g. a network box on port 5000 gives
                // the TCP prefix followed by "ip:5000".
                MainActivity.Instance.QzNeoLocation.StartService(selectedDevice.ConnectionString);
            }
            catch (Exception ex)
            {
                Log.Message(ex);
            }
        }
    }
}
