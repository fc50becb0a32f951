using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Threading;
using IDataObject = System.Runtime.InteropServices.ComTypes.IDataObject;

namespace CALVEDEX.ClipboardV2.Ole
{
    /// <summary>
    /// Owns the OLE clipboard for virtual files. OleSetClipboard needs an STA thread that pumps
    /// messages for as long as the data object is on the clipboard, since the shell calls back
    /// into it on that thread; the UI thread must not block on those calls, so a thread of its own
    /// serves them.
    /// </summary>
    internal sealed class OleClipboardSta
    {
        private static readonly Lazy<OleClipboardSta> _instance =
            new Lazy<OleClipboardSta>(() => new OleClipboardSta());

        public static OleClipboardSta Instance => _instance.Value;

        [DllImport("ole32.dll")]
        private static extern int OleInitialize(IntPtr pvReserved);

        [DllImport("ole32.dll")]
        private static extern int OleSetClipboard(IDataObject pDataObj);

        private readonly Dispatcher _dispatcher;

        // Held so the object stays alive while it is on the clipboard; replaced by the next one.
        private IDataObject _current;

        private OleClipboardSta()
        {
            Dispatcher dispatcher = null;
            using (var ready = new ManualResetEventSlim(false))
            {
                var thread = new Thread(() =>
                {
                    OleInitialize(IntPtr.Zero);
                    dispatcher = Dispatcher.CurrentDispatcher;
                    ready.Set();
                    Dispatcher.Run();
                });
                thread.Name = "ClipboardV2 OLE STA";
                thread.SetApartmentState(ApartmentState.STA);
                thread.IsBackground = true;
                thread.Start();
                ready.Wait();
            }
            _dispatcher = dispatcher;
        }

        /// <summary>
        /// Queued, not waited for: the caller is the control socket's receive loop, which the STA
        /// thread may itself be waiting on while it serves a read of the previous offer.
        /// </summary>
        public void SetClipboard(IDataObject dataObject)
        {
            _dispatcher.BeginInvoke(new Action(() =>
            {
                int hr = OleSetClipboard(dataObject);
                if (hr < 0)
                {
                    ClipV2Log.Error("OleSetClipboard failed hr=0x" + hr.ToString("X8"));
                    return;
                }
                _current = dataObject;
                ClipV2Log.Info("OleSetClipboard OK");
            }));
        }
    }
}
