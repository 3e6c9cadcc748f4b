/*
 * Backs a WPF window that lists every known plugin, checks a remote manifest for newer versions,
 * downloads the selected ones and hands them to a background installer that waits for Revit to
 * close. UpdateRow holds one plugin's display state and raises change notifications for data
 * binding. CheckAsync fetches the manifest off the UI thread, and ApplyManifest or ApplyError then
 * rewrites the rows. InstallAsync downloads and prepares each selected row one after another, then
 * passes the successful packages to Launcher. The busy and scheduled flags, together with the
 * single cts field, keep only one operation running at a time and block a second installer from
 * starting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace IxtaTix
{
    /// <summary>One display line per plugin in the updates window.</summary>
    public sealed class UpdateRow : System.ComponentModel.INotifyPropertyChanged
    {
        public PluginDef Plugin;                 // static identity (never null)
        public UpdateEntry Entry;                // remote entry, or null
        public string Title { get { return Plugin.Title; } }

        private string installed = "не установлена";
        public string Installed
        {
            get { return installed; }
            set { installed = value; Notify("Installed"); }
        }

        private string available = "—";
        public string Available
        {
            get { return available; }
            set { available = value; Notify("Available"); }
        }

        private string status = "Не проверено";
        public string Status
        {
            get { return status; }
            set { status = value; Notify("Status"); }
        }

        private System.Windows.Media.Brush statusBrush = System.Windows.Media.Brushes.Gray;
        public System.Windows.Media.Brush StatusBrush
        {
            get { return statusBrush; }
            set { statusBrush = value; Notify("StatusBrush"); }
        }

        private string notes = "";
        public string Notes
        {
            get { return notes; }
            // A null value is stored as an empty string, so NotesVisibility never sees null. Both
            // names are raised because NotesVisibility is computed from notes and has no setter of
            // its own.
            set { notes = value ?? ""; Notify("Notes"); Notify("NotesVisibility"); }
        }

        /// <summary>
        /// Collapsed for empty or whitespace-only notes, so rows without release notes use no
        /// vertical space.
        /// </summary>
        public System.Windows.Visibility NotesVisibility
        {
            get
            {
                return string.IsNullOrWhiteSpace(notes)
                    ? System.Windows.Visibility.Collapsed
                    : System.Windows.Visibility.Visible;
            }
        }

        private bool canInstall;
        public bool CanInstall
        {
            get { return canInstall; }
            // Turning CanInstall off also clears the selection. "Selected" is raised too, so a
            // checkbox bound to it unticks without anyone setting Selected.
            set { canInstall = value; if (!value) selected = false; Notify("CanInstall"); Notify("Selected"); }
        }

        private bool selected;
        public bool Selected
        {
            get { return selected; }
            // A row can be selected only while it is installable. For example, setting Selected =
            // true when canInstall is false leaves selected false, but a notification still fires
            // so the bound checkbox snaps back.
            set { selected = value && canInstall; Notify("Selected"); }
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged on the calling thread, so rows must only be changed from the UI
        /// thread, which every caller in this window is.
        /// </summary>
        private void Notify(string n)
        {
            if (PropertyChanged != null) PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(n));
        }
    }

    /// <summary>
    /// Update window.
    ///
    /// Threading rules that keep Revit stable:
    ///  • downloads and the release check run on background threads;
    ///  • every UI mutation is marshalled through the dispatcher;
    ///  • cancellation is a real CancellationToken passed to the background work,
    ///    so the window never claims “cancelled” while work keeps running.
    /// </summary>
    public partial class UpdateWindow : Window
    {
        /// <summary>
        /// Builds a solid brush from a colour string such as "#6fce6f" and freezes it. A frozen WPF
        /// brush is immutable and can be shared by every row and accessed from any thread.
        /// </summary>
        private static System.Windows.Media.Brush Frozen(string c)
        {
            var b = new System.Windows.Media.SolidColorBrush(
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(c));
            b.Freeze();
            return b;
        }
        private static readonly System.Windows.Media.Brush Muted = Frozen("#a89a82");
        private static readonly System.Windows.Media.Brush Good = Frozen("#6fce6f");
        private static readonly System.Windows.Media.Brush Warn = Frozen("#f3c553");
        private static readonly System.Windows.Media.Brush Bad = Frozen("#ff6b5a");
        private static readonly System.Windows.Media.Brush Accent = Frozen("#FC5C02");

        /// <summary>
        /// Bound as the list's ItemsSource. It is filled once in the constructor and only its items
        /// change later, so the row order always follows UpdateCore.Known.
        /// </summary>
        private readonly System.Collections.ObjectModel.ObservableCollection<UpdateRow> rows =
            new System.Collections.ObjectModel.ObservableCollection<UpdateRow>();
        /// <summary>
        /// Normalised to "" in the constructor, so detection and preparation never receive null.
        /// </summary>
        private readonly string revitYear;
        /// <summary>
        /// Token source of the running check or install, or null when idle. Closing the window
        /// cancels it.
        /// </summary>
        private System.Threading.CancellationTokenSource cts;
        /// <summary>
        /// True while a check or install is in progress. It makes CheckAsync and InstallAsync
        /// return at once if they are re-entered.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Set once an installer has been launched or found running and never cleared, so the
        /// install button stays disabled for the rest of the window's life.
        /// </summary>
        private bool scheduled;

        /// <summary>Tests replace this so no real PowerShell ever starts.</summary>
        public Func<System.Collections.Generic.IList<PreparedPackage>, string, System.Diagnostics.Process>
            Launcher = UpdateCore.StartInstaller;

        /// <summary>
        /// Root folder for downloads and the installer log. It is public so tests can point it
        /// elsewhere before calling InstallAsync.
        /// </summary>
        public string UpdatesRoot = UpdateCore.UpdatesRoot();

        /// <summary>The most recent background task: lets tests
        /// await completion instead of sleeping on a timer.</summary>
        public System.Threading.Tasks.Task LastTask = System.Threading.Tasks.Task.FromResult(0);

        /// <summary>
        /// Builds one row per known plugin, fills in installed versions, and checks straight away
        /// for an installer already waiting, before the user can press anything.
        /// </summary>
        public UpdateWindow(string revitYear)
        {
            this.revitYear = revitYear ?? "";
            InitializeComponent();
            // Sets the language to Russian, which affects culture-dependent formatting in
            // bindings.
            Language = System.Windows.Markup.XmlLanguage.GetLanguage("ru-RU");
            // Shrinks the window to fit the work area with a 20-pixel margin. The minimum size is
            // lowered to match, because WPF would otherwise enforce the larger minimum. Any
            // failure keeps the designer sizes.
            try
            {
                System.Windows.Rect wa = System.Windows.SystemParameters.WorkArea;
                Width = Math.Min(Width, wa.Width - 20);
                Height = Math.Min(Height, wa.Height - 20);
                MinWidth = Math.Min(MinWidth, Width);
                MinHeight = Math.Min(MinHeight, Height);
            }
            catch { }

            foreach (PluginDef p in UpdateCore.Known)
            {
                rows.Add(new UpdateRow { Plugin = p, StatusBrush = Muted });
            }
            list.ItemsSource = rows;

            // Only local detection runs here, so until a check runs, Available stays "—" and
            // nothing is installable.
            RefreshInstalled();
            NoteInstallerRunning();

            // Cancels the running background task when the window closes. Because the token
            // reaches the worker, the fetch or download really stops.
            Closing += delegate
            {
                try { if (cts != null) cts.Cancel(); } catch { }
            };
        }

        public System.Collections.ObjectModel.ObservableCollection<UpdateRow> Rows { get { return rows; } }

        /// <summary>
        /// Lists the assemblies loaded into the current domain and adds this window's own assembly
        /// if it is missing, so detection always has at least that assembly to inspect.
        /// </summary>
        private System.Collections.Generic.IEnumerable<System.Reflection.Assembly> LoadedAsms()
        {
            var all = new System.Collections.Generic.List<System.Reflection.Assembly>(
                AppDomain.CurrentDomain.GetAssemblies());
            var self = typeof(UpdateWindow).Assembly;
            if (!all.Contains(self)) all.Add(self);
            return all;
        }

        /// <summary>
        /// Detects one plugin's installed state for this Revit year from the loaded assemblies; the
        /// last argument is passed as null.
        /// </summary>
        private InstalledInfo Detect(PluginDef p)
        {
            return UpdateCore.DetectInstalled(p, revitYear, LoadedAsms(), null);
        }

        private void RefreshInstalled()
        {
            foreach (UpdateRow r in rows)
            {
                var info = Detect(r.Plugin);
                r.Installed = info.Best ?? "не установлена";
            }
        }

        /// <summary>
        /// Tell the user honestly when a previous install is still waiting
        /// for Revit to close, and disable the button so a second installer
        /// can never be started.
        /// </summary>
        private bool NoteInstallerRunning()
        {
            // Failure to query the running installer counts as "not running", so the window stays
            // usable.
            bool running;
            try { running = UpdateCore.IsInstallerRunning(); }
            catch { running = false; }

            if (!running) return false;

            // Marks the install as scheduled so that SetBusy, ApplyManifest and ApplyError keep
            // the button disabled from now on.
            scheduled = true;
            btnInstall.IsEnabled = false;
            statusLine.Text = "Установка уже запланирована.";
            Say("Фоновый установщик уже запущен и ждёт закрытия всех окон Revit. "
                + "Закройте Revit, подождите около минуты и запустите его снова. "
                + "Журнал: " + UpdateCore.LogPath(UpdatesRoot), Warn);
            // Returning true lets InstallAsync abort before starting any download.
            return true;
        }

        /// <summary>
        /// Central switch for the buttons and progress bar. Install is enabled only when idle, no
        /// installer is scheduled and at least one row is installable.
        /// </summary>
        private void SetBusy(bool b)
        {
            busy = b;
            btnCheck.IsEnabled = !b;
            btnInstall.IsEnabled = !b && !scheduled && rows.Any(r => r.CanInstall);
            progress.Visibility = b ? Visibility.Visible : Visibility.Collapsed;
            // Resets indeterminate mode when work ends, so a later install starts with a
            // determinate bar.
            if (!b) progress.IsIndeterminate = false;
        }

        /// <summary>
        /// Shows a message in the given brush, or white when none is given. An empty text hides the
        /// message area entirely.
        /// </summary>
        private void Say(string text, System.Windows.Media.Brush brush = null)
        {
            message.Text = text;
            message.Foreground = brush ?? System.Windows.Media.Brushes.White;
            message.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Stores the task in LastTask so tests can await the same check the button started.
        /// </summary>
        private void OnCheck(object s, RoutedEventArgs e)
        {
            LastTask = CheckAsync();
        }

        /// <summary>
        /// The fetch runs on the thread pool, and ConfigureAwait(true) brings execution back to the
        /// dispatcher so ApplyManifest and ApplyError can touch controls directly.
        /// </summary>
        public async System.Threading.Tasks.Task CheckAsync()
        {
            // A second click during any operation is ignored, not queued.
            if (busy) return;
            SetBusy(true);
            progress.IsIndeterminate = true;
            Say("", null);
            statusLine.Text = "Проверяю наличие обновлений…";

            // A fresh source for each operation. The source is always disposed in finally, whether
            // the fetch succeeds, fails or is cancelled.
            var src = new System.Threading.CancellationTokenSource();
            cts = src;
            var ct = src.Token;
            try
            {
                UpdateManifest m = await System.Threading.Tasks.Task.Run(
                    () => UpdateCore.FetchManifest(ct)).ConfigureAwait(true);
                ApplyManifest(m);
            }
            catch (Exception ex)
            {
                // Cancellation also comes here, as any exception does, and is shown through
                // ApplyError.
                ApplyError(ex);
            }
            finally
            {
                // ApplyManifest runs while busy is still true, so it leaves the install button
                // off. Re-enabling happens here, from the rows' CanInstall.
                SetBusy(false);
                // Clears the field only if it still refers to this operation's source, so a newer
                // operation's source is never dropped.
                if (ReferenceEquals(cts, src)) cts = null;
                src.Dispose();
            }
        }

        /// <summary>Decide, per plugin, what (if anything) to offer.</summary>
        public void ApplyManifest(UpdateManifest m)
        {
            // Counts the rows offered for installation; the count drives the summary line and the
            // install button.
            int updates = 0;
            foreach (UpdateRow r in rows)
            {
                // Detects installed versions again, so installs that happened since the window
                // opened are reflected.
                var info = Detect(r.Plugin);
                r.Installed = info.Best ?? "не установлена";
                // Each row is reset first, so nothing from an earlier check survives a plugin that
                // has since left the manifest.
                r.Entry = null;
                r.CanInstall = false;
                r.Notes = "";
                r.Available = "—";

                UpdateEntry e;
                // A plugin missing from the manifest gets a muted status and cannot be installed.
                if (!m.Plugins.TryGetValue(r.Plugin.Id, out e))
                {
                    r.Status = "В релизах нет этого плагина.";
                    r.StatusBrush = Muted;
                    continue;
                }

                r.Entry = e;
                r.Available = e.Version + (string.IsNullOrEmpty(e.Date) ? "" : " (" + e.Date + ")");
                r.Notes = e.Notes;

                VersionInfo inst = null;
                // A missing or unparseable installed version is treated as "not installed", and
                // the row is preselected for installation.
                bool hasInst = info.Best != null && VersionInfo.TryParse(info.Best, out inst);
                if (!hasInst)
                {
                    r.Status = "Не установлена. Можно скачать и установить версию " + e.Version + ".";
                    r.StatusBrush = Warn;
                    r.CanInstall = true;
                    r.Selected = true;
                    updates++;
                    continue;
                }

                // A newer remote version is offered unless a pending restart already has that
                // version or a later one on disk. For example, with 1.2 loaded, 1.3 available and
                // 1.3 on disk awaiting restart, the row only asks for a restart. With 1.2 on disk
                // it offers 1.3.
                if (e.Parsed.CompareTo(inst) > 0)
                {
                    // Revit still holds the DLL that was replaced on disk?
                    VersionInfo onDisk;
                    if (info.PendingRestart && VersionInfo.TryParse(info.OnDisk, out onDisk) && onDisk.CompareTo(e.Parsed) >= 0)
                    {
                        r.Status = "Версия " + info.OnDisk + " уже установлена — перезапустите Revit.";
                        r.StatusBrush = Good;
                    }
                    else
                    {
                        r.Status = "Доступна новая версия " + e.Version + ".";
                        r.StatusBrush = Accent;
                        r.CanInstall = true;
                        r.Selected = true;
                        updates++;
                    }
                }
                else if (info.PendingRestart)
                {
                    r.Status = "Обновление уже установлено — перезапустите Revit.";
                    r.StatusBrush = Good;
                }
                else
                {
                    r.Status = "Установлена последняя версия.";
                    r.StatusBrush = Good;
                }
            }

            statusLine.Text = updates > 0
                ? "Найдены обновления: " + updates + "."
                : "Обновлений нет — установлены последние версии.";
            // While a check is running, busy keeps this false; SetBusy(false) recomputes it once
            // the check ends.
            btnInstall.IsEnabled = !busy && !scheduled && updates > 0;
        }

        /// <summary>
        /// A "no releases" error clears every row's offer and shows a muted notice. Any other error
        /// keeps the rows as they were and shows the error text in red.
        /// </summary>
        public void ApplyError(Exception ex)
        {
            var ue = ex as UpdateException;
            string detail = UpdateCore.Describe(ex);
            if (ue != null && ue.Kind == UpdateErrorKind.NoReleases)
            {
                statusLine.Text = "Релизы пока не опубликованы.";
                foreach (UpdateRow r in rows)
                {
                    r.CanInstall = false;
                    r.Available = "—";
                    r.Notes = "";
                    r.Status = "Релизы пока не опубликованы.";
                    r.StatusBrush = Muted;
                }
                Say("Репозиторий проекта на GitHub пока пуст. Когда автор опубликует релиз, он появится здесь.", Muted);
            }
            else
            {
                statusLine.Text = "Не удалось выполнить операцию.";
                Say(detail, Bad);
            }
            // Recomputed from the rows, because in the non-"no releases" branch rows may still be
            // installable from an earlier check.
            btnInstall.IsEnabled = !busy && !scheduled && rows.Any(r => r.CanInstall);
        }

        /// <summary>
        /// Stores the task in LastTask so tests can await the same install the button started.
        /// </summary>
        private void OnInstall(object s, RoutedEventArgs e)
        {
            LastTask = InstallAsync();
        }

        /// <summary>
        /// Downloads run one at a time, in row order. A failure in one plugin is recorded and the
        /// rest continue, but cancellation stops the whole batch and nothing is launched.
        /// </summary>
        public async System.Threading.Tasks.Task InstallAsync()
        {
            if (busy) return;
            // Never start a second installer while one is still waiting for
            // Revit to close.
            if (NoteInstallerRunning()) return;
            // Only rows that are installable, ticked and backed by a manifest entry are processed.
            // The list is copied so later changes to the rows do not affect the loop.
            var todo = rows.Where(r => r.CanInstall && r.Selected && r.Entry != null).ToList();
            if (todo.Count == 0)
            {
                Say("Отметьте плагины для установки.", Warn);
                return;
            }

            SetBusy(true);
            Say("", null);

            var src = new System.Threading.CancellationTokenSource();
            cts = src;
            var ct = src.Token;

            var prepared = new System.Collections.Generic.List<PreparedPackage>();
            var errors = new System.Collections.Generic.List<string>();
            try
            {
                foreach (UpdateRow r in todo)
                {
                    r.Status = "Загрузка " + r.Entry.Version + "…";
                    r.StatusBrush = Muted;
                    statusLine.Text = "Скачиваю: " + r.Title + " " + r.Entry.Version;
                    progress.IsIndeterminate = false;
                    progress.Value = 0;

                    // The progress callback runs on a worker thread, so it posts each update back
                    // through this dispatcher.
                    System.Windows.Threading.Dispatcher disp = Dispatcher;
                    Action<long, long> prog = delegate(long got, long total)
                    {
                        // An unknown or zero total length skips the update, leaving the bar at 0.
                        // Otherwise the value is a percentage capped at 100, for example 512 of
                        // 2048 bytes gives 25.
                        if (total <= 0) return;
                        disp.BeginInvoke(new Action(delegate
                        {
                            progress.Value = Math.Min(100, got * 100.0 / total);
                        }));
                    };

                    try
                    {
                        PluginDef plugin = r.Plugin;
                        // Preparation runs on the thread pool with the token, and the continuation
                        // returns to the UI thread before the row's status is updated.
                        PreparedPackage pkg = await System.Threading.Tasks.Task.Run(
                            () => UpdateCore.Prepare(r.Entry, plugin, revitYear, UpdatesRoot, prog, ct, null))
                            .ConfigureAwait(true);
                        prepared.Add(pkg);
                        r.Status = "Загружено и проверено (SHA-256 совпала). Ожидает закрытия Revit.";
                        r.StatusBrush = Good;
                    }
                    catch (OperationCanceledException)
                    {
                        r.Status = "Отменено.";
                        r.StatusBrush = Muted;
                        // Rethrown so the outer handler ends the batch; packages already prepared
                        // are not launched.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        string msg = UpdateCore.Describe(ex);
                        r.Status = "Ошибка: " + msg;
                        r.StatusBrush = Bad;
                        errors.Add(r.Title + ": " + msg);
                    }
                }

                // The installer starts if at least one package succeeded. Any per-plugin errors
                // are appended to the success message, which is then shown in the warning colour.
                if (prepared.Count > 0)
                {
                    try
                    {
                        // Dispose the returned handle right after Start():
                        // the process keeps running on its own.
                        using (Launcher(prepared, UpdatesRoot))
                        {
                        }
                        // Set only after Launcher returns without throwing. A failed launch leaves
                        // the rows installable so the user can retry.
                        scheduled = true;
                        foreach (UpdateRow r in todo) r.CanInstall = false;
                        statusLine.Text = "Установка запланирована.";
                        Say("Файлы загружены и проверены. Пока Revit открыт, файлы надстроек заняты, "
                            + "поэтому установка выполнится автоматически сразу после закрытия ВСЕХ окон "
                            + "Revit (фоновый процесс PowerShell). Закройте Revit, подождите около минуты "
                            + "и запустите его снова. Журнал: " + UpdateCore.LogPath(UpdatesRoot)
                            + (errors.Count > 0 ? "\n\nНе удалось: " + string.Join("; ", errors.ToArray()) : ""),
                            errors.Count > 0 ? Warn : Good);
                    }
                    catch (Exception ex)
                    {
                        statusLine.Text = "Не удалось запланировать установку.";
                        Say(UpdateCore.Describe(ex), Bad);
                    }
                }
                else
                {
                    statusLine.Text = "Установка не выполнена.";
                    Say(string.Join("\n", errors.ToArray()), Bad);
                }
            }
            catch (OperationCanceledException)
            {
                statusLine.Text = "Операция отменена.";
            }
            catch (Exception ex)
            {
                statusLine.Text = "Не удалось выполнить операцию.";
                Say(UpdateCore.Describe(ex), Bad);
            }
            finally
            {
                // The same cleanup as in CheckAsync: re-enable the controls, release the shared
                // source and dispose it on every path.
                SetBusy(false);
                if (ReferenceEquals(cts, src)) cts = null;
                src.Dispose();
            }
        }

        private void OnReleases(object s, RoutedEventArgs e)
        {
            try
            {
                // Opens the releases page with shell execute so the default browser handles it. If
                // that fails, a message box repeats the address for the user to open by hand.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://downloads.example/pelrano/releases")
                {
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Не удалось открыть браузер: " + ex.Message + "\n\nhttps://downloads.example/pelrano/releases", "PELRANO");
            }
        }

        /// <summary>
        /// Closing raises the Closing handler set in the constructor, which cancels any running
        /// operation.
        /// </summary>
        private void OnClose(object s, RoutedEventArgs e)
        {
            Close();
        }
    }

}
