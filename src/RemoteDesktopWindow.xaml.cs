/*
 * Shows one remote desktop session by painting each decoded BGRA frame the view model raises into
 * a WriteableBitmap that is the Screen image's source. The window connects once it has loaded.
 * Frames may arrive off the UI thread, so OnFrameReady only parks the newest one and queues a
 * single dispatcher draw, and DrawPendingFrame paints whatever is parked when it runs.
 * TransferProgress, a second view model, opens a child progress window or hides it as its
 * IsVisible changes. Activating the window marks its session in the clipboard director, and Ctrl+V
 * asks the director to paste into that session.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CALVEDEX.ClipboardV2;
using CALVEDEX.UI;

namespace CALVEDEX
{
    public partial class RemoteDesktopWindow : Window
    {
        private readonly RemoteDesktopViewModel _vm;
        /// <summary>
        /// Reused from frame to frame while the size stays the same. A frame of another size
        /// replaces it, and the new bitmap is set as Screen.Source again.
        /// </summary>
        private WriteableBitmap _bitmap;
        private TransferProgressWindow _progressWindow;
        // Only the newest decoded frame is drawn; frames that arrive while the UI is busy replace it.
        private Tuple<int, int, byte[]> _pendingFrame;

        /// <summary>
        /// A null view model throws ArgumentNullException. The two view-model subscriptions made
        /// here are removed again in OnClosed.
        /// </summary>
        public RemoteDesktopWindow(RemoteDesktopViewModel vm)
        {
            InitializeComponent();
            _vm = vm ?? throw new ArgumentNullException(nameof(vm));
            DataContext = vm;

            vm.FrameReady += OnFrameReady;
            vm.TransferProgress.PropertyChanged += OnTransferProgressChanged;
            Loaded += OnLoaded;
            // Runs on every activation, not only the first, so the director is told again which
            // session this window shows each time it comes to the front.
            Activated += (s, e) => ClipboardDirector.Instance.SetActiveSession(_vm.SessionGuid);
            PreviewKeyDown += OnPreviewKeyDown;
            Closed += OnClosed;
        }

        /// <summary>
        /// This is an async void event handler. A failed connect is caught here, shown in a message
        /// box, and then the window closes. Without the catch, the exception would escape to the
        /// dispatcher.
        /// </summary>
        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // CancellationToken.None means closing the window does not cancel a connect that
                // is still in progress.
                await _vm.ConnectAsync(CancellationToken.None);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Не удалось подключиться к хабу:\n\n" + ex.Message, "CALVEDEX", MessageBoxButton.OK, MessageBoxImage.Error);
                Close();
            }
        }

        /// <summary>
        /// Interlocked.Exchange stores the newest frame and returns the one it replaced. A draw is
        /// queued only when nothing was parked before. For example, if frames A, B and C arrive
        /// before the UI runs, one draw is queued and it paints C, while A and B are dropped.
        /// </summary>
        private void OnFrameReady(int w, int h, byte[] bgra)
        {
            if (Interlocked.Exchange(ref _pendingFrame, Tuple.Create(w, h, bgra)) == null)
                Dispatcher.BeginInvoke(new Action(DrawPendingFrame));
        }

        private void DrawPendingFrame()
        {
            // Taking and clearing the parked frame in one step means the next OnFrameReady sees
            // null and queues a fresh draw.
            var f = Interlocked.Exchange(ref _pendingFrame, null);
            if (f == null) return;
            int w = f.Item1, h = f.Item2;
            if (_bitmap == null || _bitmap.PixelWidth != w || _bitmap.PixelHeight != h)
            {
                _bitmap = new WriteableBitmap(w, h, 96, 96, PixelFormats.Bgra32, null);
                Screen.Source = _bitmap;
            }
            // Rewrites the whole bitmap with a stride of w*4, since each Bgra32 pixel is 4 bytes.
            // The array must hold at least w*4*h bytes: a 1920x1080 frame has a 7680-byte stride
            // and needs 8,294,400 bytes.
            _bitmap.WritePixels(new Int32Rect(0, 0, w, h), f.Item3, w * 4, 0);
        }

        private void OnTransferProgressChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only IsVisible changes matter here. The work is marshalled to the UI thread because
            // the window is built and shown there.
            if (e.PropertyName != nameof(TransferProgressViewModel.IsVisible)) return;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_vm.TransferProgress.IsVisible)
                {
                    if (_progressWindow == null)
                    {
                        _progressWindow = new TransferProgressWindow { Owner = this, DataContext = _vm.TransferProgress };
                        // Clearing the field when the progress window is closed means the next
                        // IsVisible=true builds a new window. WPF cannot show a window again once
                        // it has been closed.
                        _progressWindow.Closed += (s, a) => _progressWindow = null;
                    }
                    _progressWindow.Show();
                }
                else
                {
                    // Hidden rather than closed, so the same window is reused when the next
                    // transfer starts.
                    _progressWindow?.Hide();
                }
            }));
        }

        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Any modifier set that includes Control matches, so Ctrl+Shift+V also triggers the
            // remote paste. Marking the key handled stops focused controls from receiving it.
            if (e.Key == Key.V && (Keyboard.Modifiers & ModifierKeys.Control) != 0)
            {
                // The returned task is discarded: the key handler does not wait for it, and a
                // failure of the paste is not observed here.
                _ = ClipboardDirector.Instance.RequestPasteToRemoteAsync(_vm.SessionGuid, CancellationToken.None);
                e.Handled = true;
            }
        }

        private void OnClosed(object sender, EventArgs e)
        {
            _vm.FrameReady -= OnFrameReady;
            _vm.TransferProgress.PropertyChanged -= OnTransferProgressChanged;
            // Closing the progress window runs its Closed handler, which clears the field. The
            // view model is disposed last, after its events are unhooked.
            _progressWindow?.Close();
            _vm.Dispose();
        }
    }
}
