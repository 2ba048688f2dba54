/*
 * Runs a three-page removal flow in one window: pick a choice, confirm what will happen, then run
 * and watch the progress. The fields chosen, backupDir and backupFile carry state between pages.
 * ShowConfirm and ShowRun both read chosen without a null check, so a choice must be set first.
 * The run page copies an embedded PowerShell script to a temp file and starts it with switches
 * built from the choice. It turns each stdout line of the form KIND|text into a coloured log row
 * and maps the exit code to a final status. Command-line flags can open the window straight on a
 * later page, run in dry-run mode, or render the window to a PNG and quit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TalvaLor;

internal class UninstallWindow : Window
{
    /// <summary>
    /// Set once from --dry. It adds "(dry run)" to the title, relabels the confirm button, shows an
    /// amber notice and passes -DryRun to the script.
    /// </summary>
    private readonly bool dry;
    private readonly Grid root;
    /// <summary>
    /// Null until a card is clicked or the --demo or --select flag sets it. ShowChoose resets it to
    /// null every time that page is built.
    /// </summary>
    private Choice chosen;
    /// <summary>
    /// Starts as a folder under the user's Documents folder. The confirm page overwrites it with
    /// the trimmed text box value only when the run button is clicked, and ShowRun passes it after
    /// -BackupTo.
    /// </summary>
    private string backupDir;
    /// <summary>
    /// Set on the worker thread when the script reports a BACKUP| line, or by demo mode. Finish
    /// shows the "Open backup folder" button only when this is non-null. ShowRun resets it to null
    /// at the start of every run.
    /// </summary>
    private string backupFile;

    /// <summary>
    /// Parses a hex colour with a new BrushConverter on each call. ShowChoose also calls it for
    /// per-card colours every time the page is built.
    /// </summary>
    private static Brush B(string hex) => (Brush)new BrushConverter().ConvertFromString(hex);

    private static readonly Brush Bg     = B("#16191C");
    private static readonly Brush Panel  = B("#23272B");
    private static readonly Brush Panel2 = B("#2D3339");
    private static readonly Brush Line   = B("#3C454D");
    private static readonly Brush Text   = B("#E1E7EB");
    private static readonly Brush Muted  = B("#A9B4BC");
    private static readonly Brush Teal   = B("#0F6B73");
    private static readonly Brush Cyan   = B("#19D3F3");
    private static readonly Brush Green  = B("#3FB950");
    private static readonly Brush Red    = B("#F85149");
    private static readonly Brush Amber  = B("#D29922");

    /// <summary>
    /// The array order is what --select 1-5 indexes and what ShowChoose places under its two
    /// section headings. The pages read each entry's Server, Console, Streamer, Backup, DeleteData
    /// and Danger flags.
    /// </summary>
    private static readonly Choice[] Choices =
    {
        new Choice(1, "🗑", "Uninstall everything - no backup",
                   "Server, console and streamer, and delete all their data: accounts, computers, certificate, settings. Cannot be undone.",
                   true, true, true, false, true, true),
        new Choice(2, "💾", "Uninstall everything - with backup",
                   "Server, console and streamer. A backup file of all their data is saved first; nothing is removed if the backup fails.",
                   true, true, true, true, true, false),
        new Choice(3, "🖥", "Uninstall the server",
                   "Removes the server program, its start-up task, firewall rules and shortcuts. The server's data (accounts, certificate) is kept.",
                   true, false, false, false, false, false),
        new Choice(4, "🎧", "Uninstall the console",
                   "Closes the console and removes its saved settings (server address, favourites). The program itself is portable.",
                   false, true, false, false, false, false),
        new Choice(5, "📺", "Uninstall the streamer",
                   "Removes the streamer from this PC: service, program, settings and its device key. The PC stays in the dashboard until deleted there.",
                   false, false, true, false, false, false),
    };

    public UninstallWindow(string[] args)
    {
        this.root = new Grid { Background = Bg };
        backupDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                                 "SYLAVIA Support Backups");
        // Takes the argument right after --preview. It is null when the flag is absent or is the
        // last argument, e.g. {"--preview","a.png"} gives "a.png".
        string preview = args.SkipWhile(a => a != "--preview").Skip(1).FirstOrDefault();

        this.dry = args.Contains("--dry");
        Title = "SYLAVIA Support Uninstaller" + (dry ? " (dry run)" : "");
        Width = 860; Height = 780; MinHeight = 640;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = Bg;
        FontFamily = new FontFamily("Segoe UI");
        Foreground = Text;
        Content = root;
        UseLayoutRounding = true;

        // Window icon = the app logo (shown in the title bar / taskbar).
        try { Icon = Logo(); } catch { }

        // --demo opens straight on the run page with sample lines;
        // --select <1-5> opens the confirmation page for that choice.
        string select = args.SkipWhile(a => a != "--select").Skip(1).FirstOrDefault();
        // --demo wins over --select and uses Choices[1], so the sample log includes a backup step.
        // For example --select 3 picks Choices[2]. A missing, non-numeric or out-of-range value
        // falls back to the choose page.
        if (args.Contains("--demo")) { chosen = Choices[1]; ShowRun(true); }
        else if (int.TryParse(select, out int i) && i >= 1 && i <= Choices.Length)
        { chosen = Choices[i - 1]; ShowConfirm(); }
        else ShowChoose();

        // --preview <path-to-png>: render the finished window to the PNG and quit.
        if (preview != null)
        {
            // The handler is async so it can wait before capturing. It runs after the first page,
            // whichever one it is, has been drawn.
            ContentRendered += async (_, _) =>
            {
                await Task.Delay(700);       // let the logo finish loading
                root.UpdateLayout();
                // The bitmap size comes from the grid's layout size at 96 DPI, so the PNG has one
                // pixel per device-independent unit whatever the screen scaling.
                var rtb = new RenderTargetBitmap((int)root.ActualWidth, (int)root.ActualHeight,
                                                 96, 96, PixelFormats.Pbgra32);
                rtb.Render(root);
                var enc = new PngBitmapEncoder();
                enc.Frames.Add(BitmapFrame.Create(rtb));
                // File.Create overwrites an existing file at that path.
                using (var fs = File.Create(preview)) enc.Save(fs);
                Application.Current.Shutdown();
            };
        }
    }

    // ------------------------------------------------------------------
    #region Pages
    // brand mark: the logo as a WPF image
    private static BitmapImage Logo()
    {
        // Builds a new image from the embedded resource each time it is called. OnLoad makes
        // EndInit read the whole stream, and Freeze lets the finished bitmap be shared across
        // threads.
        var bi = new BitmapImage();
        bi.BeginInit();
        bi.CacheOption = BitmapCacheOption.OnLoad;
        bi.StreamSource = typeof(UninstallWindow).Assembly.GetManifestResourceStream("app-logo.png");
        bi.EndInit();
        bi.Freeze();
        return bi;
    }

    /// <summary>
    /// Shared text factory: it uses the Text brush and normal weight unless given others, always
    /// wraps, and uses top only as a top margin.
    /// </summary>
    private static TextBlock T(string s, double size = 13, Brush fg = null, FontWeight? w = null, double top = 0)
        => new TextBlock { Text = s, FontSize = size, Foreground = fg ?? Text,
                           FontWeight = w ?? FontWeights.Normal, TextWrapping = TextWrapping.Wrap,
                           Margin = new Thickness(0, top, 0, 0) };

    /// <summary>
    /// Every button gets a fresh copy of the rounded template, so the Background set here is what
    /// the template's Border draws.
    /// </summary>
    private Button Btn(string text, Brush bg, Brush fg = null, double width = 150)
    {
        return new Button
        {
            Content = text, Width = width, Height = 40, FontSize = 14, FontWeight = FontWeights.SemiBold,
            Foreground = fg ?? Brushes.White, Background = bg, BorderThickness = new Thickness(0),
            Cursor = Cursors.Hand, Template = BtnTemplate(),
        };
    }

    /// <summary>
    /// The Border binds its Background to the templated button, which lets callers recolour
    /// buttons. Triggers dim a disabled button to 0.35 opacity and a hovered one to 0.88.
    /// </summary>
    private static ControlTemplate BtnTemplate()
    {
        var t = new ControlTemplate(typeof(Button));
        var bd = new FrameworkElementFactory(typeof(Border));
        bd.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
        bd.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        bd.Name = "bd";
        var cp = new FrameworkElementFactory(typeof(ContentPresenter));
        cp.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        cp.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        bd.AppendChild(cp);
        t.VisualTree = bd;
        var tr = new Trigger { Property = IsEnabledProperty, Value = false };
        tr.Setters.Add(new Setter(OpacityProperty, 0.35)); t.Triggers.Add(tr);
        var hv = new Trigger { Property = IsMouseOverProperty, Value = true };
        hv.Setters.Add(new Setter(OpacityProperty, 0.88)); t.Triggers.Add(hv);
        return t;
    }

    /// <summary>
    /// Two columns: the logo sits in the auto-width column, and the titles and the tag share the
    /// star column. The tag is aligned top-right there, so it sits over the right end of the title
    /// area.
    /// </summary>
    private Border Header(string title, string sub)
    {
        var g = new Grid();
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.ColumnDefinitions.Add(new ColumnDefinition());
        var logo = new Image { Source = Logo(), Width = 56, Height = 56, Margin = new Thickness(0, 0, 16, 0) };
        RenderOptions.SetBitmapScalingMode(logo, BitmapScalingMode.HighQuality);
        g.Children.Add(logo);

        var titles = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(titles, 1);
        titles.Children.Add(T(title, 24, Brushes.White, FontWeights.SemiBold));
        titles.Children.Add(T(sub, 13, Muted, null, 2));
        g.Children.Add(titles);

        var tag = new Border { Background = Panel2, CornerRadius = new CornerRadius(12),
                               Padding = new Thickness(10, 3, 10, 3), HorizontalAlignment = HorizontalAlignment.Right,
                               VerticalAlignment = VerticalAlignment.Top };
        tag.Child = T("TECHNICIANS ONLY", 10.5, Cyan, FontWeights.SemiBold);
        Grid.SetColumn(tag, 1); g.Children.Add(tag);

        return new Border { Padding = new Thickness(30, 24, 30, 18), Child = g,
                            BorderBrush = Line, BorderThickness = new Thickness(0, 0, 0, 1),
                            Background = Panel };
    }

    /// <summary>
    /// Each page fully replaces the previous one. Children and rows are cleared, then rebuilt as an
    /// auto header, a stretching body and an auto footer.
    /// </summary>
    private void Page(UIElement header, UIElement body, UIElement footer)
    {
        root.Children.Clear();
        root.RowDefinitions.Clear();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition());
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid.SetRow(header, 0); Grid.SetRow(body, 1); Grid.SetRow(footer, 2);
        root.Children.Add(header); root.Children.Add(body); root.Children.Add(footer);
    }

    /// <summary>
    /// Items tagged "left" dock left and the rest dock right. LastChildFill is false, so the last
    /// item is not stretched. Right-docked items stack inward from the edge in order, so
    /// Footer(again, close, open) puts Close at the far right and the backup button to its left.
    /// </summary>
    private Border Footer(params UIElement[] items)
    {
        var dock = new DockPanel { LastChildFill = false };
        foreach (var x in items)
            DockPanel.SetDock(x, x is FrameworkElement f && f.Tag as string == "left" ? Dock.Left : Dock.Right);
        foreach (var x in items) dock.Children.Add(x);
        return new Border { Padding = new Thickness(30, 14, 30, 16), Background = Panel,
                            BorderBrush = Line, BorderThickness = new Thickness(0, 1, 0, 0),
                            Child = dock };
    }

    // ------------------------------------------------------------------
    private static bool Has(Choice c, string part)
        => part == "server" ? c.Server : part == "console" ? c.Console : c.Streamer;

    /// <summary>
    /// A part counts as found when either of two fixed folders exists. The console also counts when
    /// a process of that name is running. The check runs when the choose page is built, so the
    /// badges show the state at that moment.
    /// </summary>
    private static bool Found(string part)
        => part == "server"  ? Directory.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "RalriTra", "Server"))
                             || Directory.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CKServer"))
         : part == "console" ? Directory.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CKSupport"))
                                || Process.GetProcessesByName("CKConsole").Length > 0
                             : Directory.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "RalriTra", "Streamer"))
                               || Directory.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CKSupport"));

    /// <summary>
    /// Builds one clickable card per choice. Selection lives in the chosen field, and the local
    /// Refresh keeps the card borders and the Continue button in step with it.
    /// </summary>
    private void ShowChoose()
    {
        var sp = new StackPanel { Margin = new Thickness(30, 18, 30, 8) };
        var cards = new List<(Choice c, Border b)>();
        var next = Btn("Continue", Teal, null, 150);

        // Only the first section heading gets no top margin; later ones get 14.
        void Section(string t) => sp.Children.Add(T(t, 11, Muted, FontWeights.SemiBold, sp.Children.Count == 0 ? 0 : 14));
        void Card(Choice c)
        {
            var g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(58) });
            g.ColumnDefinitions.Add(new ColumnDefinition());
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var badge = new Border { Width = 42, Height = 42, CornerRadius = new CornerRadius(10),
                                     Background = c.Danger ? B("#3A2223") : Panel2,
                                     VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Left };
            badge.Child = new TextBlock { Text = c.Icon, FontFamily = new FontFamily("Segoe UI Emoji"), FontSize = 20,
                                          Foreground = c.Danger ? Red : Cyan,
                                          HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            g.Children.Add(badge);

            var texts = new StackPanel { Margin = new Thickness(0, 0, 12, 0) };
            Grid.SetColumn(texts, 1);
            texts.Children.Add(T(c.Title, 15, Brushes.White, FontWeights.SemiBold));
            texts.Children.Add(T(c.Sub, 12, Muted, null, 3));
            g.Children.Add(texts);

            var parts = new StackPanel { Orientation = System.Windows.Controls.Orientation.Vertical, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(parts, 2);
            // Only the parts the choice includes get a badge, each coloured green when Found
            // reports it present.
            foreach (string part in new[] { "server", "console", "streamer" })
            {
                if (!Has(c, part)) continue;
                bool found = Found(part);
                parts.Children.Add(new Border
                {
                    Margin = new Thickness(0, 1, 0, 1), Padding = new Thickness(8, 1, 8, 1),
                    CornerRadius = new CornerRadius(9),
                    Background = found ? B("#173B26") : Panel2,
                    Child = T((found ? "● " : "○ ") + char.ToUpper(part[0]) + part.Substring(1) + (found ? " found" : " not found"),
                              10.5, found ? Green : Muted)
                });
            }
            g.Children.Add(parts);

            var card = new Border { Background = Panel, BorderBrush = Line, BorderThickness = new Thickness(1.5),
                                    CornerRadius = new CornerRadius(12), Padding = new Thickness(16, 13, 16, 13),
                                    Margin = new Thickness(0, 4, 0, 4), Child = g, Cursor = Cursors.Hand };
            cards.Add((c, card));
            // Clicking selects the card and recolours every card. The hover handlers change only
            // unselected cards, so a selected card keeps its red or cyan border.
            card.MouseLeftButtonUp += (_, __) => { chosen = c; Refresh(); };
            card.MouseEnter += (_, __) => { if (chosen != c) card.BorderBrush = Muted; };
            card.MouseLeave += (_, __) => { if (chosen != c) card.BorderBrush = Line; };
            sp.Children.Add(card);
        }

        Section("REMOVE EVERYTHING FROM THIS PC");
        Card(Choices[0]); Card(Choices[1]);
        Section("REMOVE ONE PART");
        Card(Choices[2]); Card(Choices[3]); Card(Choices[4]);

        // Reset on every visit, including after Back from the confirm page, so Continue stays
        // disabled until a card is clicked again.
        chosen = null;
        next.IsEnabled = false;
        void Refresh()
        {
            foreach (var (c, b) in cards)
            {
                bool on = chosen == c;
                // The selected card's border is red for a Danger choice and cyan otherwise.
                b.BorderBrush = on ? (c.Danger ? Red : Cyan) : Line;
                b.Background = on ? Panel2 : Panel;
            }
            next.IsEnabled = chosen != null;
        }
        next.Click += (_, __) => ShowConfirm();
        var quit = Btn("Quit", Panel2, Text, 110);
        quit.Tag = "left";
        quit.Click += (_, __) => Close();

        Page(Header("SYLAVIA Support Uninstaller", "Removes RalriTra remote support software from this PC. Pick what to remove."),
             new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = sp },
             Footer(quit, next));
    }

    /// <summary>
    /// Lists the steps in the order the run performs them, then adds a backup folder picker or a
    /// must-tick warning depending on the choice, and gates the run button on them.
    /// </summary>
    private void ShowConfirm()
    {
        Choice c = chosen;
        var sp = new StackPanel { Margin = new Thickness(30, 22, 30, 10) };
        sp.Children.Add(T(c.Title, 20, Brushes.White, FontWeights.SemiBold));
        sp.Children.Add(T("Please check this is what you want. This is what will happen, in order:", 13, Muted, null, 6));

        var list = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
        void Do(string s, Brush dot = null)
        {
            var row = new Grid { Margin = new Thickness(0, 3, 0, 3) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(22) });
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.Children.Add(T("●", 9, dot ?? Cyan, null, 4));
            var t = T(s, 13.5); Grid.SetColumn(t, 1); row.Children.Add(t);
            list.Children.Add(row);
        }
        Do("The CK programs you picked are stopped, so nothing restarts while they are removed.");
        if (c.Backup) Do("A backup file is made of their data. If the backup cannot be made, NOTHING is removed.", Green);
        if (c.Server) Do(c.DeleteData ? "Server removed: program, start-up task, firewall rules, shortcuts, and ALL its data (accounts, computers, certificate)."
                                      : "Server removed: program, start-up task, firewall rules, shortcuts. Its data stays on this PC.",
                         c.DeleteData ? Red : Cyan);
        if (c.Streamer) Do("Streamer removed: Windows service, program, settings and this PC's device key. The Ctrl+Alt+Del setting is put back as it was.");
        if (c.Console)  Do("Console closed and its saved settings (server address, favourites) removed. You delete the portable program folder yourself.");
        sp.Children.Add(list);

        CheckBox ack = null; TextBox dir = null;
        // The button is red unless the choice is console-only and not Danger.
        var go = Btn(dry ? "Run (dry)" : "Uninstall", c.Danger || c.Streamer || c.Server ? Red : Teal, null, 150);

        if (c.Backup)
        {
            sp.Children.Add(T("Save the backup file in this folder:", 13, Muted, FontWeights.SemiBold, 20));
            var row = new Grid { Margin = new Thickness(0, 6, 0, 0) };
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            dir = new TextBox { Text = backupDir, FontSize = 13.5, Padding = new Thickness(10, 8, 10, 8),
                                Background = Panel, Foreground = Text, BorderBrush = Line, CaretBrush = Text };
            var browse = Btn("Browse...", Panel2, Text, 110); browse.Height = 36;
            browse.Margin = new Thickness(10, 0, 0, 0);
            Grid.SetColumn(browse, 1);
            browse.Click += (_, __) =>
            {
                var dlg = new Microsoft.Win32.OpenFolderDialog
                {
                    Title = "Where should the backup go?",
                    InitialDirectory = Directory.Exists(dir.Text) ? dir.Text : null,
                };
                if (dlg.ShowDialog(this) == true) dir.Text = dlg.FolderName;
            };
            // Refresh is a local function declared further down; C# allows calling it before its
            // declaration.
            dir.TextChanged += (_, __) => Refresh();
            row.Children.Add(dir); row.Children.Add(browse);
            sp.Children.Add(row);
            sp.Children.Add(T("The file holds password hashes, device secrets and the server's private key: keep it somewhere private.",
                              12, Amber, null, 6));
        }

        // Shown only when data is deleted without a backup. While this checkbox exists, the run
        // button stays disabled until it is ticked.
        if (!c.Backup && c.DeleteData)
        {
            var box = new Border { Margin = new Thickness(0, 20, 0, 0), Padding = new Thickness(16, 12, 16, 12),
                                   CornerRadius = new CornerRadius(10), Background = B("#3A2223"),
                                   BorderBrush = Red, BorderThickness = new Thickness(1) };
            ack = new CheckBox
            {
                Content = T("I understand that the server's accounts, computers and certificate are deleted for good, with no backup.",
                            13.5, Text),
                Foreground = Text, VerticalContentAlignment = VerticalAlignment.Center,
            };
            ack.Checked += (_, __) => Refresh();
            ack.Unchecked += (_, __) => Refresh();
            box.Child = ack;
            sp.Children.Add(box);
        }

        if (dry) sp.Children.Add(T("DRY RUN: nothing will really be stopped or removed.", 12.5, Amber, FontWeights.SemiBold, 16));

        void Refresh()
        {
            // Each gate applies only when its control exists. The folder text must be longer than
            // two characters after trimming, so "C:\" passes but "C:" does not. Whether the folder
            // exists is not checked.
            go.IsEnabled = (ack == null || ack.IsChecked == true) && (dir == null || dir.Text.Trim().Length > 2);
        }
        Refresh();

        go.Click += (_, __) =>
        {
            // The edited folder is kept only when the run starts; going Back drops the edit.
            if (dir != null) backupDir = dir.Text.Trim();
            ShowRun(false);
        };
        var back = Btn("Back", Panel2, Text, 110); back.Tag = "left";
        back.Click += (_, __) => ShowChoose();

        Page(Header("SYLAVIA Support Uninstaller", "Check before you continue"),
             new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = sp },
             Footer(back, go));
    }

    /// <summary>
    /// Builds the log page, then either plays fixed demo lines or runs the script on a background
    /// task. All UI changes from that task go through Dispatcher.Invoke.
    /// </summary>
    private void ShowRun(bool demo)
    {
        Choice c = chosen;
        backupFile = null;
        var log = new StackPanel();
        var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = log };
        var status = T("Working... please do not close this window.", 14, Text, FontWeights.SemiBold);
        var bar = new ProgressBar { IsIndeterminate = true, Height = 6, Margin = new Thickness(0, 8, 0, 0), Foreground = Cyan, Background = Panel2, BorderThickness = new Thickness(0) };

        var top = new StackPanel { Margin = new Thickness(30, 20, 30, 0) };
        top.Children.Add(status); top.Children.Add(bar);

        var logBox = new Border { Margin = new Thickness(30, 14, 30, 14), Padding = new Thickness(14),
                                  CornerRadius = new CornerRadius(10), Background = Panel,
                                  BorderBrush = Line, BorderThickness = new Thickness(1), Child = scroll };
        var g = new Grid();
        g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        g.RowDefinitions.Add(new RowDefinition());
        Grid.SetRow(logBox, 1);
        g.Children.Add(top); g.Children.Add(logBox);

        // Stays disabled until Finish, and the Closing handler below uses this to keep the window
        // open while work is in progress.
        var close = Btn("Close", Panel2, Text, 120); close.IsEnabled = false;
        close.Click += (_, __) => Close();

        var open = Btn("Open backup folder", Teal, null, 190);
        open.Visibility = Visibility.Collapsed;
        open.Margin = new Thickness(0, 0, 10, 0);
        open.Click += (_, __) =>
        {
            try
            {
                // Explorer's /select opens the folder with the file highlighted. Without a known
                // file it opens the backup folder, and start errors are ignored.
                if (backupFile != null && File.Exists(backupFile))
                    Process.Start("explorer.exe", "/select,\"" + backupFile + "\"");
                else Process.Start("explorer.exe", backupDir);
            }
            catch { }
        };

        var again = Btn("Remove something else", Panel2, Text, 210);
        again.Tag = "left";
        again.Visibility = Visibility.Collapsed;
        again.Click += (_, __) => ShowChoose();

        Page(Header("SYLAVIA Support Uninstaller", c.Title), g, Footer(again, close, open));

        // Added on every run. It cancels any close, including the title bar X, while this run's
        // Close button is still disabled.
        Closing += (_, e) => { if (!close.IsEnabled) e.Cancel = true; };

        // Maps the kind to an icon and colour, with unknown kinds getting a muted bullet. STEP
        // rows get extra top space and bold text, INFO text is muted, and the log scrolls to the
        // newest row.
        void LogLine(string kind, string text)
        {
            (string icon, Brush color) = kind switch
            {
                "STEP" => ("▶", Cyan), "OK" => ("✔", Green), "WARN" => ("⚠", Amber), "ERR" => ("✖", Red), _ => ("•", Muted),
            };
            var row = new Grid { Margin = new Thickness(0, kind == "STEP" ? 10 : 2, 0, 2) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) });
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.Children.Add(T(icon, 12, color, null, 2));
            var t = T(text, 13, kind == "INFO" ? Muted : Text, kind == "STEP" ? FontWeights.SemiBold : FontWeights.Normal);
            Grid.SetColumn(t, 1); row.Children.Add(t);
            log.Children.Add(row);
            scroll.ScrollToBottom();
        }

        // Exit codes 0, 1 and 2 each have their own message. Anything else, including the starting
        // value 3 kept when the process could not start, shows the generic failure.
        void Finish(int code)
        {
            bar.IsIndeterminate = false; bar.Value = 100;
            close.IsEnabled = true; again.Visibility = Visibility.Visible;
            (status.Text, status.Foreground, bar.Foreground) = code switch
            {
                0 => ("Finished. Everything you picked has been removed.", Green, Green),
                1 => ("Finished, but some items could not be removed. See the yellow lines.", Amber, Amber),
                2 => ("Stopped. The backup failed, so nothing was removed.", Red, Red),
                _ => ("Something went wrong. See the lines above.", Red, Red),
            };
            if (backupFile != null) open.Visibility = Visibility.Visible;
        }

        // Plays fixed sample lines without starting any process. Setting backupFile makes Finish
        // show the backup button as in a real run.
        if (demo)
        {
            LogLine("STEP", "Stopping the programs");
            LogLine("OK", "Server stopped"); LogLine("OK", "Streamer stopped"); LogLine("OK", "Console closed");
            LogLine("STEP", "Making the backup");
            LogLine("INFO", @"Copied C:\ProgramData\CKServer"); LogLine("INFO", @"Copied C:\ProgramData\CKSupport");
            backupFile = Path.Combine(backupDir, "SYLAVIA-Support-backup-demo.zip");
            LogLine("OK", "Backup saved: " + backupFile + " (14 files, 0.3 MB)");
            LogLine("STEP", "Removing the server");
            LogLine("OK", "Start-up task, firewall rules and shortcuts removed");
            LogLine("OK", "Removed the server program");
            LogLine("OK", "Removed the server's data (accounts, computers, certificate)");
            LogLine("STEP", "Removing the streamer from this PC");
            LogLine("OK", "Service, watchdog, start-up entry and Apps & features entry removed");
            LogLine("OK", "Removed the streamer program");
            LogLine("STEP", "Removing the console");
            LogLine("OK", "Removed the console settings (server address and favourites)");
            LogLine("OK", "All done.");
            Finish(0);
            return;
        }

        // extract the PowerShell worker and run it
        string script = Path.Combine(Path.GetTempPath(), "sylavia-uninstall-" + Guid.NewGuid().ToString("N") + ".ps1");
        using (var rs = typeof(UninstallWindow).Assembly.GetManifestResourceStream("uninstall.ps1"))
        using (var sr = new StreamReader(rs))
            File.WriteAllText(script, sr.ReadToEnd(), new UTF8Encoding(true));

        // Output redirection requires UseShellExecute to be false, and CreateNoWindow hides the
        // console.
        var psi = new ProcessStartInfo("powershell.exe")
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
        };
        // ArgumentList quotes each entry separately, so a backup folder containing spaces reaches
        // the script as one argument.
        foreach (var a in new[] { "-NoProfile", "-ExecutionPolicy", "Bypass", "-File", script })
            psi.ArgumentList.Add(a);
        if (c.Server)     psi.ArgumentList.Add("-Server");
        if (c.Console)    psi.ArgumentList.Add("-Console");
        if (c.Streamer)   psi.ArgumentList.Add("-Streamer");
        if (c.DeleteData) psi.ArgumentList.Add("-DeleteServerData");
        if (c.Backup)    { psi.ArgumentList.Add("-BackupTo"); psi.ArgumentList.Add(backupDir); }
        if (dry)          psi.ArgumentList.Add("-DryRun");

        LogLine("INFO", "Started" + (dry ? " (dry run)" : "") + " on " + Environment.MachineName);

        // Runs off the UI thread so reading the script's output does not freeze the window.
        Task.Run(() =>
        {
            int code = 3;
            try
            {
                using var proc = Process.Start(psi);
                // Non-blank stderr lines are read asynchronously and shown as warnings.
                proc.ErrorDataReceived += (_, e) =>
                {
                    if (string.IsNullOrWhiteSpace(e.Data)) return;
                    Dispatcher.Invoke(() => LogLine("WARN", e.Data));
                };
                proc.BeginErrorReadLine();
                string l;
                while ((l = proc.StandardOutput.ReadLine()) != null)
                {
                    // Splits at the first pipe: "OK|Server stopped" gives kind OK and text "Server
                    // stopped". No pipe, or a leading pipe, makes the whole line INFO.
                    int pipe = l.IndexOf('|');
                    string kind = pipe > 0 ? l.Substring(0, pipe) : "INFO";
                    string txt  = pipe > 0 ? l.Substring(pipe + 1) : l;
                    // "INFO|BACKUP|C:\b.zip" records "C:\b.zip" as the backup file (seven
                    // characters of "BACKUP|" removed) and is not shown. A bare "BACKUP|..." line
                    // gets kind BACKUP and is shown as a muted row instead.
                    if (kind == "INFO" && txt.StartsWith("BACKUP|"))
                    { backupFile = txt.Substring(7); continue; }
                    // Invoke waits for the UI thread, so rows appear in the order the script wrote
                    // them.
                    Dispatcher.Invoke(() => LogLine(kind, txt));
                }
                // Stdout has already reached end-of-stream here. The parameterless WaitForExit
                // also waits for the asynchronous stderr reader to drain.
                proc.WaitForExit();
                code = proc.ExitCode;
            }
            catch (Exception ex)
            { Dispatcher.Invoke(() => LogLine("ERR", "Could not run the removal: " + ex.Message)); }
            // The temp script is deleted whether or not the run succeeded, and a failed delete is
            // ignored.
            try { File.Delete(script); } catch { }
            // Finish runs on the UI thread after the process ends or fails to start, which unlocks
            // closing.
            Dispatcher.Invoke(() => Finish(code));
        });
    }
    #endregion
}
