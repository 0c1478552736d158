/*
 * IBridgeService that checks and logs the load arguments, then reports three progress steps over
 * about three seconds without importing anything. Its constructor starts logging to the "stub" log
 * file, AttachOwnerWindow does nothing, ClosedAction stays at its default Close, and
 * InitializedAction asks for ShowDialog at startup. BridgeServiceExtensions formats the arguments
 * for the log entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Oblera.Max.BridgeUI.ViewModels;
using Oblera.Util.Logging.Serilog;
using Log = Oblera.Util.Logging.Serilog.Log;

namespace Oblera.Max.BridgeUI.Services
{
	public class BridgeServiceStub : IBridgeService
	{
		public ClosedAction ClosedAction { get; }
		public InitializedAction InitializedAction { get; } = InitializedAction.ShowDialog;

		public BridgeServiceStub()
		{
			Log.Init($"OBLERA 3ds Max Service Stub {Oblera.Constants.AssemblyVersion}", Constants.GetLogFilepath("stub"), true);
		}

		public void AttachOwnerWindow(Window window)
		{
		}

		public async Task LoadOblera(bool loadRooms, CombineMode combineMode, IReadOnlyList<GroupingType> grouping, IReadOnlyList<ModifierType> modifiers, float vertexWeldThreshold, IProgress<(string message, double progress)> progress, CancellationToken token)
		{
			// Only CombineByGroup needs a grouping; a null grouping with the other modes passes
			// this check.
			if (combineMode == CombineMode.CombineByGroup && grouping == null)
			{
				throw new System.ArgumentException($"Combine mode {combineMode:G} requires a non-null {nameof(grouping)}.");
			}

			if (modifiers == null)
			{
				throw new System.ArgumentException("Modifiers is null.");
			}

			Log.Information("Loading (Stub)\r\n" + string.Join("\n", BridgeServiceExtensions.ArgsToString(loadRooms, combineMode, grouping, modifiers, vertexWeldThreshold)));
			// Reported values are -1, then 50, then ProgressBarMaxValue, each followed by a
			// one-second delay.
			progress.Report(("Spinning up", -1));
			// Each delay observes the token; cancelling throws TaskCanceledException, an
			// OperationCanceledException, which the view model turns back into Idle.
			await Task.Delay(1000, token);
			progress.Report(("Baking the potato", 50));
			await Task.Delay(1000, token);
			progress.Report(("Adding sour cream", Constants.ProgressBarMaxValue));
			await Task.Delay(1000, token);
			Log.Information("Load Success");
		}
	}

	public static class BridgeServiceExtensions
	{
		public static string[] ArgsToString(bool loadRooms, CombineMode combineMode, IReadOnlyList<GroupingType> grouping, IReadOnlyList<ModifierType> modifiers, float vertexWeldThreshold)
		{
			// Five lines, with enums written as member names by "G". Example: false,
			// CombineByGroup, [Category, Family], [] give "Load Rooms: False", "Combine Mode:
			// CombineByGroup", "Grouping: [Category, Family]", "Modifiers: []".
			return new[]
			{
				$"Load Rooms: {loadRooms}",
				$"Combine Mode: {combineMode:G}",
				$"Grouping: [{string.Join(", ", grouping.Select(g => g.ToString("G")))}]",
				$"Modifiers: [{string.Join(", ", modifiers.Select(m => m.ToString("G")))}]",
				$"Vertex Weld Threshold: {vertexWeldThreshold}",
			};
		}
	}

}
