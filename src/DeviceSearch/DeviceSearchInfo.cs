#nullable enable

namespace QzDroid.DeviceSearch
{
    /// <summary>
    /// A QZNEO found on the network, among the paired Bluetooth devices or on USB
    /// </summary>
    public class DeviceSearchInfo
    {
        public bool IsUsbDevice { get; set; }

        public bool IsBluetooth { get; set; }

        public string? MacAddress { get; set; }

        public string? DeviceName { get; set; }

        /// <summary>
        /// Product name of the USB device
        /// </summary>
        public string? ProductName { get; set; }

        public string? IP { get; set; }

        public int TcpServerPort { get; set; } = 5000;

        /// <summary>
        /// "vendor id.product id:port number" (decimal) of a USB serial port
        /// </summary>
        public string? UsbAddress { get; set; }

        /// <summary>
        /// Connection string as QzNeoClientService.ParseConnectionString reads it
        /// </summary>
        public string ConnectionString
        {
            get
            {
                if (IsUsbDevice) return QzNeoClientService.PrefixUsbSerialConnection + UsbAddress;
                if (IsBluetooth) return QzNeoClientService.PrefixBluetoothConnection + MacAddress;
                return QzNeoClientService.PrefixTcpConnection + IP + ":" + TcpServerPort;
            }
        }
    }
}
