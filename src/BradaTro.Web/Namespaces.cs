// Namespaces the web code only names in using lines; a marker type keeps each one in the assembly.
namespace BradaTro.ConfigurationServices.Glue.enUS { internal class NamespaceMarker {} }
namespace BradaTro.Dal.Factory { internal class NamespaceMarker {} }
