/*
 * Exception type that UDPBroadcaster throws for bad arguments and socket errors.
 */
using System;

namespace WIC
{
	public class UDPBroadcastException : Exception
	{
		public UDPBroadcastException(string Message):base(Message)
		{
		}
	}
}
