// Namespaces that first-commit flight files import (RealSimConnectService: Melsavio.Models.Generated;
// the flight map view models: Melsavio.Api, Melsavio.Views.Overlays, Melsavio.Services.MissionAudio,
// Melsavio.Services.Weather) but whose members are not part of this repository or are not used.
// Declaring them keeps those using lines valid.
namespace Melsavio.Models.Generated { }
namespace Melsavio.Api { }
namespace Melsavio.Views.Overlays { }
namespace Melsavio.Services.MissionAudio { }
namespace Melsavio.Services.Weather { }
