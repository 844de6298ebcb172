/*
 * Builds a borderless, topmost, transparent settings card placed beside the pill, and keeps its
 * choice buttons in step with the current settings. The constructor lays out rows through
 * BuildRow, whose Register callbacks record each button with the value it stands for in a per-row
 * list. A click calls the matching injected callback, then RefreshFromState re-reads config and
 * the active language and restyles every button. The highlight therefore shows what the callback
 * actually stored, not just what was clicked. AnchorToPill places the card once the window has
 * loaded and again whenever its size changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Button = System.Windows.Controls.Button;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using FontFamily = System.Windows.Media.FontFamily;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Orientation = System.Windows.Controls.Orientation;

namespace SottoVox;

/// <summary>
/// Small transparent card anchored to the pill: quality, language, voice, silence stop, sponsor card.
/// Each click applies immediately and the highlights are refreshed from the current state.
/// </summary>
internal sealed class PillSettingsWindow : Window
{
    /// <summary>
    /// Each brush is frozen once so these static instances can be shared by every window and
    /// button. A frozen brush cannot be modified afterwards.
    /// </summary>
    private static readonly SolidColorBrush PaperBrush = Freeze(new SolidColorBrush(Color.FromRgb(246, 243, 234)));
    private static readonly SolidColorBrush CardBrush = Freeze(new SolidColorBrush(Color.FromRgb(251, 249, 243)));
    private static readonly SolidColorBrush SelectedTintBrush = Freeze(new SolidColorBrush(Color.FromRgb(247, 227, 214)));
    private static readonly SolidColorBrush HairlineBrush = Freeze(new SolidColorBrush(Color.FromRgb(218, 213, 200)));
    private static readonly SolidColorBrush InkBrush = Freeze(new SolidColorBrush(Color.FromRgb(25, 23, 18)));
    private static readonly SolidColorBrush MutedBrush = Freeze(new SolidColorBrush(Color.FromRgb(110, 106, 95)));
    private static readonly SolidColorBrush CopperBrush = Freeze(new SolidColorBrush(Color.FromRgb(194, 84, 15)));

    private readonly string _corner;
    private readonly Func<Rect> _getPillBoundsDip;
    private readonly Config _config;
    private readonly Func<string> _getActiveLanguage;
    private readonly Func<string, Task> _onAccuracySelected;
    private readonly Func<string, Task> _onLanguageSelected;
    private readonly Action<int> _onSilenceStopSelected;
    private readonly Action<bool> _onSponsorCardSelected;
    private readonly Action<string, string> _onVoiceSelected;
    /// <summary>
    /// Each list pairs a button with the value it selects, filled by BuildRow's Register callbacks
    /// during construction. RefreshFromState walks these lists to decide which button in each row
    /// gets the selected style.
    /// </summary>
    private readonly List<(string Mode, Button Button)> _accuracyButtons = [];
    private readonly List<(string Language, Button Button)> _languageButtons = [];
    private readonly List<(string Voice, Button Button)> _kannadaVoiceButtons = [];
    private readonly List<(string Voice, Button Button)> _hindiVoiceButtons = [];
    private readonly List<(int Ms, Button Button)> _silenceButtons = [];
    private readonly List<(bool On, Button Button)> _sponsorButtons = [];

    public PillSettingsWindow(
        string corner,
        Func<Rect> getPillBoundsDip,
        Config config,
        Func<string> getActiveLanguage,
        Func<string, Task> onAccuracySelected,
        Func<string, Task> onLanguageSelected,
        Action<int> onSilenceStopSelected,
        Action<bool> onSponsorCardSelected,
        Action<string, string> onVoiceSelected)
    {
        // A null or blank corner becomes "BottomRight". Any value AnchorToPill does not recognise
        // gives the same placement as BottomRight, because both of its checks come out false.
        _corner = string.IsNullOrWhiteSpace(corner) ? "BottomRight" : corner.Trim();
        _getPillBoundsDip = getPillBoundsDip;
        _config = config;
        _getActiveLanguage = getActiveLanguage;
        _onAccuracySelected = onAccuracySelected;
        _onLanguageSelected = onLanguageSelected;
        _onSilenceStopSelected = onSilenceStopSelected;
        _onSponsorCardSelected = onSponsorCardSelected;
        _onVoiceSelected = onVoiceSelected;

        WindowStyle = WindowStyle.None;
        // WPF only accepts AllowsTransparency with WindowStyle.None. With the transparent
        // background, only the rounded Border and its drop shadow are visible.
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;
        ResizeMode = ResizeMode.NoResize;
        // The window sizes itself to the rows. Any later size change raises SizeChanged, which
        // re-anchors the card.
        SizeToContent = SizeToContent.WidthAndHeight;
        Title = "SottoVox Settings";

        var panel = new StackPanel { Orientation = Orientation.Vertical };
        var heading = new TextBlock
        {
            Text = "SottoVox settings",
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 13.5,
            FontWeight = FontWeights.SemiBold,
            Foreground = InkBrush,
            Margin = new Thickness(0, 0, 0, 10),
        };
        panel.Children.Add(heading);

        panel.Children.Add(BuildRow("Listening quality", new (string, Action, Action<Button>)[]
        {
            ("Fast", () => OnAccuracyClick("fast"), (Button b) => _accuracyButtons.Add(("fast", b))),
            ("Accurate", () => OnAccuracyClick("accurate"), b => _accuracyButtons.Add(("accurate", b))),
            ("Accurate in noise", () => OnAccuracyClick("accurate_in_noise"), b => _accuracyButtons.Add(("accurate_in_noise", b))),
        }));

        panel.Children.Add(BuildRow("Language", new (string, Action, Action<Button>)[]
        {
            ("Kannada", () => OnLanguageClick("kn"), (Button b) => _languageButtons.Add(("kn", b))),
            ("Hindi", () => OnLanguageClick("hi"), b => _languageButtons.Add(("hi", b))),
            ("English", () => OnLanguageClick("en"), b => _languageButtons.Add(("en", b))),
        }));

        // Voice rows are generated from KannadaVoice.VoicesForLanguage for each language code.
        // Each click passes the language code along with the voice id, so the single voice
        // callback can tell which language's setting to change.
        panel.Children.Add(BuildRow(
            "Kannada voice",
            KannadaVoice.VoicesForLanguage("kn")
                .Select(v => (v.SettingsLabel, (Action)(() => OnVoiceClick("kn", v.Voice)), (Action<Button>)(b => _kannadaVoiceButtons.Add((v.Voice, b))))).ToArray()));

        panel.Children.Add(BuildRow(
            "Hindi voice",
            KannadaVoice.VoicesForLanguage("hi")
                .Select(v => (v.SettingsLabel, (Action)(() => OnVoiceClick("hi", v.Voice)), (Action<Button>)(b => _hindiVoiceButtons.Add((v.Voice, b))))).ToArray()));

        // The "nothing" choice uses 0 ms. RefreshFromState treats any non-positive configured
        // value as that choice.
        panel.Children.Add(BuildRow("Silence stop", new (string, Action, Action<Button>)[]
        {
            ("1.5 s", () => OnSilenceClick(1500), (Button b) => _silenceButtons.Add((1500, b))),
            ("3 s", () => OnSilenceClick(3000), b => _silenceButtons.Add((3000, b))),
            ("nothing", () => OnSilenceClick(0), b => _silenceButtons.Add((0, b))),
        }));

        panel.Children.Add(BuildRow("Sponsor card", new (string, Action, Action<Button>)[]
        {
            ("on", () => OnSponsorClick(true), (Button b) => _sponsorButtons.Add((true, b))),
            ("off", () => OnSponsorClick(false), b => _sponsorButtons.Add((false, b))),
        }, subtitle: "free tier"));

        var close = new Button
        {
            Content = "Close",
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 12,
            Padding = new Thickness(14, 5, 14, 5),
            Margin = new Thickness(0, 6, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Right,
            Background = CardBrush,
            Foreground = InkBrush,
            BorderBrush = HairlineBrush,
            BorderThickness = new Thickness(1),
            Cursor = System.Windows.Input.Cursors.Hand,
        };
        // Settings are applied as soon as a choice is clicked, so closing has nothing left to
        // save.
        close.Click += (_, _) => Close();
        panel.Children.Add(close);

        var card = new Border
        {
            Background = PaperBrush,
            BorderBrush = HairlineBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new System.Windows.CornerRadius(12),
            Padding = new Thickness(14, 12, 14, 12),
            Margin = new Thickness(8),
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                BlurRadius = 14,
                ShadowDepth = 3,
                Opacity = 0.22,
                Color = System.Windows.Media.Colors.Black,
            },
            Child = panel,
        };

        Content = card;

        // PreviewKeyDown tunnels from the window down, so Escape is seen even while a button has
        // focus. Marking it handled stops the key from going any further.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                e.Handled = true;
                Close();
            }
        };

        // Styling and placement wait for Loaded, because AnchorToPill reads ActualWidth and
        // ActualHeight, which only hold real values after layout.
        Loaded += (_, _) =>
        {
            RefreshFromState();
            AnchorToPill();
        };
        SizeChanged += (_, _) => AnchorToPill();
    }

    /// <summary>Re-apply highlights from config and current session language.</summary>
    public void RefreshFromState()
    {
        // The normalised mode is compared case-insensitively with each button's mode. If it
        // matches none of the three, no quality button is highlighted.
        var quality = Config.NormaliseAccuracyMode(_config.AccuracyMode);
        foreach (var (mode, button) in _accuracyButtons)
            ApplyChoiceStyle(button, string.Equals(mode, quality, StringComparison.OrdinalIgnoreCase));

        // Language is read through _getActiveLanguage rather than from config, so the highlight
        // follows the language the session is actually using.
        var language = Config.NormaliseLanguage(_getActiveLanguage());
        foreach (var (lang, button) in _languageButtons)
            ApplyChoiceStyle(button, string.Equals(lang, language, StringComparison.OrdinalIgnoreCase));

        // Kannada and Hindi voices are each normalised with their own second argument before being
        // compared with the voice ids registered for their row.
        var kannadaVoice = Config.NormaliseVoice(_config.KannadaVoice, "female");
        foreach (var (voice, button) in _kannadaVoiceButtons)
            ApplyChoiceStyle(button, string.Equals(voice, kannadaVoice, StringComparison.OrdinalIgnoreCase));

        var hindiVoice = Config.NormaliseVoice(_config.HindiVoice, "male");
        foreach (var (voice, button) in _hindiVoiceButtons)
            ApplyChoiceStyle(button, string.Equals(voice, hindiVoice, StringComparison.OrdinalIgnoreCase));

        var silenceMs = _config.SilenceStopMs;
        foreach (var (ms, button) in _silenceButtons)
        {
            // The zero button matches any value at or below zero, while the others need an exact
            // match. For example, -1 selects "nothing", 3000 selects "3 s", and 2000 selects no
            // button.
            var selected = ms == 0
                ? silenceMs <= 0
                : silenceMs == ms;
            ApplyChoiceStyle(button, selected);
        }

        var sponsorOn = _config.SponsorCard;
        foreach (var (on, button) in _sponsorButtons)
            ApplyChoiceStyle(button, on == sponsorOn);
    }

    /// <summary>
    /// For a pill at Left 1500, Right 1600, Top 1000, Bottom 1040, with corner BottomRight and a
    /// 320 by 250 card: left = 1600 - 320 = 1280 and top = 1000 - 250 - 6 = 744, so the card sits
    /// above the pill, right edges aligned. For TopRight, top becomes 1040 + 6 = 1046, below the
    /// pill.
    /// </summary>
    public void AnchorToPill()
    {
        var workArea = SystemParameters.WorkArea;
        var pillDip = _getPillBoundsDip();
        // Before layout has produced a real size, 320 by 250 is used as an estimate. The
        // SizeChanged handler then corrects the position.
        var w = ActualWidth > 0 ? ActualWidth : 320;
        var h = ActualHeight > 0 ? ActualHeight : 250;
        var above = _corner.Equals("TopRight", StringComparison.OrdinalIgnoreCase)
            || _corner.Equals("TopLeft", StringComparison.OrdinalIgnoreCase);
        var alignLeft = _corner.Equals("TopLeft", StringComparison.OrdinalIgnoreCase)
            || _corner.Equals("BottomLeft", StringComparison.OrdinalIgnoreCase);
        var left = alignLeft ? pillDip.Left : pillDip.Right - w;
        var top = above ? pillDip.Bottom + 6 : pillDip.Top - h - 6;
        // Each coordinate is clamped into the work area. Min is applied first and Max last, so
        // when the card is wider or taller than the work area, its left or top edge stays on
        // screen. For example, with a work area right edge of 1920 and w 320, left 1700 becomes
        // 1600.
        left = Math.Max(workArea.Left, Math.Min(left, workArea.Right - w));
        top = Math.Max(workArea.Top, Math.Min(top, workArea.Bottom - h));
        Left = left;
        Top = top;
    }

    /// <summary>
    /// Builds one labelled row of choice buttons. Each choice's Register action is called exactly
    /// once with its new button, so the caller can record it, and each button's Click runs that
    /// choice's Click action.
    /// </summary>
    private StackPanel BuildRow(string label, (string Text, Action Click, Action<Button> Register)[] choices, string? subtitle = null)
    {
        var row = new StackPanel { Orientation = Orientation.Vertical, Margin = new Thickness(0, 0, 0, 9) };

        var labelPanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 4) };
        labelPanel.Children.Add(new TextBlock
        {
            Text = label,
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 11.5,
            FontWeight = FontWeights.SemiBold,
            Foreground = InkBrush,
        });
        // The optional subtitle is drawn in muted text in parentheses after the label.
        if (!string.IsNullOrWhiteSpace(subtitle))
        {
            labelPanel.Children.Add(new TextBlock
            {
                Text = " (" + subtitle + ")",
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 11,
                Foreground = MutedBrush,
            });
        }

        row.Children.Add(labelPanel);

        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        for (var i = 0; i < choices.Length; i++)
        {
            // The choice is copied into a variable scoped to one iteration, so each Click lambda
            // captures its own choice instead of reading a shared index later.
            var choice = choices[i];
            var button = new Button
            {
                Content = choice.Text,
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 11.5,
                Padding = new Thickness(10, 4, 10, 4),
                Margin = new Thickness(0, 0, i < choices.Length - 1 ? 6 : 0, 0),
                Cursor = System.Windows.Input.Cursors.Hand,
                BorderThickness = new Thickness(1),
            };
            // Buttons start unstyled. They get their colours from ApplyChoiceStyle when
            // RefreshFromState runs on Loaded.
            button.Click += (_, _) => choice.Click();
            choice.Register(button);
            buttons.Children.Add(button);
        }

        row.Children.Add(buttons);
        return row;
    }

    /// <summary>
    /// This is async void, so a failing callback task is caught and logged here instead of being
    /// raised on the dispatcher. The finally block refreshes even after a failure, so the highlight
    /// falls back to the stored state.
    /// </summary>
    private async void OnAccuracyClick(string mode)
    {
        try
        {
            await _onAccuracySelected(mode);
        }
        catch (Exception ex)
        {
            Log.Error("Pill settings accuracy switch failed", ex);
        }
        finally
        {
            RefreshFromState();
        }
    }

    /// <summary>
    /// Follows the same pattern as OnAccuracyClick: failures are logged, and the highlights are
    /// always rebuilt from the active language afterwards.
    /// </summary>
    private async void OnLanguageClick(string code)
    {
        try
        {
            await _onLanguageSelected(code);
        }
        catch (Exception ex)
        {
            Log.Error("Pill settings language switch failed", ex);
        }
        finally
        {
            RefreshFromState();
        }
    }

    /// <summary>
    /// The silence, sponsor and voice callbacks are synchronous and have no catch. An exception
    /// thrown here propagates out of the button's Click handler, and the refresh is skipped.
    /// </summary>
    private void OnSilenceClick(int ms)
    {
        _onSilenceStopSelected(ms);
        RefreshFromState();
    }

    private void OnSponsorClick(bool on)
    {
        _onSponsorCardSelected(on);
        RefreshFromState();
    }

    private void OnVoiceClick(string language, string voice)
    {
        _onVoiceSelected(language, voice);
        RefreshFromState();
    }

    /// <summary>
    /// A selected button gets the tinted background, copper border and text, and semibold weight.
    /// An unselected one gets the card background, hairline border, ink text and normal weight.
    /// </summary>
    private static void ApplyChoiceStyle(Button button, bool selected)
    {
        button.Background = selected ? SelectedTintBrush : CardBrush;
        button.BorderBrush = selected ? CopperBrush : HairlineBrush;
        button.Foreground = selected ? CopperBrush : InkBrush;
        button.FontWeight = selected ? FontWeights.SemiBold : FontWeights.Normal;
    }

    /// <summary>
    /// Returns the same instance it froze, so the static brush fields can be initialised in a
    /// single expression.
    /// </summary>
    private static T Freeze<T>(T freezable) where T : System.Windows.Freezable
    {
        freezable.Freeze();
        return freezable;
    }
}
