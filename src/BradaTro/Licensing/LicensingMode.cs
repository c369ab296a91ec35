/*
 * The overall license state that SoftwareMode reduces the license checks to.
 */
namespace BradaTro.Licensing
{
	public enum LicensingMode
	{
		Full,
		Evaluation,
		Expired
	}
}
