/*
 * A Russian-language help window that shrinks itself to fit the screen, shows a logo, puts the
 * assembly version in its title and closes on Escape. Its buttons open fixed web pages in the
 * default browser or copy a phone number to the clipboard, and that button's label changes briefly
 * before a timer restores it.
 */
using System;
using System.Reflection;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace IxtaTix
{
    public partial class HelpWindow : Window
    {
        public const string Phone = "+70000000000";
        public const string CommunityUrl = "https://community.example/group";
        public const string TavernUrl = "https://chat.example/pub";

        private DispatcherTimer timer;

        public HelpWindow()
        {
            InitializeComponent();
            Language = System.Windows.Markup.XmlLanguage.GetLanguage("ru-RU");

            // не вылезает за экран, даже при большом масштабе Windows
            try
            {
                Rect wa = SystemParameters.WorkArea;
                // Leaves a 20-pixel margin; for example, a 1366-wide work area and a Width of 1500
                // give 1346.
                Width = Math.Min(Width, wa.Width - 20);
                Height = Math.Min(Height, wa.Height - 20);
                // Lowering the minimum to the clipped size keeps it from growing the window back
                // past the work area.
                MinWidth = Math.Min(MinWidth, Width);
                MinHeight = Math.Min(MinHeight, Height);
            }
            catch (Exception) { }

            try { logoImg.Source = App.Png("helplogo.png", 0); } catch (Exception) { }

            // показывает версию из сборки (Assembly Version)
            try
            {
                Version v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                if (v != null) this.Title = "IXTATIX — Справка (версия " + v.ToString(3) + ")";
            }
            catch (Exception) { }

            PreviewKeyDown += delegate(object s, KeyEventArgs e) { if (e.Key == Key.Escape) Close(); };
        }

        private void Open(string url)
        {
            try
            {
                // With UseShellExecute the shell opens the URL in whatever browser is registered.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                // The URL is included so the user can open it by hand.
                System.Windows.MessageBox.Show(this, "Не удалось открыть браузер: " + ex.Message + "\n\n" + url, "PELRANO");
            }
        }

        private void OnCommunity(object s, RoutedEventArgs e) { Open(CommunityUrl); }
        private void OnTavern(object s, RoutedEventArgs e) { Open(TavernUrl); }
        private void OnBoosty(object s, RoutedEventArgs e) { Open("https://donate.example/single-payment/donation/target"); }

        private void OnCopyPhone(object s, RoutedEventArgs e)
        {
            string oldLabel = "Скопировать номер";
            string done;
            try
            {
                System.Windows.Clipboard.SetText(Phone);
                done = "Номер скопирован";
            }
            catch (Exception)
            {
                // If the clipboard is unavailable, the button shows the number itself so it can
                // still be read.
                done = Phone;
            }
            btnCopy.Content = done;
            try
            {
                // Stopping the previous timer means a quick second click gets a full 2.4 seconds
                // instead of being cut short by the earlier tick.
                if (timer != null) timer.Stop();
                timer = new DispatcherTimer();
                timer.Interval = TimeSpan.FromMilliseconds(2400);
                // Stopping inside the tick makes the label restore only once.
                timer.Tick += delegate { timer.Stop(); btnCopy.Content = oldLabel; };
                timer.Start();
            }
            catch (Exception) { }
        }
    }
}
