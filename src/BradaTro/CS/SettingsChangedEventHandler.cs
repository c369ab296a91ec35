/*
 * Declares the handler type for CSNotifications.SettingsChanged.
 */
namespace BradaTro.CS
{
	using System;

	public delegate void SettingsChangedEventHandler(object sender, SettingsEventArgs e);
}
