/*
 * Runs as a Windows service that reads caller-ID text from a serial port, cuts it at a configured
 * end marker, and pulls an extension and a calling number out of each message with a regex built
 * from configured positions. Each batch of complete text is parsed on its own thread, which logs
 * to Activity.log, inserts a row into WIC.db and broadcasts the pair over UDP. InitializeServer
 * reads the appSettings values; the constructor runs it, and so does every start.
 */
using System;
using System.Net.Sockets;
using System.Net;
using System.Text;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Configuration;
using System.Threading;
using System.Text.RegularExpressions;
using System.Data.SQLite;
using System.Data;
using System.ServiceProcess;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO.Ports;
//-------------------------------------------------------	
//Program		: WhoIsCalling (WIC.cs)					
//Description	: Programs monitors the serial port (RS-232) for CallerId signal data.
//				  Upon receiving the data, it broadcasts the event data to the network and
//                optionally store in a database. This server is installed as a Windows Service.
//Version		: 1.0      
//--------------
namespace WIC
{
	public class WIC : ServiceBase
	{
		private SerialPort   serPortCallerID = null;
		private IContainer   components      = null;
		/// <summary>
		/// Holds the text received after the last end marker until a later read completes it; the
		/// DataReceived handler and InitializeServer both change it.
		/// </summary>
		private StringBuilder sbBufferData    = null;

		/// <summary>
		/// Serializes LogString appends, since several ParseData threads can write at once.
		/// </summary>
		private object objLock      = new object();
		private string strPath      = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

		public WIC()
		{
			InitializeComponent();
			sbBufferData = new StringBuilder();
			serPortCallerID.DataReceived += new SerialDataReceivedEventHandler(serPortCallerID_DataReceived);
			serPortCallerID.ErrorReceived += new SerialErrorReceivedEventHandler(serPortCallerID_ErrorReceived);
			InitializeServer();
		}

		private void serPortCallerID_DataReceived(object obj,SerialDataReceivedEventArgs args)
		{
			// Example with EOS ">": an empty buffer and a read of "AB>CD" give lastEOSIndex 2, so
			// "AB>" goes to a new thread and the buffer keeps "CD" for the next read. Only the
			// last marker splits the text; earlier full messages in the chunk travel together, and
			// Regex.Matches finds each of them.
			string dataReceived = serPortCallerID.ReadExisting();
			int lastEOSIndex    = dataReceived.LastIndexOf(EOS);
			if (lastEOSIndex >= 0)
			{
				string strCompleteMessage = dataReceived.Substring(0,lastEOSIndex + EOS.Length);
				dataReceived = dataReceived.Remove(0,lastEOSIndex + EOS.Length);
				sbBufferData.Append(strCompleteMessage);
				Thread dataProcessThread = new Thread(new ParameterizedThreadStart(ParseData));
				// ToString gives the thread its own string, so clearing and refilling the buffer
				// next does not change what it parses.
				dataProcessThread.Start(sbBufferData.ToString());
				sbBufferData.Remove(0,sbBufferData.Length);
				sbBufferData.Append(dataReceived);
			}
			else
			{
				sbBufferData.Append(dataReceived);
			}
		}

		private void serPortCallerID_ErrorReceived(object obj,SerialErrorReceivedEventArgs args)
		{
			Trace.WriteLine("Error from serial port : " + args.EventType);
		}

		private void LogString(string fileName,string data)
		{
			lock(objLock)
			{
				// The file is opened in append mode and closed on each call, so each line is
				// written out before the lock is released.
				using(StreamWriter sw = new StreamWriter(new FileStream(strPath + Path.DirectorySeparatorChar + fileName,FileMode.Append,FileAccess.Write)))
				{
					sw.WriteLine(data);
					sw.Close();
				}
			}
		}

		public void OpenPort()
		{
			try
			{
				if (serPortCallerID.IsOpen)
					serPortCallerID.Close();
				
				serPortCallerID.Open();
			}
			catch(Exception ex)
			{
				Trace.WriteLine("Error while opening RS232 port for communication : " + ex.Message);
				throw ex;
			}
		}

		public void ClosePort()
		{
			try
			{
				if (serPortCallerID.IsOpen)
					serPortCallerID.Close();
			}
			catch(Exception ex)
			{
				Trace.WriteLine("Error while closing RS232 port : " + ex.Message);
				throw ex;
			}
		}

		public void ReInitializeServer()
		{
			// The port must be closed before InitializeServer sets PortName, which SerialPort
			// rejects on an open port; a failure to close is only traced.
			if (serPortCallerID.IsOpen)
			{
				try
				{
					serPortCallerID.Close();
				}
				catch(Exception ex)
				{
					Trace.WriteLine("Exception while closing serial port connection : " + ex.Message);
				}
			}
			
			InitializeServer();
		}

		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.serPortCallerID = new System.IO.Ports.SerialPort(this.components);
			this.ServiceName = MyServiceName;
		}

