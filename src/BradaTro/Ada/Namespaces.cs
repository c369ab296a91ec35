// Namespaces the first commit only names in using lines; a marker type keeps each one in the assembly.
namespace BradaTro.Ada.Elements { internal class NamespaceMarker {} }
namespace BradaTro.Ada.Authentication { internal class NamespaceMarker {} }
namespace BradaTro.Ada.Utility { internal class NamespaceMarker {} }
namespace BradaTro.Ada.Search { internal class NamespaceMarker {} }
namespace BradaTro.Ada.Exceptions { internal class NamespaceMarker {} }
namespace BradaTro.Ada.Services.Security { internal class NamespaceMarker {} }
