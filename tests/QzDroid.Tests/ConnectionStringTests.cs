using System;
using Xunit;
using static QzDroid.QzNeoClientService;

namespace QzDroid.Tests
{
	public class ConnectionStringTests
	{
		[Theory]
		[InlineData("tcp://127.0.0.20", "127.0.0.20", 5000, ConnectTypes.Tcp)]
		[InlineData(" tcp://127.0.0.20:6000 ", "127.0.0.20", 6000, ConnectTypes.Tcp)]
		[InlineData("127.0.0.20:6000", "127.0.0.20", 6000, ConnectTypes.Tcp)]
		[InlineData("bt://00:11:22:33:44:66", "00:11:22:33:44:66", 0, ConnectTypes.BluetoothClassic)]
		[InlineData("usbs://7936.8210:1", "7936.8210", 1, ConnectTypes.UsbSerial)]
		public void ValidStrings(string connection, string address, int port, ConnectTypes type)
		{
			ParseConnectionString(connection, out string a, out int p, out ConnectTypes t);
			// All three outputs go into one tuple, so a failing case reports the whole parsed
			// result, not just the first field that differs.
			Assert.Equal((address, port, type), (a, p, t));
		}

		[Theory]
		[InlineData("tcp://127.0.0.20:port")]
		[InlineData("tcp://127.0.0.20:1:2")]
		[InlineData("usbs://7936.8210")]
		[InlineData("usbs://7936.8210:x")]
		[InlineData("http://127.0.0.20")]
		public void MalformedStrings(string connection)
		{
			// Only NotSupportedException counts; Assert.Throws fails when nothing is thrown, or
			// when the exception is of any other type, even a derived one.
			Assert.Throws<NotSupportedException>(() => ParseConnectionString(connection, out _, out _, out _));
		}
	}
}
