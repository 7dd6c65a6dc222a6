/*
 * Sends UDP datagrams over an IPv4 socket to one address and port that are fixed at construction.
 * Both constructors check the port against 0 to 65535 and report bad input as
 * UDPBroadcastException. Each Broadcast call opens a fresh socket, enables broadcast, sends one
 * datagram and closes the socket, so no socket state is kept between calls.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace WIC
{
	public class UDPBroadcaster
	{
		private IPAddress ipBroadcast;
		private int		  intSendOnPort;
		
		public IPAddress BroadcastAddress
		{
			get
			{
				return ipBroadcast;
			}
		}
		
		public int BroadcastSendPort
		{
			get
			{
				return intSendOnPort;
			}
		}
		
		public UDPBroadcaster(IPAddress BroadcastAddress,int BroadcastSendPort)
		{
			if (BroadcastAddress == null)
			{
				throw new UDPBroadcastException("BroadcastAddress was not specified or the value was null.");
			}
			
			ipBroadcast = BroadcastAddress;
			if ((BroadcastSendPort < 0) || (BroadcastSendPort > ushort.MaxValue))
			{
				throw new UDPBroadcastException("Invalid argument for port no to send broadcast." + Environment.NewLine +
												"Valid argument range is " + (0).ToString() + "-" + (ushort.MaxValue).ToString());
			}
			
			intSendOnPort = BroadcastSendPort;
		}
		
		/// <summary>
		/// Only a FormatException from Parse is rewrapped here, and it keeps its message.
		/// </summary>
		public UDPBroadcaster(string BroadcastAddress,int BroadcastSendPort)
		{
			try
			{
				ipBroadcast = System.Net.IPAddress.Parse(BroadcastAddress);
			}
			catch(FormatException ex)
			{
				throw new UDPBroadcastException(ex.Message);
			}
			if ((BroadcastSendPort < 0 ) || (BroadcastSendPort > ushort.MaxValue))
			{
				throw new UDPBroadcastException("Invalid argument for port no to send broadcast." + Environment.NewLine +
												"Valid argument range is " + (0).ToString() + "-" + (ushort.MaxValue).ToString());
			}
			intSendOnPort = BroadcastSendPort;
		}

		public void Broadcast(string Message)
		{
			Socket BroadcastSocket = new Socket(AddressFamily.InterNetwork,SocketType.Dgram,ProtocolType.Udp);
			IPEndPoint dgramSOBroadcast = new IPEndPoint(ipBroadcast,intSendOnPort);
			// ASCII encoding turns each non-ASCII character into '?', so one byte is sent per
			// character.
			byte[] bBroadcastMsg = Encoding.ASCII.GetBytes(Message);
			try
			{
				// Sending to a broadcast address needs SO_BROADCAST set on the socket, or SendTo
				// fails.
				BroadcastSocket.SetSocketOption(SocketOptionLevel.Socket,SocketOptionName.Broadcast,true);
				BroadcastSocket.SendTo(bBroadcastMsg,dgramSOBroadcast);
			}
			catch(System.Net.Sockets.SocketException ex)
			{
				throw new UDPBroadcastException(ex.Message);
			}
			finally
			{
				// Closing in finally releases the socket whether the send succeeded or threw.
				BroadcastSocket.Close();
			}
		}
		
		/// <summary>
		/// Sends the bytes unchanged, with the same per-call socket handling as the string
		/// overload.
		/// </summary>
		public void Broadcast(byte[] ByteMessage)
		{
			Socket BroadcastSocket = new Socket(AddressFamily.InterNetwork,SocketType.Dgram,ProtocolType.Udp);
			IPEndPoint dgramSOBroadcast = new IPEndPoint(ipBroadcast,intSendOnPort);
			try
			{
				BroadcastSocket.SetSocketOption(SocketOptionLevel.Socket,SocketOptionName.Broadcast,true);
				BroadcastSocket.SendTo(ByteMessage,dgramSOBroadcast);
			}
			catch (System.Net.Sockets.SocketException ex)
			{
				throw new UDPBroadcastException(ex.Message);
			}
			finally
			{
				BroadcastSocket.Close();
			}
		}
	}
}