		protected override void Dispose(bool disposing)
		{
			if (serPortCallerID.IsOpen)
				serPortCallerID.Close();
			
			if( disposing && components != null )
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		protected override void OnStart(string[] args)
		{
			try
			{
				// Settings are applied again before the port opens; any failure is traced and
				// rethrown so the service start fails.
				ReInitializeServer();
				OpenPort();
			}
			catch(Exception ex)
			{
				Trace.WriteLine("Exception in service initialization : " + ex.Message);
				throw ex;
			}
		}

		protected override void OnStop()
		{
			try
			{
				ClosePort();
			}
			catch(Exception ex)
			{
				Trace.WriteLine("Exception in service termination : " + ex.Message);
				throw ex;
			}	
		}

		public void MyStart()
		{
			// Lets callers outside the class run the same start path the service manager uses,
			// with no arguments.
			this.OnStart(new string[0]);
		}

		public void MyStop()
		{
			this.OnStop();
		}

		private string SOS;
		private string EOS;
		private int    MessageLength;
		private int    ExtensionStart;
		private int    ExtensionEnd;
		private int    CallerNoStart;
		private int    CallerNoEnd;
		private string strRegExMessage;

		public const string MyServiceName = "WhoIsCalling";

		/// <summary>
		/// Builds a pattern of the escaped SOS, one token per message position, then the escaped
		/// EOS. Extension positions become \d, and the extension and caller ranges are each wrapped
		/// in a capture group. Example: SOS "&lt;", EOS "&gt;", MessageLength 6, extension 0 to 1
		/// and caller 2 to 5 give &lt;(\d\d)(....)&gt;. Each range needs its start below its end,
		/// and both inside MessageLength, for the parentheses to pair up.
		/// </summary>
		private void CreateRegexString()
		{
			StringBuilder sbRegEx = new StringBuilder(48);
			sbRegEx.Append(Regex.Escape(SOS));
			for(int index = 0; index <= MessageLength - 1;index++)
			{
				if (index >= ExtensionStart && index <= ExtensionEnd)
				{
					if (index == ExtensionStart)
					{
						sbRegEx.Append("(\\d");
					}
					else if (index == ExtensionEnd)
					{
						sbRegEx.Append("\\d)");
					}
					else
					{
						sbRegEx.Append("\\d");
					}
				}
				else if (index == CallerNoStart)
				{
					sbRegEx.Append("(.");
				}
				else if (index == CallerNoEnd)
				{
					sbRegEx.Append(".)");
				}
				else
				{
					sbRegEx.Append(".");
				}
			}
			sbRegEx.Append(Regex.Escape(EOS));
			strRegExMessage = sbRegEx.ToString();
		}

		private void InitializeServer()
		{
			// Order matters: the parse settings must be read before the regex is built, and the
			// broadcast address and port before the broadcaster is made. Clearing the buffer drops
			// partial text received under the earlier settings.
			sbBufferData.Remove(0,sbBufferData.Length);
			ApplyPortSettings();
			GetCallerNoParseSettings();
			CreateRegexString();
			GetBroadcastSettings();
			CallInfoBroadcaster = new UDPBroadcaster(BroadcastIPAddress,BroadcastPort);
			GetCallInfoSendSettings();
		}

		private UDPBroadcaster CallInfoBroadcaster;
		private IPAddress      BroadcastIPAddress;
		private int            BroadcastPort;

		private string StartOfCallMessage;
		private string EndOfCallMessage;
		private string CallMessageSeperator;

		private void ParseData(object data)
		{
			string strData = (string)data;
			MatchCollection matches = Regex.Matches(strData,strRegExMessage);
			foreach(Match match in matches)
			{
				string strExtension;
				string strCallerNo;

				// Group 1 is whichever range comes first in the pattern, and its offset inside the
				// message tells which one it is. With <(\d\d)(....)>, the data <12abcd> puts group
				// 1 at offset 1 - 0 - 1 = 0, which equals ExtensionStart, so the extension is 12
				// and the number is abcd.
				if ((match.Groups[1].Index - match.Groups[0].Index - SOS.Length) == ExtensionStart)
				{
					strExtension = match.Groups[1].Value;
					strCallerNo  = match.Groups[2].Value;
				}
				else
				{
					strExtension = match.Groups[2].Value;
					strCallerNo  = match.Groups[1].Value;
				}
				LogString("Activity.log","Extension : " + strExtension + ", Calling No : " + strCallerNo);

				try
				{
					// Each match opens and closes its own connection to WIC.db in the executable's
					// folder; the ? placeholders take the parameters in the order they are added.
					using(SQLiteConnection connection = new SQLiteConnection("Data Source=" + strPath + Path.DirectorySeparatorChar + "WIC.db"))
					{
						SQLiteCommand command = new SQLiteCommand();
						command.CommandType   = System.Data.CommandType.Text;
						command.CommandText   = "INSERT INTO mCallDetail(callExtension,callNumber) VALUES(?,?)";
						SQLiteParameter paramExtension = new SQLiteParameter();
						SQLiteParameter paramCallNumber = new SQLiteParameter();
						command.Parameters.Add(paramExtension);
						command.Parameters.Add(paramCallNumber);
						command.Connection = connection;
						paramExtension.Value = strExtension;
						paramCallNumber.Value = strCallerNo;
						connection.Open();
						// Storage is optional: if the insert throws, the call is still broadcast
						// below, and the entry in Activity.log has already been written.
						using(SQLiteTransaction trans = connection.BeginTransaction())
						{
							command.ExecuteNonQuery();
							trans.Commit();
						}
						connection.Close();
					}
				}
				catch(Exception ex)
				{
					Trace.WriteLine("Exception while inserting call data : " + ex.Message);
				}

				try
				{
					// The datagram is StartOfMessage, extension, Separator, number, EndOfMessage;
					// a failed broadcast is traced and the next match still runs.
					CallInfoBroadcaster.Broadcast(StartOfCallMessage + strExtension + CallMessageSeperator + strCallerNo + EndOfCallMessage);
				}
				catch(Exception ex)
				{
					Trace.WriteLine("Exception while broadcasting call data : " + ex.Message);
				}
			}
		}

		private void GetCallerNoParseSettings()
		{
			try
			{
				SOS            = ConfigurationManager.AppSettings["StartOfString"];
				EOS            = ConfigurationManager.AppSettings["EndOfString"];
				// Convert.ToInt32 turns a missing key into 0 and a non-numeric one into a
				// FormatException, which is traced and rethrown.
				MessageLength  = Convert.ToInt32(ConfigurationManager.AppSettings["MessageLength"]);
				ExtensionStart = Convert.ToInt32(ConfigurationManager.AppSettings["ExtensionStartAt"]);
				ExtensionEnd   = Convert.ToInt32(ConfigurationManager.AppSettings["ExtensionEndAt"]);
				CallerNoStart  = Convert.ToInt32(ConfigurationManager.AppSettings["NumberStartAt"]);
				CallerNoEnd    = Convert.ToInt32(ConfigurationManager.AppSettings["NumberEndAt"]);
			}
			catch(Exception ex)
			{
				Trace.WriteLine("Error in config file (Caller No Parse Section) : " + ex.Message);
				throw ex;
			}
		}

		private void GetCallInfoSendSettings()
		{
			try
			{
				// A missing key gives null, which string concatenation treats as empty, so nothing
				// here fails for it.
				StartOfCallMessage  = ConfigurationManager.AppSettings["StartOfMessage"];
				EndOfCallMessage    = ConfigurationManager.AppSettings["EndOfMessage"];
				CallMessageSeperator = ConfigurationManager.AppSettings["Separator"];
			}
			catch(Exception ex)
			{
				Trace.WriteLine("Error in config file (Call Info Send Configuration Section) : " + ex.Message);
				throw ex;
			}
		}

		private void GetBroadcastSettings()
		{
			try
			{
				BroadcastIPAddress	= IPAddress.Parse(ConfigurationManager.AppSettings["BroadcastAddress"]);
				BroadcastPort       = Convert.ToInt32(ConfigurationManager.AppSettings["BroadcastPort"]);
			}
			catch(Exception ex)
			{
				Trace.WriteLine("Error in config file (Broadcast Section) : " + ex.Message);
				throw ex;
			}
		}

		private void ApplyPortSettings()
		{
			try
			{
				serPortCallerID.BaudRate = Convert.ToInt32(ConfigurationManager.AppSettings["BaudRate"]);
				serPortCallerID.DataBits = Convert.ToInt32(ConfigurationManager.AppSettings["DataBits"]);
				// Enum names must match the enum members exactly, since this Enum.Parse overload
				// is case-sensitive.
				serPortCallerID.Handshake = (Handshake)Enum.Parse(typeof(Handshake),ConfigurationManager.AppSettings["Handshake"]);
				serPortCallerID.Parity    = (Parity)Enum.Parse(typeof(Parity),ConfigurationManager.AppSettings["Parity"]);
				serPortCallerID.PortName  = ConfigurationManager.AppSettings["PortName"];
				serPortCallerID.StopBits  = (StopBits)Enum.Parse(typeof(StopBits),ConfigurationManager.AppSettings["StopBits"]);
				serPortCallerID.Encoding  = Encoding.ASCII;
			}
			catch(Exception ex)
			{
				Trace.WriteLine("Error in config file (Port Settings Section) : " + ex.Message);
				throw ex;
			}
		}
	}
}
