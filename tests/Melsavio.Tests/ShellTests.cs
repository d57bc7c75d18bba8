/*
 * Drives the app's real main window on Avalonia's headless platform to check the shell. Each test
 * builds a fresh window through TestPilot or TestApp, then changes MainViewModel's commands or
 * properties. It then pumps the UI dispatcher so bindings settle before reading visual state. The
 * constructor rewrites the config beside the test assembly, so every window started afterwards
 * talks to the shared backend. Process-wide state the tests change is put back in finally blocks:
 * the Avalonia log sink, the localization preference and the event catalog array.
 */
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Logging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Melsavio.Models;
using Melsavio.Services;
using Melsavio.ViewModels;
using Melsavio.Views;
using Xunit;

namespace Melsavio.Tests;

// The main window as the shell: sidebar navigation into each page, the overlays, the language switch.
[Collection("backend")]
public class ShellTests
{
    /// <summary>
    /// The shared backend xUnit injects for the "backend" collection, used to create accounts and
    /// passed on to TestPilot helpers.
    /// </summary>
    private readonly BackendStandIn _backend;

    public ShellTests(BackendStandIn backend)
    {
        _backend = backend;
        // xUnit builds a new instance per test, so this runs before every test; a window started
        // without it would read whatever config the module initializer or an earlier test left
        // there.
        TestPilot.PointAppAt(backend);
    }

