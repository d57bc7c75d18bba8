using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Melsavio.Models;
using Melsavio.ViewModels;
using Melsavio.Views;
using Xunit;
using static Melsavio.Tests.TestPilot;

namespace Melsavio.Tests;

// Career page, job board, "see all roles", inbox and e-mail viewer, driven through the
// running app's own view models against the backend stand-in.
[Collection("backend")]
public class CareerPageTests
{
    private readonly BackendStandIn _backend;

    public CareerPageTests(BackendStandIn backend)
    {
        _backend = backend;
        TestPilot.PointAppAt(backend);
    }

    // Apply from the job board → the stand-in answers with an offer, which keeps its details
    // through the next authority refresh → "Check inbox" opens the offer mail → accepting it
    // hires the pilot (hired overlay, dashboard on the new airline).
    [AvaloniaFact]
    public async Task Applying_brings_an_offer_mail_and_accepting_it_makes_the_airline_current()
    {
        var (main, career) = await OpenCareerPageAsync();
        var target = career.JobBoardAirlines.First();

        await ApplyAsync(career, target, "Application submitted");
        var applied = Assert.Single(career.Offers);
        Assert.Equal(target.Name, applied.AirlineName);

        // The next authority refresh (All roles type filter) keeps the offer's name, pay and hub.
        career.SeeAllRolesViewModel.SelectedOperationType = "Passenger";
        // The test waits for a different Offer instance, which shows the list was re-read rather
        // than kept.
        await WaitUntil(() => career.Offers.FirstOrDefault() is { } item && item != applied, "offers re-read");
        var refreshed = Assert.Single(career.Offers);
        Assert.Equal((target.Name, applied.PayDisplay, applied.HubSummary), (refreshed.AirlineName, refreshed.PayDisplay, refreshed.HubSummary));
        // This rules out the comparison above passing on two empty strings.
        Assert.NotEmpty(refreshed.PayDisplay + refreshed.HubSummary);

        career.DismissResultCommand.Execute(null); // "Check inbox"
        var inbox = Assert.IsType<InboxViewModel>(main.CurrentViewModel);
        var mail = inbox.InboxMessages.First(m => m.EmailType == EmailType.JobOffer && target.MatchesId(m.AirlineId));
        inbox.ViewEmailCommand.Execute(mail);
        Assert.True(inbox.EmailViewer.ShowActionButtons);
        inbox.EmailViewer.AcceptOfferCommand.Execute(null);

        await WaitUntil(() => main.CurrentViewModel is DashboardViewModel && main.IsHiredVisible, "hired");
        Assert.True(main.Hired!.Success);
        Assert.True(target.MatchesId(main.CurrentUser!.CurrentAirlineId));
        Assert.Empty(main.CurrentUser.Offers);
    }

    // A new hire is held by the 3-day employer cooldown (nothing is sent); once eligible, very
    // low odds ask first, and a turn-down starts that airline's reapply cooldown.
    [AvaloniaFact]
    public async Task Cooldowns_refuse_applications_and_low_odds_ask_for_confirmation()
    {
        var (main, career) = await OpenCareerPageAsync();
        var oneStar = career.JobBoardAirlines.First();
        // The career was just created, so the employer cooldown stops the application before
        // anything is sent, and no application date is set.
        career.ApplyToAirlineCommand.Execute(oneStar);
        Assert.Equal("Employer cooldown", career.ResultModal.Title);
        Assert.True(career.ResultModal.ShowSkipCooldown);
        Assert.Equal("Go to store", career.ResultModal.SkipCooldownLabel);
        Assert.Null(career.CurrentUser.LastJobApplicationDate);
        career.DismissResultCommand.Execute(null);

        PassNewHireHold(career);
        // Once the hold has passed, the 1★ job-board airline gets no warning, unlike the 3★ one
        // below.
        Assert.Null(AirlineApplicationWarnings.Create(career.CurrentUser, oneStar, false, true));
        var threeStar = career.AllAirlines.First(a => a.StarRating == AirlineStarRating.ThreeStar);
        career.ApplyToAirlineCommand.Execute(threeStar);
        Assert.Equal("Your odds are very low", career.ResultModal.Title);
        Assert.True(career.ResultModal.IsLowOddsConfirmation);
        Assert.Contains($"wait {User.ReapplyCooldownDays} days", career.ResultModal.Message);

        career.ConfirmLowOddsApplicationCommand.Execute(null);
        await WaitUntil(() => career.ResultModal.IsVisible, "application answer");
        Assert.True(career.CurrentUser.IsInReapplyCooldownFor(threeStar));
        Assert.DoesNotContain(career.Offers, o => o.AirlineName == threeStar.Name);
        career.DismissResultCommand.Execute(null);

        PassNewHireHold(career);
        career.ApplyToAirlineCommand.Execute(threeStar);
        Assert.Equal("Application cooldown", career.ResultModal.Title);
        Assert.Contains("was turned down", career.ResultModal.Message);
    }

