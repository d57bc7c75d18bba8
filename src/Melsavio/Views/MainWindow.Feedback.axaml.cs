/*
 * MainWindow's feedback overlay handler: opens a picker for a single image and hands the chosen
 * local path to the view model.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Melsavio.ViewModels;

namespace Melsavio.Views
{
    public partial class MainWindow : Window
    {
        // The feedback overlay's screenshot picker; the draft generation guards against a
        // sign-out while the picker is open.
        private async void OnAttachFeedbackScreenshot(object? sender, RoutedEventArgs e)
        {
            if (DataContext is not MainViewModel vm) return;
            // The generation is captured before the picker opens, so the value passed along
            // reflects the draft as it was when the picker was shown.
            var generation = vm.FeedbackDraftGeneration;
            try
            {
                var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
                {
                    Title = Melsavio.Services.LocalizationService.Instance.Translate("Attach screenshot"),
                    AllowMultiple = false,
                    FileTypeFilter = new[] { FilePickerFileTypes.ImageAll }
                });
                // A cancelled picker, or a file with no local path, adds nothing. Any exception is
                // swallowed, because an async void handler has no caller to receive it.
                var path = files.FirstOrDefault()?.TryGetLocalPath();
                if (!string.IsNullOrWhiteSpace(path)) vm.AddFeedbackAttachment(path, generation);
            }
            catch
            {
            }
        }
    }
}
