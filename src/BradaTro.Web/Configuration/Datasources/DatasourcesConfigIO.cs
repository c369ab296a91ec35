/*
 * Pairs datasource wizard pages with a host that carries the source location, two Exchange type
 * flags, ExOleDb and Imap location settings, and a Hashtable of extra info.
 */
using System.Collections;

using BradaTro.CS;
using BradaTro.DS;

namespace BradaTro.Web.Configuration.Datasources
{
	public interface IDSHostPage
	{
		Location SourceConfig{get;set;}
		bool IsExchangeType{get;set;}
		bool IsExchangeTypeLocal{get;set;}
		ExOleDbLocation ExOleDbConfig{get;set;}
		ImapLocation ImapConfig{get;set;}
		Hashtable ExtraInfo{get;}
	}




	public interface IDSWizardPage
	{
		void InitPage(IDSHostPage host);
		void DisplayPage();
		bool ValidatePage();
		void PersistData();
	}
}
