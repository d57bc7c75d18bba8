/*
 * Code-behind for a settings UserControl that turns clicks and pointer events into calls on the
 * SettingsViewModel held in DataContext. The file-picker handlers reach the platform storage
 * provider through the control's TopLevel. They keep only the picked items that have a local path
 * and pass those paths to the view model for the profile photo, the per-stage announcements, bulk
 * import and cabin music. The small handlers read a stage number or a track path from the sender's
 * Tag and forward it. Drag-to-reorder in the music list shares one field, _dragTrack, which is set
 * on grip press, read on pointer move and cleared on release, so one drag depends on that order.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Markup.Xaml;
using System.ComponentModel.DataAnnotations;
using System;
using Melsavio.Services;
using System.Linq;
using Avalonia.Input;
using Melsavio.ViewModels;


namespace Melsavio.Views;

public partial class SettingsView : UserControl
{
    public SettingsView() {
        InitializeComponent();
    }
    /// <summary>
    /// Track whose grip was pressed; it is non-null only between OnMusicGripPressed and
    /// OnMusicListPointerReleased, and OnMusicListPointerMoved does nothing while it is null.
    /// </summary>
    private CabinMusicTrack? _dragTrack;
    
      /// <summary>
      /// Lets the user pick one image and stores its local path as the profile photo.
      /// </summary>
      private async void OnPickPhoto(object? sender, RoutedEventArgs e)
    {
  if (DataContext is not SettingsViewModel vm) return;
        // GetTopLevel yields null when the control is not attached to a window, and then no picker
        // can be shown.
        if (TopLevel.GetTopLevel(this) is not { } top) return;

        try
        {
           var files = await top.StorageProvider.OpenFilePickerAsync(
                new FilePickerOpenOptions
                {
                    Title = (Melsavio.Services.LocalizationService.Instance.Translate("Choose profile photo")),
                    AllowMultiple = false,
                    FileTypeFilter = new[] { FilePickerFileTypes.ImageAll }
                });

            // FirstOrDefault covers an empty result, and TryGetLocalPath gives null for a picked
            // item with no file-system path, so both cases leave the photo unchanged.
            var path = files.FirstOrDefault()?.TryGetLocalPath();
            if (!string.IsNullOrWhiteSpace(path))
                vm.SetProfilePhoto(path);
        }
        catch
        {
        }
    }
    
    private async void OnEnablePmdgIntegration(object? sender, RoutedEventArgs e)
    {
        // The button's Tag carries the integration id; a Tag that is not a string makes the click
        // do nothing.
        if (DataContext is SettingsViewModel vm && sender is Control c && c.Tag is string id)
            await vm.EnablePmdgIntegrationAsync(id);
    }
    
    private async void OnPickPA(object? sender, RoutedEventArgs e)
    {
  if (DataContext is not SettingsViewModel vm) return;
        if (sender is not Control { Tag: not null } control) return;
        // Convert.ToInt32 accepts a boxed int or a numeric string, so a Tag of 3 or "3" both
        // select stage 3.
        int stage = Convert.ToInt32(control.Tag);
        if (TopLevel.GetTopLevel(this) is not { } top) return;

        try
        {
           var files = await top.StorageProvider.OpenFilePickerAsync(
                new FilePickerOpenOptions
                {
                    Title = (Melsavio.Services.LocalizationService.Instance.Translate("Choose announcement audio")),
                    AllowMultiple = false,
                    FileTypeFilter = new[]
                    {
                        new FilePickerFileType((Melsavio.Services.LocalizationService.Instance.Translate("Audio"))) { Patterns = new[] { "*.mp3", "*.wav", "*.m4a", "*.aac", "*.ogg", "*.flac" } },
                    }
                });

            var path = files.FirstOrDefault()?.TryGetLocalPath();
            if (!string.IsNullOrWhiteSpace(path))
                vm.SetCabinAnnouncement(stage, path);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Multi-select import: every usable path is handed over at once, and the view model decides
    /// which stage each file fills.
    /// </summary>
    private async void OnBulkImportPA(object? sender, RoutedEventArgs e)
    {
if (DataContext is not SettingsViewModel vm) return;
        if (TopLevel.GetTopLevel(this) is not { } top) return;

        try
        {
           var files = await top.StorageProvider.OpenFilePickerAsync(
                new FilePickerOpenOptions
                {
                    Title = (Melsavio.Services.LocalizationService.Instance.Translate("Select PA01–PA12 audio files")),
                    AllowMultiple = true,
                    FileTypeFilter = new[]
                    {
                        new FilePickerFileType((Melsavio.Services.LocalizationService.Instance.Translate("Audio"))) { Patterns = new[] { "*.mp3", "*.wav", "*.m4a", "*.aac", "*.ogg", "*.flac" } },
                    }
                });

            // Items without a local path are dropped; the null-forgiving Select only restates what
            // the Where has already checked.
            var paths = files.Select(f => f.TryGetLocalPath())
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .Select(p => p!)
                .ToList();
            // The view model is not called when nothing usable was picked.
            if (paths.Count > 0)
                vm.BulkImportCabinAnnouncements(paths);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Only asks for removal; the announcement is removed or kept when OnConfirmRemovePA or
    /// OnCancelRemovePA runs afterwards.
    /// </summary>
    private void OnRemovePA(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not SettingsViewModel vm) return;
        if (sender is not Control { Tag: not null } control) return;
        vm.RequestRemoveCabinAnnouncement(Convert.ToInt32(control.Tag));
    }

    private async void OnAddCabinMusic(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not SettingsViewModel vm) return;
        if (TopLevel.GetTopLevel(this) is not { } top) return;

        try
        {
            var files = await top.StorageProvider.OpenFilePickerAsync(
                new FilePickerOpenOptions
                {
                    Title = (Melsavio.Services.LocalizationService.Instance.Translate("Add cabin music")),
                    AllowMultiple = true,
                    FileTypeFilter = new[]
                    {
                        new FilePickerFileType((Melsavio.Services.LocalizationService.Instance.Translate("Audio"))) { Patterns = new[] { "*.mp3", "*.wav", "*.m4a", "*.aac", "*.ogg", "*.flac" } },
                    }
                });

            var paths = files.Select(f => f.TryGetLocalPath())
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .Select(p => p!)
                .ToList();
            if (paths.Count > 0)
                vm.AddCabinMusic(paths);
        }
        catch
        {
        }
    }

    private void OnRemoveCabinMusic(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not SettingsViewModel vm) return;
        // Music rows put the track's file path in Tag, and that path is the key the view model
        // uses to find the track.
        if (sender is not Control { Tag: string path }) return;
        vm.RemoveCabinMusicTrack(path);
    }

    private void OnPreviewCabinMusic(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not SettingsViewModel vm) return;
        if (sender is not Control { Tag: string path }) return;
        vm.PreviewCabinMusicTrack(path);
    }

    private void OnConfirmRemovePA(object? sender, RoutedEventArgs e)
    {
        if (DataContext is SettingsViewModel vm) vm.ConfirmRemoveCabinAnnouncement();
    }

    private void OnCancelRemovePA(object? sender, RoutedEventArgs e)
    {
        if (DataContext is SettingsViewModel vm) vm.CancelRemoveCabinAnnouncement();
    }

    private void OnPreviewPA(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not SettingsViewModel vm) return;
        if (sender is not Control { Tag: not null } control) return;
        vm.PreviewCabinAnnouncement(Convert.ToInt32(control.Tag));
    }

    /// <summary>
    /// Pauses or resumes whichever preview is playing, whereas OnTogglePauseRowPA targets the stage
    /// named in its row's Tag.
    /// </summary>
    private void OnPausePA(object? sender, RoutedEventArgs e)
    {
        if (DataContext is SettingsViewModel vm) vm.TogglePausePreview();
    }

    private void OnTogglePauseRowPA(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not SettingsViewModel vm) return;
        if (sender is not Control { Tag: not null } control) return;
        vm.TogglePauseStage(Convert.ToInt32(control.Tag));
    }

    private void OnStopPA(object? sender, RoutedEventArgs e)
    {
        if (DataContext is SettingsViewModel vm) vm.StopPreview();
    }

    /// <summary>
    /// The set id comes from the clicked item's Tag, as with the integration buttons.
    /// </summary>
    private void OnSwitchSet(object? sender, RoutedEventArgs e)
    {
        if (DataContext is SettingsViewModel vm && sender is Control c && c.Tag is string id) vm.SwitchSet(id);
    }

    /// <summary>
    /// Creating, renaming and deleting a set each run in two steps: an open or request call, then a
    /// confirm or cancel call from a later click.
    /// </summary>
    private void OnNewSet(object? sender, RoutedEventArgs e)
    {
        if (DataContext is SettingsViewModel vm) vm.OpenNewSet();
    }

    private void OnConfirmNewSet(object? sender, RoutedEventArgs e)
    {
        if (DataContext is SettingsViewModel vm) vm.ConfirmNewSet();
    }

    private void OnCancelNewSet(object? sender, RoutedEventArgs e)
    {
        if (DataContext is SettingsViewModel vm) vm.CancelNewSet();
    }

    private void OnRenameSet(object? sender, RoutedEventArgs e)
    {
        if (DataContext is SettingsViewModel vm) vm.OpenRenameSet();
    }

    private void OnConfirmRenameSet(object? sender, RoutedEventArgs e)
    {
        if (DataContext is SettingsViewModel vm) vm.ConfirmRenameSet();
    }

    private void OnCancelRenameSet(object? sender, RoutedEventArgs e)
    {
        if (DataContext is SettingsViewModel vm) vm.CancelRenameSet();
    }

    private void OnDuplicateSet(object? sender, RoutedEventArgs e)
    {
        if (DataContext is SettingsViewModel vm) vm.DuplicateActiveSet();
    }

    private void OnDeleteSet(object? sender, RoutedEventArgs e)
    {
        if (DataContext is SettingsViewModel vm) vm.RequestDeleteSet();
    }

    private void OnConfirmDeleteSet(object? sender, RoutedEventArgs e)
    {
        if (DataContext is SettingsViewModel vm) vm.ConfirmDeleteSet();
    }

    private void OnCancelDeleteSet(object? sender, RoutedEventArgs e)
    {
        if (DataContext is SettingsViewModel vm) vm.CancelDeleteSet();
    }

    private void OnTogglePauseMusic(object? sender, RoutedEventArgs e)
    {
        if (DataContext is SettingsViewModel vm && sender is Control c && c.Tag is string path)
            vm.TogglePauseMusic(path);
    }

    /// <summary>
    /// The grip's DataContext is the row's CabinMusicTrack, so the dragged track is known without
    /// any index lookup.
    /// </summary>
    private void OnMusicGripPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Control { DataContext: CabinMusicTrack track }) return;
        // The list is found by its name; if it is missing, no drag starts and _dragTrack stays
        // null.
        if (this.FindControl<ItemsControl>("MusicList") is not { } list) return;
        _dragTrack = track;
        // Capturing the pointer on the list routes later move and release events to the list even
        // when the pointer leaves the grip, and Handled keeps the press from reaching other
        // handlers.
        e.Pointer.Capture(list);
        e.Handled = true;
    }

    /// <summary>
    /// On each move, finds the realized row under the pointer and moves the dragged track to that
    /// row's place.
    /// </summary>
    private void OnMusicListPointerMoved(object? sender, PointerEventArgs e)
    {
        if (_dragTrack is null || sender is not ItemsControl list || DataContext is not SettingsViewModel vm)
            return;

        foreach (var container in list.GetRealizedContainers())
        {
            if (container is not Control c || c.DataContext is not CabinMusicTrack target) continue;
            // Positions are relative to each container, so a row is hit when 0 ≤ Y ≤ its height;
            // with a 40-unit row and Y = 25, that row is the target.
            var pos = e.GetPosition(c);
            if (pos.Y < 0 || pos.Y > c.Bounds.Height) continue;
            // Hovering over the dragged track's own row changes nothing. The loop also stops at
            // the first hit, so at most one reorder happens per move event.
            if (ReferenceEquals(target, _dragTrack)) break;
            // Reordering is done by path on every qualifying move, so the track follows the
            // pointer row by row while the button stays down.
            vm.ReorderMusicTrack(_dragTrack.Path, target.Path);
            break;
        }
    }

    /// <summary>
    /// Releases the capture and ends the drag; this also runs after a plain click on the list,
    /// where it only clears an already null field.
    /// </summary>
    private void OnMusicListPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        e.Pointer.Capture(null);
        _dragTrack = null;
    }
}
