// Namespaces that first-commit backend files import (PilotProfileService: Melsavio.Interfaces;
// src/Services/CareerAuthorityService: Melsavio.Services.Profile) but whose members are not
// part of this repository. Declaring them keeps those using lines valid.
namespace Melsavio.Interfaces { }
namespace Melsavio.Services.Profile { }
