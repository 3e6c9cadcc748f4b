/*
 * Lists each known add-in as an UpdateRow bound to the window's item list and fills in its
 * installed version from the loaded assemblies. Check fetches the release manifest off the UI
 * thread, then sets each row's status, available version and install flag by comparing versions.
 * Install downloads and verifies the selected packages one after another. It hands every package
 * that succeeded to Launcher in a single call and then marks the window scheduled, which keeps
 * Install disabled. The busy flag and the shared cancellation source keep the two async operations
 * from overlapping, and closing the window cancels whichever one is running.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace IxtaTix
{
    /// <summary>Одна строка списка обновлений. INotifyPropertyChanged — без сторонних привязок.</summary>
    public sealed class UpdateRow : INotifyPropertyChanged
    {
        /// <summary>
        /// Must be set before the row is bound, because Title reads Plugin.Title with no null
        /// check.
        /// </summary>
        public PluginDef Plugin;

        /// <summary>Выбранный для строки пакет.</summary>
        public UpdateEntry Entry;

        /// <summary>
        /// Invariant kept by both setters: selected can be true only while canInstall is true.
        /// </summary>
        private bool canInstall;
        private bool selected;
        /// <summary>
        /// Display defaults shown until RefreshInstalled or ApplyManifest overwrite them.
        /// </summary>
        private string installed = "не установлена";
        private string available = "—";
        private string status = "Не проверено";
        private string notes = "";
        private Brush statusBrush = Brushes.Gray;

        /// <summary>
        /// Raises no change notice, so it is fixed for the row's lifetime.
        /// </summary>
        public string Title { get { return Plugin.Title; } }

        public string Installed
        {
            get { return installed; }
            set { installed = value; Notify("Installed"); }
        }

        public string Available
        {
            get { return available; }
            set { available = value; Notify("Available"); }
        }

        public string Status
        {
            get { return status; }
            set { status = value; Notify("Status"); }
        }

        public Brush StatusBrush
        {
            get { return statusBrush; }
            set { statusBrush = value; Notify("StatusBrush"); }
        }

        public string Notes
        {
            get { return notes; }
            // Null becomes an empty string. NotesVisibility is derived from notes and has no
            // setter, so it is raised here as well.
            set { notes = value ?? ""; Notify("Notes"); Notify("NotesVisibility"); }
        }

        public Visibility NotesVisibility
        {
            // Whitespace-only notes hide the notes block just like empty ones.
            get { return string.IsNullOrWhiteSpace(notes) ? Visibility.Collapsed : Visibility.Visible; }
        }

        /// <summary>Можно установить.</summary>
        public bool CanInstall
        {
            get { return canInstall; }
            // Turning this off also clears selected and raises Selected, so the checkbox unticks.
            // Turning it on leaves selected false until it is set explicitly, which is why
            // ApplyManifest sets CanInstall first and Selected second.
            set { canInstall = value; if (!value) { selected = false; } Notify("CanInstall"); Notify("Selected"); }
        }

        public bool Selected
        {
            get { return selected; }
            // A tick on a row that cannot install stores false but still raises Selected, so the
            // TwoWay checkbox snaps back to unticked.
            set { selected = value && canInstall; Notify("Selected"); }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Property names passed here must match the binding paths in the item template, or the UI
        /// will not refresh.
        /// </summary>
        private void Notify(string n) { if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(n)); }
    }

    public partial class UpdateWindow : Window
    {
        /// <summary>
        /// Frozen brushes are immutable, so these static instances can be shared by every row and
        /// every window.
        /// </summary>
        private static readonly Brush Muted = Frozen("#a89a82");
        private static readonly Brush Good = Frozen("#6fce6f");
        private static readonly Brush Warn = Frozen("#f3c553");
        private static readonly Brush Bad = Frozen("#ff6b5a");
        private static readonly Brush Accent = Frozen("#FC5C02");
        private static Brush Frozen(string c)
        {
            // ConvertFromString returns object, so the cast to Color is required.
            SolidColorBrush b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(c));
            b.Freeze();
            return b;
        }

        /// <summary>
        /// Passed to both DetectInstalled and Prepare; a null year is stored as an empty string.
        /// </summary>
        private readonly string revitYear;
        /// <summary>
        /// Filled once in the constructor from UpdateCore.Known; rows are never added or removed
        /// afterwards.
        /// </summary>
        private readonly System.Collections.ObjectModel.ObservableCollection<UpdateRow> rows =
            new System.Collections.ObjectModel.ObservableCollection<UpdateRow>();
        /// <summary>Запуск установщика — подменяемый.</summary>
        public Func<IList<PreparedPackage>, string, Process> Launcher = UpdateCore.StartInstaller;

        /// <summary>Каталог обновлений.</summary>
        public string UpdatesRoot = UpdateCore.UpdatesRoot();

        /// <summary>
        /// Source of the operation in flight. Each operation creates its own source and clears this
        /// field only if it still holds that source, so Closing always cancels the current one.
        /// </summary>
        private CancellationTokenSource cts;
        /// <summary>
        /// Makes a second Check or Install return at once while one is already running.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Set by a successful launch or by finding an installer already running. It is never
        /// reset, so Install stays disabled for the rest of this window's life.
        /// </summary>
        private bool scheduled;

        /// <summary>Задача последней операции Проверить/Установить.</summary>
        public Task LastTask = Task.FromResult(0);

        /// <summary>
        /// Builds one row per known plugin, binds the rows and fills in installed versions. It then
        /// checks for an installer that is already waiting, which may disable Install and show a
        /// warning before any click.
        /// </summary>
        public UpdateWindow(string revitYear)
        {
            this.revitYear = revitYear ?? "";
            InitializeComponent();
            // Sets the culture WPF uses when formatting bound values in this window.
            Language = System.Windows.Markup.XmlLanguage.GetLanguage("ru-RU");

            // окно не должно вылезать за рабочую область экрана
            try
            {
                // Clamps the size to the work area minus 20 px and lowers the minimums so they
                // never exceed it. Example: a work area 500 wide gives Width = min(760, 480) = 480
                // and MinWidth = min(520, 480) = 480. Any failure leaves the XAML sizes in place.
                var wa = SystemParameters.WorkArea;
                Width = Math.Min(Width, wa.Width - 20);
                Height = Math.Min(Height, wa.Height - 20);
                MinWidth = Math.Min(MinWidth, Width);
                MinHeight = Math.Min(MinHeight, Height);
            }
            catch (Exception) { }
            foreach (PluginDef p in UpdateCore.Known)
            {
                // Overrides the row's default Gray so unchecked rows use the muted colour.
                rows.Add(new UpdateRow { Plugin = p, StatusBrush = Muted });
            }
            list.ItemsSource = rows;
            RefreshInstalled();
            NoteInstallerRunning();
            // Closing cancels a running Check or Install, which then ends in its own catch and
            // finally. Errors from Cancel are ignored so the window always closes.
            Closing += delegate (object s, CancelEventArgs e)
            {
                try { if (cts != null) cts.Cancel(); } catch (Exception) { }
            };
        }

        public System.Collections.ObjectModel.ObservableCollection<UpdateRow> Rows { get { return rows; } }

        /// <summary>
        /// Adds this assembly in case the domain list lacks it. The result is what DetectInstalled
        /// inspects to find installed versions.
        /// </summary>
        private IEnumerable<Assembly> LoadedAsms()
        {
            List<Assembly> asms = AppDomain.CurrentDomain.GetAssemblies().ToList();
            Assembly self = typeof(UpdateWindow).Assembly;
            if (!asms.Contains(self)) asms.Add(self);
            return asms;
        }

        private InstalledInfo Detect(PluginDef p)
        {
            return UpdateCore.DetectInstalled(p, revitYear, LoadedAsms());
        }

        /// <summary>
        /// Updates only the Installed column; a null Best shows as not installed.
        /// </summary>
        private void RefreshInstalled()
        {
            foreach (UpdateRow r in rows)
            {
                InstalledInfo info = Detect(r.Plugin);
                r.Installed = info.Best ?? "не установлена";
            }
        }

        /// <summary>
        /// Returns true and puts the window into the scheduled state when an installer is already
        /// running. If the check itself throws, that counts as not running.
        /// </summary>
        private bool NoteInstallerRunning()
        {
            bool running;
            try { running = UpdateCore.IsInstallerRunning(); }
            catch (Exception) { running = false; }
            if (!running) return false;
            scheduled = true;
            btnInstall.IsEnabled = false;
            statusLine.Text = "Установка уже запланирована.";
            Say("Фоновый установщик уже запущен и ждёт закрытия всех окон Revit. "
                + "Закройте Revit, подождите около минуты и запустите его снова. Журнал: " + UpdateCore.LogPath(UpdatesRoot), Warn);
            return true;
        }

        /// <summary>
        /// Install is enabled only when idle, not scheduled and at least one row can install.
        /// Hiding the bar also stops the indeterminate animation.
        /// </summary>
        private void SetBusy(bool b)
        {
            busy = b;
            btnCheck.IsEnabled = !b;
            btnInstall.IsEnabled = !b && !scheduled && rows.Any(delegate (UpdateRow r) { return r.CanInstall; });
            progress.Visibility = b ? Visibility.Visible : Visibility.Collapsed;
            if (!b) progress.IsIndeterminate = false;
        }

        /// <summary>
        /// Empty text hides the message line; a null brush falls back to white.
        /// </summary>
        private void Say(string text, Brush brush = null)
        {
            message.Text = text;
            message.Foreground = brush ?? Brushes.White;
            message.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Keeps the task so callers can await the operation the button started.
        /// </summary>
        private void OnCheck(object s, RoutedEventArgs e) { LastTask = CheckAsync(); }

        /// <summary>
        /// The manifest fetch runs on a pool thread, and the await resumes on the UI thread, so
        /// ApplyManifest and ApplyError may touch controls. Any failure, cancellation included,
        /// goes to ApplyError.
        /// </summary>
        public async Task CheckAsync()
        {
            if (busy) return;
            SetBusy(true);
            progress.IsIndeterminate = true;
            Say("", null);
            statusLine.Text = "Проверяю наличие обновлений…";
            // The local copy lets finally dispose exactly this source even if the field has
            // changed meanwhile.
            CancellationTokenSource src = cts = new CancellationTokenSource();
            CancellationToken ct = src.Token;
            try
            {
                UpdateManifest m = await Task.Run(delegate { return UpdateCore.FetchManifest(ct); });
                ApplyManifest(m);
            }
            catch (Exception ex)
            {
                ApplyError(ex);
            }
            finally
            {
                SetBusy(false);
                if (cts == src) cts = null;
                src.Dispose();
            }
        }

        /// <summary>Разбор ответа сервера по строкам.</summary>
        public void ApplyManifest(UpdateManifest m)
        {
            // Counts rows that end up offered for install; it drives the summary and the Install
            // button.
            int pending = 0;
            foreach (UpdateRow r in rows)
            {
                // Installed state is detected again on every check rather than cached from the
                // constructor.
                InstalledInfo info = Detect(r.Plugin);
                r.Installed = info.Best ?? "не установлена";
                // Each row is reset first, so a plugin missing from this manifest keeps no stale
                // entry, version or install flag.
                r.Entry = null;
                r.CanInstall = false;
                r.Notes = "";
                r.Available = "—";
                UpdateEntry entry;
                // Rows are matched by Plugin.Id; a plugin absent from the releases is muted and
                // not installable.
                if (!m.Plugins.TryGetValue(r.Plugin.Id, out entry))
                {
                    r.Status = "В релизах нет этого плагина.";
                    r.StatusBrush = Muted;
                    continue;
                }
                r.Entry = entry;
                // Shows the version, followed by the date in parentheses only when a date is
                // given.
                r.Available = entry.Version + (string.IsNullOrEmpty(entry.Date) ? "" : " (" + entry.Date + ")");
                r.Notes = entry.Notes;

                VersionInfo inst = null;
                // An installed string that does not parse is treated as not installed, so the
                // release is offered.
                bool hasInst = info.Best != null && VersionInfo.TryParse(info.Best, out inst);
                if (!hasInst)
                {
                    r.Status = "Не установлена. Можно скачать и установить версию " + entry.Version + ".";
                    r.StatusBrush = Warn;
                    r.CanInstall = true;
                    r.Selected = true;
                    pending++;
                }
                else if (entry.Parsed.CompareTo(inst) > 0)
                {
                    // если диск уже содержит пакет — оставшееся отставание это «перезапуск», а не «недоступно обновить»
                    VersionInfo disk;
                    // The release is newer than the loaded version, but the files on disk may
                    // already match it. Example: loaded 1.1, on disk 1.2, release 1.2 gives the
                    // restart message with no install. On disk 1.1 offers the install.
                    if (info.PendingRestart && VersionInfo.TryParse(info.OnDisk, out disk) && disk.CompareTo(entry.Parsed) >= 0)
                    {
                        r.Status = "Версия " + info.OnDisk + " уже установлена — перезапустите Revit.";
                        r.StatusBrush = Good;
                    }
                    else
                    {
                        r.Status = "Доступна новая версия " + entry.Version + ".";
                        r.StatusBrush = Accent;
                        r.CanInstall = true;
                        r.Selected = true;
                        pending++;
                    }
                }
                else
                {
                    // The release is not newer. PendingRestart only switches the wording; nothing
                    // is offered.
                    r.Status = info.PendingRestart
                        ? "Обновление уже установлено — перезапустите Revit."
                        : "Установлена последняя версия.";
                    r.StatusBrush = Good;
                }
            }

            statusLine.Text = pending > 0
                ? "Найдены обновления: " + pending + "."
                : "Обновлений нет — установлены последние версии.";
            // Uses pending directly, because CanInstall was reset on every row above.
            btnInstall.IsEnabled = !busy && !scheduled && pending > 0;
        }

        public void ApplyError(Exception ex)
        {
            UpdateException ue = ex as UpdateException;
            // Computed up front but used only in the general-error branch.
            string text = UpdateCore.Describe(ex);
            // NoRelease clears every row. Other errors leave the rows as they were and show the
            // reason in red.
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
                Say(text, Bad);
            }
            // Recomputed from the rows, since the NoRelease branch has just made every row
            // uninstallable.
            btnInstall.IsEnabled = !busy && !scheduled && rows.Any(delegate (UpdateRow r) { return r.CanInstall; });
        }

        private void OnInstall(object s, RoutedEventArgs e) { LastTask = InstallAsync(); }

        public async Task InstallAsync()
        {
            if (busy) return;
            // Checks again just before starting, so no second installer is scheduled while one is
            // already waiting.
            if (NoteInstallerRunning()) return;
            // Snapshot of the rows to install; a row needs an Entry as well as the tick.
            List<UpdateRow> todo = rows.Where(delegate (UpdateRow r)
                {
                    return r.CanInstall && r.Selected && r.Entry != null;
                }).ToList();
            if (todo.Count == 0)
            {
                Say("Отметьте плагины для установки.", Warn);
                return;
            }
            SetBusy(true);
            Say("", null);
            CancellationTokenSource src = cts = new CancellationTokenSource();
            CancellationToken ct = src.Token;
            List<PreparedPackage> prepared = new List<PreparedPackage>();
            List<string> errors = new List<string>();
            try
            {
                foreach (UpdateRow r in todo)
                {
                    r.Status = "Загрузка " + r.Entry.Version + "…";
                    r.StatusBrush = Muted;
                    statusLine.Text = "Скачиваю: " + r.Title + " " + r.Entry.Version;
                    // Each package gets its own 0–100 bar.
                    progress.IsIndeterminate = false;
                    progress.Value = 0;
                    // The callback runs on a pool thread, so the dispatcher is captured here and
                    // BeginInvoke posts the bar update to the UI thread.
                    System.Windows.Threading.Dispatcher disp = Dispatcher;
                    Action<long, long> prog = delegate (long got, long total)
                    {
                        // An unknown or zero total leaves the bar where it is. Example: got 512 of
                        // 2048 gives 25; Min caps overshoot at 100.
                        if (total > 0)
                        {
                            disp.BeginInvoke(new Action(delegate { progress.Value = Math.Min(100, got * 100.0 / total); }));
                        }
                    };
                    try
                    {
                        // Each Prepare is awaited before the next one starts, so downloads run
                        // strictly one at a time.
                        PreparedPackage pkg = await Task.Run(delegate
                        {
                            return UpdateCore.Prepare(r.Entry, r.Plugin, revitYear, UpdatesRoot, prog, ct);
                        });
                        prepared.Add(pkg);
                        r.Status = "Загружено и проверено (SHA-256 совпала). Ожидает закрытия Revit.";
                        r.StatusBrush = Good;
                    }
                    catch (OperationCanceledException)
                    {
                        r.Status = "Отменено.";
                        r.StatusBrush = Muted;
                        // Rethrowing stops the loop, and the outer catch reports the cancellation.
                        // Packages already prepared are then not launched.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        string msg = UpdateCore.Describe(ex);
                        r.Status = "Ошибка: " + msg;
                        r.StatusBrush = Bad;
                        // Other errors are recorded on the row and the loop goes on to the next
                        // package.
                        errors.Add(r.Title + ": " + msg);
                    }
                }

                if (prepared.Count > 0)
                {
                    try
                    {
                        // Launcher is called once with every prepared package. The returned
                        // Process object is disposed at once, which does not end the process.
                        using (Launcher(prepared, UpdatesRoot)) { }
                        scheduled = true;
                        // Every attempted row becomes uninstallable, failed ones included, because
                        // the window is now scheduled.
                        foreach (UpdateRow r in todo) r.CanInstall = false;
                        statusLine.Text = "Установка запланирована.";
                        Say("Файлы загружены и проверены. Пока Revit открыт, файлы надстроек заняты, поэтому установка выполнится "
                            + "автоматически сразу после закрытия ВСЕХ окон Revit (фоновый процесс PowerShell). "
                            + "Закройте Revit, подождите около минуты и запустите его снова. Журнал: " + UpdateCore.LogPath(UpdatesRoot)
                            + (errors.Count > 0 ? "\n\nНе удалось: " + string.Join("; ", errors) : ""),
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
                    // No package was prepared, so nothing is launched and each failure is listed
                    // on its own line.
                    Say(string.Join("\n", errors), Bad);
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
                SetBusy(false);
                if (cts == src) cts = null;
                src.Dispose();
            }
        }

        private void OnReleases(object s, RoutedEventArgs e)
        {
            try
            {
                // Opens the releases page in the default browser through the shell.
                Process.Start(new ProcessStartInfo("https://updates.example/pelrano/releases") { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                // If no browser can be started, the address is shown so the user can copy it.
                MessageBox.Show(this, "Не удалось открыть браузер: " + ex.Message + "\n\nhttps://updates.example/pelrano/releases", "PELRANO");
            }
        }

        /// <summary>
        /// Goes through Closing, which cancels any running operation.
        /// </summary>
        private void OnClose(object s, RoutedEventArgs e) { Close(); }
    }
}
