/*
 * Provides a console logging helper, two bool-driven value converters for view bindings, and
 * private immutable records that bundle data into single values. The session record pairs a
 * generation number with a uid and a cancellation token. The flight records build on it by
 * nesting: owner and map-operation records each hold a session, and the launch record combines one
 * of each.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Svg.Skia;
using Avalonia.Layout;
using Avalonia.Themes.Fluent;
using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.Input;
using Melsavio.Installer;
using Melsavio.Services;
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using Melsavio.Views;
using Melsavio.Models;
using Microsoft.Data.Sqlite;
using Melsavio.Data;
using Melsavio.Sim;
using WindowNotificationManager = Avalonia.Controls.Notifications.WindowNotificationManager;

namespace Melsavio.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Prefixes every message, so "ready" prints as "[Melsavio] ready".
    /// </summary>
    internal static void WriteConsoleLog(string msg)
    {
        Console.WriteLine($"[Melsavio] {msg}");
    }
    /// <summary>
    /// A true value yields a #b6d9fc brush and false a #3a3a3a brush, with a new brush built on
    /// each conversion.
    /// </summary>
    public static readonly IValueConverter SelectedLogoBrushConverter = new FuncValueConverter<bool, IBrush>(
        sel => new SolidColorBrush(Color.Parse(sel ? "#b6d9fc" : "#3a3a3a")));

    /// <summary>
    /// A true value removes all padding, while false gives 8 on the left and right and none above
    /// or below.
    /// </summary>
    public static readonly IValueConverter AuthKitContentPaddingConverter = new FuncValueConverter<bool, Thickness>(
        ak => ak ? new Thickness(0) : new Thickness(8, 0, 8, 0));

    internal sealed record CareerNoticePresentation(
        string Eyebrow,
        string Title,
        string Message,
        string Value,
        string Badge);

    private sealed record PreparedAlphaAcceptanceLetter(
        CareerAuthorityNotice Notice,
        JobOffer Offer,
        string AirlineName);

    private sealed record PreparedCareerNoticeDelivery(
        IReadOnlyList<CareerAuthorityNotice> Notices,
        IReadOnlyDictionary<string, string> AlphaAirlineNames);

    private sealed record AuthenticatedSessionBoundary(
        long Generation,
        string Uid,
        CancellationToken Token);

    private sealed record FlightOwnerBoundary(
        AuthenticatedSessionBoundary Session,
        User User,
        Flight Flight,
        string FlightId,
        string UserId);

    /// <summary>
    /// Holds its own Generation and AuthSessionGeneration alongside the session record's
    /// generation.
    /// </summary>
    private sealed record FlightMapOperationBoundary(
        long Generation,
        AuthenticatedSessionBoundary Session,
        User User,
        long AuthSessionGeneration);

    private sealed record FlightLaunchBoundary(
        FlightMapOperationBoundary MapOperation,
        FlightOwnerBoundary Owner);
}
