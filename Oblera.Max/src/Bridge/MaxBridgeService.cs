using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using Autodesk.Max.MaxPlus;
using Oblera.Max.BridgeUI;
using Oblera.Max.BridgeUI.Services;
using Oblera.Util.Logging;
using SerilogLog = Oblera.Util.Logging.Serilog.Log;

namespace Oblera.Max.Bridge
{
    /// <summary>
    /// The dialog's service inside 3ds Max: asks for the file, then imports it on Max's main thread,
    /// scaled from the file's feet to the scene's system units. The window is hidden on close, so
    /// the next start shows it again.
    /// </summary>
    public class MaxBridgeService : IBridgeService
    {
        private const double MetersPerFoot = 0.3048;

        private readonly Dispatcher _maxDispatcher;

        /// <param name="maxDispatcher">The dispatcher of Max's main thread, where the scene may be changed.</param>
        public MaxBridgeService(Dispatcher maxDispatcher)
        {
            _maxDispatcher = maxDispatcher;
        }

        public InitializedAction InitializedAction => InitializedAction.ShowDialog;

        public ClosedAction ClosedAction => ClosedAction.Hide;

        public void AttachOwnerWindow(Window window)
        {
            new WindowInteropHelper(window).Owner = Core.GetMainWindowHandle();
        }

        public async Task LoadOblera(bool loadRooms, CombineMode combineMode, IReadOnlyList<GroupingType> grouping, IReadOnlyList<ModifierType> modifiers, float vertexWeldThreshold, IProgress<(string message, double progress)> progress, CancellationToken token)
        {
            if (!App.TryGetObleraFilepathFromDialog(out var filePath))
                throw new OperationCanceledException();

            SerilogLog.Information($"Loading {filePath}\r\n" + string.Join("\n", BridgeServiceExtensions.ArgsToString(loadRooms, combineMode, grouping, modifiers, vertexWeldThreshold)));
            await _maxDispatcher.InvokeAsync(() =>
            {
                var unitScale = (float)(MetersPerFoot / Core.SystemUnitMeters);
                var scene = MaxObleraLoader.LoadScaledObleraScene(filePath, unitScale, new MainLogLogger(), progress, token);
                scene.CreateMaxScene(loadRooms, combineMode, grouping, modifiers, vertexWeldThreshold, progress, token);
            }, DispatcherPriority.Normal, token);
            SerilogLog.Information("Load Success");
        }

        /// <summary>
        /// Writes the loader's lines to the main log.
        /// </summary>
        private sealed class MainLogLogger : ILogger
        {
            public void Log(string message) => SerilogLog.Information(message);

            public void LogWarning(string message) => SerilogLog.Warning(message);

            public void LogError(Exception exception) => SerilogLog.Error(exception);
        }
    }
}
