/*
 * Async airline catalog access: read all airlines, or read by ID, star rating or pilot level, plus
 * create and update. The three WithRoutes variants mirror the all, ID and star-rating lookups.
 * UpdateAirlineAsync reports success as a bool, and CatalogChanged notifies listeners.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Melsavio.Models;

namespace Melsavio.Services;

public interface IAirlineService
{
    event EventHandler? CatalogChanged;

    Task<List<Airline>> GetAllAirlinesAsync();
    Task<Airline> GetAirlineByIdAsync(string id);
    Task<List<Airline>> GetAirlinesByStarRatingAsync(AirlineStarRating starRating);
    Task<Airline> CreateAirlineAsync(Airline airline);
    Task<bool> UpdateAirlineAsync(Airline airline);
    Task<List<Airline>> GetAirlinesForPilotLevelAsync(PilotLevel pilotLevel);
    Task<List<Airline>> GetAllAirlinesWithRoutesAsync();
    Task<Airline> GetAirlineWithRoutesAsync(string id);
    Task<List<Airline>> GetAirlinesByStarRatingWithRoutesAsync(AirlineStarRating starRating);
}
