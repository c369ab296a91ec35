/*
 * Defines the contract a search control meets: set up for a clause type, load or reset its fields,
 * and build a DalClause that can be inverted.
 */
using System.Web;
using System.Web.UI;
using System.Web.Services;

using System.Xml.XPath;

using BradaTro.ConfigurationServices;
using BradaTro.Utilities;

using BradaTro.Dal;
using BradaTro.Dal.Elements;


using BradaTro.Ada.Elements;
using BradaTro.Ada.Services;

using BradaTro.DataSources.Factory;



namespace BradaTro.Web.Code
{
	public interface ISearchControl
	{
		bool Initialize(string clauseType);
		void LoadFields();
		void Reset();
		DalClause BuildClause(bool invert);
		string DisplayName { get; }
		string ClauseType { get; }
	}

	/// <summary>
	/// Two modes, Normal and Print, whose underlying values are zero and one.
	/// </summary>
	public enum ScrubberMode
	{
		Normal,
		Print
	}



}
