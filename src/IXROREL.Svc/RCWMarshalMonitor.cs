/*
 * A host plugin that, once started, wakes every minute on a background thread. Each cycle it reads
 * an integer for this product type from the registry key named in registrykey.ini, builds a
 * UserCount from it, and calls SetParams. Init must run before Start, because it supplies the host
 * used for logging and the ProductPath directory. Stop signals the event and waits for the thread
 * to finish.
 */
using System;
using System.Diagnostics;
using System.ServiceProcess;
using System.Threading;
using System.Configuration;

using LANDETRO.Licensing;
using IXROREL.Svc;

namespace IXROREL.Svc
{
	///////////////////////////////////////////////////////////////////////////////////////////////////////
	/// <summary>
	/// This plugin performs the RCW object + local attendant Marshal Monitoring
	/// </summary>
	/// 
	internal class RCWMarshalMonitor : MarshalByRefObject, IServicePlugin, IDisposable
	{
		private IServiceHost hsParent = null;
		private Thread thProcess = null;
		private AutoResetEvent teStop = null;
		private string strConfigDir = "";
        private const string strCat = "RCWMarshalMonitor plugin";
		// 60 seconds will provide the check interval
		private TimeSpan tsPeriod;
		public bool Init(IServiceHost hostParent)
		{
			hsParent = hostParent;

			strConfigDir = System.Configuration.ConfigurationSettings.AppSettings["ProductPath"];
			return true;
		}
	
		public bool Start()
		{
            try
            {
                tsPeriod = TimeSpan.FromMinutes(1);//define the frequency
                teStop = new AutoResetEvent(false);
                thProcess = new Thread(new ThreadStart(Processing));
                thProcess.Start();
            }
            catch (Exception e)
            {
                Trace.WriteLine("Error-Start: " + e.Message, strCat);
                hsParent.LogException("Licensing", e);
                throw e;
            }
			return true;
		}
		public void Stop()
		{
			// Calling Stop before Start, or after the thread has cleared the event, does nothing.
			if (teStop != null )
			{
				teStop.Set();
				if (thProcess != null)
					thProcess.Join();
			}
		}

		// the processing method for the main thread
		private void Processing()
		{
			if (teStop != null)
			{
				// WaitOne returns true only when Stop sets the event. A timeout runs one cycle, so
				// the first cycle starts a full minute after Start.
				while (!teStop.WaitOne(tsPeriod, false))
				{	
					try
					{
						//get parent process parameters from registry
						LANDETRORegistry gfiReg = new LANDETRORegistry(System.IO.Path.Combine(strConfigDir, "registrykey.ini"));
						string strProdType;
						strProdType = ConfigurationSettings.AppSettings["ProductType"];
						// A ProductType of "X" reads value "ParamX" under the "Attendant" subkey.
						string strParamField = "Param" +strProdType;
						int iParentID;
						iParentID=gfiReg.GetIntVal("Attendant", strParamField);
						//create a local attendant
						UserCount ucAtt = new UserCount((uint)iParentID, strConfigDir);
						uint utmp = 0;uint utmp2 = 0;
						ucAtt.SetParams(utmp,ref utmp2);
						ucAtt.Dispose();

					}
					catch (Exception e)
					{
                        Trace.WriteLine("Error-Processing: " + e.Message, strCat);
						hsParent.LogException("Licensing",e);
						// A failure in any cycle ends the whole process, not just this thread.
						Process.GetCurrentProcess().Kill();
					}
				}
					thProcess = null;
					teStop = null;
				
			}
				
		}

		public string GetPluginName()
		{
			return "Monitor";
		}

		public void Dispose()
		{}
	}
}
