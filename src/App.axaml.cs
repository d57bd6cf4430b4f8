/*
 * Avalonia application startup: on a classic desktop lifetime it either shows a notice window when
 * Program.First is false, or loads RuntimeConfig and builds the main window, an optional tray icon
 * and a handler that posts Program.Asked requests to window.Surface. Startup failures are caught
 * and shown as a notice naming the failed stage and up to four exception type names. Unhandled
 * UI-thread exceptions are marked handled and shown as a notice instead of ending the process. The
 * class also builds palette brushes, a spinner control theme and a content template in code, which
 * look up the AccentBrush and LineBrush resources where the controls sit.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Animation;
using Avalonia.Automation;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;
using Galvanor.Services;
using Galvanor.Views;
using Shapes = Avalonia.Controls.Shapes;

namespace Galvanor
{
    public partial class App : Avalonia.Application
    {
        public override void Initialize() => AvaloniaXamlLoader.Load(this);

        public override void OnFrameworkInitializationCompleted()
        {
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                // Closing whichever window becomes MainWindow ends the app, including a notice
                // window or error notice, even while the tray icon exists.
                desktop.ShutdownMode = ShutdownMode.OnMainWindowClose;
                if (!Program.First)
                {
                    desktop.MainWindow = new NoticeWindow("Galvanor VPN is already open. Use its existing window to manage your connection.", "Galvanor VPN");
                }
                else
                {
                    // Marking the exception handled keeps the dispatcher running; each unhandled
                    // exception opens another notice window.
                    Avalonia.Threading.Dispatcher.UIThread.UnhandledException += (_, args) =>
                    {
                        args.Handled = true;
                        new NoticeWindow("Galvanor encountered a problem. If internet access is blocked, use Restore internet settings before closing the app.", "Galvanor VPN").Show();
                    };

                    // Stays "config" until RuntimeConfig.Load returns, so the catch can tell a
                    // configuration failure from a window failure.
                    string startupStage = "config";
                    try
                    {
                        var config = RuntimeConfig.Load();
                        startupStage = "window";
                        var window = new MainWindow(config, new SecureStore(), Program.RestoreInternet);
                        desktop.MainWindow = window;

                        // Optional tray icon. It is best-effort and never blocks the window.
                        try
                        {
                            // A tray failure is swallowed and the main window stays in place; a
                            // created tray is disposed on application exit.
                            var tray = new Tray(window);
                            desktop.Exit += (_, _) => tray.Dispose();
                        }
                        catch
                        {
                        }

                        // Posting to the UI thread means Surface runs there whichever thread
                        // raises Asked.
                        Program.Asked += (restore) =>
                            Avalonia.Threading.Dispatcher.UIThread.Post(() => window.Surface(restore));
                    }
                    catch (System.Exception ex)
                    {
                        string diagnostic = DescribeStartupError(startupStage, ex);
                        string detail = startupStage == "config"
                            ? "Galvanor could not load its configuration."
                            : "Galvanor could not open its window.";
                        desktop.MainWindow = new NoticeWindow(
                            $"{detail} Reinstall the Galvanor VPN package. "
                            + $"If internet access is blocked, open Restore internet from the applications menu.\n\n({diagnostic})",
                            "Galvanor VPN");
                    }
                }
            }
            // Runs on every path, including non-desktop lifetimes where no window is set.
            base.OnFrameworkInitializationCompleted();
        }

        private static string DescribeStartupError(string stage, System.Exception error)
        {
            var parts = new System.Collections.Generic.List<string>();
            // Walks the InnerException chain, keeping at most four type names and no messages; an
            // error of type A wrapping B at the window stage gives "window: A > B".
            for (var current = error; current != null && parts.Count < 4; current = current.InnerException)
            {
                parts.Add(current.GetType().Name);
            }
            return stage + ": " + string.Join(" > ", parts);
        }

        /// <summary>
        /// ARGB values, all fully opaque; callers select them by position through
        /// CreatePaletteBrush.
        /// </summary>
        private static readonly uint[] PaletteColors =
        {
            0xFFFDFFF6, 0xFFFEFFFB, 0xFF003D20, 0xFF4B6155, 0xFF007A3F, 0xFF1F8B55,
            0xFF3D9A6C, 0xFFFFFFFF, 0xFFDCEFD9, 0xFFF1F6EA, 0xFFE2E9D8, 0xFFB3261E
        };

        /// <summary>
        /// Valid indexes are 0 to 11; anything else throws IndexOutOfRangeException. Each call
        /// returns a new brush.
        /// </summary>
        internal static SolidColorBrush CreatePaletteBrush(int index)
        {
            return new SolidColorBrush { Color = Color.FromUInt32(PaletteColors[index]) };
        }

        /// <summary>
        /// Forces any ProgressBar using this theme into an indeterminate 32 by 32 ring with the
        /// accessible name "Loading", drawn by BuildSpinner.
        /// </summary>
        internal static ControlTheme CreateSpinnerTheme()
        {
            var theme = new ControlTheme(typeof(ProgressBar));
            theme.Setters.Add(new Setter(ProgressBar.IsIndeterminateProperty, true));
            theme.Setters.Add(new Setter(Layoutable.WidthProperty, 32d));
            theme.Setters.Add(new Setter(Layoutable.HeightProperty, 32d));
            theme.Setters.Add(new Setter(AutomationProperties.NameProperty, "Loading"));
            theme.Setters.Add(new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate<ProgressBar>(BuildSpinner)));

            // Applies only while the bar has the :indeterminate pseudo-class, matching the
            // PART_Indicator border inside the template; the animation spins it from 0 to 360
            // degrees every 0.8 seconds, repeating forever.
            var indicatorStyle = new Style(x => x.Nesting().Class(":indeterminate").Template().OfType<Border>().Name("PART_Indicator"));
            indicatorStyle.Animations.Add(new Animation
            {
                Duration = TimeSpan.FromSeconds(0.8),
                IterationCount = IterationCount.Infinite,
                Children =
                {
                    new KeyFrame { Cue = new Cue(0d), Setters = { new Setter(RotateTransform.AngleProperty, 0d) } },
                    new KeyFrame { Cue = new Cue(1d), Setters = { new Setter(RotateTransform.AngleProperty, 360d) } }
                }
            });
            theme.Children.Add(indicatorStyle);
            return theme;
        }

        private static Control BuildSpinner(ProgressBar owner, INameScope scope)
        {
            // Full circle in LineBrush forms the track; the resource observable updates the stroke
            // if the resource changes.
            var ring = new Shapes.Ellipse { StrokeThickness = 3 };
            ring.Bind(Shapes.Shape.StrokeProperty, ring.GetResourceObservable("LineBrush"));

            // Quarter arc from top centre (16,1.5) to right centre (30.5,16) with radius 14.5
            // around (16,16); with half the 3-pixel stroke added it reaches exactly 16, filling
            // the 32-pixel box.
            var arc = new Shapes.Path
            {
                Data = Geometry.Parse("M16,1.5 A14.5,14.5 0 0 1 30.5,16"),
                StrokeThickness = 3,
                StrokeLineCap = PenLineCap.Round
            };
            arc.Bind(Shapes.Shape.StrokeProperty, arc.GetResourceObservable("AccentBrush"));

            // The centred transform origin makes the rotation turn the arc around the ring's
            // middle.
            var indicator = new Border
            {
                Name = "PART_Indicator",
                RenderTransformOrigin = new RelativePoint(0.5, 0.5, RelativeUnit.Relative),
                Child = arc
            };
            // Registration lets the theme's Name("PART_Indicator") selector find this border
            // inside the template.
            scope.Register("PART_Indicator", indicator);

            // Both children share the single grid cell, so the arc is drawn over the ring.
            return new Grid { Children = { ring, indicator } };
        }

        internal static IControlTemplate CreateMarkedContentTemplate()
        {
            return new FuncControlTemplate<ContentControl>(BuildMarkedContent);
        }

        private static Control BuildMarkedContent(ContentControl owner, INameScope scope)
        {
            // A 3 by 18 accent bar at the left edge, hidden unless a style or code sets IsVisible.
            var indicator = new Border
            {
                Name = "PART_Indicator",
                Width = 3,
                Height = 18,
                CornerRadius = new CornerRadius(1.5),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(1, 0, 0, 0),
                IsVisible = false
            };
            indicator.Bind(Border.BackgroundProperty, indicator.GetResourceObservable("AccentBrush"));
            scope.Register("PART_Indicator", indicator);

            var presenter = new ContentPresenter
            {
                Name = "PART_ContentPresenter",
                VerticalAlignment = VerticalAlignment.Center
            };
            // These template bindings forward the owner's content, content template, padding (used
            // as the presenter's margin) and horizontal content alignment.
            presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
            presenter.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(ContentControl.ContentTemplateProperty));
            presenter.Bind(Layoutable.MarginProperty, new TemplateBinding(TemplatedControl.PaddingProperty));
            presenter.Bind(Layoutable.HorizontalAlignmentProperty, new TemplateBinding(ContentControl.HorizontalContentAlignmentProperty));
            scope.Register("PART_ContentPresenter", presenter);

            // Rounded root border takes background and border settings from the owner; its grid
            // overlays the accent bar on the content's left side.
            var surface = new Border
            {
                Name = "PART_Surface",
                CornerRadius = new CornerRadius(12),
                Child = new Grid { Children = { indicator, presenter } }
            };
            surface.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
            surface.Bind(Border.BorderBrushProperty, new TemplateBinding(TemplatedControl.BorderBrushProperty));
            surface.Bind(Border.BorderThicknessProperty, new TemplateBinding(TemplatedControl.BorderThicknessProperty));
            scope.Register("PART_Surface", surface);

            return surface;
        }
    }
}
