/*
 * Drives BridgeWindowViewModel against BridgeServiceStub and a fresh Prism EventAggregator. The
 * tests check how the chosen options reach the service, how the load command's enabled state
 * follows the combine settings, and how dismissing during a load cancels it. The load runs in the
 * background, so the tests poll LoadingState. They then read only what the stub appended to its
 * log file after the length recorded before the load.
 */
using System.Globalization;
using Oblera.Max.BridgeUI.Services;
using Oblera.Max.BridgeUI.ViewModels;
using Oblera.Max.BridgeUI.Views;
using Prism.Events;
using Xunit;

namespace Oblera.Max.BridgeUI.Tests
{
	/// <summary>
	/// The dialog's view model on BridgeServiceStub, which logs what it is given.
	/// </summary>
	public class BridgeWindowViewModelTests
	{
		/// <summary>
		/// Polls every 50 ms for at most 200 tries, about 10 s, then asserts the condition, so a
		/// timeout fails the test instead of hanging.
		/// </summary>
		private static async Task WaitFor(Func<bool> condition)
		{
			for (var i = 0; i < 200 && !condition(); i++)
				await Task.Delay(50);
			Assert.True(condition());
		}

		/// <summary>
		/// FileShare.ReadWrite lets the log be read while the stub may still hold it open for
		/// writing; only text after offset is returned.
		/// </summary>
		private static string ReadLogFrom(long offset)
		{
			using var stream = new FileStream(Constants.GetLogFilepath("stub"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
			stream.Position = offset;
			return new StreamReader(stream).ReadToEnd();
		}

		[Fact]
		public async Task Load_PassesOptionsInFixedOrder_AndEndsInSuccess()
		{
			var vm = new BridgeWindowViewModel(new EventAggregator(), new BridgeServiceStub())
			{
				CombineByModel = true, CombineByCategory = true, CombineByFamily = false, CombineByType = false,
				EditMeshModifier = true, VertexWeldModifier = true,
				VertexWeldThresholdString = "0.25",
			};
			// The log's length before the run marks where this run's output starts, so lines left
			// by earlier runs are not matched.
			var logStart = new FileInfo(Constants.GetLogFilepath("stub")).Length;
			var culture = CultureInfo.CurrentCulture;
			// Under a comma-decimal culture "0.25" still means 0.25 (the stub logs it as "0,25").
			CultureInfo.CurrentCulture = new CultureInfo("de-DE");
			// The culture is restored in finally so a failing assertion does not leave de-DE set
			// for later tests.
			try
			{
				// Execute returns while the load is still running, so the state reads Loading
				// straight after it.
				vm.LoadObleraCommand.Execute();
				Assert.Equal(LoadingState.Loading, vm.LoadingState);
				// The threshold string is parsed culture-independently: "0.25" gives 0.25 even
				// under de-DE.
				Assert.Equal(0.25f, vm.VertexWeldThreshold);
			}
			finally
			{
				CultureInfo.CurrentCulture = culture;
			}
			await WaitFor(() => vm.LoadingState == LoadingState.Success);

			var log = ReadLogFrom(logStart);
			// Only the two set grouping flags reach the service, and both modifiers arrive in a
			// fixed order.
			Assert.Contains("Grouping: [BimDocument, Category]", log);
			Assert.Contains("Modifiers: [VertexWeld, EditMesh]", log);
			Assert.Contains("Vertex Weld Threshold: 0,25", log);
			// The stub's run of about three seconds plus polling slack should give an elapsed time
			// of 3 to 9 seconds.
			Assert.Matches(@"^Operation completed in 00:00:0[3-9]$", vm.SuccessMessage);
			Assert.Null(vm.ErrorMessage);

			// Back under the original culture, "0,5" is expected to be rejected, so the threshold
			// falls back to DefaultVertexWeldThreshold.
			vm.VertexWeldThresholdString = "0,5";
			Assert.Equal(BridgeWindowViewModel.DefaultVertexWeldThreshold, vm.VertexWeldThreshold);
		}

		[Fact]
		public void CanLoad_NeedsAGroupingFlagOnlyInCombineByGroup()
		{
			// With the category, family and type flags cleared, CombineByGroup is expected to have
			// nothing to group by.
			var vm = new BridgeWindowViewModel(new EventAggregator(), new BridgeServiceStub())
			{
				CombineByCategory = false, CombineByFamily = false, CombineByType = false,
			};
			var raised = 0;
			// Counts CanExecuteChanged notifications to check that the button state is refreshed
			// on each relevant change.
			vm.LoadObleraCommand.CanExecuteChanged += (s, e) => raised++;

			// CombineByGroup is the mode a new view model starts in.
			Assert.Equal(CombineMode.CombineByGroup, vm.CombineMode);
			Assert.False(vm.LoadObleraCommand.CanExecute());
			vm.CombineMode = CombineMode.CombineAll;
			Assert.True(vm.LoadObleraCommand.CanExecute());
			vm.CombineMode = CombineMode.CombineNone;
			Assert.True(vm.LoadObleraCommand.CanExecute());
			vm.CombineMode = CombineMode.CombineByGroup;
			// This flag change gives the fourth notification; the three CombineMode assignments
			// gave the first three.
			vm.CombineByMaterial = true;
			Assert.True(vm.LoadObleraCommand.CanExecute());
			// The button state follows every change that CanLoad reads.
			Assert.Equal(4, raised);
		}

		[Fact]
		public async Task Dismiss_DuringLoad_CancelsAndReturnsToIdle()
		{
			var events = new EventAggregator();
			var closeRequests = 0;
			// Counts how often the view model asks the window to close through the aggregator.
			events.GetEvent<BridgeWindow.Events.CloseRequested>().Subscribe(() => closeRequests++);
			var vm = new BridgeWindowViewModel(events, new BridgeServiceStub());

			vm.LoadObleraCommand.Execute();
			Assert.Equal(LoadingState.Loading, vm.LoadingState);
			// Dismiss cancels the running load, returns to Idle at once and sends exactly one
			// close request.
			vm.DismissCommand.Execute();
			Assert.Equal(LoadingState.Idle, vm.LoadingState);
			Assert.Equal(1, closeRequests);

			// Past the stub's three seconds: an uncancelled load would have ended in Success.
			await Task.Delay(3500);
			Assert.Equal(LoadingState.Idle, vm.LoadingState);
			// The cancelled load leaves neither an error nor a success message.
			Assert.Null(vm.ErrorMessage);
			Assert.Null(vm.SuccessMessage);
		}
	}
}
