/*
 * Pairs database wizard pages with their host, which exposes the database config, Access and MSSql
 * settings for archive and browse use, a separate MSSql Dbo setting, and a Hashtable of extra
 * info.
 */
using System.Collections;

using BradaTro.Dal;

using BradaTro.CS;

namespace BradaTro.Web.Configuration.Databases
{
	public interface IDbHostPage
	{
		BradaTro.CS.Database Config{get;}
		AccessConfiguration AccessConfigArchive{get;set;}
		AccessConfiguration AccessConfigBrowse{get;set;}
		MSSqlConfiguration MSSqlConfigArchive{get;set;}
		MSSqlConfiguration MSSqlConfigBrowse{get;set;}
		MSSqlConfiguration MSSqlConfigDbo{get;set;}
		Hashtable ExtraInfo{get;}
		/// <summary>
		/// Settable, so a wizard page can change it on the host.
		/// </summary>
		bool EnableNext{get;set;}
	}

	public interface IDbWizardPage
	{
		void InitPage(IDbHostPage host);
		void DisplayPage();
		bool ValidatePage();
		void PersistData();
	}
}
