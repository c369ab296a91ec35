/*
 * Licensing error codes; each value becomes the LicException event ID.
 */
namespace BradaTro.Exceptions
{
	public enum LicError:int
	{
		Empty = 0,
		Unknown = 9001
	}
}
