/*
 * Runs a WPF restore wizard in which the user picks a backup archive, chooses whole-server or
 * single-database scope, settles any AIS connection conflicts, reviews a plan and then executes
 * it. A single RestoreRequest lives for the whole wizard and collects the chosen database id and
 * the conflict resolutions. Each Next press hands that request to the RestoreService: it opens the
 * archive, or it rebuilds the plan, and the plan result decides whether the wizard shows the
 * conflicts step or the recap. Every step change goes through goTo, which re-announces all
 * step-dependent properties and re-queries command availability. Start runs the plan on a task,
 * and its continuation reports the outcome back on the UI thread through the captured
 * synchronization context.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;

namespace eltarix.Gui
{
    /// <summary>
    /// Modeluje kroky pruvodce.
    /// </summary>
    public enum WizardStep
    {
        /// <summary>
        /// Declaration order matches the screen order, but back() and next() move between steps
        /// with explicit cases and never rely on the numeric values.
        /// </summary>
        Archive,
        Scope,
        Conflicts,
        Plan,
        Progress
    }

    public class RestoreWizardViewModel : ViewModelBase
    {
        /// <summary>
        /// Built from the same TraceSource as the wizard, so that service trace output can reach
        /// the window through the listener added in attachLog.
        /// </summary>
        private readonly RestoreService service;
        private readonly TraceSource trace;

        private string archiveInfo;

        /// <summary>
        /// Refilled from the opened session on each successful OpenSession call in openArchive; the
        /// Scope screen picks from it.
        /// </summary>
        private readonly ObservableCollection<ArchiveAisEntry> archiveDatabases = new ObservableCollection<ArchiveAisEntry>();

        private string archivePath;

        /// <summary>
        /// Filled only when BuildPlan reports ConflictsUnresolved. A Planned result leaves it as it
        /// was, which is why back() from Plan can still find the conflicts the user answered.
        /// </summary>
        private readonly ObservableCollection<ConflictViewModel> conflicts = new ObservableCollection<ConflictViewModel>();

        private GuiTraceListener logListener;

        private readonly ObservableCollection<string> logLines = new ObservableCollection<string>();

        /// <summary>
        /// Holds the last plan that BuildPlan returned as Planned. While it is null, start() does
        /// nothing.
        /// </summary>
        private IList<RestorePlanItem> plan;

        private readonly ObservableCollection<PlanItemViewModel> planItems = new ObservableCollection<PlanItemViewModel>();

        private string progressCaption;

        private int progressPercent;

        /// <summary>
        /// A single request object serves the whole wizard. Moving back and forth overwrites
        /// SelectedDbid, and ConflictResolutions is rewritten or cleared rather than built up
        /// again.
        /// </summary>
        private readonly RestoreRequest request = new RestoreRequest();

        private bool restoreSingleAis;

        /// <summary>
        /// Starts with the same colour finishRestore uses for success; a failure switches it to the
        /// error colour.
        /// </summary>
        private string resultBrush = "#1E6E1E";

        private string resultText;

        private bool running;

        private ArchiveAisEntry selectedArchiveDatabase;

        private WizardStep step;

        /// <summary>
        /// Becomes true only in finishRestore, after a task that finished without an exception.
        /// Closing before any restore therefore leaves ExitCode at -1.
        /// </summary>
        private bool succeeded;

        public RestoreWizardViewModel(TraceSource trace, string archivePath)
        {
            this.trace = trace;
            service = new RestoreService(trace);
            this.archivePath = archivePath;

            // The can-execute lambdas read IsRunning and step. For that reason every setter that
            // changes either of them calls CommandManager.InvalidateRequerySuggested.
            BrowseCommand = new RelayCommand(browse, () => !IsRunning);
            BackCommand = new RelayCommand(back, canGoBack);
            NextCommand = new RelayCommand(next, canGoNext);
            StartCommand = new RelayCommand(start, () => step == WizardStep.Plan && !IsRunning);
            CloseCommand = new RelayCommand(close, () => !IsRunning);
        }

        public event EventHandler CloseRequested;

        public ObservableCollection<ArchiveAisEntry> ArchiveDatabases
        {
            get { return archiveDatabases; }
        }

        public string ArchiveInfo
        {
            get { return archiveInfo; }
            private set { SetProperty(ref archiveInfo, value, "ArchiveInfo"); }
        }

        public string ArchivePath
        {
            get { return archivePath; }
            set
            {
                // On the Archive step, Next is enabled only for a non-blank path, so a changed
                // path has to re-query the commands.
                if (SetProperty(ref archivePath, value, "ArchivePath"))
                    CommandManager.InvalidateRequerySuggested();
            }
        }

        public ICommand BackCommand { get; private set; }

        public ICommand BrowseCommand { get; private set; }

        public string CloseButtonText
        {
            // Na obrazovce s prubehem a vysledkem je nazev tlacitka "Zavrit", jinak "Zrusit".
            get { return (step == WizardStep.Progress && !IsRunning) ? "Zavřít" : "Zrušit"; }
        }

        public ICommand CloseCommand { get; private set; }

        public ObservableCollection<ConflictViewModel> Conflicts
        {
            get { return conflicts; }
        }

        /// <summary>
        /// Navratovy kod procesu (0 = uspech, jinak -1).
        /// </summary>
        public int ExitCode
        {
            get { return succeeded ? 0 : -1; }
        }

        public string HeaderText
        {
            get
            {
                switch (step)
                {
                    case WizardStep.Archive:
                        return "1. Výběr archivu";
                    case WizardStep.Scope:
                        return "2. Rozsah obnovy";
                    case WizardStep.Conflicts:
                        return "3. Konflikt napojení na AIS";
                    case WizardStep.Plan:
                        return "4. Rekapitulace";
                    default:
                        // The default case covers the Progress step. Its text depends on running,
                        // which is why the IsRunning setter also raises HeaderText.
                        return IsRunning ? "5. Probíhá obnova" : "5. Výsledek obnovy";
                }
            }
        }

        public bool IsArchiveStep
        {
            get { return step == WizardStep.Archive; }
        }

        public bool IsBackVisible
        {
            // Back is hidden on the first screen and on Progress, so a running or finished restore
            // cannot be walked back through the wizard.
            get { return step != WizardStep.Archive && step != WizardStep.Progress; }
        }

        public bool IsConflictStep
        {
            get { return step == WizardStep.Conflicts; }
        }

        public bool IsNextVisible
        {
            get { return step != WizardStep.Plan && step != WizardStep.Progress; }
        }

        public bool IsNotRunning
        {
            get { return !running; }
        }

        public bool IsPlanStep
        {
            get { return step == WizardStep.Plan; }
        }

        public bool IsProgressStep
        {
            get { return step == WizardStep.Progress; }
        }

        public bool IsRunning
        {
            get { return running; }
            private set
            {
                // The properties raised here are computed from running and have no setters of
                // their own, so they must be announced whenever running changes.
                if (SetProperty(ref running, value, "IsRunning"))
                {
                    RaisePropertyChanged("IsNotRunning");
                    RaisePropertyChanged("CloseButtonText");
                    RaisePropertyChanged("HeaderText");
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        public bool IsScopeStep
        {
            get { return step == WizardStep.Scope; }
        }

        public bool IsStartVisible
        {
            get { return step == WizardStep.Plan; }
        }

        public string LogFileText
        {
            get
            {
                // Null when no log file name is set, so the view has no log line to show. The
                // property is raised by hand after the archive opens and after the restore
                // finishes.
                return string.IsNullOrWhiteSpace(RestoreLog.LogFileName)
                    ? null
                    : string.Format("Podrobný protokol: {0}", RestoreLog.LogFileName);
            }
        }

        public ObservableCollection<string> LogLines
        {
            get { return logLines; }
        }

        public ICommand NextCommand { get; private set; }

        public ObservableCollection<PlanItemViewModel> PlanItems
        {
            get { return planItems; }
        }

        public string ProgressCaption
        {
            get { return progressCaption; }
            set { SetProperty(ref progressCaption, value, "ProgressCaption"); }
        }

        public int ProgressPercent
        {
            get { return progressPercent; }
            set { SetProperty(ref progressPercent, value, "ProgressPercent"); }
        }

        // RestoreScope z logiky se v GUI vyjadruje dvema prepinaci + vyberem AIS.
        public bool RestoreSingleAis
        {
            get { return restoreSingleAis; }
            set
            {
                // The inverse property is raised as well, and Next is re-queried because
                // Scope-step navigation depends on this choice.
                if (SetProperty(ref restoreSingleAis, value, "RestoreSingleAis"))
                {
                    RaisePropertyChanged("RestoreWholeServer");
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        public bool RestoreWholeServer
        {
            get { return !restoreSingleAis; }
            // Two radio buttons bind to this pair. Setting either one flips the single backing
            // field, so the pair can never both be true.
            set { RestoreSingleAis = !value; }
        }

        public string ResultBrush
        {
            get { return resultBrush; }
            private set { SetProperty(ref resultBrush, value, "ResultBrush"); }
        }

        public string ResultText
        {
            get { return resultText; }
            private set { SetProperty(ref resultText, value, "ResultText"); }
        }

        public ArchiveAisEntry SelectedArchiveDatabase
        {
            get { return selectedArchiveDatabase; }
            set
            {
                // With single-AIS scope, Next stays disabled until a database is selected, so a
                // change of selection re-queries the commands.
                if (SetProperty(ref selectedArchiveDatabase, value, "SelectedArchiveDatabase"))
                    CommandManager.InvalidateRequerySuggested();
            }
        }

        public ICommand StartCommand { get; private set; }

        public void Detach()
        {
            // Removes the listener that attachLog added. Nulling the field makes repeat calls do
            // nothing and lets a later attachLog add a fresh listener.
            if (logListener != null)
            {
                RestoreLog.RemoveListener(trace, logListener);
                logListener = null;
            }
        }

        internal void AppendLogLine(string line)
        {
            // Blank and whitespace-only lines are dropped, and kept lines lose their trailing
            // whitespace.
            if (string.IsNullOrWhiteSpace(line))
                return;
            // V okne se drzi rozumny pocet radku; cely lidsky protokol je v souboru na disku.
            if (logLines.Count > 500)
                logLines.RemoveAt(0);
            // The oldest line is removed only once the count is over 500, so the collection
            // settles at 501 lines: at 500 nothing is removed and the add makes 501; at 501 one is
            // removed and the add makes 501 again.
            logLines.Add(line.TrimEnd());
        }

        private static void showError(string message)
        {
            MessageBox.Show(message, "Obnova CGMSERVERu", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        // ---- kroky pruvodce ----

        private bool allConflictsResolved()
        {
            // With no conflicts this returns true, so an empty conflicts list never blocks Next.
            foreach (ConflictViewModel conflict in conflicts)
            {
                if (!conflict.IsResolved)
                    return false;
            }
            return true;
        }

        private void attachLog()
        {
            // Once per wizard: the restore's trace reaches the window's log as well.
            if (logListener == null)
            {
                // Added only once per wizard, on the first successfully opened archive. Later
                // archives reuse the same listener.
                logListener = new GuiTraceListener(AppendLogLine);
                trace.Listeners.Add(logListener);
            }
        }

        private void back()
        {
            switch (step)
            {
                case WizardStep.Scope:
                    goTo(WizardStep.Archive);
                    break;
                case WizardStep.Conflicts:
                    goTo(WizardStep.Scope);
                    break;
                case WizardStep.Plan:
                    // Navrat z rekapitulace - vybrana rozhodnuti se nezapocitavaji vicekrat.
                    request.ConflictResolutions.Clear();
                    // Example: Scope gives two conflicts, the user answers them, and Next yields a
                    // plan. Back then returns to Conflicts, where the two view models still hold
                    // the user's choices; without conflicts it returns to Scope.
                    goTo(conflicts.Count > 0 ? WizardStep.Conflicts : WizardStep.Scope);
                    break;
            }
        }

        private void browse()
        {
            var dialog = new OpenFileDialog
            {
                Title = "Vyberte archiv se zálohou CGMSERVERu",
                Filter = "Záloha CGMSERVERu (*.7z)|*.7z|Všechny soubory (*.*)|*.*",
                CheckFileExists = true
            };
            // ShowDialog returns bool?, and only true means a file was chosen. Cancel keeps the
            // previous path.
            if (dialog.ShowDialog() == true)
                ArchivePath = dialog.FileName;
        }

        private void buildPlan()
        {
            // Sends the current request to the service. Planned moves to the recap,
            // ConflictsUnresolved moves to the conflict screen, and any other result shows an
            // error and stays on the current step.
            PlanResult result = service.BuildPlan(request);
            switch (result.ResultType)
            {
                case PlanResultType.Planned:
                    plan = result.Plan;
                    // The items are rebuilt from scratch so that a plan from an earlier pass does
                    // not linger in the recap.
                    planItems.Clear();
                    foreach (RestorePlanItem item in plan)
                        planItems.Add(new PlanItemViewModel(item));
                    goTo(WizardStep.Plan);
                    break;

                case PlanResultType.ConflictsUnresolved:
                    // The conflict list is replaced by the service's latest conflicts, along with
                    // their fresh view models.
                    conflicts.Clear();
                    foreach (RestoreConflict conflict in result.Conflicts)
                        conflicts.Add(new ConflictViewModel(conflict));
                    goTo(WizardStep.Conflicts);
                    break;

                default:
                    showError("Obnovu není s takto zvolenými rozhodnutími možné provést.");
                    break;
            }
        }

        private bool canGoBack()
        {
            return IsBackVisible && !IsRunning;
        }

        private bool canGoNext()
        {
            // Next is refused while a restore runs or on screens where it is hidden, which are
            // Plan and Progress.
            if (IsRunning || !IsNextVisible)
                return false;
            switch (step)
            {
                case WizardStep.Archive:
                    return !string.IsNullOrWhiteSpace(ArchivePath);
                case WizardStep.Scope:
                    // Whole-server scope needs nothing more; single-AIS scope needs a selected
                    // database.
                    return RestoreWholeServer || SelectedArchiveDatabase != null;
                case WizardStep.Conflicts:
                    return allConflictsResolved();
                default:
                    return false;
            }
        }

        private void close()
        {
            // The handler is copied to a local before the null check and the call.
            EventHandler handler = CloseRequested;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        private void collectConflictResolutions()
        {
            // The indexer is keyed by source database name, so a second Next overwrites earlier
            // answers instead of failing on duplicate keys.
            foreach (ConflictViewModel conflict in conflicts)
                request.ConflictResolutions[conflict.SourceDbName] = conflict.ToResolution();
        }

        private void finishRestore(System.Threading.Tasks.Task task)
        {
            // Runs on the UI thread. Clearing IsRunning first switches the header to the result
            // and the close button to its closing label.
            IsRunning = false;
            if (task.Exception != null)
            {
                // GetBaseException unwraps the task's AggregateException, so the user sees the
                // underlying failure's message.
                Exception cause = task.Exception.GetBaseException();
                trace.TraceInformation(cause.ToString());
                succeeded = false;
                ResultBrush = "#B00020";
                ResultText = string.Format("!!! OBNOVA NEÚSPĚŠNÁ !!!{0}{1}", Environment.NewLine, cause.Message);
                AppendLogLine(string.Format("[{0:HH:mm:ss}] !!! CHYBA: {1}", DateTime.Now, cause.Message));
                AppendLogLine("!!! OBNOVA NEÚSPĚŠNÁ !!!");
            }
            else
            {
                succeeded = true;
                // Only success forces the bar to 100; after a failure the last reported percentage
                // stays visible.
                ProgressPercent = 100;
                ResultBrush = "#1E6E1E";
                ResultText = "*** OBNOVA ÚSPĚŠNÁ ***";
                AppendLogLine("*** OBNOVA ÚSPĚŠNÁ ***");
            }
            // Clears the phase caption now that no phase is running.
            ProgressCaption = null;
            RaisePropertyChanged("LogFileText");
        }

        private void goTo(WizardStep newStep)
        {
            // No transition is checked here; the callers decide which steps are allowed.
            step = newStep;
            RaisePropertyChanged("IsArchiveStep");
            RaisePropertyChanged("IsScopeStep");
            RaisePropertyChanged("IsConflictStep");
            RaisePropertyChanged("IsPlanStep");
            RaisePropertyChanged("IsProgressStep");
            RaisePropertyChanged("IsBackVisible");
            RaisePropertyChanged("IsNextVisible");
            RaisePropertyChanged("IsStartVisible");
            RaisePropertyChanged("CloseButtonText");
            RaisePropertyChanged("HeaderText");
            CommandManager.InvalidateRequerySuggested();
        }

        private void next()
        {
            try
            {
                switch (step)
                {
                    case WizardStep.Archive:
                        openArchive();
                        break;
                    case WizardStep.Scope:
                        // A null SelectedDbid means the whole server; otherwise it is the id of
                        // the selected archive database.
                        request.SelectedDbid = RestoreWholeServer ? (Guid?)null : SelectedArchiveDatabase.Dbid;
                        // Conflicts of an earlier scope do not belong to this one.
                        conflicts.Clear();
                        buildPlan();
                        break;
                    case WizardStep.Conflicts:
                        collectConflictResolutions();
                        buildPlan();
                        break;
                }
            }
            catch (Exception e)
            {
                // Any failure in a step is traced in full, shown to the user by message only, and
                // leaves the wizard on the same step.
                trace.TraceInformation(e.ToString());
                showError(e.Message);
            }
        }

        private void openArchive()
        {
            RestoreSession session = service.OpenSession(ArchivePath);
            // The log is attached only after OpenSession succeeds. An archive that fails to open
            // adds no listener.
            attachLog();
            ArchiveInfo = session.ToString();
            archiveDatabases.Clear();
            foreach (ArchiveAisEntry entry in session.ArchiveDatabases)
                archiveDatabases.Add(entry);
            // An archive without databases stays on the Archive step. The info text and the
            // emptied list are still updated.
            if (archiveDatabases.Count == 0)
            {
                showError("Archiv neobsahuje žádnou databázi AISu, kterou by bylo možné obnovit.");
                return;
            }
            RaisePropertyChanged("LogFileText");
            goTo(WizardStep.Scope);
        }

        private void start()
        {
            if (plan == null)
                return;

            // goTo runs before IsRunning is set, so the header's final value is the running text.
            goTo(WizardStep.Progress);
            IsRunning = true;
            ResultText = null;

            var progress = new GuiRestoreProgress(this);
            // The lambda captures this local, not the field, so it runs the plan that was current
            // when Start was pressed.
            IList<RestorePlanItem> planToExecute = plan;
            System.Threading.Tasks.Task task = System.Threading.Tasks.Task.Factory.StartNew(
                () => service.Execute(planToExecute, progress));
            // The continuation runs whether the task faulted or not. Because start is called on
            // the UI thread, FromCurrentSynchronizationContext lets finishRestore update bound
            // properties and the log collection.
            task.ContinueWith(t => finishRestore(t), System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
        }
    }

    /// <summary>
    /// Base class that gives view models change notification, with an equality check in
    /// SetProperty.
    /// </summary>
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }

        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            // On an unchanged value it returns false and raises nothing, so callers can raise
            // dependent notifications only when a value actually changes.
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;
            field = value;
            // The property name comes from CallerMemberName unless it is passed explicitly, as
            // this wizard does.
            RaisePropertyChanged(propertyName);
            return true;
        }
    }
}
