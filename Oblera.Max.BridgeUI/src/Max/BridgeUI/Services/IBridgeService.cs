/*
 * Contract between the bridge UI and its host: App reads InitializedAction at startup,
 * BridgeWindow reads ClosedAction and passes itself to AttachOwnerWindow before
 * InitializeComponent, and the view model awaits LoadOblera with progress and a cancellation
 * token.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Oblera.Max.BridgeUI.ViewModels;

namespace Oblera.Max.BridgeUI.Services
{
	public interface IBridgeService
	{
		InitializedAction InitializedAction { get; }
		ClosedAction ClosedAction { get; }

		void AttachOwnerWindow(Window window);
		Task LoadOblera(bool loadRooms, CombineMode combineMode, IReadOnlyList<GroupingType> grouping, IReadOnlyList<ModifierType> modifiers, float vertexWeldThreshold, IProgress<(string message, double progress)> progress, CancellationToken token);
	}
}