    // Each sidebar entry's command puts its page view model in CurrentViewModel, the window's page
    // host renders that page's view with no binding error in the shell, and leaving a page disposes it.
    [AvaloniaFact]
    public async Task Sidebar_entries_open_their_pages_and_the_window_renders_each_view()
    {
        // Creates a fresh account, opens the window, signs in and signs an offer letter, so the
        // shell starts on a dashboard with an airline.
        var (window, main) = await TestPilot.SignInToDashboardAsync(_backend);
        // Kept so the test can check at the end, through reflection, that leaving the page
        // disposed this first dashboard.
        var firstDashboard = Assert.IsType<DashboardViewModel>(main.CurrentViewModel);
        // Each tuple pairs a sidebar command with the view model it should install and the view
        // the window should then contain. The list ends on the dashboard, so by then the first
        // dashboard has been left and a new one built.
        var pages = new (System.Windows.Input.ICommand Command, Type ViewModel, Type View)[]
        {
            (main.ShowAirlinesCommand, typeof(CareerViewModel), typeof(CareerView)),
            (main.ShowScheduleCommand, typeof(ScheduleViewModel), typeof(ScheduleView)),
            (main.ShowWorldEventsCommand, typeof(WorldEventsViewModel), typeof(WorldEventsView)),
            (main.ShowLeaderboardCommand, typeof(LeaderboardViewModel), typeof(LeaderboardView)),
            (main.ShowInboxCommand, typeof(InboxViewModel), typeof(InboxView)),
            (main.ShowStoreCommand, typeof(StoreViewModel), typeof(StoreView)),
            (main.ShowProfileCommand, typeof(ProfileViewModel), typeof(ProfileView)),
            (main.ShowSettingsCommand, typeof(SettingsViewModel), typeof(SettingsView)),
            (main.ShowDashboardCommand, typeof(DashboardViewModel), typeof(DashboardView)),
        };

        // Avalonia's logger is global: the sink is swapped in only around navigation and restored
        // in finally, so a failed assertion doesn't leave later tests logging into this list.
        var errors = new BindingErrorSink();
        var previousSink = Logger.Sink;
        Logger.Sink = errors;
        try
        {
            foreach (var (command, viewModel, view) in pages)
            {
                // The view model's type name is the assertion message, naming the page whose
                // command was disabled.
                Assert.True(command.CanExecute(null), viewModel.Name);
                command.Execute(null);
                // Navigation can finish asynchronously. WaitUntil polls every 50 ms and runs
                // dispatcher jobs so the command's continuation can complete, and it throws after
                // 30 seconds with the page name.
                await TestPilot.WaitUntil(() => viewModel.IsInstanceOfType(main.CurrentViewModel), viewModel.Name);
                // The view must be both in the visual tree and effectively visible, so a page view
                // left hidden does not count.
                await TestPilot.WaitUntil(() => window.GetVisualDescendants().Any(v => view.IsInstanceOfType(v) && v.IsEffectivelyVisible), view.Name);
            }
        }
        finally
        {
            Logger.Sink = previousSink;
        }

        // Reads the private _disposed field by reflection; if the field is renamed, GetField
        // returns null and the test fails with a null reference instead of passing.
        Assert.True((bool)typeof(DashboardViewModel).GetField("_disposed", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(firstDashboard)!);
        // Distinct lists each repeated binding error once in the failure message, while the count
        // check still sees every message.
        Assert.True(errors.Messages.Count == 0, string.Join("\n", errors.Messages.Distinct()));
    }

    // The overlays of the shell show and hide with the view-model state their commands set.
    [AvaloniaFact]
    public void Overlays_open_and_close_with_their_view_model_state()
    {
        // A signed-out window is enough: the overlays are driven straight from the view model,
        // with no account on the backend.
        var (window, main) = TestPilot.OpenWindow();
        // FindControl looks up by name, and a renamed overlay fails here with a null reference.
        // IsEffectivelyVisible also reflects hidden ancestors.
        bool Shown(string name) => window.FindControl<Control>(name)!.IsEffectivelyVisible;

        main.OpenFeedbackCommand.Execute(null);
        main.OpenTermsCommand.Execute(null);
        main.ToggleUpdatePanelCommand.Execute(null);
        main.IsLevelUpVisible = true;
        main.IsHiredVisible = true;
        main.IsContractGigCompletionVisible = true;
        // Property changes reach the visual tree through dispatcher jobs; without running them the
        // overlays could still show their old visibility.
        Dispatcher.UIThread.RunJobs();
        foreach (var name in new[] { "FeedbackOverlay", "LegalDocOverlay", "UpdatePanelOverlay", "LevelUpOverlay", "HiredOverlay", "ContractGigCompletionOverlay" })
            Assert.True(Shown(name), name);
        // Controls for the check: overlays that none of the calls above set must stay hidden.
        Assert.False(Shown("PmdgPreflightOverlay"));
        Assert.False(Shown("CareerNoticeOverlay"));

        main.CloseFeedbackCommand.Execute(null);
        main.CloseLegalDocCommand.Execute(null);
        // ToggleUpdatePanelCommand is a toggle, so running it a second time closes the panel it
        // opened above.
        main.ToggleUpdatePanelCommand.Execute(null);
        main.DismissLevelUpCommand.Execute(null);
        main.DismissHiredCommand.Execute(null);
        // The contract gig completion overlay is closed by clearing its flag directly, as it was
        // opened.
        main.IsContractGigCompletionVisible = false;
        Dispatcher.UIThread.RunJobs();
        foreach (var name in new[] { "FeedbackOverlay", "LegalDocOverlay", "UpdatePanelOverlay", "LevelUpOverlay", "HiredOverlay", "ContractGigCompletionOverlay" })
            Assert.False(Shown(name), name);
    }

    // Switching the interface language to Korean re-translates the shell's bound texts in place.
    [AvaloniaFact]
    public void Switching_to_korean_translates_the_sign_in_panel()
    {
        var (window, main) = TestPilot.OpenWindow();
        // LocalizationService.Instance is shared across tests, so the preference in effect before
        // is saved and restored in finally.
        var localization = LocalizationService.Instance;
        var before = localization.Preference;
        // Takes the first TextBlock inside the sign-in panel as the title, so the check depends on
        // that order in the markup.
        string Title() => window.FindControl<Border>("LoginInputPanel")!.GetVisualDescendants().OfType<TextBlock>().First().Text!;
        try
        {
            // English is set first so the Korean assertion proves a change rather than a
            // preference left from elsewhere.
            localization.SetPreference("en");
            Dispatcher.UIThread.RunJobs();
            // A session an earlier test left behind is restored at start: sign out to the form.
            for (var i = 0; i < 100 && Title() != "Welcome back"; i++)
            {
                // Sign-out is issued only once; later rounds just wait, up to 100 rounds of 100
                // ms, pumping the dispatcher until the form shows.
                if (i == 0) main.SignOutCommand.Execute(null);
                Thread.Sleep(100);
                Dispatcher.UIThread.RunJobs();
            }
            Assert.Equal("Welcome back", Title());
            // No window is rebuilt after this, so the same TextBlock must now show the Korean
            // text, proving bindings update in place.
            localization.SetPreference("ko");
            Dispatcher.UIThread.RunJobs();
            Assert.Equal("다시 오신 것을 환영합니다", Title());
        }
        finally
        {
            localization.SetPreference(before);
        }
    }

    // The window's hook reaches the weekly rule: at the next start after the guide was seen, the
    // restored dashboard shows the weekly events pop-up while an event's flying window holds today.
    [AvaloniaFact]
    public async Task Window_shows_the_weekly_events_pop_up_while_an_event_window_is_open()
    {
        // The catalog is static, shared data: its first event is replaced by a copy ending
        // tomorrow (UTC), and the original is put back in finally.
        var catalog = (WorldEvent[])F1EventCatalog.Events;
        var original = catalog[0];
        // With End one day after today, the event's window still holds today whatever the
        // catalog's own end date is.
        catalog[0] = original with { End = DateOnly.FromDateTime(DateTime.UtcNow).AddDays(1) };
        try
        {
            var account = await TestPilot.CreateAccountAsync(_backend, homeCountry: "gb");
            var (_, main) = TestPilot.OpenWindow();
            await TestPilot.SignInAsync(main, account.Email);
            await TestPilot.SignOfferLetterAsync(main);
            await TestPilot.WaitUntil(() => main.IsFtuxVisible, "first-run guide");
            // Skipping the guide marks it seen. The test waits for HasSeenFtux on the user,
            // because the pop-up is for the start after that.
            main.Ftux!.SkipCommand.Execute(null);
            await TestPilot.WaitUntil(() => main.CurrentUser!.HasSeenFtux, "guide seen");

            // restart: true keeps the saved session file, so the new MainViewModel restores this
            // pilot instead of opening on sign-in.
            var restarted = TestApp.StartMainWindow(restart: true);
            restarted.Show();
            var next = Assert.IsType<MainViewModel>(restarted.DataContext);
            await TestPilot.WaitUntil(() => next.IsWeeklyEventsVisible, "weekly events pop-up");
            // The pop-up must be the one shown at start, not a preview.
            Assert.False(next.WeeklyEvents!.IsPreview);
            // Exactly one event is expected, and it must be the modified one, matched by
            // AuthorityId.
            Assert.Equal(original.AuthorityId, Assert.Single(next.WeeklyEvents.Events).Event.AuthorityId);
        }
        finally
        {
            catalog[0] = original;
        }
    }

    /// <summary>
    /// Collects binding warnings and errors raised by the shell's own markup and ignores those
    /// raised inside page views.
    /// </summary>
    private sealed class BindingErrorSink : ILogSink
    {
        public List<string> Messages { get; } = new();
        /// <summary>
        /// Only Binding-area entries at Warning or above are enabled, so other log traffic never
        /// reaches Log.
        /// </summary>
        public bool IsEnabled(LogEventLevel level, string area) => level >= LogEventLevel.Warning && area == LogArea.Binding;
        public void Log(LogEventLevel level, string area, object? source, string messageTemplate) =>
            Log(level, area, source, messageTemplate, Array.Empty<object?>());

        // The shell's own markup: a control outside every page view (the sidebar is part of the shell).
        public void Log(LogEventLevel level, string area, object? source, string messageTemplate, params object?[] propertyValues)
        {
            // Walks up the parents from the source. The first UserControl other than the sidebar
            // marks the error as a page view's, so it is dropped. Sources that aren't
            // StyledElements, or have no such ancestor, are recorded.
            for (var element = source as StyledElement; element is not null; element = element.Parent)
                if (element is UserControl and not SidebarNavigationView) return;
            // Records the source with its property values, not the rendered message template.
            Messages.Add($"{source}: {string.Join(" | ", propertyValues)}");
        }
    }
}
