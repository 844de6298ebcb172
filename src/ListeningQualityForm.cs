/*
 * Runs the listening-mode picker dialog: the user picks one of three option cards, then either
 * keeps Fast ("Decide later") or presses Continue. Continue saves the chosen mode, works out which
 * model packs are missing, downloads them with live progress and a Cancel button, and then awaits
 * the host's `onModeApplied` callback before closing. `_selectedMode` is the single selection
 * state, and every card's radio, background and border are redrawn from it. `_isDownloading` and
 * `_downloadCts` are shared between the download flow, the click handlers and form closing, so
 * selection changes and repeat clicks are ignored while a download runs.
 */
namespace SottoVox;

// First-run mode picker. Decide-later remains local Fast and keeps English dictation ready.
// Continue downloads missing selected packs here; a successful download requests mode
// activation through the host callback.
public sealed class ListeningQualityForm : Form
{
    public const string ScreenTitle = "Choose how SottoVox listens";
    public const string EnglishReadyText = "English is ready. It works now, before you choose.";
    public const string FailureHeadline = "English still works. Try this again from the tray.";

    private static readonly Color PaperColor = Color.FromArgb(0xF6, 0xF3, 0xEA);
    private static readonly Color CardColor = Color.FromArgb(0xFB, 0xF9, 0xF3);
    private static readonly Color SelectedTint = Color.FromArgb(0xF7, 0xE3, 0xD6);
    private static readonly Color HairlineColor = Color.FromArgb(0xDA, 0xD5, 0xC8);
    private static readonly Color InkColor = Color.FromArgb(0x19, 0x17, 0x12);
    private static readonly Color MutedColor = Color.FromArgb(0x6E, 0x6A, 0x5F);
    private static readonly Color CopperColor = Color.FromArgb(0xC2, 0x54, 0x0F);
    private static readonly Color GoodColor = Color.FromArgb(0x2F, 0x6B, 0x4F);
    private static readonly Color ErrorColor = Color.FromArgb(0x9E, 0x2A, 0x2B);

    /// <summary>
    /// Saved through `Save()` as soon as the user commits with either button, so the stored mode is
    /// written before any download starts or finishes.
    /// </summary>
    private readonly Config _config;
    /// <summary>
    /// Host callback that receives the final mode string ("fast" or the normalised chosen mode); it
    /// is awaited, and any exception it throws is caught inside this form.
    /// </summary>
    private readonly Func<string, Task> _onModeApplied;
    private readonly ModelPackDownloader _downloader;
    private readonly Button _continueButton;
    private readonly LinkLabel _decideLaterLink;
    private readonly Panel _progressPanel;
    private readonly ProgressBar _progressBar;
    private readonly Label _statusLabel;
    private readonly Label _detailLabel;
    private readonly Button _cancelButton;
    /// <summary>
    /// One entry per card, filled by `CreateOptionCard` in creation order; `SelectMode` and
    /// `SetDownloadingState` walk this list to update every card together.
    /// </summary>
    private readonly List<OptionCard> _cards = new();
    /// <summary>
    /// Current selection; the card Paint handlers read it on each repaint, so it must be changed
    /// through `SelectMode`, which also invalidates the panels.
    /// </summary>
    private string _selectedMode;
    /// <summary>
    /// Non-null only while `DownloadPacksAsync` is running; the Cancel button and form closing
    /// reach the download through it.
    /// </summary>
    private CancellationTokenSource? _downloadCts;
    /// <summary>
    /// Set only by `SetDownloadingState`; while true, card clicks, radio changes and both footer
    /// actions return early.
    /// </summary>
    private bool _isDownloading;

