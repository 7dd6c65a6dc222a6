/*
 * Drives the WIC service through reflection: its private methods, its SerialPort field and the
 * SerialPort event raisers. Each test first rebuilds the appSettings read from App.config and
 * overrides some of them in the cached Configuration. It then checks the results in Activity.log,
 * the SQLite table mCallDetail, the captured trace text and the datagrams caught by a loopback UDP
 * listener. The constructor and Dispose bracket every test: files from earlier runs are deleted, a
 * trace listener is added, and every listener added since is removed afterwards.
 */
using System;
using System.Collections;
using System.Configuration;
using System.ComponentModel;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using Xunit;

namespace WIC
{
	/// <summary>
	/// Runs the service in process with the settings of App.config, the stand-in device of
	/// stubs/device.sh and a UDP listener on loopback that BroadcastPort points at.
	/// </summary>
	public class WICTests : IDisposable
	{
		private const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
		private static readonly string dir = Path.GetDirectoryName(typeof(WIC).Assembly.Location);
		private static readonly string database = "Data Source=" + Path.Combine(dir,"WIC.db");
		/// <summary>
		/// configSystem and its cfg field are found by name, so if either is missing the type
		/// initializer fails and no test in the class runs.
		/// </summary>
		private static readonly object configSystem = typeof(ConfigurationManager).GetField("configSystem",Hidden).GetValue(null);
		private static readonly FieldInfo config = configSystem.GetType().GetField("cfg",Hidden);
		private readonly UdpClient listener = new UdpClient(new IPEndPoint(IPAddress.Loopback,0));
		private readonly StringWriter trace = new StringWriter();
		/// <summary>
		/// The listener count before this test lets Dispose remove only listeners added since,
		/// including any added by Program.Main.
		/// </summary>
		private readonly int listenerCount = Trace.Listeners.Count;

		public WICTests()
		{
			// Nulling the cached Configuration before GetSection forces the fresh read, so Set
			// must come after it because it writes into the object read here.
			config.SetValue(configSystem,null);
			ConfigurationManager.GetSection("appSettings");
			listener.Client.ReceiveTimeout = 2000;
			// The listener's system-chosen port becomes BroadcastPort, so everything the service
			// broadcasts reaches this listener.
			Set("BroadcastPort",((IPEndPoint)listener.Client.LocalEndPoint).Port.ToString());
			// Each test starts with no log and no database: tests that need the table call
			// CreateDatabase, and FailedInsert depends on its absence.
			File.Delete(Path.Combine(dir,"Activity.log"));
			File.Delete(Path.Combine(dir,"WIC.db"));
			Trace.Listeners.Add(new TextWriterTraceListener(trace));
		}

		public void Dispose()
		{
			// Each removed listener is disposed first so that its writer or file is released.
			while (Trace.Listeners.Count > listenerCount)
			{
				Trace.Listeners[listenerCount].Dispose();
				Trace.Listeners.RemoveAt(listenerCount);
			}
			listener.Close();
		}

		/// <summary>
		/// Mono's ConfigurationManager keeps the Configuration it read and ignores RefreshSection,
		/// so a setting is changed there; each test begins by having App.config read again.
		/// </summary>
		private static void Set(string key,string value)
		{
			((Configuration)config.GetValue(configSystem)).AppSettings.Settings[key].Value = value;
		}

		private static void CreateDatabase()
		{
			using(SQLiteConnection connection = new SQLiteConnection(database))
			{
				connection.Open();
				new SQLiteCommand(File.ReadAllText(Path.Combine(dir,"WIC.sql")),connection).ExecuteNonQuery();
			}
		}

		private static object Invoke(object target,string method,params object[] args)
		{
			try
			{
				// The method is chosen by the runtime types of args, so a null argument throws
				// here.
				return target.GetType().GetMethod(method,Hidden,null,Array.ConvertAll(args,arg => arg.GetType()),null).Invoke(target,args);
			}
			catch(TargetInvocationException ex)
			{
				// Rethrowing the inner exception lets Assert.Throws see the method's own exception
				// type rather than TargetInvocationException.
				throw ex.InnerException;
			}
		}

