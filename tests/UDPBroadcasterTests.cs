/*
 * Checks that UDPBroadcaster sends a string as ASCII and a byte array unchanged to a UDP listener
 * on loopback. It also checks that its constructors reject out-of-range ports and null or
 * malformed addresses with UDPBroadcastException.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace WIC
{
	public class UDPBroadcasterTests
	{
		[Fact]
		public void Broadcast_SendsTextAndBytesToTheAddressAndPort()
		{
			using(UdpClient listener = new UdpClient(new IPEndPoint(IPAddress.Loopback,0)))
			{
				// A two-second timeout makes Receive throw instead of hanging if a datagram never
				// arrives.
				listener.Client.ReceiveTimeout = 2000;
				IPEndPoint remote = null;
				UDPBroadcaster broadcaster = new UDPBroadcaster("127.0.0.1",((IPEndPoint)listener.Client.LocalEndPoint).Port);

				broadcaster.Broadcast("[101|5551234567]");
				Assert.Equal("[101|5551234567]",Encoding.ASCII.GetString(listener.Receive(ref remote)));
				broadcaster.Broadcast(new byte[] { 1, 2, 255 });
				Assert.Equal(new byte[] { 1, 2, 255 },listener.Receive(ref remote));
			}
		}

		[Fact]
		public void BadPortOrAddress_ThrowsUDPBroadcastException()
		{
			// 65536 is one past the largest UDP port, and -1 is below the smallest.
			Assert.Throws<UDPBroadcastException>(() => new UDPBroadcaster("127.0.0.1",65536));
			Assert.Throws<UDPBroadcastException>(() => new UDPBroadcaster(IPAddress.Loopback,-1));
			Assert.Throws<UDPBroadcastException>(() => new UDPBroadcaster((IPAddress)null,9050));
			Assert.Throws<UDPBroadcastException>(() => new UDPBroadcaster("127.0.0.x",9050));
		}
	}
}