    public ListeningQualityForm(
        Config config,
        bool isFirstRun,
        Func<string, Task> onModeApplied,
        ModelPackDownloader? downloader = null)
    {
        _config = config;
        _onModeApplied = onModeApplied;
        _downloader = downloader ?? new ModelPackDownloader(null);
        // A first run always preselects "accurate_in_noise"; otherwise the saved mode is passed
        // through `Config.NormaliseAccuracyMode` before it is used for matching.
        _selectedMode = isFirstRun
            ? "accurate_in_noise"
            : Config.NormaliseAccuracyMode(config.AccuracyMode);

        Text = ScreenTitle;
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = true;
        ShowInTaskbar = true;
        BackColor = PaperColor;
        ForeColor = InkColor;
        Font = new Font("Segoe UI", 9.5F, FontStyle.Regular);
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(520, 480);

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 6,
            Padding = new Padding(24, 20, 24, 20),
            BackColor = PaperColor,
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        // Row 4 gets no control and takes all remaining height, which pushes the footer in row 5
        // to the bottom of the dialog.
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        var heading = new Label
        {
            Text = ScreenTitle,
            Font = new Font("Segoe UI", 16F, FontStyle.Bold),
            ForeColor = InkColor,
            AutoSize = true,
            Margin = new Padding(0, 0, 0, 6),
        };
        layout.Controls.Add(heading, 0, 0);

        var readyBadge = new Label
        {
            Text = EnglishReadyText,
            Font = new Font("Segoe UI", 10F, FontStyle.Bold),
            ForeColor = GoodColor,
            AutoSize = true,
            Margin = new Padding(0, 0, 0, 16),
        };
        layout.Controls.Add(readyBadge, 0, 1);

        // The three cards sit in separate rows, and each card has its own inner host. Because of
        // that, WinForms does not group their radios, and `SelectMode` unchecks the other radios
        // itself.
        var cardsHost = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 1,
            RowCount = 3,
            Margin = new Padding(0, 0, 0, 12),
            BackColor = PaperColor,
        };
        cardsHost.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        cardsHost.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        cardsHost.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        cardsHost.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        cardsHost.Controls.Add(
            CreateOptionCard(
                "fast",
                "Fast",
                "74 MB",
                "clear, flowing speech",
                recommended: false),
            0,
            0);
        cardsHost.Controls.Add(
            CreateOptionCard(
                "accurate",
                "Accurate",
                "465 MB",
                "accents, quiet rooms, difficult sentences",
                recommended: false),
            0,
            1);
        cardsHost.Controls.Add(
            CreateOptionCard(
                "accurate_in_noise",
                "Accurate in noise",
                "+64 MB",
                "kitchens, lobbies, streets",
                recommended: true),
            0,
            2);

        layout.Controls.Add(cardsHost, 0, 2);

