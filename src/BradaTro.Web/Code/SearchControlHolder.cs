/*
 * Pairs a loaded search control with its display name and clause type, captured once at
 * construction, and sorts holders by that name.
 */
namespace BradaTro.Web.Code
{
	public class SearchControlHolder
	{
		#region Constructor

		public SearchControlHolder( ISearchControl searchControl )
		{
			control = searchControl;
			// These values are read only here, so later changes on the control are not reflected
			// in the holder.
			displayName = searchControl.DisplayName;
			type = searchControl.ClauseType;
		}

		#endregion Constructor

		#region Properties

		private string displayName;
		private string type;
		private ISearchControl control;

		public string DisplayName
		{
			get { return displayName; }
		}

		public string ClauseType
		{
			get { return type; }
		}

		public ISearchControl Control
		{
			get { return control; }
		}

		#endregion Properties
	}

	public class SearchControlHolderComparer : System.Collections.IComparer
	{
		public int Compare(object x, object y)
		{
			SearchControlHolder controlX = x as SearchControlHolder;
			SearchControlHolder controlY = y as SearchControlHolder;
			if( controlX == null || controlY == null)
			{
				return 0;
			}

			// string.Compare is culture-sensitive. Objects that are not holders compare equal.
			return string.Compare( controlX.DisplayName, controlY.DisplayName );
		}
	}
}