    // A turn-down holds the airline for the app's 7 days; "Use networking" applies anyway: the
    // stand-in takes it, spends the one credit (bought in the store) and offers the job.
    [AvaloniaFact]
    public async Task Networking_applies_during_a_reapply_cooldown_and_spends_one_credit()
    {
        var account = await CreateAccountAsync(_backend);
        var (_, main) = OpenWindow();
        await SignInAsync(main, account.Email);
        await SignOfferLetterAsync(main);
        await BuyAsync(_backend, account.IdToken, "networking_1");
        main.ShowStoreCommand.Execute(null);
        // Waits until the bought credit has reached the app's user.
        await WaitUntil(() => main.CurrentUser?.EmploymentConnections == 1, "networking credit");
        var career = await ShowCareerPageAsync(main);
        var threeStar = career.AllAirlines.First(a => a.StarRating == AirlineStarRating.ThreeStar);
        await ApplyAsync(career, threeStar, "Your odds are very low");
        career.ConfirmLowOddsApplicationCommand.Execute(null);
        await WaitUntil(() => career.ResultModal.IsVisible, "application answer");
        career.CloseResultCommand.Execute(null);

        PassNewHireHold(career);
        career.ApplyToAirlineCommand.Execute(threeStar);
        Assert.Equal("Application cooldown", career.ResultModal.Title);
        Assert.Contains($"wait {User.ReapplyCooldownDays} days", career.ResultModal.Message);
        career.SkipCooldownCommand.Execute(null); // "Use networking"
        await WaitUntil(() => career.ResultModal.IsVisible, "networking answer");
        Assert.Equal("Application submitted", career.ResultModal.Title);
        Assert.Contains(career.Offers, o => o.AirlineName == threeStar.Name);
        Assert.Equal(0, career.CurrentUser.EmploymentConnections);
    }

    // "See all roles": the country filter narrows the directory; "Routes" opens that airline's routes;
    // an application sent from it leaves no "Submitting…" banner behind its answer.
    [AvaloniaFact]
    public async Task See_all_roles_filters_by_country_and_opens_an_airlines_routes()
    {
        var (_, career) = await OpenCareerPageAsync();
        career.SeeAllRolesCommand.Execute(null);
        var roles = career.SeeAllRolesViewModel;
        Assert.True(roles.IsVisible);
        // "All" is selected so that the rating filter does not narrow the country check.
        roles.SelectedRating = "All";

        roles.CountryOptions.First(c => c.Name == "North Korea").IsSelected = true;
        Assert.NotEmpty(roles.FilteredAirlines);
        Assert.All(roles.FilteredAirlines, a => Assert.Equal("North Korea", a.CountryName));

        roles.ShowAirlineRoutesCommand.Execute(roles.FilteredAirlines[0]);
        await WaitUntil(() => career.RoutesModal.IsVisible, "routes modal");
        Assert.NotEmpty(career.RoutesModal.CurrentAirlineRoutes);
        Assert.All(career.RoutesModal.CurrentAirlineRoutes,
            r => Assert.True(r.DepartureAirport.StartsWith("ZK") || r.ArrivalAirport.StartsWith("ZK")));

        PassNewHireHold(career);
        roles.ApplyToAirlineCommand.Execute(career.JobBoardAirlines.First());
        await WaitUntil(() => roles.ResultModal.IsVisible, "application answer");
        Assert.Equal("Application submitted", roles.ResultModal.Title);
        // No "Submitting…" banner may stay behind the answer.
        Assert.False(roles.HasStatusMessage);
    }

    // ── helpers ───────────────────────────────────────────────────────────

    // Backdates the employment past the 3-day new-hire hold, on the page's user and on the
    // stored career the application re-reads.
    private static void PassNewHireHold(CareerViewModel career)
    {
        // Both copies are backdated, because the application checks the stored career, not only
        // the page's user. Four days is one past the 3-day hold.
        var stored = new UserService(null!, null!, null!).GetUserAsync(career.CurrentUser.Id).Result!;
        foreach (var user in new[] { career.CurrentUser, stored })
            user.EmploymentStartDate = DateTime.UtcNow.AddDays(-4);
    }

    private static async Task ApplyAsync(CareerViewModel career, Airline airline, string expectedTitle)
    {
        PassNewHireHold(career);
        career.ApplyToAirlineCommand.Execute(airline);
        await WaitUntil(() => career.ResultModal.IsVisible, "application answer");
        Assert.Equal(expectedTitle, career.ResultModal.Title);
    }

    // A pilot with a username signs in, signs a starter airline's offer letter and opens the
    // career page.
    private async Task<(MainViewModel, CareerViewModel)> OpenCareerPageAsync()
    {
        var (_, main) = await SignInToDashboardAsync(_backend);
        return (main, await ShowCareerPageAsync(main));
    }

    private static async Task<CareerViewModel> ShowCareerPageAsync(MainViewModel main)
    {
        main.ShowAirlinesCommand.Execute(null);
        // The page is usable only once both its user and its job board have loaded.
        await WaitUntil(() => main.CurrentViewModel is CareerViewModel { CurrentUser: not null, HasJobBoard: true }, "career page");
        return (CareerViewModel)main.CurrentViewModel;
    }
}
