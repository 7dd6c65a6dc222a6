/*
 * Carries one received broadcast message as event data and declares the DataReceived delegate type
 * for handlers that take it.
 */
using System;

namespace WIC
{
	public class BroadcastReceiveEventArgs:EventArgs
	{
		private string strMessage;

		public BroadcastReceiveEventArgs(string MessageReceived)
		{
			strMessage = MessageReceived;
		}

		public string Message
		{
			get
			{
				return strMessage;
			}
		}
	}
	
	public delegate void DataReceived(object sender,BroadcastReceiveEventArgs args);
}