		private static SerialPort Port(WIC service)
		{
			return (SerialPort)typeof(WIC).GetField("serPortCallerID",Hidden).GetValue(service);
		}

		private string Received()
		{
			IPEndPoint remote = null;
			// Receive blocks for up to the two-second timeout and throws SocketException if no
			// datagram comes.
			return Encoding.ASCII.GetString(listener.Receive(ref remote));
		}

		private static string[] Activity()
		{
			return File.ReadAllLines(Path.Combine(dir,"Activity.log"));
		}

		[Fact]
		public void ACall_IsLoggedStoredAndBroadcast()
		{
			CreateDatabase();
			// Two records, each preceded by noise and a '*' and ended by '\r', are expected to be
			// logged, stored and broadcast in input order.
			Invoke(new WIC(),"ParseData","noise*101 5551234567\rjunk*102 5559876543\r");

			Assert.Equal(new[] { "Extension : 101, Calling No : 5551234567", "Extension : 102, Calling No : 5559876543" },Activity());
			using(SQLiteConnection connection = new SQLiteConnection(database))
			{
				connection.Open();
				SQLiteDataReader reader = new SQLiteCommand("SELECT callExtension,callNumber FROM mCallDetail",connection).ExecuteReader();
				Assert.True(reader.Read());
				Assert.Equal("101 5551234567",reader.GetString(0) + " " + reader.GetString(1));
				Assert.True(reader.Read());
				Assert.Equal("102 5559876543",reader.GetString(0) + " " + reader.GetString(1));
				Assert.False(reader.Read());
			}
			Assert.Equal("[101|5551234567]",Received());
			Assert.Equal("[102|5559876543]",Received());
		}

		[Fact]
		public void NumberBeforeExtension_GivesTheFieldsTheRightWayRound()
		{
			// Across the text after '*' in '5551234567 101', positions 0-9 give ten digits and
			// 11-13 give three, so the expected result treats both ends as inclusive.
			Set("NumberStartAt","0");
			Set("NumberEndAt","9");
			Set("ExtensionStartAt","11");
			Set("ExtensionEndAt","13");
			CreateDatabase();
			Invoke(new WIC(),"ParseData","*5551234567 101\r");

			Assert.Equal("[101|5551234567]",Received());
		}

		[Fact]
		public void FailedInsert_KeepsTheActivityLineAndTheBroadcast()
		{
			// CreateDatabase is not called, so the insert fails, but the activity line and the
			// broadcast are still required.
			Invoke(new WIC(),"ParseData","*101 5551234567\r");

			Assert.Equal(new[] { "Extension : 101, Calling No : 5551234567" },Activity());
			Assert.Contains("Exception while inserting call data : ",trace.ToString());
			Assert.Equal("[101|5551234567]",Received());
		}

		[Fact]
		public void Start_OpensThePortAndStop_ClosesIt()
		{
			WIC service = new WIC();
			service.MyStart();
			Assert.True(Port(service).IsOpen);
			service.MyStop();
			Assert.False(Port(service).IsOpen);
		}

