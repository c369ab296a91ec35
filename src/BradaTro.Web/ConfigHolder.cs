/*
 * Listens for settings changes and, when the security section changes, resets security state kept
 * in the given web cache. The constructor subscribes, and Dispose unsubscribes and releases the
 * notifications object.
 */
using System;
using System.Web.Caching;
using BradaTro.CS;

namespace BradaTro.Web
{
  public class ConfigHolder : IDisposable
  {
    CSNotifications notifications;
    Cache cache;
    public ConfigHolder(Cache cache)
    {
      this.cache=cache;
      notifications=CSCoordinator.CreateNotifications();
      notifications.SettingsChanged += new SettingsChangedEventHandler(notifications_SettingsChanged);
    }

    public void notifications_SettingsChanged(object sender, SettingsEventArgs e)
    {
      try
      {
        // Changes to other sections are ignored, and any exception from the reset is swallowed.
        if(e.SectionChanged == CSType.Security)
          SecurityTest.ResetSecurity(cache);
      }
      catch{}
    }

    public void Dispose()
    {
      try
      {
        if(notifications!=null)
          notifications.SettingsChanged -= new SettingsChangedEventHandler(notifications_SettingsChanged);
          
          notifications.Dispose();
      }
      catch{}
      // Once disposed, the finalizer will not call Dispose a second time.
      GC.SuppressFinalize(this);
    }
    ~ConfigHolder()
    {
      Dispose();
    }
  }
}
