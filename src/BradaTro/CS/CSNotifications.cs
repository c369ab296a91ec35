namespace BradaTro.CS
{
	using System;
	using System.Diagnostics;
	using System.Threading;

	/// <summary>
	/// Tells this AppDomain's subscribers which section changed. Handlers stay local (they are
	/// plain objects); a timer asks the coordinator, local or remote, for the section versions.
	/// </summary>
	public class CSNotifications : IDisposable
	{
		private const int period = 5000;

		private CSCoordinator coordinator;
		private long[] versions;
		private Timer timer;
		private string _cat = "CSNotifications";

		public event SettingsChangedEventHandler SettingsChanged;

		internal CSNotifications(CSCoordinator coordinator)
		{
			this.coordinator = coordinator;
			versions = Poll();
			timer = new Timer(new TimerCallback(Tick), null, period, period);
		}

		private long[] Poll()
		{
			try
			{
				return coordinator.GetSectionVersions();
			}
			catch (Exception e)
			{
				// the coordinator may be unreachable for a while (Attendant restarting)
				Trace.WriteLine("Warning: poll failed - " + e.Message, _cat);
				return null;
			}
		}

		private void Tick(object state)
		{
			// a slow handler must not let the next tick run alongside
			if (!Monitor.TryEnter(this))
				return;
			try
			{
				long[] current = Poll();
				if (current == null)
					return;
				long[] previous = versions;
				versions = current;
				if (previous == null)
					return;
				for (int section = 0; section < current.Length; section++)
				{
					if (current[section] != previous[section])
						Raise((CSType)section);
				}
			}
			finally
			{
				Monitor.Exit(this);
			}
		}

		private void Raise(CSType section)
		{
			SettingsChangedEventHandler handlers = SettingsChanged;
			if (handlers == null)
				return;
			foreach (SettingsChangedEventHandler handler in handlers.GetInvocationList())
			{
				// a throw on the timer thread would end the process
				try
				{
					handler(this, new SettingsEventArgs(section));
				}
				catch (Exception e)
				{
					Trace.WriteLine("Error: SettingsChanged handler - " + e.Message, _cat);
				}
			}
		}

		public void Dispose()
		{
			timer.Dispose();
		}
	}
}
