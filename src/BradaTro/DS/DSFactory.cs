using System;
using System.Diagnostics;
using System.Reflection;
using BradaTro.DS;

namespace BradaTro.DataSources.Factory
{
	/// <summary>
	/// Loads the data-source builder for a Location.Type name: Imap from BradaTro.DS.Imap, File
	/// and Exchange (the Exchange store) from BradaTro.DS.ExOleDb.
	/// </summary>
	public class DSFactory
	{
		private const string _cat = "DSFactory";

		public static IProviderBuilder CreateBuilder(string configDir, string type)
		{
			string name = type == "Imap" ? "Imap" : "ExOleDb";
			Trace.WriteLine("Loading builder for " + type + ": BradaTro.DS." + name, _cat);

			Assembly builderAssemb = Assembly.Load("BradaTro.DS." + name);
			IProviderBuilder builder = (IProviderBuilder)Activator.CreateInstance(builderAssemb.GetType("BradaTro.DS." + name + "ProviderBuilder", true));
			builder.Init(configDir);
			return builder;
		}
	}
}
