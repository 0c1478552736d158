using System;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Oblera.Max.Bridge;
using Oblera.Max.BridgeUI;
using Oblera.Util.Logging.Serilog;

namespace Oblera.Max
{
    /// <summary>
    /// The plug-in's start. 3ds Max calls it from MAXScript (see the README):
    /// (dotNetClass "Oblera.Max.ObleraMaxPlugin").Start()
    /// </summary>
    public static class ObleraMaxPlugin
    {
        private static IBridgeUi _bridgeUi;

        /// <summary>
        /// The first call opens the import dialog on its own UI thread and returns; a later call shows the same dialog again.
        /// </summary>
        public static void Start()
        {
            if (_bridgeUi != null)
            {
                _bridgeUi.Dispatcher.BeginInvoke(new Action(() =>
                {
                    var window = ((App)_bridgeUi).GetMainWindow();
                    if (window?.IsVisible == true)
                        window.Activate();
                    else
                        _bridgeUi.ShowDialog();
                }));
                return;
            }

            MAXScriptConsoleWriter.CaptureConsole();
            var year = MaxConstants.MaxYearVersion.ToString("G").Substring(1);
            Log.Init($"OBLERA 3ds Max Importer {Oblera.Constants.AssemblyVersion}", BridgeUI.Constants.GetLogFilepath(year), true);

            // WPF allows one Application per process: it runs on its own thread for the life of Max.
            var service = new MaxBridgeService(Dispatcher.CurrentDispatcher);
            var created = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                _bridgeUi = BridgeUiFactory.Create(service);
                created.Set();
                ((Application)_bridgeUi).Run();
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            created.Wait();
        }
    }
}