        // Hidden until a download starts, then left visible after a cancel or failure so the
        // outcome message stays on screen.
        _progressPanel = new Panel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            Visible = false,
            Margin = new Padding(0, 4, 0, 8),
            BackColor = PaperColor,
        };

        var progressHost = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 2,
            RowCount = 3,
            BackColor = PaperColor,
        };
        progressHost.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        progressHost.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        progressHost.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        progressHost.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        progressHost.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        // A `MaximumSize` height of 0 leaves height unbounded, so long text wraps at 460 px. That
        // fits within the 520 px client width minus 24 + 24 padding, which leaves 472 px.
        _statusLabel = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(460, 0),
            Font = new Font("Segoe UI", 9.5F, FontStyle.Bold),
            ForeColor = InkColor,
            Margin = new Padding(0, 0, 0, 4),
        };
        progressHost.Controls.Add(_statusLabel, 0, 0);
        progressHost.SetColumnSpan(_statusLabel, 2);

        _progressBar = new ProgressBar
        {
            Dock = DockStyle.Fill,
            Height = 20,
            Minimum = 0,
            Maximum = 100,
            Style = ProgressBarStyle.Continuous,
            Margin = new Padding(0, 2, 10, 4),
        };
        progressHost.Controls.Add(_progressBar, 0, 1);

        _cancelButton = new Button
        {
            Text = "Cancel",
            AutoSize = true,
            FlatStyle = FlatStyle.Flat,
            BackColor = CardColor,
            ForeColor = InkColor,
            Padding = new Padding(10, 2, 10, 2),
            Margin = new Padding(0, 0, 0, 4),
        };
        _cancelButton.FlatAppearance.BorderColor = HairlineColor;
        // The Cancel button is never disabled by `SetDownloadingState`, so it remains the only
        // active control during a download.
        _cancelButton.Click += (_, _) => CancelActiveDownload();
        progressHost.Controls.Add(_cancelButton, 1, 1);

        _detailLabel = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(460, 0),
            Font = new Font("Segoe UI", 8.5F, FontStyle.Regular),
            ForeColor = MutedColor,
            Visible = false,
            Margin = new Padding(0, 2, 0, 0),
        };
        progressHost.Controls.Add(_detailLabel, 0, 2);
        progressHost.SetColumnSpan(_detailLabel, 2);

        _progressPanel.Controls.Add(progressHost);
        layout.Controls.Add(_progressPanel, 0, 3);

        var footer = new TableLayoutPanel
        {
            Dock = DockStyle.Bottom,
            AutoSize = true,
            ColumnCount = 2,
            RowCount = 1,
            Margin = new Padding(0, 12, 0, 0),
            BackColor = PaperColor,
        };
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

        _decideLaterLink = new LinkLabel
        {
            Text = "Decide later",
            AutoSize = true,
            Anchor = AnchorStyles.Left,
            LinkColor = MutedColor,
            ActiveLinkColor = CopperColor,
            VisitedLinkColor = MutedColor,
            Font = new Font("Segoe UI", 9.5F, FontStyle.Regular),
            Margin = new Padding(0, 8, 0, 0),
        };
        // Async void-style event lambda: the handler awaits the work, and exceptions from the
        // callback are already caught inside `HandleDecideLaterAsync`.
        _decideLaterLink.LinkClicked += async (_, _) => await HandleDecideLaterAsync();
        footer.Controls.Add(_decideLaterLink, 0, 0);

        _continueButton = new Button
        {
            Text = "Continue",
            AutoSize = true,
            MinimumSize = new Size(124, 38),
            FlatStyle = FlatStyle.Flat,
            BackColor = CopperColor,
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 10F, FontStyle.Bold),
            Cursor = Cursors.Hand,
            Padding = new Padding(18, 6, 18, 6),
        };
        _continueButton.FlatAppearance.BorderSize = 0;
        _continueButton.Click += async (_, _) => await HandleContinueAsync();
        footer.Controls.Add(_continueButton, 1, 0);

        layout.Controls.Add(footer, 0, 5);

        Controls.Add(layout);
        // Pressing Enter triggers Continue, which also returns early while a download runs.
        AcceptButton = _continueButton;

        // Runs after all cards are in `_cards`, so the initial tint and radio state are applied to
        // every card.
        SelectMode(_selectedMode);
        // Closing the window while downloading signals cancellation. The awaiting code then checks
        // `IsDisposed` before touching any controls.
        FormClosing += (_, _) => CancelActiveDownload();
    }

    /// <summary>
    /// Builds one clickable card and registers it in `_cards`. Its radio, tinted background and
    /// painted border all follow `_selectedMode`, and clicking any part of the card selects `mode`.
    /// </summary>
    private Panel CreateOptionCard(
        string mode,
        string title,
        string sizeText,
        string description,
        bool recommended)
    {
        var panel = new Panel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            BackColor = CardColor,
            Padding = new Padding(14, 12, 14, 12),
            Margin = new Padding(0, 0, 0, 10),
            Cursor = Cursors.Hand,
        };

        var host = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            ColumnCount = 2,
            RowCount = 2,
            BackColor = Color.Transparent,
        };
        host.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        host.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        host.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        host.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        var radio = new RadioButton
        {
            AutoSize = true,
            Checked = string.Equals(_selectedMode, mode, StringComparison.Ordinal),
            Margin = new Padding(0, 3, 8, 0),
            TabStop = true,
        };
        host.Controls.Add(radio, 0, 0);
        host.SetRowSpan(radio, 2);

        var nameStack = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            WrapContents = false,
            Margin = new Padding(0),
            BackColor = Color.Transparent,
        };

        var titleLabel = new Label
        {
            Text = title,
            Font = new Font("Segoe UI", 11F, FontStyle.Bold),
            ForeColor = InkColor,
            AutoSize = true,
            Margin = new Padding(0, 0, 8, 0),
        };
        nameStack.Controls.Add(titleLabel);

        var sizeLabel = new Label
        {
            Text = sizeText,
            Font = new Font("Consolas", 9.5F, FontStyle.Regular),
            ForeColor = MutedColor,
            AutoSize = true,
            Margin = new Padding(0, 2, 8, 0),
        };
        nameStack.Controls.Add(sizeLabel);

        if (recommended)
        {
            var recommendedLabel = new Label
            {
                Text = "RECOMMENDED",
                Font = new Font("Segoe UI", 7.5F, FontStyle.Bold),
                ForeColor = Color.White,
                BackColor = CopperColor,
                AutoSize = true,
                Padding = new Padding(6, 2, 6, 2),
                Margin = new Padding(0, 2, 0, 0),
            };
            nameStack.Controls.Add(recommendedLabel);
        }

        host.Controls.Add(nameStack, 1, 0);

        var detailLabel = new Label
        {
            Text = description,
            Font = new Font("Segoe UI", 9.5F, FontStyle.Regular),
            ForeColor = MutedColor,
            AutoSize = true,
            Margin = new Padding(0, 3, 0, 0),
        };
        host.Controls.Add(detailLabel, 1, 1);

        panel.Controls.Add(host);

        var optionCard = new OptionCard(mode, panel, radio);
        _cards.Add(optionCard);

        // Draws the border at each paint: a 2 px copper outline when this card's mode is selected,
        // otherwise a 1 px hairline. `SelectMode` invalidates the panels so this runs again after
        // a change.
        panel.Paint += (_, e) =>
        {
            var isSelected = string.Equals(_selectedMode, mode, StringComparison.Ordinal);
            using var pen = new Pen(isSelected ? CopperColor : HairlineColor, isSelected ? 2F : 1F);
            // The rectangle is inset by 1 px on each side so the pen stays inside the panel
            // bounds; for a 400×80 panel it spans (1,1) to (399,79).
            var rect = new Rectangle(1, 1, panel.Width - 2, panel.Height - 2);
            e.Graphics.DrawRectangle(pen, rect);
        };

        // Wire selection on clicks anywhere in the card.
        HookSelectionClick(panel);

        // Only the radio becoming checked reacts. When `SelectMode` unchecks the other radios,
        // their events fire with `Checked` false and do nothing, which stops the handlers from
        // calling each other in a loop.
        radio.CheckedChanged += (_, _) =>
        {
            if (radio.Checked && !_isDownloading)
            {
                SelectMode(mode);
            }
        };

        return panel;

        // Recursively attaches the click handler to the control and every descendant that exists
        // at this point. That is why it is called only after `host` and all labels have been added
        // to the panel.
        void HookSelectionClick(Control control)
        {
            control.Click += (_, _) =>
            {
                if (_isDownloading)
                {
                    return;
                }

                SelectMode(mode);
            };

            foreach (Control child in control.Controls)
            {
                HookSelectionClick(child);
            }
        }
    }

    /// <summary>
    /// Normalises and stores the mode, then syncs every card's radio, background tint and border
    /// repaint to it. When called from a click, checking the selected radio fires `CheckedChanged`
    /// once more, and that second `SelectMode` call changes nothing new.
    /// </summary>
    private void SelectMode(string mode)
    {
        _selectedMode = Config.NormaliseAccuracyMode(mode);
        foreach (var card in _cards)
        {
            var isSelected = string.Equals(card.Mode, _selectedMode, StringComparison.Ordinal);
            card.Radio.Checked = isSelected;
            card.Panel.BackColor = isSelected ? SelectedTint : CardColor;
            card.Panel.Invalidate();
        }
    }

    /// <summary>
    /// Commits Fast without checking whether the Fast pack is installed or downloading anything,
    /// then hands "fast" to the host. A failing callback is only logged, and the form still closes.
    /// </summary>
    private async Task HandleDecideLaterAsync()
    {
        if (_isDownloading)
        {
            return;
        }

        _config.AccuracyMode = "fast";
        _config.Save();

        Log.Info("Listening quality: Decide later chosen; keeping Fast.");
        try
        {
            await _onModeApplied("fast");
        }
        catch (Exception ex)
        {
            Log.Warn("Applying Fast mode after Decide later failed: " + ex.Message);
        }

        Close();
    }

    /// <summary>
    /// Commits the selected mode and either applies it at once (nothing missing) or downloads the
    /// missing packs first. Cancellation and errors leave the dialog open with a message and
    /// re-enable the controls so the user can retry or choose "Decide later".
    /// </summary>
    private async Task HandleContinueAsync()
    {
        if (_isDownloading)
        {
            return;
        }

        var chosenMode = Config.NormaliseAccuracyMode(_selectedMode);
        _config.AccuracyMode = chosenMode;
        // The mode is saved before the download, so a cancelled or failed download still leaves
        // `AccuracyMode` set to the chosen value.
        _config.Save();

        var requestedPacks = GetMissingPacks(chosenMode);

        if (requestedPacks.Count == 0)
        {
            Log.Info("Listening quality: '" + chosenMode + "' already installed; applying immediately.");
            try
            {
                await _onModeApplied(chosenMode);
            }
            catch (Exception ex)
            {
                Log.Warn("Applying '" + chosenMode + "' failed: " + ex.Message);
            }

            Close();
            return;
        }

        // Locks selection and the footer buttons first, so a second Continue or a card click
        // cannot start another download or change the mode mid-way.
        SetDownloadingState(true);
        _progressBar.Visible = true;
        _progressBar.Value = 0;
        _cancelButton.Visible = true;
        _detailLabel.Visible = false;
        _statusLabel.ForeColor = InkColor;
        _statusLabel.Text = "Preparing download...";
        _progressPanel.Visible = true;

        _downloadCts = new CancellationTokenSource();
        // `Progress<T>` is created on the UI thread, so reports are posted back to it and the
        // handlers can update controls directly. A report can still arrive after the form is
        // disposed, which is why the handler checks `IsDisposed` first.
        var progress = new Progress<PackDownloadProgress>(p =>
        {
            if (IsDisposed)
            {
                return;
            }

            // `ProgressBar` throws for values outside `Minimum`..`Maximum`, so `Percent` must stay
            // within 0–100.
            _progressBar.Value = p.Percent;
            if (p.TotalBytes > 0)
            {
                // Bytes become MiB by dividing by 1,048,576 and are shown with no decimals. For
                // example, 52,428,800 bytes of 77,594,624 shows as "50 MB of 74 MB".
                var mbWritten = p.BytesDownloaded / (1024.0 * 1024.0);
                var mbTotal = p.TotalBytes / (1024.0 * 1024.0);
                _statusLabel.Text = $"{p.Stage} {p.PackDisplayName} · {mbWritten:F0} MB of {mbTotal:F0} MB ({p.Percent}%)";
            }
            else
            {
                // With an unknown total (0 or less), only the stage text is shown; the bar still
                // takes `Percent`.
                _statusLabel.Text = p.Stage;
            }
        });

        try
        {
            await _downloader.DownloadPacksAsync(
                _config.ModelBaseUrl,
                requestedPacks,
                progress,
                _downloadCts.Token);

            Log.Info("Listening quality: '" + chosenMode + "' downloaded and verified.");

            // If the host callback throws here, control goes to the general catch below, so the
            // dialog shows the failure headline with that exception's message.
            await _onModeApplied(chosenMode);

            // The form may already have been closed during the awaits, so UI updates and `Close`
            // are skipped in that case.
            if (!IsDisposed)
            {
                SetDownloadingState(false);
                Close();
            }
        }
        catch (OperationCanceledException)
        {
            // Covers both the Cancel button and closing the form, since both call
            // `CancelActiveDownload`.
            Log.Info("Listening quality download cancelled by user (mode '" + chosenMode + "').");
            if (!IsDisposed)
            {
                SetDownloadingState(false);
                _progressBar.Visible = false;
                _cancelButton.Visible = false;
                _statusLabel.ForeColor = MutedColor;
                _statusLabel.Text = "Download cancelled. English still works. Try this again from the tray.";
                _detailLabel.Visible = false;
                _progressPanel.Visible = true;
            }
        }
        catch (Exception ex)
        {
            // Any other exception, from the download or from `_onModeApplied`, is logged, and its
            // message is shown as the muted detail line under the red headline.
            Log.Warn("Listening quality download failed for '" + chosenMode + "': " + ex.Message);
            if (!IsDisposed)
            {
                SetDownloadingState(false);
                _progressBar.Visible = false;
                _cancelButton.Visible = false;
                _statusLabel.ForeColor = ErrorColor;
                _statusLabel.Text = FailureHeadline;
                _detailLabel.Text = ex.Message;
                _detailLabel.Visible = true;
                _progressPanel.Visible = true;
            }
        }
        finally
        {
            // Disposes the token source and clears the field, so any later Cancel or close finds
            // null and does nothing.
            _downloadCts?.Dispose();
            _downloadCts = null;
        }
    }

    /// <summary>
    /// Returns the packs that must be fetched for `mode`, checked against the installed-model flags
    /// on `Config`. An empty list means the mode can be applied at once.
    /// </summary>
    private List<PackDownloadRequest> GetMissingPacks(string mode)
    {
        var requests = new List<PackDownloadRequest>();

        // Exact ordinal comparison: any mode other than "fast" falls into the accurate branch,
        // including unrecognised strings.
        if (mode == "fast")
        {
            if (!_config.HasFastModel)
            {
                requests.Add(new PackDownloadRequest(
                    "en-fast",
                    "Fast",
                    _config.ModelsDirectory));
            }
        }
        else
        {
            // Both "accurate" and "accurate_in_noise" need the Accurate pack. If neither model is
            // installed, "accurate_in_noise" yields two requests: en-accurate, then en-noise.
            if (!_config.HasAccurateModel)
            {
                requests.Add(new PackDownloadRequest(
                    "en-accurate",
                    "Accurate",
                    _config.ModelsDirectory));
            }

            // The noise pack is installed into its own directory, separate from `ModelsDirectory`.
            if (mode == "accurate_in_noise" && !_config.HasNoiseModel)
            {
                requests.Add(new PackDownloadRequest(
                    "en-noise",
                    "Accurate in noise",
                    _config.NoiseModelDirectory));
            }
        }

        return requests;
    }

    /// <summary>
    /// Toggles the download lock. The cards stay enabled and only lose the hand cursor, because
    /// their click handlers check `_isDownloading` themselves.
    /// </summary>
    private void SetDownloadingState(bool downloading)
    {
        _isDownloading = downloading;
        _continueButton.Enabled = !downloading;
        _decideLaterLink.Enabled = !downloading;
        foreach (var card in _cards)
        {
            card.Radio.Enabled = !downloading;
            card.Panel.Cursor = downloading ? Cursors.Default : Cursors.Hand;
        }
    }

    /// <summary>
    /// Any exception from `Cancel` is ignored, so the Cancel click or form closing never fails
    /// because of it. Without an active download, the null check makes this a no-op.
    /// </summary>
    private void CancelActiveDownload()
    {
        try
        {
            _downloadCts?.Cancel();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Links a mode string to its card panel and radio so `SelectMode` and `SetDownloadingState`
    /// can update them together.
    /// </summary>
    private sealed record OptionCard(string Mode, Panel Panel, RadioButton Radio);
}
