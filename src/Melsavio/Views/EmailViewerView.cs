/*
 * Shows an email body from EmailViewerViewModel, translated through LocalizationService, with text
 * between ** markers shown in bold. A one-second clock calls RefreshTime while the view model
 * reports itself visible. The body is rebuilt on attach, on a data-context change, when Content
 * changes, and on any LocalizationService property change. The clock and the language subscription
 * are active only while the view is attached to the visual tree.
 */
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using System;
using System.ComponentModel;
using Melsavio.Services;
using Melsavio.ViewModels;
namespace Melsavio.Views
{
    public class EmailViewerView : UserControl
    {
        [global::System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.2.0")]
        internal global::Melsavio.Controls.DialogViewport EmailDialog;
        [global::System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.2.0")]
        internal global::Avalonia.Controls.Border EmailHeader;
        [global::System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.2.0")]
        internal global::Avalonia.Controls.ScrollViewer EmailBodyScroll;
        [global::System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.2.0")]
        internal global::Avalonia.Controls.TextBlock BodyText;
        [global::System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.2.0")]
        internal global::Avalonia.Controls.Border EmailFooter;
        [global::System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.2.0")]
        internal global::Avalonia.Controls.TextBlock JobAcceptanceNotice;
        [global::System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.2.0")]
        internal global::Avalonia.Controls.TextBlock JobAcceptanceError;
        [global::System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.2.0")]
        internal global::Avalonia.Controls.Button AcceptJobOfferButton;

        private EmailViewerViewModel? _vm;
        /// <summary>
        /// Started on attach and stopped on detach, so it never ticks while the view is off screen.
        /// </summary>
        private readonly DispatcherTimer _clock = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };

        [global::System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.2.0")]
        [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        public void InitializeComponent(bool loadXaml = true)
        {
            if (loadXaml)
            {
                AvaloniaXamlLoader.Load(this);
            }

            var nameScope = this.FindNameScope();
            EmailDialog = nameScope?.Find<global::Melsavio.Controls.DialogViewport>("EmailDialog");
            EmailHeader = nameScope?.Find<global::Avalonia.Controls.Border>("EmailHeader");
            EmailBodyScroll = nameScope?.Find<global::Avalonia.Controls.ScrollViewer>("EmailBodyScroll");
            BodyText = nameScope?.Find<global::Avalonia.Controls.TextBlock>("BodyText");
            EmailFooter = nameScope?.Find<global::Avalonia.Controls.Border>("EmailFooter");
            JobAcceptanceNotice = nameScope?.Find<global::Avalonia.Controls.TextBlock>("JobAcceptanceNotice");
            JobAcceptanceError = nameScope?.Find<global::Avalonia.Controls.TextBlock>("JobAcceptanceError");
            AcceptJobOfferButton = nameScope?.Find<global::Avalonia.Controls.Button>("AcceptJobOfferButton");
        }

        public EmailViewerView()
        {
            // Passing true loads the XAML and fills the named control fields.
            InitializeComponent(true);
            DataContextChanged += OnDataContextChanged;
            _clock.Tick += (_, _) => { if (_vm?.IsVisible == true) _vm.RefreshTime(); };
            AttachedToVisualTree += (_, _) =>
            {
                // The time is refreshed at once on attach rather than after the first one-second
                // tick.
                _vm?.RefreshTime();
                _clock.Start();
                // The subscription is removed again on detach, so a detached view is not kept
                // updating by the localization singleton.
                LocalizationService.Instance.PropertyChanged += OnLanguageChanged;
                ApplyContent();
            };
            DetachedFromVisualTree += (_, _) =>
            {
                _clock.Stop();
                LocalizationService.Instance.PropertyChanged -= OnLanguageChanged;
            };
        }

        private void OnLanguageChanged(object? sender, PropertyChangedEventArgs e)
        {
            ApplyContent();
        }

        private void OnDataContextChanged(object? sender, EventArgs e)
        {
            // The old view model is unsubscribed before the new one is taken, so only the current
            // one can trigger a rebuild.
            if (_vm != null) _vm.PropertyChanged -= OnVmChanged;
            _vm = DataContext as EmailViewerViewModel;
            if (_vm != null) _vm.PropertyChanged += OnVmChanged;
            ApplyContent();
        }

        private void OnVmChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(EmailViewerViewModel.Content))
                ApplyContent();
        }

        /// <summary>
        /// Builds the body as bold and plain runs. Splitting on ** puts the marked text at odd
        /// indexes; for example, "Report to **gate 4** now" gives ["Report to ", "gate 4", " now"],
        /// and only index 1 is bold. Empty segments, such as the one before a leading **, are
        /// skipped without shifting the parity of the others. An unmatched ** leaves the rest of
        /// the text bold.
        /// </summary>
        private void ApplyContent()
        {
            var bodyText = this.FindControl<TextBlock>("BodyText");
            if (bodyText == null) return;

            var content = LocalizationService.Instance.Translate(_vm?.Content);
            var inlines = new InlineCollection();
            var segments = content.Split(["**"], StringSplitOptions.None);
            for (var i = 0; i < segments.Length; i++)
            {
                if (segments[i].Length == 0) continue;
                var run = new Run(segments[i]);
                if (i % 2 == 1) run.FontWeight = FontWeight.Bold;
                inlines.Add(run);
            }

            // The whole inline collection is replaced on each call, so earlier runs never
            // accumulate.
            bodyText.Inlines = inlines;
        }
    }
}
