/*
 * Serves as the SearchRequest XML root, writing each clause as a Clause element.
 */
namespace BradaTro.Dal
{
	using System;
	using System.Xml.Serialization;
	using BradaTro.Exceptions;

	/// <summary>
	/// Summary description for Search.
	/// </summary>
	[Serializable]
	[XmlRootAttribute("SearchRequest")]
	public class DalSearch
	{
		private DalClausesCollection searchClauses = new DalClausesCollection();

		public DalSearch()
		{
		}
		[XmlArrayItemAttribute("Clause")]
		public DalClausesCollection SearchClauses
		{
			// No setter: deserialization fills this same instance through Add.
			get
			{
				return searchClauses;
			}
		}
	}
}
