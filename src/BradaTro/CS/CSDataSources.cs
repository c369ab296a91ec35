/*
 * Holds an array of locations, and the copy constructor builds its own array with each Location
 * passed through Location's copy constructor, so the new array is separate from the source's.
 */
namespace BradaTro.CS
{
	using System;
	using System.Xml.Serialization; 

	[Serializable()]
	public class CSDataSources
	{
		private Location[] locations;
		
		public CSDataSources()
		{
			// Starts as an empty array rather than null, so Length can be read right away.
			locations = new Location[0]; 
		}
		
		public CSDataSources(CSDataSources source)
		{
			// The source's Locations must not be null here.
			locations = new Location[source.locations.Length]; 
			
			for (int index = 0; index < source.locations.Length; index++)
			{
				locations[index] = new Location(source.locations[index]); 
			}
		}

		public Location[] Locations
		{
			set{ locations = value; } 
			get{ return locations; }
		}
	}
}
