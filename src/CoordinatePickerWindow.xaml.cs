using System;
using System.Windows;
using System.Windows.Input;
using FreeAutoClicker.App.Services;

namespace FreeAutoClicker.App
{
    public partial class CoordinatePickerWindow : Window
    {
        /// <summary>
        /// Closing is only honoured after Finish; any other close attempt is turned into a cancel
        /// request.
        /// </summary>
        private bool _allowClose;

        public event EventHandler? CancelRequested;
        public event EventHandler? ConfirmRequested;

        public CoordinatePickerWindow()
        {
            InitializeComponent();
            PreviewMouseLeftButtonDown += Window_PreviewMouseLeftButtonDown;
        }

        public void UpdateCoordinates(int x, int y)
        {
            XValue.Text = x.ToString(System.Globalization.CultureInfo.InvariantCulture);
            YValue.Text = y.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// When Space or Esc cannot be used as hotkeys, a note is shown telling the user to use the
        /// buttons instead.
        /// </summary>
        public void SetHotkeyFallback(bool spaceAvailable, bool escapeAvailable)
        {
            if (spaceAvailable && escapeAvailable)
            {
                HotkeyStatusText.Visibility = Visibility.Collapsed;
                return;
            }

            HotkeyStatusText.Text = LocalizationService.Get("PickerHotkeyFallback");
            HotkeyStatusText.Visibility = Visibility.Visible;
        }

        public void Finish()
        {
            _allowClose = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) => CancelRequested?.Invoke(this, EventArgs.Empty);

        private void Confirm_Click(object sender, RoutedEventArgs e) => ConfirmRequested?.Invoke(this, EventArgs.Empty);

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The width is capped at the work area minus 24, but never below 420; on a 1920-wide
            // work area the window is 700 wide.
            MaxWidth = Math.Max(420d, SystemParameters.WorkArea.Width - 24d);
            Width = Math.Min(700d, MaxWidth);
            Activate();
            Focus();
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Space)
            {
                e.Handled = true;
                ConfirmRequested?.Invoke(this, EventArgs.Empty);
            }
            else if (e.Key == Key.Escape)
            {
                e.Handled = true;
                CancelRequested?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Dragging from anywhere in the body moves the window, except when the press lands inside
        /// a control, so buttons still get their clicks.
        /// </summary>
        private void Window_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed || IsInteractiveControl(e.OriginalSource as DependencyObject))
            {
                return;
            }

            DragMove();
            e.Handled = true;
        }

        private static bool IsInteractiveControl(DependencyObject? source)
        {
            // The walk goes up through visual and logical parents; the window itself is a Control
            // and is excluded so the whole surface does not count as interactive.
            for (DependencyObject? current = source; current is not null; current = GetParent(current))
            {
                if (current is System.Windows.Controls.Control and not Window)
                {
                    return true;
                }
            }
            return false;
        }

        private static DependencyObject? GetParent(DependencyObject current)
        {
            // Content elements such as text runs have no visual parent, so their logical parent is
            // used.
            return current is System.Windows.FrameworkContentElement content
                ? content.Parent
                : System.Windows.Media.VisualTreeHelper.GetParent(current);
        }

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            if (_allowClose)
            {
                return;
            }

            // The close is cancelled and reported as a cancel so the owner decides when the picker
            // really goes away through Finish.
            e.Cancel = true;
            CancelRequested?.Invoke(this, EventArgs.Empty);
        }
    }
}
