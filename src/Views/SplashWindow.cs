/*
 * Builds a borderless, transparent, always-on-top window entirely in code: a glowing brand tile, a
 * two-colour name, a bilingual tagline and a thin track where a short orange segment slides
 * endlessly. Start constructs and shows it, then forces a render pass so the window paints before
 * the caller continues with other work. Finish, called later on the same UI thread, waits out what
 * remains of a 1.3-second minimum, then closes the window. It keeps pumping messages while it
 * waits. The construction time is the only state the two methods share.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;

namespace ObdeTec.Views
{
    /// <summary>
    /// Branded splash shown while the slow startup work runs.
    /// Opened with Start and closed with Finish when the work is done.
    /// </summary>
    public class SplashWindow : Window
    {
        /// <summary>
        /// Captured at construction rather than at Show, so Finish measures its minimum from when
        /// the window was built; Start shows it straight away.
        /// </summary>
        private readonly DateTime _shown = DateTime.Now;

        public SplashWindow()
        {
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            // WPF accepts AllowsTransparency only together with WindowStyle.None, set above. With
            // the transparent background, only the rounded card is drawn and its corners show the
            // desktop.
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            ShowInTaskbar = true;
            Topmost = true;
            Title = "OBDETEC";
            Width = 560;
            Height = 360;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;

            // Reused for the border tint, the tile glow, the " POS" run and the sliding segment,
            // so changing it here recolours all four.
            var orange = Color.FromRgb(245, 124, 0);

            // ── Card ──
            var card = new Border
            {
                CornerRadius = new CornerRadius(14),
                Background = new LinearGradientBrush(Color.FromRgb(42, 34, 28), Color.FromRgb(20, 16, 13), 90),
                BorderBrush = new SolidColorBrush(Color.FromArgb(90, orange.R, orange.G, orange.B)),
                BorderThickness = new Thickness(1)
            };

            var stack = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            };

            // ── Brand tile with glow ──
            var tile = new Border
            {
                Width = 110, Height = 110,
                CornerRadius = new CornerRadius(24),
                Background = new LinearGradientBrush(Color.FromRgb(255, 154, 46), Color.FromRgb(224, 106, 0), 90),
                HorizontalAlignment = HorizontalAlignment.Center,
                Effect = new DropShadowEffect
                {
                    Color = orange, BlurRadius = 30, ShadowDepth = 0, Opacity = 0.55
                },
                Child = new TextBlock
                {
                    Text = "T",
                    FontSize = 76, FontWeight = FontWeights.Bold,
                    Foreground = Brushes.White,
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, -6, 0, 0),
                    FontFamily = new FontFamily("Segoe UI")
                }
            };
            stack.Children.Add(tile);

            // ── Brand name ──
            var name = new TextBlock
            {
                FontSize = 40, FontWeight = FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 22, 0, 0),
                FontFamily = new FontFamily("Segoe UI")
            };
            name.Inlines.Add(new Run("TODOS") { Foreground = Brushes.White });
            // Two runs in one TextBlock keep both words on one baseline while giving each its own
            // colour.
            name.Inlines.Add(new Run(" POS") { Foreground = new SolidColorBrush(orange) });
            stack.Children.Add(name);

            // ── Tagline ──
            stack.Children.Add(new TextBlock
            {
                Text = "Point de vente  ·  نقطة البيع",
                FontSize = 15,
                Foreground = new SolidColorBrush(Color.FromRgb(201, 179, 160)),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 4, 0, 26),
                FontFamily = new FontFamily("Segoe UI")
            });

            // ── Orange progress bar: indeterminate sliding segment ──
            var track = new Border
            {
                Width = 260, Height = 4,
                CornerRadius = new CornerRadius(2),
                Background = new SolidColorBrush(Color.FromArgb(50, 255, 255, 255)),
                ClipToBounds = true
            };
            var bar = new Border
            {
                Width = 90, Height = 4,
                CornerRadius = new CornerRadius(2),
                Background = new SolidColorBrush(orange),
                HorizontalAlignment = HorizontalAlignment.Left,
                RenderTransform = new TranslateTransform()
            };
            // The track clips to its bounds, so the segment is visible only while it overlaps the
            // 260-wide track.
            track.Child = bar;
            stack.Children.Add(track);

            card.Child = stack;
            Content = card;

            // Slide the segment across the track once the window is loaded.
            Loaded += (s, e) =>
            {
                // Starting at -90 puts the 90-wide segment fully left of the track, and ending at
                // 260 puts it just past the right edge. Each 1.1-second pass therefore enters and
                // leaves cleanly before it repeats.
                bar.RenderTransform.BeginAnimation(TranslateTransform.XProperty,
                    new DoubleAnimation(-90, 260, TimeSpan.FromSeconds(1.1))
                    { RepeatBehavior = RepeatBehavior.Forever });
            };
        }

        /// <summary>Show the splash and pump messages so it actually paints.</summary>
        public static SplashWindow Start()
        {
            var splash = new SplashWindow();
            splash.Show();
            // Invoking an empty action at Render priority and waiting for it lets the dispatcher
            // first run earlier work at that priority or higher. The window is laid out and drawn
            // before Start returns.
            splash.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Render);
            return splash;
        }

        /// <summary>Hold the splash for a minimum time, then close it.</summary>
        public void Finish()
        {
            // For example, if Finish is called 400 ms after construction, remaining is 900 ms. At
            // 1.5 s it is negative and the window closes at once.
            var remaining = TimeSpan.FromMilliseconds(1300) - (DateTime.Now - _shown);
            if (remaining > TimeSpan.Zero)
            {
                // PushFrame runs a nested message loop and returns only when frame.Continue turns
                // false. The window stays responsive and the bar keeps animating during the wait.
                var frame = new System.Windows.Threading.DispatcherFrame();
                var timer = new System.Windows.Threading.DispatcherTimer { Interval = remaining };
                // Stopping the timer prevents a second tick; clearing Continue ends the nested
                // loop so execution resumes at Close.
                timer.Tick += (s, e) => { timer.Stop(); frame.Continue = false; };
                timer.Start();
                System.Windows.Threading.Dispatcher.PushFrame(frame);
            }
            // Reached whether or not a wait was needed.
            Close();
        }
    }
}
