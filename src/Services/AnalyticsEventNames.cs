/*
 * Holds analytics event names as constants so that callers share one spelling. The sent strings
 * differ from the field names, and some are plural: FlightStarted sends "flightsStarted" and
 * PurchaseCompleted sends "purchases". Renaming a field leaves the string unchanged, but editing a
 * value changes the event name that is recorded.
 */
namespace Melsavio.Services;

public static class AnalyticsEventNames
{
    public const string Session = "session";
    public const string DiscordFeedbackClick = "discordFeedbackClicks";
    public const string FeedbackSubmitted = "feedbackSubmitted";
    public const string FlightStarted = "flightsStarted";
    public const string FlightCompleted = "flightsCompleted";
    public const string RouteUpdateSeen = "routeUpdateSeen";
    public const string RouteUpdateApplied = "routeUpdateApplied";
    public const string RouteSearchMiss = "routeSearchMisses";
    public const string CareerProgressionStall = "careerProgressionStalls";
    public const string PurchaseCompleted = "purchases";
    public const string CheckoutStarted = "checkoutStarted";
    public const string HireSucceeded = "hireSucceeded";
    public const string FtuxCompleted = "ftuxCompleted";
}
