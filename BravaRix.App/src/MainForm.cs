/*
 * Builds the main window of a WinForms tool that imports a PELTENIX export text file into a
 * database folder, either directly or as a run in a separate test environment folder. The
 * constructor lays out three stacked cards: a header, a configuration card (path boxes,
 * environment status, action buttons) and a log card. It then loads the three stored paths and
 * only after that hooks the text boxes, so every later edit and the form closing save them. The
 * environment status comes from PeltenixEnvironmentProbe.Check on the database folder and is shown
 * as a colored badge. The run buttons validate the inputs, recheck exclusive access before a
 * direct import, run the service work off the UI thread via Task.Run, and write statistics,
 * verification counts and samples to the log.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using BravaRix.Core;

namespace BravaRix.App;

public sealed class MainForm : Form
{
    /// <summary>
    /// Holds the three paths between sessions; LoadSettings reads it once at start-up and
    /// SaveSettings writes it on every edit and on closing.
    /// </summary>
    private readonly AppSettingsStore _settingsStore = new();
    /// <summary>
    /// Each path box comes from its own CreatePathTextBox call, so the three share one look. Field
    /// initializers run before the constructor body, so the boxes exist before BuildLayout places
    /// them.
    /// </summary>
    private readonly TextBox _importFileTextBox = CreatePathTextBox();
    private readonly TextBox _databaseFolderTextBox = CreatePathTextBox();
    private readonly TextBox _sandboxRootTextBox = CreatePathTextBox();
    /// <summary>
    /// No word wrap and both scroll bars, so long entries such as full exception texts from Log
    /// stay on one line and scroll sideways instead of breaking.
    /// </summary>
    private readonly TextBox _logTextBox = new()
    {
        BorderStyle = BorderStyle.None,
        Dock = DockStyle.Fill,
        Multiline = true,
        ReadOnly = true,
        ScrollBars = ScrollBars.Both,
        BackColor = Color.White,
        ForeColor = Color.FromArgb(45, 55, 72),
        Font = new Font("Cascadia Mono", 9F),
        WordWrap = false
    };
    private readonly Label _environmentTitleLabel = new()
    {
        AutoSize = true,
        Text = "Umgebung",
        Font = new Font("Segoe UI Semibold", 10F, FontStyle.Bold),
        ForeColor = Color.FromArgb(31, 41, 55)
    };
    private readonly Label _environmentHintLabel = new()
    {
        AutoSize = true,
        Text = "Prüft PELTENIX-Prozess und exklusiven Zugriff auf die Datenbankdateien.",
        Font = new Font("Segoe UI", 8.7F),
        ForeColor = Color.FromArgb(100, 116, 139)
    };
    /// <summary>
    /// Badge text and colors stay empty here; ApplyEnvironmentStatus fills them, first through the
    /// RefreshEnvironment call at the end of the constructor.
    /// </summary>
    private readonly Label _environmentBadgeLabel = new()
    {
        AutoSize = true,
        Font = new Font("Segoe UI Semibold", 9F, FontStyle.Bold),
        Padding = new Padding(10, 5, 10, 5)
    };
    private readonly Label _environmentMessageLabel = new()
    {
        AutoSize = true,
        MaximumSize = new Size(820, 0),
        Font = new Font("Segoe UI", 9.5F),
        ForeColor = Color.FromArgb(51, 65, 85)
    };
    /// <summary>
    /// Kept as a field because ApplyEnvironmentStatus recolors this card and its first child panel
    /// long after BuildEnvironmentPanel has built them.
    /// </summary>
    private readonly Panel _environmentCard = new()
    {
        Dock = DockStyle.Top,
        Height = 84,
        Padding = new Padding(18, 12, 18, 12),
        Margin = new Padding(0, 0, 0, 14)
    };
    /// <summary>
    /// One instance of each service lives as long as the form and is reused by every run started
    /// from the buttons.
    /// </summary>
    private readonly PeltenixImportService _importService = new();
    private readonly SandboxTestService _sandboxService = new();
    // The import and test run buttons, disabled while either run works.
    private Button[] _runButtons = Array.Empty<Button>();
    /// <summary>
    /// True only while LoadSettings fills the boxes; SaveSettings checks it so loaded values are
    /// not written straight back to the store.
    /// </summary>
    private bool _isLoadingSettings;

    /// <summary>
    /// The call order matters. BuildLayout must create the environment card and labels before
    /// RefreshEnvironment writes into them. LoadSettings runs before RegisterPersistenceHooks, so
    /// filling the boxes triggers no save. RefreshEnvironment then checks the database folder that
    /// was just loaded.
    /// </summary>
    public MainForm()
    {
        Text = "BravaRix";
        Width = 1180;
        Height = 820;
        MinimumSize = new Size(1040, 720);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(243, 246, 251);
        Font = new Font("Segoe UI", 9.5F);
        AutoScaleMode = AutoScaleMode.Dpi;
        TrySetApplicationIcon();

        BuildLayout();
        LoadSettings();
        RegisterPersistenceHooks();
        RefreshEnvironment();
    }

    /// <summary>
    /// Returns a new box on each call, because one control instance can sit in only one parent row.
    /// </summary>
    private static TextBox CreatePathTextBox()
    {
        return new TextBox
        {
            Dock = DockStyle.Fill,
            BorderStyle = BorderStyle.FixedSingle,
            BackColor = Color.White,
            ForeColor = Color.FromArgb(31, 41, 55),
            Font = new Font("Segoe UI", 10F),
            Margin = new Padding(0)
        };
    }

    private void TrySetApplicationIcon()
    {
        try
        {
            var extractedIcon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            if (extractedIcon != null)
            {
                Icon = extractedIcon;
            }
        }
        catch
        {
            // Im Zweifel arbeitet die App ohne individuelles Icon normal weiter.
        }
    }

    private void BuildLayout()
    {
        // Layout is suspended while the whole control tree is added, so it is computed once at
        // ResumeLayout instead of after each Add.
        SuspendLayout();

        var root = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            BackColor = BackColor,
            ColumnCount = 1,
            RowCount = 3,
            Padding = new Padding(22, 20, 22, 22)
        };

        // The header and configuration cards get fixed heights of 124 and 362 pixels, and the log
        // card takes the rest at 100 percent. Resizing the window therefore only grows or shrinks
        // the log.
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 124F));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 362F));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

        root.Controls.Add(BuildHeaderCard(), 0, 0);
        root.Controls.Add(BuildControlCard(), 0, 1);
        root.Controls.Add(BuildLogCard(), 0, 2);

        Controls.Add(root);
        ResumeLayout();
    }

    private Control BuildHeaderCard()
    {
        var card = CreateCard();
        card.Margin = new Padding(0, 0, 0, 16);
        card.Padding = new Padding(24, 22, 24, 22);

        var title = new Label
        {
            AutoSize = true,
            Text = "BravaRix",
            Font = new Font("Segoe UI Semibold", 18F, FontStyle.Bold),
            ForeColor = Color.FromArgb(15, 23, 42),
            Location = new Point(0, 0)
        };

        var subtitle = new Label
        {
            AutoSize = true,
            Text = "Importdatei auswählen, Zielordner prüfen und danach importieren oder sicher in der Testumgebung testen.",
            Font = new Font("Segoe UI", 10F),
            ForeColor = Color.FromArgb(71, 85, 105),
            MaximumSize = new Size(980, 0),
            Location = new Point(0, 40)
        };

        var container = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.Transparent
        };
        container.Controls.Add(title);
        container.Controls.Add(subtitle);
        card.Controls.Add(container);

        return card;
    }

    private Control BuildControlCard()
    {
        var card = CreateCard();
        card.Margin = new Padding(0, 0, 0, 16);
        card.Padding = new Padding(22);

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 4,
            BackColor = Color.Transparent
        };
        // The four rows add up to 42 + 120 + 86 + 48 = 296 pixels. With 22 pixels of padding on
        // each side that makes 340, and with the card's 16-pixel bottom margin 356, which fits the
        // 362-pixel root row.
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42F));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 120F));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 86F));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48F));

        layout.Controls.Add(CreateSectionHeader("Import konfigurieren", "Die zuletzt verwendeten Ordner bleiben gespeichert."), 0, 0);
        layout.Controls.Add(BuildPathEditors(), 0, 1);
        layout.Controls.Add(BuildEnvironmentPanel(), 0, 2);
        layout.Controls.Add(BuildActionButtons(), 0, 3);

        card.Controls.Add(layout);
        return card;
    }

    private Control BuildPathEditors()
    {
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            BackColor = Color.Transparent,
            Margin = new Padding(0)
        };

        // Three rows of 36 pixels use 108 of the 120 pixels the configuration card gives this
        // block.
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 36F));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 36F));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 36F));

        // Each row gets its own browse handler. Of the three, only the database folder handler
        // also refreshes the environment status.
        layout.Controls.Add(CreatePathRow("Importdatei", _importFileTextBox, BrowseImportFile), 0, 0);
        layout.Controls.Add(CreatePathRow("PELTENIX DB-Ordner", _databaseFolderTextBox, BrowseDatabaseFolder), 0, 1);
        layout.Controls.Add(CreatePathRow("Ordner Testumgebung", _sandboxRootTextBox, BrowseSandboxFolder), 0, 2);

        return layout;
    }

    private Control CreatePathRow(string labelText, TextBox textBox, EventHandler browseHandler)
    {
        var row = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 3,
            RowCount = 1,
            BackColor = Color.Transparent,
            Margin = new Padding(0, 0, 0, 6)
        };

        // The label column is fixed at 160 pixels and the button column at 88, and the text box
        // takes the remaining width. So only the box widens with the window.
        row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 160F));
        row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 88F));

        // Anchored Left without Top or Bottom, the label is centered vertically in its cell, level
        // with the text box beside it.
        var label = new Label
        {
            Text = labelText,
            AutoSize = true,
            Anchor = AnchorStyles.Left,
            Font = new Font("Segoe UI Semibold", 10F, FontStyle.Bold),
            ForeColor = Color.FromArgb(31, 41, 55),
            Margin = new Padding(0)
        };

        var browseButton = new Button
        {
            Text = "Auswählen",
            Dock = DockStyle.Fill,
            Margin = new Padding(8, 2, 0, 2)
        };
        StyleSecondaryButton(browseButton);
        browseButton.Click += browseHandler;

        row.Controls.Add(label, 0, 0);
        row.Controls.Add(textBox, 1, 0);
        row.Controls.Add(browseButton, 2, 0);
        return row;
    }

    private Control BuildEnvironmentPanel()
    {
        // Clearing first means a repeated call on the same card field does not stack a second set
        // of panels.
        _environmentCard.Controls.Clear();

        var top = new Panel
        {
            Dock = DockStyle.Top,
            Height = 22,
            BackColor = Color.Transparent
        };

        _environmentTitleLabel.Location = new Point(0, 0);
        // The hint and message labels sit at fixed x offsets (110 and 92) to the right of the
        // title and the badge. Their positions do not follow the actual text widths.
        _environmentHintLabel.Location = new Point(110, 2);

        top.Controls.Add(_environmentTitleLabel);
        top.Controls.Add(_environmentHintLabel);

        var content = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.FromArgb(248, 250, 252),
            Padding = new Padding(14, 10, 14, 10)
        };

        _environmentBadgeLabel.Location = new Point(0, 2);
        _environmentMessageLabel.Location = new Point(92, 5);

        content.Controls.Add(_environmentBadgeLabel);
        content.Controls.Add(_environmentMessageLabel);

        // The Fill panel is added before the Top panel, for two reasons. It ends up at index 0,
        // which ApplyEnvironmentStatus reads. And docking lets the 22-pixel Top strip claim its
        // space first, leaving the content panel the remaining area.
        _environmentCard.Controls.Add(content);
        _environmentCard.Controls.Add(top);
        return _environmentCard;
    }

    private Control BuildActionButtons()
    {
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 4,
            RowCount = 1,
            BackColor = Color.Transparent,
            Margin = new Padding(0, 6, 0, 0)
        };

        // Three fixed columns of 156, 156 and 206 pixels (the widest for the longest caption) plus
        // a 100 percent filler column keep the buttons at fixed widths, packed to the left.
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 156F));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 156F));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 206F));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));

        var environmentButton = new Button
        {
            Text = "Umgebung prüfen",
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 0, 10, 0)
        };
        StyleSecondaryButton(environmentButton);
        // The status is only refreshed on demand: from this button, at start-up, and after
        // choosing a database folder through its dialog. Typing a path into the box does not
        // refresh it.
        environmentButton.Click += (_, _) => RefreshEnvironment();

        var importButton = new Button
        {
            Text = "Importieren",
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 0, 10, 0)
        };
        StylePrimaryButton(importButton);
        // The async lambda becomes an async void handler. RunImportAsync catches the exceptions of
        // its work itself, so they are shown in a message box instead of reaching the message
        // loop.
        importButton.Click += async (_, _) => await RunImportAsync(false);

        var sandboxButton = new Button
        {
            Text = "In Testumgebung testen",
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 0, 10, 0)
        };
        StyleSecondaryButton(sandboxButton);
        sandboxButton.Click += async (_, _) => await RunImportAsync(true);

        // Only these two buttons are collected, so the environment check button stays usable
        // during a run.
        _runButtons = new[] { importButton, sandboxButton };
        layout.Controls.Add(environmentButton, 0, 0);
        layout.Controls.Add(importButton, 1, 0);
        layout.Controls.Add(sandboxButton, 2, 0);
        return layout;
    }

    private Control BuildLogCard()
    {
        var card = CreateCard();
        card.Padding = new Padding(22);

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            BackColor = Color.Transparent
        };
        // A fixed 42-pixel header row matches CreateSectionHeader's two labels, and the log panel
        // fills everything below it.
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42F));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

        layout.Controls.Add(
            CreateSectionHeader("Protokoll", "Statusmeldungen, Prüfergebnisse und Importdetails"),
            0,
            0);

        var logPanel = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.White,
            Padding = new Padding(12),
            Margin = new Padding(0),
            BorderStyle = BorderStyle.FixedSingle
        };
        logPanel.Controls.Add(_logTextBox);
        layout.Controls.Add(logPanel, 0, 1);

        card.Controls.Add(layout);
        return card;
    }

    /// <summary>
    /// Every card is white, bordered and fills its cell; callers set margin and padding afterwards.
    /// </summary>
    private static Panel CreateCard() =>
        new()
        {
            Dock = DockStyle.Fill,
            BackColor = Color.White,
            BorderStyle = BorderStyle.FixedSingle
        };

    /// <summary>
    /// The title sits at y 0 and the smaller subtitle at y 22, which fits the 42-pixel header rows
    /// the callers reserve.
    /// </summary>
    private static Control CreateSectionHeader(string title, string subtitle)
    {
        var container = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.Transparent
        };

        container.Controls.Add(new Label
        {
            AutoSize = true,
            Text = title,
            Font = new Font("Segoe UI Semibold", 12F, FontStyle.Bold),
            ForeColor = Color.FromArgb(15, 23, 42),
            Location = new Point(0, 0)
        });

        container.Controls.Add(new Label
        {
            AutoSize = true,
            Text = subtitle,
            Font = new Font("Segoe UI", 9.2F),
            ForeColor = Color.FromArgb(100, 116, 139),
            Location = new Point(0, 22)
        });

        return container;
    }

    /// <summary>
    /// Only the import button gets this style: no border (size 0), filled background and white
    /// text, which sets it apart from the bordered secondary buttons.
    /// </summary>
    private static void StylePrimaryButton(Button button)
    {
        button.FlatStyle = FlatStyle.Flat;
        button.FlatAppearance.BorderSize = 0;
        button.BackColor = Color.FromArgb(14, 116, 144);
        button.ForeColor = Color.White;
        button.Font = new Font("Segoe UI Semibold", 9.5F, FontStyle.Bold);
        button.Padding = new Padding(12, 4, 12, 4);
        button.Height = 32;
        button.TextAlign = ContentAlignment.MiddleCenter;
        button.Cursor = Cursors.Hand;
    }

    private static void StyleSecondaryButton(Button button)
    {
        button.FlatStyle = FlatStyle.Flat;
        button.FlatAppearance.BorderColor = Color.FromArgb(203, 213, 225);
        button.FlatAppearance.BorderSize = 1;
        button.BackColor = Color.White;
        button.ForeColor = Color.FromArgb(30, 41, 59);
        button.Font = new Font("Segoe UI Semibold", 9F, FontStyle.Bold);
        button.Padding = new Padding(8, 3, 8, 3);
        button.Height = 30;
        button.TextAlign = ContentAlignment.MiddleCenter;
        button.Cursor = Cursors.Hand;
    }

    private void LoadSettings()
    {
        // The finally block clears the flag even if Load or a text assignment throws, so later
        // edits are still saved.
        _isLoadingSettings = true;
        try
        {
            var defaults = CreateDefaultSettings();
            // The computed default paths are handed to the store's Load, and the three returned
            // paths go straight into the boxes.
            var settings = _settingsStore.Load(defaults);
            _importFileTextBox.Text = settings.ImportFilePath;
            _databaseFolderTextBox.Text = settings.DatabaseFolderPath;
            _sandboxRootTextBox.Text = settings.TestEnvironmentRootPath;
        }
        finally
        {
            _isLoadingSettings = false;
        }
    }

    private void RegisterPersistenceHooks()
    {
        // Every keystroke in a path box fires TextChanged and thus a save of all three paths
        // together. Closing the form saves once more.
        _importFileTextBox.TextChanged += (_, _) => SaveSettings();
        _databaseFolderTextBox.TextChanged += (_, _) => SaveSettings();
        _sandboxRootTextBox.TextChanged += (_, _) => SaveSettings();
        FormClosing += (_, _) => SaveSettings();
    }

    private ImporterAppSettings CreateDefaultSettings()
    {
        // Four levels up from the output directory; with a base directory of
        // <repository>/BravaRix.App/bin/Debug/net48/ this resolves to the repository root, where
        // the default export file and folders are expected.
        var baseDirectory = Path.GetFullPath(Path.Combine(
            AppContext.BaseDirectory,
            "..", "..", "..", ".."));
        // The default file and folder names are fixed and placed directly under the base directory
        // computed above.
        var importFile = Path.Combine(baseDirectory, "PELTENIX-Export.txt");
        var databaseFolder = Path.Combine(baseDirectory, "Peltenix");
        var sandboxRoot = Path.Combine(baseDirectory, "TestRuns");

        return new ImporterAppSettings(importFile, databaseFolder, sandboxRoot);
    }

    private void SaveSettings()
    {
        // During LoadSettings the text assignments must not save a half-filled set of paths.
        if (_isLoadingSettings)
        {
            return;
        }

        _settingsStore.Save(new ImporterAppSettings(
            _importFileTextBox.Text,
            _databaseFolderTextBox.Text,
            _sandboxRootTextBox.Text));
    }

    private void BrowseImportFile(object? sender, EventArgs args)
    {
        // Presetting FileName from the box opens the dialog on the current path. The filter lists
        // .txt files first and all files second.
        using var dialog = new OpenFileDialog
        {
            Filter = "PELTENIX Import (*.txt)|*.txt|Alle Dateien (*.*)|*.*",
            FileName = _importFileTextBox.Text
        };

        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            _importFileTextBox.Text = dialog.FileName;
        }
    }

    private void BrowseDatabaseFolder(object? sender, EventArgs args)
    {
        using var dialog = new FolderBrowserDialog
        {
            SelectedPath = _databaseFolderTextBox.Text
        };

        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            _databaseFolderTextBox.Text = dialog.SelectedPath;
            // Only this browse refreshes the environment, because the status depends solely on the
            // database folder.
            RefreshEnvironment();
        }
    }

    private void BrowseSandboxFolder(object? sender, EventArgs args)
    {
        using var dialog = new FolderBrowserDialog
        {
            SelectedPath = _sandboxRootTextBox.Text
        };

        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            _sandboxRootTextBox.Text = dialog.SelectedPath;
        }
    }

    /// <summary>
    /// There are four outcomes, checked in a fixed order: missing folder, then no exclusive lock
    /// ("Import blockiert"), then a running process ("Hinweis"), otherwise "Bereit". A missing lock
    /// wins even when the process also runs. For example, processRunning=true with
    /// exclusiveLock=false shows the red blocked badge, not the amber hint.
    /// </summary>
    private void RefreshEnvironment()
    {
        if (!Directory.Exists(_databaseFolderTextBox.Text))
        {
            ApplyEnvironmentStatus(
                "Ordner fehlt",
                "Der PELTENIX-Datenbankordner wurde nicht gefunden.",
                Color.FromArgb(254, 242, 242),
                Color.FromArgb(185, 28, 28),
                Color.FromArgb(127, 29, 29),
                Color.FromArgb(255, 241, 242));
            // The early return skips the probe and the log line, so a missing folder changes only
            // the badge and leaves no log entry.
            return;
        }

        var status = PeltenixEnvironmentProbe.Check(_databaseFolderTextBox.Text);
        if (!status.DatabaseExclusiveLockAvailable)
        {
            ApplyEnvironmentStatus(
                "Import blockiert",
                status.WarningMessage,
                Color.FromArgb(254, 242, 242),
                Color.FromArgb(185, 28, 28),
                Color.FromArgb(127, 29, 29),
                Color.FromArgb(255, 241, 242));
        }
        else if (status.PeltenixProcessRunning)
        {
            ApplyEnvironmentStatus(
                "Hinweis",
                status.WarningMessage,
                Color.FromArgb(255, 251, 235),
                Color.FromArgb(180, 83, 9),
                Color.FromArgb(146, 64, 14),
                Color.FromArgb(255, 247, 237));
        }
        else
        {
            ApplyEnvironmentStatus(
                "Bereit",
                status.WarningMessage,
                Color.FromArgb(240, 253, 244),
                Color.FromArgb(22, 163, 74),
                Color.FromArgb(21, 128, 61),
                Color.FromArgb(240, 253, 244));
        }

        // The bools print in .NET's capitalized form, for example "Umgebungsprüfung:
        // processRunning=False, exclusiveLock=True".
        Log($"Umgebungsprüfung: processRunning={status.PeltenixProcessRunning}, exclusiveLock={status.DatabaseExclusiveLockAvailable}");
    }

    /// <summary>
    /// Colors the outer card, the inner surface, the badge background and the message text; the
    /// badge text is always white.
    /// </summary>
    private void ApplyEnvironmentStatus(
        string badgeText,
        string message,
        Color panelColor,
        Color badgeBackColor,
        Color messageForeColor,
        Color innerSurfaceColor)
    {
        _environmentCard.BackColor = panelColor;
        // Index 0 is the content panel because BuildEnvironmentPanel adds it first. The count and
        // type check leave the colors alone if no panel is there.
        if (_environmentCard.Controls.Count > 0 && _environmentCard.Controls[0] is Panel innerPanel)
        {
            innerPanel.BackColor = innerSurfaceColor;
        }

        _environmentBadgeLabel.Text = badgeText;
        _environmentBadgeLabel.BackColor = badgeBackColor;
        _environmentBadgeLabel.ForeColor = Color.White;
        _environmentMessageLabel.Text = message;
        _environmentMessageLabel.ForeColor = messageForeColor;
    }

    private async Task RunImportAsync(bool importInSandbox)
    {
        try
        {
            // Missing inputs throw here, so they reach the catch block and appear as an error box
            // before the run buttons are ever disabled.
            ValidateInputs();

            // Only a direct import rechecks exclusive access, right before starting, because the
            // badge may show an older state. The test run skips this check and goes straight to
            // the sandbox service.
            if (!importInSandbox)
            {
                var status = PeltenixEnvironmentProbe.Check(_databaseFolderTextBox.Text);
                if (!status.DatabaseExclusiveLockAvailable)
                {
                    MessageBox.Show(this, status.WarningMessage, "Warnung", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    Log("Import abgebrochen, weil kein exklusiver Zugriff auf die Datenbank möglich ist.");
                    return;
                }
            }

            // Set only after validation and the lock check; the finally block resets them on every
            // path, including the early returns. With the buttons disabled no second run starts
            // against the same folders.
            UseWaitCursor = true;
            Array.ForEach(_runButtons, x => x.Enabled = false);
            // The paths are read here on the UI thread, not by the work below.
            var importFilePath = _importFileTextBox.Text;
            var databaseFolderPath = _databaseFolderTextBox.Text;
            var sandboxRootPath = _sandboxRootTextBox.Text;

            if (importInSandbox)
            {
                // Task.Run moves the run off the UI thread. After the await, execution continues
                // on the UI thread through the form's synchronization context, so Log and
                // WriteResult may touch the text box.
                var sandboxRun = await Task.Run(() => _sandboxService.Run(
                    importFilePath,
                    databaseFolderPath,
                    sandboxRootPath));

                Log($"Testlauf erfolgreich: {sandboxRun.SandboxPath}");
                Log("Hinweis: Der Testlauf schreibt nur in die Kopie der Testumgebung. In der originalen PELTENIX-Datenbank ist danach noch nichts sichtbar.");
                WriteResult(sandboxRun.ImportResult);
                // The return keeps a test run from falling through into the direct import below.
                return;
            }

            var result = await Task.Run(() => _importService.Import(new ImportRequest(
                importFilePath,
                databaseFolderPath)));

            Log("Import in Zielordner erfolgreich.");
            WriteResult(result);
        }
        catch (Exception ex)
        {
            // The log gets the full exception text including the stack trace, while the message
            // box shows only the short Message.
            Log($"FEHLER: {ex}");
            MessageBox.Show(this, ex.Message, "Importfehler", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            UseWaitCursor = false;
            Array.ForEach(_runButtons, x => x.Enabled = true);
        }
    }

    /// <summary>
    /// Checks run in order: import file, database folder, then test environment root.
    /// CreateDirectory also runs for a direct import, does nothing when the folder already exists,
    /// and throws on an unusable path; like the checks above, that exception ends in
    /// RunImportAsync's catch block.
    /// </summary>
    private void ValidateInputs()
    {
        if (!File.Exists(_importFileTextBox.Text))
        {
            throw new FileNotFoundException("Importdatei nicht gefunden.", _importFileTextBox.Text);
        }

        if (!Directory.Exists(_databaseFolderTextBox.Text))
        {
            throw new DirectoryNotFoundException("PELTENIX-Datenbankordner nicht gefunden.");
        }

        Directory.CreateDirectory(_sandboxRootTextBox.Text);
    }

    /// <summary>
    /// Writes the result in a fixed order: the carrier value, then per-area inserted and updated
    /// counts, then all seven verification counts on one line, then the sample lists.
    /// </summary>
    private void WriteResult(ImportResult result)
    {
        Log($"TRÄGER={result.Traeger}");
        Log($"Fälle: neu={result.Statistics.CasesInserted}, aktualisiert={result.Statistics.CasesUpdated}");
        Log($"Beratungsstellen: neu={result.Statistics.AdvisoryOfficesInserted}, aktualisiert={result.Statistics.AdvisoryOfficesUpdated}");
        Log($"Berater: neu={result.Statistics.AdvisorsInserted}, aktualisiert={result.Statistics.AdvisorsUpdated}");
        Log($"Berater-Zusatzdaten: neu={result.Statistics.AdvisorExtrasInserted}, aktualisiert={result.Statistics.AdvisorExtrasUpdated}");
        // Bookings have only an appended count, with no updated figure.
        Log($"Buchungen: angehängt={result.Statistics.BookingsAppended}");
        Log($"Klienten: neu={result.Statistics.ClientsInserted}, aktualisiert={result.Statistics.ClientsUpdated}");
        // Short documentation rows are reported as deleted and inserted: the replaced count
        // appears under "gelöscht".
        Log($"Kurzdoku: gelöscht={result.Statistics.ShortDocumentationRowsReplaced}, eingefügt={result.Statistics.ShortDocumentationRowsInserted}");
        Log($"Prüfung: FALL={result.Verification.CaseCount}, BERSTELL={result.Verification.AdvisoryOfficeCount}, BERATER={result.Verification.AdvisorCount}, BERATERZ={result.Verification.AdvisorExtraCount}, BUCHUNG={result.Verification.BookingCount}, KLIENT={result.Verification.ClientCount}, DOKUDAT={result.Verification.ShortDocumentationCount}");
        WriteSamples("Beispiele Fälle", result.Details.CaseSamples);
        WriteSamples("Beispiele Beratungsstellen", result.Details.AdvisoryOfficeSamples);
        WriteSamples("Beispiele Berater", result.Details.AdvisorSamples);
        WriteSamples("Beispiele Berater-Zusatzdaten", result.Details.AdvisorExtraSamples);
        WriteSamples("Beispiele Buchungen", result.Details.BookingSamples);
        WriteSamples("Beispiele Klienten", result.Details.ClientSamples);
        WriteSamples("Beispiele Kurzdoku", result.Details.ShortDocumentationSamples);
    }

    private void WriteSamples(string caption, IReadOnlyList<string> samples)
    {
        // An empty list writes nothing, not even its caption. Otherwise each sample gets its own
        // indented line, such as "  - " followed by the sample text.
        if (samples.Count == 0)
        {
            return;
        }

        Log($"{caption}:");
        foreach (var sample in samples)
        {
            Log($"  - {sample}");
        }
    }

    private void Log(string message)
    {
        // Each line is prefixed with local 24-hour time and ends with Environment.NewLine, for
        // example "[14:05:09] Import in Zielordner erfolgreich.". AppendText adds it after all
        // earlier lines.
        _logTextBox.AppendText($"[{DateTime.Now:HH:mm:ss}] {message}{Environment.NewLine}");
    }
}
