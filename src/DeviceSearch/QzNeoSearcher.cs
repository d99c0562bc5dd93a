#nullable enable
using Android.Bluetooth;
using Android.Content;
using Android.Net.Wifi;
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace QzDroid.DeviceSearch
{
    /// <summary>
    /// Searches QZNEO boxes on the Wi-Fi subnet, among the paired Bluetooth devices and on USB
    /// </summary>
    public class QzNeoSearcher
    {
        private const string GetParametersCommand = "/cmd/?id=GetParameters&A=DeviceName&A=TcpServerPort&S=CurWiFiMac&S=Version";

        /// <summary>
        /// Context of the thread that created the searcher, where OnDeviceFound is raised
        /// </summary>
        private readonly SynchronizationContext? syncContext = SynchronizationContext.Current;

        private Task bluetoothSearch = Task.CompletedTask;

        /// <summary>
        /// Raised for each device found, on the thread that created the searcher
        /// </summary>
        public event EventHandler<DeviceSearchInfo>? OnDeviceFound;

        private void RaiseDeviceFound(DeviceSearchInfo info)
        {
            if (syncContext == null)
            {
                OnDeviceFound?.Invoke(this, info);
                return;
            }
            syncContext.Post(_ => OnDeviceFound?.Invoke(this, info), null);
        }

        /// <summary>
        /// The attached USB serial ports
        /// </summary>
        public List<DeviceSearchInfo> SerachUsbDevices(Context context)
        {
            var list = new List<DeviceSearchInfo>();
            foreach (var port in SerialUsbManager.GetPortList(context))
            {
                var device = port.Driver.Device;
                list.Add(new DeviceSearchInfo()
                {
                    IsUsbDevice = true,
                    ProductName = device.ProductName,
                    UsbAddress = device.VendorId + "." + device.ProductId + ":" + port.PortNumber,
                });
            }
            return list;
        }

        /// <summary>
        /// Starts listing the paired devices of the Bluetooth adapter; WaitForBluetoothSearch waits for the end
        /// </summary>
        public void SearchBluetooth(Context context)
        {
            var adapter = (context.GetSystemService(Context.BluetoothService) as BluetoothManager)?.Adapter;
            if (adapter == null || !adapter.IsEnabled) return;

            bluetoothSearch = Task.Run(() =>
            {
                foreach (var device in adapter.BondedDevices!)
                {
                    RaiseDeviceFound(new DeviceSearchInfo()
                    {
                        IsBluetooth = true,
                        DeviceName = device.Name,
                        MacAddress = device.Address,
                    });
                }
            });
        }

        public Task WaitForBluetoothSearch()
        {
            return bluetoothSearch;
        }

        /// <summary>
        /// Asks every host of the Wi-Fi subnet for its QZNEO parameters
        /// </summary>
        public async Task SearchAsync()
        {
            var wifi = (WifiManager)MainActivity.Instance!.GetSystemService(Context.WifiService)!;

            // WifiManager gives the addresses as ints with the first octet in the lowest byte
            uint address = BinaryPrimitives.ReverseEndianness((uint)wifi.ConnectionInfo!.IpAddress);
            uint mask = BinaryPrimitives.ReverseEndianness((uint)wifi.DhcpInfo!.Netmask);
            if (address == 0) return;

            // Android often reports no netmask; a subnet wider than /24 is searched in its /24 only
            if (mask < 0xFFFFFF00) mask = 0xFFFFFF00;

            uint network = address & mask;
            uint broadcast = network | ~mask;

            using var client = new HttpClient() { Timeout = TimeSpan.FromSeconds(2) };
            var probes = new List<Task>();
            for (uint host = network + 1; host < broadcast; host++)
            {
                probes.Add(ProbeAsync(client, $"{host >> 24}.{(host >> 16) & 0xFF}.{(host >> 8) & 0xFF}.{host & 0xFF}"));
            }
            await Task.WhenAll(probes).ConfigureAwait(false);
        }

        private async Task ProbeAsync(HttpClient client, string ip)
        {
            try
            {
                string json = await client.GetStringAsync("http://" + ip + GetParametersCommand).ConfigureAwait(false);
                using var doc = JsonDocument.Parse(json);
                var config = doc.RootElement.GetProperty("AppConfig");
                var status = doc.RootElement.GetProperty("AppStatus");

                var info = new DeviceSearchInfo()
                {
                    DeviceName = config.GetProperty("DeviceName").GetString(),
                    MacAddress = status.GetProperty("CurWiFiMac").GetString(),
                    IP = ip,
                };
                if (config.TryGetProperty("TcpServerPort", out var port))
                {
                    info.TcpServerPort = port.GetInt32();
                }

                RaiseDeviceFound(info);
            }
            catch (Exception)
            {
                // no QZNEO at this address
            }
        }
    }
}
