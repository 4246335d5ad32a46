/*
 * Runs the main window of a WPF app that keeps an ordered list of files to print, lets the user
 * pick a printer and requires it to be locked before printing, and persists the print options to
 * settings after each change. File paths from the open dialogs, drag and drop, or another launch
 * all pass through AddPaths, which expands them, skips duplicates of queued jobs and appends them
 * to _jobs. Every change to that collection renumbers the jobs and redraws the window through
 * UpdateUi. StartPrinting hands PrintRunner delegates that pull the first waiting job and read the
 * current options, and it subscribes to the runner's job events for the footer counters. A
 * five-second timer polls the printer's state, allowing one query at a time with an eight-second
 * limit.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ObviTra.Core;
using Microsoft.Win32;
using Button = System.Windows.Controls.Button;
using DataFormats = System.Windows.DataFormats;
using MessageBox = System.Windows.MessageBox;
using ModifierKeys = System.Windows.Input.ModifierKeys;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using OpenFolderDialog = Microsoft.Win32.OpenFolderDialog;

namespace ObviTra.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Routed commands bound in the constructor to adding files, starting a print run and toggling
    /// the lock.
    /// </summary>
    public static readonly RoutedCommand AddCommand = new();
    public static readonly RoutedCommand PrintCommand = new();
    public static readonly RoutedCommand LockCommand = new();

    /// <summary>
    /// The print list; its order is the print order, because each run takes the first waiting job.
    /// </summary>
    private readonly ObservableCollection<PrintJob> _jobs = new();
    /// <summary>
    /// Loaded once when the window is built; every later change is written back through Save.
    /// </summary>
    private readonly AppSettings _settings = AppSettings.Load(AppSettings.DefaultPath);
    private readonly PrintRunner _runner = new(new WindowsPrintBackend());
    private readonly DispatcherTimer _statusTimer = new() { Interval = TimeSpan.FromSeconds(5) };
    /// <summary>
    /// Cancelled only when the window closes, and passed to every run as its abort token.
    /// </summary>
    private readonly CancellationTokenSource _abort = new();
    /// <summary>
    /// Per-run token that exists only while StartPrinting is running; cancelling it asks the runner
    /// to stop after the current file.
    /// </summary>
    private CancellationTokenSource? _stop;
    /// <summary>
    /// Set by OnJobStarting and cleared when the run ends; UpdateUi uses it for the footer title
    /// and progress total.
    /// </summary>
    private PrintJob? _current;
    /// <summary>
    /// While true, selection changes caused by refilling the picker are not saved as the user's
    /// printer choice.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Counts for the current run only; reset in StartPrinting and raised in OnJobFinished.
    /// </summary>
    private int _runDone, _runFailed;
    private bool _statusBusy;       // one status query at a time
    private bool _optionsReady;     // ignore option events fired during startup
    /// <summary>
    /// Last printer state received, kept so ShowState can draw it again.
    /// </summary>
    private PrinterState? _state;

    public MainWindow()
    {
        InitializeComponent();
        List.ItemsSource = _jobs;
        // Renumber runs before UpdateUi so the numbers shown match positions after an add, remove
        // or move.
        _jobs.CollectionChanged += (_, _) => { Renumber(); UpdateUi(); };

        // The selected values set below and read in OnOptionChanged are the enum members, not the
        // labels.
        SidesBox.ItemsSource = new[]
        {
            new Choice<Sides>("Printer default", Sides.PrinterDefault),
            new Choice<Sides>("1-sided", Sides.OneSided),
            new Choice<Sides>("2-sided (long edge)", Sides.TwoSidedLongEdge),
            new Choice<Sides>("2-sided (short edge)", Sides.TwoSidedShortEdge),
        };
        ColorBox.ItemsSource = new[]
        {
            new Choice<ColorMode>("Printer default", ColorMode.PrinterDefault),
            new Choice<ColorMode>("Colour", ColorMode.Color),
            new Choice<ColorMode>("Black & white", ColorMode.BlackAndWhite),
        };

        // Restoring saved options raises change events; _optionsReady is still false, so
        // OnOptionChanged ignores them and nothing is re-saved.
        SidesBox.SelectedValue = _settings.Sides;
        ColorBox.SelectedValue = _settings.Color;
        CopiesBox.Text = _settings.Copies.ToString();
        FitCheck.IsChecked = _settings.FitToPage;
        AutoCheck.IsChecked = _settings.AutoPrint;
        SendToCheck.IsChecked = _settings.SendToMenu;
        _optionsReady = true;

        // Keyboard commands.
        CommandBindings.Add(new CommandBinding(AddCommand, (_, _) => OnAddFiles(this, new RoutedEventArgs())));
        // StartPrinting does its own checks, so this command does nothing unless the printer is
        // locked, no run is active and a file is waiting.
        CommandBindings.Add(new CommandBinding(PrintCommand, (_, _) => StartPrinting()));
        CommandBindings.Add(new CommandBinding(LockCommand, (_, _) => OnLockClick(this, new RoutedEventArgs())));

        // The task is discarded; RefreshStatusAsync catches its own exceptions and returns at once
        // if a query is already in flight.
        _statusTimer.Tick += (_, _) => _ = RefreshStatusAsync();
        Loaded += async (_, _) =>
        {
            // Send-to menu setup and engine setup run on the thread pool and are not awaited; an
            // engine failure is only logged.
            _ = Task.Run(() => SendTo.Apply(_settings.SendToMenu));
            _ = Task.Run(() => { try { WindowsPrintBackend.EnsureEngine(); } catch (Exception ex) { App.Log(ex); } });
            // Polling starts only after the first load has filled the picker.
            await LoadPrintersAsync();
            _statusTimer.Start();
        };
        UpdateUi();
    }

    /// <summary>
    /// A lock counts only when a printer name is also saved, so a lock flag with no saved printer
    /// reads as unlocked.
    /// </summary>
    private bool Locked => _settings.Locked && !string.IsNullOrEmpty(_settings.Printer);
    /// <summary>
    /// When locked, the saved name is used even if that printer is missing from the picker.
    /// </summary>
    private string? SelectedPrinter => Locked ? _settings.Printer : PrinterBox.SelectedItem as string;

    // --- Printers --------------------------------------------------------

    private async Task LoadPrintersAsync()
    {
        // Guards OnPrinterChanged while ItemsSource and the selection are replaced below.
        _loading = true;
        StatusText.Text = "Looking for printers…";

        // Both values are read on one worker thread; any failure leaves an empty list and no
        // default.
        List<string> printers;
        string? def;
        try
        {
            (printers, def) = await Task.Run(() => (Printers.List(), Printers.Default()));
        }
        catch (Exception ex)
        {
            App.Log(ex);
            printers = new List<string>();
            def = null;
        }

        // A locked printer must stay selectable even if it is offline right now.
        if (Locked && !printers.Contains(_settings.Printer!, StringComparer.OrdinalIgnoreCase))
            printers.Insert(0, _settings.Printer!);

        PrinterBox.ItemsSource = printers;
        // The saved printer is preferred over the system default and matched ignoring case, with
        // the first entry as fallback. For example, a saved name "office" selects "Office"; an
        // empty list selects nothing.
        var want = _settings.Printer ?? def;
        PrinterBox.SelectedItem = printers.FirstOrDefault(p => string.Equals(p, want, StringComparison.OrdinalIgnoreCase))
                                  ?? printers.FirstOrDefault();
        // Cleared before the status refresh so later picker changes by the user are saved.
        _loading = false;

        // With no printers there is no selection, and RefreshStatusAsync returns early, so the
        // message is shown here directly.
        if (printers.Count == 0)
        {
            _state = new PrinterState(false, false, "No printers found. Add one in Windows Settings > Printers & scanners.");
            ShowState();
        }

        UpdateUi();
        await RefreshStatusAsync();
    }

    private async void OnRefreshPrinters(object sender, RoutedEventArgs e) => await LoadPrintersAsync();

    private async void OnPrinterChanged(object sender, SelectionChangedEventArgs e)
    {
        // While locked the picker is hidden and the saved printer stays in charge.
        if (_loading || Locked) return;
        _settings.Printer = PrinterBox.SelectedItem as string;
        Save();
        UpdateUi();
        await RefreshStatusAsync();
    }

    /// <summary>Lock or unlock the active printer. Locking binds every print to it.</summary>
    private void OnLockClick(object sender, RoutedEventArgs e)
    {
        // The lock cannot change during a run, because StartPrinting captured the printer name
        // when it began.
        if (_runner.IsRunning) return;

        if (Locked)
        {
            // Unlocking keeps the saved printer name, so LoadPrintersAsync selects it again next
            // time.
            _settings.Locked = false;
        }
        else
        {
            if (PrinterBox.SelectedItem is not string chosen)
            {
                MessageBox.Show(this, "Choose a printer first.", "ObviTra", MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            _settings.Printer = chosen;
            _settings.Locked = true;
        }

        Save();
        UpdateUi();
        _ = RefreshStatusAsync();

        // Locked with auto-print on: whatever is already listed prints now.
        if (Locked && _settings.AutoPrint)
            StartPrinting();
    }

    private async Task RefreshStatusAsync()
    {
        // Captured before awaiting so the result can be matched to the printer it was asked about.
        var printer = SelectedPrinter;
        // Overlapping requests are dropped, not queued; the next timer tick asks again.
        if (printer is null || _statusBusy) return;

        _statusBusy = true;
        try
        {
            // The query races an eight-second delay. On timeout the state reads found but not
            // ready, and the query task is left running. Result does not block here because check
            // has already completed.
            var check = Task.Run(() => Printers.State(printer));
            var state = await Task.WhenAny(check, Task.Delay(TimeSpan.FromSeconds(8))) == check
                ? check.Result
                : new PrinterState(true, false, "Not answering");

            // Ignore results for a printer we have since switched away from.
            if (printer == SelectedPrinter)
            {
                _state = state;
                ShowState();
            }
        }
        catch (Exception ex) { App.Log(ex); }
        finally { _statusBusy = false; }
    }

    private void ShowState()
    {
        // Nothing is drawn until a first state exists.
        if (_state is null) return;
        StatusText.Text = _state.Text;
        // Ready gives the success brush, found but not ready the warning brush, and not found the
        // danger brush. For example, the timeout state (true, false) shows warning and the
        // no-printers state (false, false) shows danger.
        StatusDot.Fill = Theme(_state.Ready ? "RaldadexSuccess" : _state.Found ? "RaldadexWarning" : "RaldadexDanger");
    }

    // --- Adding files ----------------------------------------------------

    private void OnAddFiles(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Choose files to print",
            Multiselect = true,
            Filter = "Printable files|*.pdf;*.xps;*.oxps;*.jpg;*.jpeg;*.png;*.gif;*.bmp;*.tif;*.tiff;*.webp;*.txt;*.csv;*.log;*.doc;*.docx;*.rtf;*.odt;*.xls;*.xlsx;*.ods;*.ppt;*.pptx;*.odp;*.epub;*.htm;*.html|PDF files|*.pdf|Images|*.jpg;*.jpeg;*.png;*.gif;*.bmp;*.tif;*.tiff;*.webp|Office files|*.doc;*.docx;*.rtf;*.xls;*.xlsx;*.ppt;*.pptx|All files|*.*",
        };
        // ShowDialog returns a nullable bool; only an explicit true adds files.
        if (dialog.ShowDialog(this) == true) AddPaths(dialog.FileNames);
    }

    private void OnAddFolder(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = "Add every printable file in a folder", Multiselect = true };
        // Selected folders go through the same AddPaths path as single files.
        if (dialog.ShowDialog(this) == true)
            AddPaths(dialog.FolderNames);
    }

    /// <summary>
    /// Clicking the empty-list placeholder opens the same file picker.
    /// </summary>
    private void OnEmptyClick(object sender, MouseButtonEventArgs e) => OnAddFiles(sender, e);

    /// <summary>Files dragged onto the ObviTra icon while it is already open.</summary>
    public void ReceiveFromOtherLaunch(string[] paths)
    {
        // Restored before Activate so the window comes forward when minimised.
        if (WindowState == WindowState.Minimized)
            WindowState = WindowState.Normal;
        Activate();
        AddPaths(paths);
    }

    public void AddPaths(IEnumerable<string> paths)
    {
        // Expand produces the files to add from the given paths; if it yields none, nothing
        // changes.
        var files = FileCollector.Expand(paths);
        if (files.Count == 0) return;

        // Duplicates are checked only against Waiting or Printing jobs, ignoring case, so a
        // printed or failed file can be queued again. The same set also drops repeats within this
        // batch, because Add returns false for a path already present.
        var existing = new HashSet<string>(_jobs.Where(j => j.Status is JobStatus.Waiting or JobStatus.Printing)
            .Select(j => j.FullPath), StringComparer.OrdinalIgnoreCase);
        var added = 0;
        foreach (var file in files)
        {
            if (!existing.Add(file)) continue;
            _jobs.Add(new PrintJob(file));
            added++;
        }

        // Auto-start happens only when something new was added and the printer is locked with
        // auto-print on.
        if (added > 0 && Locked && _settings.AutoPrint)
            StartPrinting();
    }

    // --- Drag and drop ---------------------------------------------------

    private void OnDragEnter(object sender, System.Windows.DragEventArgs e)
    {
        // Only file drops show the overlay.
        if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
        DropText.Text = Locked && _settings.AutoPrint
            ? "Drop to print on " + _settings.Printer
            : "Drop to add to the print list";
        DropOverlay.Visibility = Visibility.Visible;
    }

    private void OnDragOver(object sender, System.Windows.DragEventArgs e)
    {
        // Marked handled so the Copy or None effect set here is what the drag shows.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop)
            ? System.Windows.DragDropEffects.Copy : System.Windows.DragDropEffects.None;
        e.Handled = true;
    }

    private void OnDragLeave(object sender, System.Windows.DragEventArgs e)
    {
        // DragLeave fires for every child element too; only hide when really outside.
        var pos = e.GetPosition(this);
        // Position is relative to the window; on or past any edge counts as outside. For example,
        // X = -3 hides the overlay, while X = 5 inside a child element keeps it.
        if (pos.X <= 0 || pos.Y <= 0 || pos.X >= ActualWidth || pos.Y >= ActualHeight)
            DropOverlay.Visibility = Visibility.Collapsed;
    }

    private void OnDrop(object sender, System.Windows.DragEventArgs e)
    {
        DropOverlay.Visibility = Visibility.Collapsed;
        // Any other data shape is ignored.
        if (e.Data.GetData(DataFormats.FileDrop) is string[] paths)
            AddPaths(paths);
    }

    // --- List actions ----------------------------------------------------

    private List<PrintJob> Selected => List.SelectedItems.Cast<PrintJob>().ToList();

    private void OnRemove(object sender, RoutedEventArgs e)
    {
        // A job that is currently printing stays in the list.
        foreach (var job in Selected.Where(j => j.Status != JobStatus.Printing))
            _jobs.Remove(job);
    }

    private void OnRetryFailed(object sender, RoutedEventArgs e)
    {
        // Jobs whose Method is ShellApp are left as they are.
        foreach (var job in _jobs.Where(j => j.Status == JobStatus.Failed && j.Method != PrintMethod.ShellApp))
        {
            job.Status = JobStatus.Waiting;
            // Clearing the message drops the failure text shown for the job.
            job.Message = null;
        }
        UpdateUi();
    }

    private void OnPrintAgain(object sender, RoutedEventArgs e)
    {
        // Like Retry failed, but for the selection and for any status except Printing, so finished
        // jobs can be queued again.
        foreach (var job in Selected.Where(j => j.Status != JobStatus.Printing && j.Method != PrintMethod.ShellApp))
        {
            job.Status = JobStatus.Waiting;
            job.Message = null;
        }
        UpdateUi();
    }

    private void OnClearDone(object sender, RoutedEventArgs e)
    {
        // Copied with ToList before removing, so the collection is not changed while it is being
        // enumerated.
        foreach (var job in _jobs.Where(j => j.IsDone).ToList()) _jobs.Remove(job);
    }

    private void OnClearAll(object sender, RoutedEventArgs e)
    {
        // The job currently printing is kept; everything else goes.
        foreach (var job in _jobs.Where(j => j.Status != JobStatus.Printing).ToList()) _jobs.Remove(job);
    }

    private void OnMoveUp(object sender, RoutedEventArgs e) => Move(-1);
    private void OnMoveDown(object sender, RoutedEventArgs e) => Move(1);

    private void Move(int step)
    {
        if (List.SelectedItem is not PrintJob job) return;
        var index = _jobs.IndexOf(job);
        // Clamped to the list bounds: index 0 with step -1 stays at 0, so no move happens.
        var target = Math.Clamp(index + step, 0, _jobs.Count - 1);
        if (index != target) _jobs.Move(index, target);
        // Reselecting keeps repeated Alt+Up or Alt+Down acting on the same job.
        List.SelectedItem = job;
    }

    private void OnListKeyDown(object sender, KeyEventArgs e)
    {
        // Delete reuses OnRemove, since KeyEventArgs is a RoutedEventArgs.
        if (e.Key == Key.Delete)
        {
            OnRemove(sender, e);
            e.Handled = true;
        }
        else if (e.Key == Key.Up && Keyboard.Modifiers == ModifierKeys.Alt)
        {
            Move(-1);
            e.Handled = true;
        }
        else if (e.Key == Key.Down && Keyboard.Modifiers == ModifierKeys.Alt)
        {
            Move(1);
            e.Handled = true;
        }
    }

    private void OnListDoubleClick(object sender, MouseButtonEventArgs e) => OnOpenFile(sender, e);

    private void OnOpenFile(object sender, RoutedEventArgs e)
    {
        // A missing file is silently ignored, and a failure to start an associated app is
        // swallowed.
        if (List.SelectedItem is not PrintJob job || !File.Exists(job.FullPath)) return;
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(job.FullPath) { UseShellExecute = true }); }
        catch (System.ComponentModel.Win32Exception) { }
    }

    private void OnShowInFolder(object sender, RoutedEventArgs e)
    {
        if (List.SelectedItem is not PrintJob job) return;
        // The /select switch opens Explorer with the file highlighted.
        System.Diagnostics.Process.Start("explorer.exe", $"/select,\"{job.FullPath}\"");
    }

    private void OnListSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Give the Name column whatever the other columns leave.
        const double otherColumns = 228;
        const double scrollbar = 36;
        // For example, with a list 800 wide and a status column of 120, the name column gets 800 -
        // (228 + 120 + 36) = 416; it never goes below 220.
        var remaining = List.ActualWidth - (otherColumns + StatusColumn.Width + scrollbar);
        NameColumn.Width = Math.Max(220, remaining);
    }

    private void Renumber()
    {
        // Numbers are 1-based and follow list order.
        for (int i = 0; i < _jobs.Count; i++) _jobs[i].Number = i + 1;
    }

    // --- Copies / options ------------------------------------------------

    private void OnCopiesDown(object sender, RoutedEventArgs e) => SetCopies(_settings.Copies - 1);
    private void OnCopiesUp(object sender, RoutedEventArgs e) => SetCopies(_settings.Copies + 1);

    private void OnCopiesTyped(object sender, RoutedEventArgs e)
    {
        // Empty, non-numeric or overflowing text falls back to the current value before clamping.
        if (!int.TryParse(CopiesBox.Text, out var value)) value = _settings.Copies;
        SetCopies(value);
    }

    private void OnCopiesInput(object sender, TextCompositionEventArgs e)
        => e.Handled = !e.Text.All(char.IsAsciiDigit);

    private void SetCopies(int copies)
    {
        // Kept within 1 to 99: 0 becomes 1 and 150 becomes 99. The box is rewritten with the
        // clamped value.
        _settings.Copies = Math.Clamp(copies, 1, 99);
        CopiesBox.Text = _settings.Copies.ToString();
        Save();
    }

    private void OnOptionChanged(object sender, RoutedEventArgs e)
    {
        // Skips events raised while the constructor restores saved options.
        if (!_optionsReady) return;
        if (SidesBox.SelectedValue is Sides sides) _settings.Sides = sides;
        if (ColorBox.SelectedValue is ColorMode color) _settings.Color = color;
        _settings.FitToPage = FitCheck.IsChecked == true;
        // The old value is kept to detect a switch from off to on.
        var wasAuto = _settings.AutoPrint;
        _settings.AutoPrint = AutoCheck.IsChecked == true;
        Save();
        UpdateUi();

        // Switching auto-print on while locked should not wait for the next file.
        if (!wasAuto && _settings.AutoPrint && Locked) StartPrinting();
    }

    private void OnSendToChanged(object sender, RoutedEventArgs e)
    {
        _settings.SendToMenu = SendToCheck.IsChecked == true;
        Save();
        // Copied to a local so the background task applies the value chosen at this moment.
        var enabled = _settings.SendToMenu;
        _ = Task.Run(() => SendTo.Apply(enabled));
    }

    private void Save()
    {
        // Only file and access errors are logged and swallowed; other exceptions propagate to the
        // caller.
        try { _settings.Save(AppSettings.DefaultPath); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { App.Log(ex); }
    }

    // --- Print / Stop ----------------------------------------------------

    private void OnPrint(object sender, RoutedEventArgs e) => StartPrinting();

    private void OnStop(object sender, RoutedEventArgs e)
    {
        // Only asks the runner to stop after the current file; when no run is active, _stop is
        // null and nothing is cancelled.
        _stop?.Cancel();
        StopButton.IsEnabled = false;
        FooterDetail.Text = "Stopping after this file…";
    }

    private async void StartPrinting()
    {
        // One run at a time, only while locked, and only if something is waiting.
        if (_runner.IsRunning || !Locked || !_jobs.Any(j => j.IsWaiting)) return;

        var printer = _settings.Printer!;
        _stop = new CancellationTokenSource();
        _runDone = _runFailed = 0;
        // Subscribed per run and removed in finally, so handlers never stack up across runs.
        _runner.JobStarting += OnJobStarting;
        _runner.JobFinished += OnJobFinished;

        RunSummary? summary = null;
        try
        {
            UpdateUi();
            // Passed as delegates, so whenever the runner calls them it sees jobs added or
            // reordered and options changed after the run began.
            summary = await _runner.RunAsync(
                nextJob: () => _jobs.FirstOrDefault(j => j.IsWaiting),
                printer: printer,
                options: () => _settings.ToOptions(),
                stopAfterCurrent: _stop.Token,
                abort: _abort.Token);
        }
        catch (Exception ex)
        {
            // On failure the summary stays null, so the footer shows the idle text instead of a
            // run result.
            App.Log(ex);
            MessageBox.Show(this, ex.Message, "ObviTra", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            _runner.JobStarting -= OnJobStarting;
            _runner.JobFinished -= OnJobFinished;
            _current = null;
            _stop.Dispose();
            _stop = null;
        }

        // Drawn after cleanup so the footer shows the finished summary.
        UpdateUi(summary);
        _ = RefreshStatusAsync();
    }

    private void OnJobStarting(PrintJob job)
    {
        _current = job;
        // Keeps the job being printed visible in the list.
        List.ScrollIntoView(job);
        UpdateUi();
    }

    private void OnJobFinished(PrintJob job)
    {
        // Any finished status other than Failed counts as done.
        if (job.Status == JobStatus.Failed) _runFailed++;
        else _runDone++;
        // The footer counts and progress are redrawn after each finished job.
        UpdateUi();
    }

    // --- UI --------------------------------------------------------------

    private void UpdateUi(RunSummary? finished = null)
    {
        // Skipped until the window has been initialised and its named controls exist.
        if (!IsInitialized) return;

        var running = _runner.IsRunning;
        var waiting = _jobs.Count(j => j.IsWaiting);
        var done = _jobs.Count(j => j.IsDone);
        var failed = _jobs.Count(j => j.Status == JobStatus.Failed);

        // The two states of the printer picker never show at once.
        PrinterBox.Visibility = Locked ? Visibility.Collapsed : Visibility.Visible;
        LockedName.Visibility = Locked ? Visibility.Visible : Visibility.Collapsed;
        // Cleared when no printer is saved.
        LockedName.Text = _settings.Printer ?? "";

        // Step 1 of the guide switches role depending on the state.
        PrinterEyebrow.Text = Locked ? "LOCKED PRINTER · every file prints here" : "1 · CHOOSE A PRINTER, THEN LOCK IT";
        PrinterCard.BorderBrush = Theme(Locked ? "RaldadexFilament" : "RaldadexBorder");
        PrinterBadge.Background = Theme(Locked ? "RaldadexFilamentSoft" : "RaldadexCobaltSoft");
        PrinterBadgeGlyph.Text = Locked ? "\uE72E" : "\uE749";     // lock / printer
        PrinterBadgeGlyph.Foreground = Theme(Locked ? "RaldadexFilament" : "RaldadexAccent");

        LockGlyph.Text = Locked ? "\uE785" : "\uE72E";             // unlock / lock
        LockLabel.Text = Locked ? "Unlock" : "Lock printer";
        LockButton.ToolTip = Locked ? "Unlock to choose a different printer (Ctrl+L)" : "Lock this printer so every file prints on it (Ctrl+L)";
        // The accent style marks Lock as the next step; once locked, the button falls back to the
        // plain button style.
        LockButton.Style = Locked ? (Style)FindResource(typeof(Button)) : (Style)FindResource("AccentButtonStyle");
        // Disabled during a run, and while unlocked until a printer is selected.
        LockButton.IsEnabled = !running && (Locked || PrinterBox.SelectedItem is string);
        RefreshPrinters.IsEnabled = !Locked;

        EmptyState.Visibility = _jobs.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        RetryButton.IsEnabled = failed > 0;
        ClearDoneButton.IsEnabled = done > 0;
        ClearAllButton.IsEnabled = _jobs.Count > 0;
        // For example, 5 files with 2 waiting and 3 printed gives "5 files · 2 waiting · 3
        // printed"; zero counts are left out.
        Summary.Text = _jobs.Count == 0
            ? ""
            : string.Join(" · ", new[]
            {
                $"{_jobs.Count} file{(_jobs.Count == 1 ? "" : "s")}",
                waiting > 0 ? $"{waiting} waiting" : null,
                done > 0 ? $"{done} printed" : null,
                failed > 0 ? $"{failed} failed" : null,
            }.Where(s => s != null));

        StopButton.Visibility = running ? Visibility.Visible : Visibility.Collapsed;
        // Re-enabled only if no stop was requested, since OnStop disables it.
        if (running && _stop is { IsCancellationRequested: false }) StopButton.IsEnabled = true;
        PrintButton.IsEnabled = !running && Locked && waiting > 0;
        PrintLabel.Text = waiting <= 0 ? "Print" : $"Print {waiting} file{(waiting == 1 ? "" : "s")}";
        Progress.Visibility = running ? Visibility.Visible : Visibility.Collapsed;

        if (running)
        {
            // With 2 done, 1 failed, 3 waiting and the current job printing, total is 7 and number
            // is 4, giving "Printing 4 of 7". Min keeps number from passing total when the current
            // job is not yet counted.
            var total = _runDone + _runFailed + waiting + (_current?.Status == JobStatus.Printing ? 1 : 0);
            var number = _runDone + _runFailed + 1;
            FooterTitle.Text = _current is null
                ? "Printing…"
                : $"Printing {Math.Min(number, total)} of {total} · {_current.Name}";
            // After a stop request, the "Stopping after this file…" text is left in place.
            if (_stop is { IsCancellationRequested: false })
                FooterDetail.Text = $"On {_settings.Printer}" + (_runFailed > 0 ? $" · {_runFailed} failed so far" : "");
            // Progress is the share of this run's jobs already finished, from 0 up to 1.
            Progress.Value = total == 0 ? 0 : (double)(_runDone + _runFailed) / total;
        }
        else if (finished is { Total: > 0 } last)
        {
            // A stopped run counts the files still waiting in its total. For example, 3 sent of a
            // 3-job run with 4 still waiting reads "Stopped · 3 of 7 done".
            FooterTitle.Text = last.Stopped
                ? $"Stopped · {last.Printed + last.Sent} of {last.Total + waiting} done"
                : $"Done · {last.Printed + last.Sent} of {last.Total} file{(last.Total == 1 ? "" : "s")} printed";
            FooterDetail.Text = last.Failed > 0
                ? $"{last.Failed} failed — hover a failed file to see why, then use Retry failed."
                : $"Sent to {_settings.Printer}.";
        }
        else if (!Locked)
        {
            FooterTitle.Text = "Lock a printer to start printing";
            FooterDetail.Text = "Choose the printer above and press Lock printer. Everything you print goes to that printer until you unlock it.";
        }
        else if (waiting == 0)
        {
            // Locked and idle with nothing waiting: the detail line depends on whether auto-print
            // is on.
            FooterTitle.Text = $"Locked to {_settings.Printer}";
            FooterDetail.Text = _settings.AutoPrint ? "Add or drop files and they print straight away." : "Add files, then press Print.";
        }
        else
        {
            FooterTitle.Text = $"Ready to print {waiting} file{(waiting == 1 ? "" : "s")}";
            // Copies come from ToOptions, the same source the runner reads at print time.
            var options = _settings.ToOptions();
            FooterDetail.Text = $"On {_settings.Printer} · {options.Copies} cop{(options.Copies == 1 ? "y" : "ies")} each";
        }
    }

    /// <summary>
    /// The key must exist in the application resources and hold a Brush, or the cast fails.
    /// </summary>
    private static Brush Theme(string key) => (Brush)Application.Current.Resources[key];

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // The prompt appears only during a run; answering No keeps the window open.
        if (_runner.IsRunning &&
            MessageBox.Show(this, "Files are still printing. Close ObviTra and stop?",
                "ObviTra", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            e.Cancel = true;
            return;
        }
        // Cancels any active run through its abort token and stops status polling before the
        // window closes.
        _abort.Cancel();
        _statusTimer.Stop();
        base.OnClosing(e);
    }
}