		[Theory]
		[InlineData("\r")]
		[InlineData("\r\n")]
		public void SerialData_SplitAcrossReads_IsParsedOnceComplete(string eos)
		{
			Set("EndOfString",eos);
			CreateDatabase();
			WIC service = new WIC();
			SerialPort port = Port(service);
			service.MyStart();
			// FileMode.Open requires the port name plus '.line' to exist already; bytes written to
			// it reach the port opened by MyStart.
			using(FileStream line = new FileStream(port.PortName + ".line",FileMode.Open,FileAccess.Write))
			{
				Action<string> read = part =>
				{
					line.Write(Encoding.ASCII.GetBytes(part),0,part.Length);
					line.Flush();
					// Waiting until BytesToRead covers the part makes the handler see the whole
					// write; the loop has no bound, so a part that never arrives hangs the test.
					while (port.BytesToRead < part.Length)
						Thread.Sleep(10);
					// Mono never raises DataReceived itself; this is the call its driver would make.
					Invoke(port,"OnDataReceived",Activator.CreateInstance(typeof(SerialDataReceivedEventArgs),Hidden,null,new object[] { SerialData.Chars },null));
				};
				// The first record is cut mid-number, and the second read both completes it and
				// starts the next record, so each broadcast may only follow its terminator.
				read("junk*101 55512");
				read("34567" + eos + "*102 555");
				Assert.Equal("[101|5551234567]",Received());
				read("9876543" + eos);
				Assert.Equal("[102|5559876543]",Received());
			}
			service.MyStop();
		}

		[Fact]
		public void StartOnAPortWithNoDevice_FailsWithTheError()
		{
			// Opening a path with nothing behind it fails, and the IOException must escape MyStart
			// after the error is traced.
			Set("PortName","/tmp/wic-no-such-port");
			WIC service = new WIC();

			Assert.ThrowsAny<IOException>(() => service.MyStart());
			Assert.Contains("Error while opening RS232 port for communication : ",trace.ToString());
		}

		[Fact]
		public void SerialError_IsTraced()
		{
			WIC service = new WIC();
			// SerialDataReceivedEventArgs and SerialErrorReceivedEventArgs are built through their
			// non-public constructors, here carrying SerialError.Frame, whose name the trace line
			// must contain.
			Invoke(Port(service),"OnErrorReceived",Activator.CreateInstance(typeof(SerialErrorReceivedEventArgs),Hidden,null,new object[] { SerialError.Frame },null));

			Assert.Contains("Error from serial port : Frame",trace.ToString());
		}

		[Theory]
		[InlineData("BroadcastAddress","127.0.0.x","Broadcast Section")]
		[InlineData("Parity","Sometimes","Port Settings Section")]
		public void SettingsError_IsAppendedToErrorLog_AndTheServiceDoesNotStart(string key,string value,string section)
		{
			Set(key,value);
			// Seeding error.log shows that Main appends to it rather than overwriting it.
			File.WriteAllText(Path.Combine(dir,"error.log"),"earlier run" + Environment.NewLine);

			// Reflection wraps Main's exception in TargetInvocationException, which
			// ThrowsAny<Exception> still accepts.
			Assert.ThrowsAny<Exception>(() => typeof(WIC).Assembly.GetType("WIC.Program").GetMethod("Main",Hidden).Invoke(null,null));
			// The listener after this test's own is the one Main added; disposing it flushes and
			// closes error.log before the file is read.
			Trace.Listeners[listenerCount + 1].Dispose();
			string[] log = File.ReadAllLines(Path.Combine(dir,"error.log"));
			Assert.Equal("earlier run",log[0]);
			Assert.StartsWith("Error in config file (" + section + ") : ",log[1]);
		}

		[Fact]
		public void Install_RunsProjectInstallerForTheServiceThatRuns()
		{
			ProjectInstaller installer = new ProjectInstaller();
			Hashtable state = new Hashtable();
			// One state Hashtable is passed through Install, Commit and Uninstall in turn.
			installer.Install(state);
			installer.Commit(state);
			installer.Uninstall(state);

			Assert.True(typeof(ProjectInstaller).GetCustomAttribute<RunInstallerAttribute>().RunInstaller);
			// The casts expect the process installer at index 0 and the service installer at index
			// 1.
			Assert.Equal(new WIC().ServiceName,((ServiceInstaller)installer.Installers[1]).ServiceName);
			Assert.Equal(ServiceAccount.LocalSystem,((ServiceProcessInstaller)installer.Installers[0]).Account);
		}
	}
}
