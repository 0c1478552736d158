using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using Prism.Events;
using Oblera.Max.BridgeUI.Services;

namespace Oblera.Max.BridgeUI.Views
{
	public partial class BridgeWindow : Window
	{
		private readonly IEventAggregator _eventAggregator;
		private readonly IBridgeService _bridgeService;

		public BridgeWindow(IEventAggregator eventAggregator, IBridgeService bridgeService)
		{
			_eventAggregator = eventAggregator;
			_bridgeService = bridgeService;
			// The service gets the window before InitializeComponent runs.
			_bridgeService.AttachOwnerWindow(this);

			InitializeComponent();

			SubscribeToEvents();
		}

		/// <summary>
		/// In Hide mode the close is cancelled, so the same window can be shown again later.
		/// </summary>
		protected override void OnClosing(CancelEventArgs e)
		{
			if (_bridgeService.ClosedAction == ClosedAction.Hide)
			{
				e.Cancel = true;
				Hide();
			}
		}

		#region Closing

		private void CloseWindow()
		{
			if (_bridgeService.ClosedAction == ClosedAction.Hide)
			{
				Hide();
				return;
			}

			Close();
		}

		#endregion

		#region Event Handlers

		private void SubscribeToEvents()
		{
			// Dismiss in the view model publishes CloseRequested, and this handler reacts to it.
			_eventAggregator.GetEvent<Events.CloseRequested>().Subscribe(CloseWindow);
		}

		// This alone answers most numeric text input questions in WPF
		// http://social.msdn.microsoft.com/Forums/vstudio/en-US/3cd92d57-1978-419f-9fe9-4c5abb239e18/limit-the-texbox-input-to-numbers-in-wpf

		private static readonly Regex _regex = new Regex("[^0-9.-]+"); //regex that matches disallowed text

		private void NumericTextbox_OnPreviewTextInput(object sender, TextCompositionEventArgs e)
		{
			// Ensure the text is allowed to be input, otherwise set the Handled flag to true to mark the event as handled,
			// which stops routing any further.
			e.Handled = !IsNumericTextAllowed(e.Text);
		}

		/// <summary>
		/// Only digits, '.' and '-' pass. Text like "1.2.3" or "-" still gets through, and
		/// VertexWeldThreshold then falls back to its default.
		/// </summary>
		private static bool IsNumericTextAllowed(string text)
		{
			return !_regex.IsMatch(text);
		}

		private void NumericTextbox_OnPasting(object sender, DataObjectPastingEventArgs e)
		{
			if (e.DataObject.GetDataPresent(typeof(string)))
			{
				var text = (string)e.DataObject.GetData(typeof(string));
				if (!IsNumericTextAllowed(text))
				{
					e.CancelCommand();
				}
			}
			else
			{
				// Pasted data with no string form is rejected.
				e.CancelCommand();
			}
		}

		#endregion

		public class Events
		{
			public class CloseRequested : PubSubEvent { }
		}
	}
}
