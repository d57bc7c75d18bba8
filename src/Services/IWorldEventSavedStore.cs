/*
 * Loads and saves a collection of saved world event IDs.
 */
using System.Collections.Generic;

namespace Melsavio.Services;

public interface IWorldEventSavedStore
{
    IReadOnlyCollection<string> Load();
    void Save(IReadOnlyCollection<string> eventIds);
}
