// Stand-in for Prism's ViewModelLocator (Prism.Mvvm): AutoWireViewModel="True" on a view
// Views.X sets its DataContext to ViewModels.XViewModel from the same assembly.
using System;
using System.Windows;

namespace Prism.Mvvm
{
	public static class ViewModelLocator
	{
		/// <summary>
		/// Builds a view model of the given type; PrismApplication points it at its container.
		/// </summary>
		internal static Func<Type, object> ViewModelFactory { get; set; } = Activator.CreateInstance;

		public static readonly DependencyProperty AutoWireViewModelProperty = DependencyProperty.RegisterAttached(
			"AutoWireViewModel", typeof(bool), typeof(ViewModelLocator), new PropertyMetadata(false, OnAutoWireViewModelChanged));

		public static bool GetAutoWireViewModel(DependencyObject obj) => (bool)obj.GetValue(AutoWireViewModelProperty);

		public static void SetAutoWireViewModel(DependencyObject obj, bool value) => obj.SetValue(AutoWireViewModelProperty, value);

		private static string GetViewModelTypeName(Type viewType)
			=> viewType.FullName.Replace(".Views.", ".ViewModels.") + "ViewModel";

		private static void OnAutoWireViewModelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			if (!(bool)e.NewValue || !(d is FrameworkElement view))
				return;
			var viewModelType = view.GetType().Assembly.GetType(GetViewModelTypeName(view.GetType()), true);
			view.DataContext = ViewModelFactory(viewModelType);
		}
	}
}
