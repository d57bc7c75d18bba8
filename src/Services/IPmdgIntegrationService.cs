/*
 * Lists integrations and refreshes them. Enables one family or all required ones, finds the setup
 * an aircraft type needs, and suppresses prompts per family. Changed notifies listeners.
 */
using System;
using System.Collections.Generic;

namespace Melsavio.Services;

public interface IPmdgIntegrationService
{
    event EventHandler? Changed;

    IReadOnlyList<PmdgIntegrationInfo> Integrations { get; }

    void Refresh();
    PmdgEnableResult Enable(string familyId);
    PmdgEnableResult EnableAllRequired();
    PmdgIntegrationInfo SetupRequiredForAircraft(string aircraftType, bool respectSuppression = true);
    void SuppressPrompt(string familyId);
}
