// Namespaces that first-commit files import (using Melsavio.Helpers / .Server /
// .Installer / .Sim) but whose members are not part of this repository. Declaring
// them keeps those using lines valid.
namespace Melsavio.Helpers { }
namespace Melsavio.Server { }
namespace Melsavio.Installer { }
namespace Melsavio.Sim { }
