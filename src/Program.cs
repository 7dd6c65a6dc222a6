using System.IO;
using System.Diagnostics;
using System.ServiceProcess;
using System.Reflection;

namespace WIC
{
	static class Program
	{
        #region Mode Selector

        private const string MODE = "RELEASE";

        #endregion

        private static void Main()
		{
			string path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

			// Append keeps the old log and adds new lines at its end.
			// AutoFlush makes sure each Trace line reaches disk.
			Trace.Listeners.Add(new TextWriterTraceListener(new FileStream(path + Path.DirectorySeparatorChar + "error.log",FileMode.Append,FileAccess.Write)));
			Trace.AutoFlush = true;

            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] { new WIC() };
            ServiceBase.Run(ServicesToRun);
		}
	}
}
