/*
 * Backs BridgeWindow: holds the load options the window binds to, turns them into the arguments of
 * IBridgeService.LoadOblera, and tracks the stage, progress and messages of a run. Reset clears
 * progress, messages and license flags and sets LoadingState; the class changes the stage only
 * through it. LoadObleraCommand is enabled while CanLoad holds, and DismissCommand cancels a
 * running load and publishes CloseRequested so the window closes or hides.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Oblera.Max.BridgeUI.Services;
using Oblera.Max.BridgeUI.Views;
using Oblera.Util.Logging.Serilog;
using Log = Oblera.Util.Logging.Serilog.Log;

namespace Oblera.Max.BridgeUI.ViewModels
{
	public sealed class BridgeWindowViewModel : BindableBase, IDisposable
	{
		private readonly IEventAggregator _eventAggregator;
		private readonly IBridgeService _bridgeService;

		#region License

		private bool _licenseHasError;
		public bool LicenseHasError
		{
			get => _licenseHasError;
			private set => SetProperty(ref _licenseHasError, value);
		}

		private string _licenseError;
		public string LicenseError
		{
			get => _licenseError;
			private set => SetProperty(ref _licenseError, value);
		}

		#endregion

		#region OBLERA Load

		private bool _loadRooms;
		public bool LoadRooms
		{
			get => _loadRooms;
			set => SetProperty(ref _loadRooms, value);
		}

		/// <summary>
		/// Defaults are CombineByGroup with Category, Family and Type checked, so CanLoad holds
		/// when the window opens.
		/// </summary>
		private CombineMode _combineMode = CombineMode.CombineByGroup;
		public CombineMode CombineMode
		{
			get => _combineMode;
			set => SetProperty(ref _combineMode, value);
		}

		private bool _combineByDiscipline;
		public bool CombineByDiscipline
		{
			get => _combineByDiscipline;
			set => SetProperty(ref _combineByDiscipline, value);
		}

		private bool _combineByModel;
		public bool CombineByModel
		{
			get => _combineByModel;
			set => SetProperty(ref _combineByModel, value);
		}

		private bool _combineByWorkset;
		public bool CombineByWorkset
		{
			get => _combineByWorkset;
			set => SetProperty(ref _combineByWorkset, value);
		}

		private bool _combineByCategory = true;
		public bool CombineByCategory
		{
			get => _combineByCategory;
			set => SetProperty(ref _combineByCategory, value);
		}

		private bool _combineByFamily = true;
		public bool CombineByFamily
		{
			get => _combineByFamily;
			set => SetProperty(ref _combineByFamily, value);
		}

		private bool _combineByType = true;
		public bool CombineByType
		{
			get => _combineByType;
			set => SetProperty(ref _combineByType, value);
		}

		private bool _combineByElement;
		public bool CombineByElement
		{
			get => _combineByElement;
			set => SetProperty(ref _combineByElement, value);
		}

		private bool _combineByMaterial;
		public bool CombineByMaterial
		{
			get => _combineByMaterial;
			set => SetProperty(ref _combineByMaterial, value);
		}

		/// <summary>
		/// The order here is fixed and differs from the enum values. Example: the defaults plus
		/// CombineByModel and CombineByDiscipline give [BimDocument, Discipline, Category, Family,
		/// Type]; with no boxes checked the list is empty.
		/// </summary>
		private IReadOnlyList<GroupingType> GetGrouping()
		{
			var rv = new List<GroupingType>();
			if (CombineByModel) rv.Add(GroupingType.BimDocument);
			if (CombineByWorkset) rv.Add(GroupingType.Workset);
			if (CombineByDiscipline) rv.Add(GroupingType.Discipline);

			if (CombineByCategory) rv.Add(GroupingType.Category);
			if (CombineByFamily) rv.Add(GroupingType.Family);
			if (CombineByType) rv.Add(GroupingType.Type);

			if (CombineByElement) rv.Add(GroupingType.Element);
			if (CombineByMaterial) rv.Add(GroupingType.Material);
			return rv;
		}

		private bool _editMeshModifier;
		public bool EditMeshModifier
		{
			get => _editMeshModifier;
			set => SetProperty(ref _editMeshModifier, value);
		}

		private bool _smoothModifier;
		public bool SmoothModifier
		{
			get => _smoothModifier;
			set => SetProperty(ref _smoothModifier, value);
		}

		private bool _vertexWeldModifier;
		public bool VertexWeldModifier
		{
			get => _vertexWeldModifier;
			set => SetProperty(ref _vertexWeldModifier, value);
		}

		public const float DefaultVertexWeldThreshold = 0.1f;

		/// <summary>
		/// Written with the invariant culture so the default text parses back through the invariant
		/// parse in VertexWeldThreshold.
		/// </summary>
		private string _vertexWeldThresholdString = DefaultVertexWeldThreshold.ToString(System.Globalization.CultureInfo.InvariantCulture);
		public string VertexWeldThresholdString
		{
			get => _vertexWeldThresholdString;
			set => SetProperty(ref _vertexWeldThresholdString, value);
		}

		/// <summary>
		/// Only a dot separates decimals; text that fails, such as "", "abc" or "0,5", yields 0.1,
		/// while "-2" parses to -2.
		/// </summary>
		public float VertexWeldThreshold => float.TryParse(VertexWeldThresholdString, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var asFloat)
			? asFloat
			: DefaultVertexWeldThreshold;

		/// <summary>
		/// Collects the checked modifiers, then sorts by ModifierType value. Example: all three
		/// checked gives [VertexWeld, Smooth, EditMesh]; only EditMesh and Smooth gives [Smooth,
		/// EditMesh].
		/// </summary>
		private IReadOnlyList<ModifierType> GetOrderedModifiers()
		{
			var rv = new List<ModifierType>();
			if (EditMeshModifier) rv.Add(ModifierType.EditMesh);
			if (SmoothModifier) rv.Add(ModifierType.Smooth);
			if (VertexWeldModifier) rv.Add(ModifierType.VertexWeld);

			return rv
				.OrderBy(m => m) // enum ordinality
				.ToArray();
		}

		#endregion

		#region Loading State

		private LoadingState _loadingState;
		public LoadingState LoadingState
		{
			get => _loadingState;
			set => SetProperty(ref _loadingState, value);
		}

		private string _progressLabel;
		public string ProgressLabel
		{
			get => _progressLabel;
			set => SetProperty(ref _progressLabel, value);
		}

		public double _progressValue;
		public double ProgressValue
		{
			get => _progressValue;
			set => SetProperty(ref _progressValue, value);
		}

		private string _errorMessage;
		public string ErrorMessage
		{
			get => _errorMessage;
			set => SetProperty(ref _errorMessage, value);
		}

		private string _successMessage;
		public string SuccessMessage
		{
			get => _successMessage;
			set => SetProperty(ref _successMessage, value);
		}

		private void ValidateLicense()
		{
			LicenseHasError = false;
			LicenseError = "";
		}

		/// <summary>
		/// Reset nulls both messages, so callers set SuccessMessage or ErrorMessage only after
		/// calling it.
		/// </summary>
		private void Reset(LoadingState loadingState)
		{
			ValidateLicense();
			LoadingState = loadingState;
			ProgressLabel = null;
			ProgressValue = 0;
			ErrorMessage = null;
			SuccessMessage = null;
		}

		#endregion

		#region Constructor

		public BridgeWindowViewModel(IEventAggregator eventAggregator, IBridgeService bridgeService)
		{
			_eventAggregator = eventAggregator;
			_bridgeService = bridgeService;
			Reset(LoadingState.Idle);
		}

		#endregion

		#region LoadOblera

		/// <summary>
		/// Only CombineByGroup needs a grouping; CombineNone and CombineAll pass an empty list.
		/// Example: CombineByGroup with every grouping box unchecked gives false and disables the
		/// command.
		/// </summary>
		public bool CanLoad()
		{
			return CombineMode != CombineMode.CombineByGroup || GetGrouping().Count > 0;
		}

		private DelegateCommand _loadObleraCommand;

		/// <summary>
		/// Built on first access; each ObservesProperty re-queries CanLoad when that property
		/// changes. Modifier and threshold properties are not observed, as CanLoad ignores them.
		/// </summary>
		public DelegateCommand LoadObleraCommand => _loadObleraCommand ?? (_loadObleraCommand = new DelegateCommand(LoadOblera, CanLoad)
			.ObservesProperty(() => CombineMode)
			.ObservesProperty(() => CombineByDiscipline)
			.ObservesProperty(() => CombineByModel)
			.ObservesProperty(() => CombineByWorkset)
			.ObservesProperty(() => CombineByCategory)
			.ObservesProperty(() => CombineByFamily)
			.ObservesProperty(() => CombineByType)
			.ObservesProperty(() => CombineByElement)
			.ObservesProperty(() => CombineByMaterial)
		);

		private async void LoadOblera()
		{
			Reset(LoadingState.Loading);

			// Progress<T> posts each report to the synchronization context captured when it is
			// constructed here, whatever thread the service reports from.
			var progress = new Progress<(string message, double progress)>(value =>
			{
				ProgressLabel = value.message;
				ProgressValue = value.progress;
			});

			var sw = new System.Diagnostics.Stopwatch();
			sw.Start();
			try
			{
				// A fresh source per run; Dismiss cancels through this field and Dispose disposes
				// the latest one.
				_loadCancellationTokenSource = new CancellationTokenSource();

				// Grouping, modifiers and threshold are computed once here, so changing options
				// during the run does not affect it.
				await _bridgeService.LoadOblera(
					LoadRooms,
					CombineMode,
					GetGrouping(),
					GetOrderedModifiers(),
					VertexWeldThreshold,
					progress, _loadCancellationTokenSource.Token);
				// Reset comes first because it nulls SuccessMessage. Elapsed shows as hh:mm:ss, so
				// a 3.2 s run reads 00:00:03.
				Reset(LoadingState.Success);
				SuccessMessage = $"Operation completed in {sw.Elapsed:hh\\:mm\\:ss}";
			}
			catch (OperationCanceledException)
			{
				// A cancelled file pick ends here too, with no Dismiss to reset the state.
				Reset(LoadingState.Idle);
			}
			catch (Exception ex)
			{
				// Other failures, such as the ArgumentException the stub throws for missing
				// arguments, are logged and their message shown.
				Log.Error(ex);
				Reset(LoadingState.Failed);
				ErrorMessage = ex.Message;
			}
		}

		#endregion

		#region Dismiss/Cancel

		private CancellationTokenSource _loadCancellationTokenSource;

		private DelegateCommand _dismissCommand;
		public DelegateCommand DismissCommand => _dismissCommand ?? (_dismissCommand = new DelegateCommand(Dismiss));

		/// <summary>
		/// Cancels only while Loading; the cancelled await then reaches the
		/// OperationCanceledException handler, which resets to Idle again. The immediate Reset
		/// shows Idle before the service sees the cancellation. BridgeWindow handles CloseRequested
		/// by hiding or closing according to ClosedAction.
		/// </summary>
		private void Dismiss()
		{
			if (LoadingState == LoadingState.Loading)
			{
				_loadCancellationTokenSource?.Cancel();
			}

			Reset(LoadingState.Idle);
			_eventAggregator.GetEvent<BridgeWindow.Events.CloseRequested>().Publish();
		}

		#endregion

		/// <summary>
		/// Disposes the source made by the most recent LoadOblera run, if any.
		/// </summary>
		public void Dispose()
		{
			_loadCancellationTokenSource?.Dispose();
		}
	}
}
