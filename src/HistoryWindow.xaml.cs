using System;
using System.Linq;
using System.Windows;
using Microsoft.Win32;
using FreeAutoClicker.App.Models;
using FreeAutoClicker.App.Services;

namespace FreeAutoClicker.App
{
    public partial class HistoryWindow : Window
    {
        private readonly RunHistoryService _history;

        public HistoryWindow(RunHistoryService history)
        {
            _history = history;
            InitializeComponent();
            // Layout direction and language follow the current UI culture, so number and date
            // formatting and right-to-left layouts match the localized strings.
            FlowDirection = LocalizationService.FlowDirection;
            Language = System.Windows.Markup.XmlLanguage.GetLanguage(System.Globalization.CultureInfo.CurrentUICulture.Name);
            Refresh();
        }

        private void Refresh()
        {
            // Every value is preformatted as text for the read-only grid; times are stored in UTC
            // and shown in local time.
            HistoryGrid.ItemsSource = _history.Load()
                .Select(entry => new HistoryRow(
                    entry.StartedUtc.ToLocalTime().ToString("g", System.Globalization.CultureInfo.CurrentCulture),
                    entry.ProfileName,
                    LocalizationService.Get(entry.Mode == LocationMode.Sequence ? "PointSequence" : "FixedPoint"),
                    LocalizationService.Get(ReasonKey(entry.Reason)),
                    entry.ActionCount.ToString("N0", System.Globalization.CultureInfo.CurrentCulture),
                    entry.PhysicalClickCount.ToString("N0", System.Globalization.CultureInfo.CurrentCulture),
                    TimeSpan.FromMilliseconds(entry.ElapsedMilliseconds).ToString("hh\\:mm\\:ss")))
                .ToList();
        }

        private void Clear_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show(
                this,
                LocalizationService.Get("ConfirmClearHistory"),
                LocalizationService.Get("ClearHistory"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No) != MessageBoxResult.Yes)
            {
                return;
            }

            try
            {
                // Clear and refresh run together, so after a failed clear the grid still shows the
                // old rows and the error message is shown.
                _history.Clear();
                Refresh();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, LocalizationService.Get("History"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Export_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new SaveFileDialog
            {
                FileName = "Free-Auto-Clicker-History.csv",
                Filter = "CSV (*.csv)|*.csv"
            };

            if (dialog.ShowDialog(this) != true)
            {
                return;
            }

            try
            {
                // Export errors such as a locked or read-only file are reported to the user
                // instead of escaping the click handler.
                _history.ExportCsv(dialog.FileName);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, LocalizationService.Get("History"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();

        /// <summary>
        /// Both safety limits share one status text; any stop reason not listed shows as a plain
        /// stop.
        /// </summary>
        internal static string ReasonKey(EngineStopReason reason) => reason switch
        {
            EngineStopReason.Completed => "StatusCompleted",
        EngineStopReason.Emergency => "StatusEmergency",
        EngineStopReason.SafetyRuntime or EngineStopReason.SafetyClickLimit => "StatusSafetyStop",
        EngineStopReason.InputFailure => "StatusInputFailed",
        _ => "StatusStopped"
    };

        private sealed record HistoryRow(
            string Started,
            string Profile,
            string Mode,
            string Result,
            string Actions,
            string Clicks,
            string Elapsed);
    }
}
