/*
 * Hosts the enveloping service plugin in its own AppDomain, which uses this process's
 * configuration file, and passes Start and Stop on to it. The constructor loads and initialises
 * the plugin. The plugin's Stop is called only after a successful Start, and Unload tears the
 * domain down once, with flags guarding against repeats. Init, Start and Stop catch only
 * TargetInvocationException, while Unload logs any exception.
 */
using System;
using System.Data.SqlClient;
using System.Reflection;
using System.Diagnostics;
using System.Runtime.Remoting;
using BradaTro.Utilities;
using BradaTro.Ada.Elements;
using BradaTro.Enveloping;
using IXROREL.Svc;
using BradaTro.PoolBuilder;

namespace BradaTroUpgrade.Classes
{
	public class CEnveloping
	{
		AppDomain m_EnvDomain;
		IServicePlugin m_PlugIn;
		private bool m_load = false;
		private bool m_started = false;

		public CEnveloping()
		{	
			CGlobals.Trace("CEnveloping", "initialising...");
			AppDomainSetup envelopingDomainSetup = new AppDomainSetup();
			envelopingDomainSetup.ConfigurationFile = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
			m_EnvDomain = AppDomain.CreateDomain( "Enveloping domain" , null, envelopingDomainSetup);
			m_PlugIn = m_EnvDomain.CreateInstanceFromAndUnwrap("BradaTro.Enveloping.exe", "BradaTro.Enveloping.Enveloper") as IServicePlugin;
			// Set before Init so the domain can still be unloaded if Init fails.
			m_load = true;
			SVCHost host = new SVCHost();
			try
			{
				m_PlugIn.Init(host);
				CGlobals.Trace("CEnveloping", "Ready...");
			}
			catch(TargetInvocationException e)
			{
				CGlobals.TraceError("CEnveloping", e.Message);
			}
		}

		public void Start()
		{
			CGlobals.Trace("CEnveloping::Start()", "Starting...");
			try
			{
				m_PlugIn.Start();
				m_started = true;
				CGlobals.Trace("CEnveloping::Start()", "Running...");
			}
			catch (TargetInvocationException e)
			{
				CGlobals.TraceError("CEnveloping::Start()", e.Message);
			}
		}

		public void Stop()
		{
			if(m_started)
			{
				try
				{
					m_PlugIn.Stop();
					CGlobals.Trace("CEnveloping::Stop()", "Stopped.");
				}
				catch (TargetInvocationException e)
				{
					CGlobals.TraceError("CEnveloping::Stop()", e.Message);
				}
				finally
				{
					// Cleared even if the plugin's Stop throws, so a second Stop only logs a
					// warning.
					m_started = false;
				}
			}
			else
			{
				CGlobals.Trace("WARNING: CEnveloping::Stop()", "Process was already stopped.");
			}
		}

		public void Unload()
		{
			if(m_load)
			{
				try
				{
					AppDomain.Unload(m_EnvDomain);
					CGlobals.Trace("CEnveloping::Unload()", "Enveloping is unloaded");
				}
				catch (Exception e)
				{
					CGlobals.TraceError("CEnveloping::Unload()", e.Message);
				}
				finally
				{
					m_load = false;
				}
			}
			else
			{
				CGlobals.Trace("WARNING: CEnveloping::Unload()", "Enveloping was already unloaded");
			}
		}
	}
}
