/*
 * Declares both sides of a configuration page: a page receives its host through InitPage and has
 * display, validation and persistence steps, while the host exposes configuration sections plus
 * save and change notifications.
 */
using BradaTro.CS;

namespace BradaTro.Web.Configuration
{
	public interface IConfigurationPage
	{
		void InitPage(IHostPage host);
		void DisplayPage();
		bool ValidatePage();
		void PersistData();
	}

	public interface IHostPage
	{
		CSArchiving Archiving { get; }
		CSSecurity Security { get; }
		CSDataSources DataSources { get; }
		CSDatabases DalConnections { get; }
		CSLicensing Licensing { get; }
		CSOther Other { get; }
		CSDbPool Pool { get; }
		void InitiateSave();
		void ChangeDetected();
	}
}
