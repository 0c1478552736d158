// Stand-in for Prism's DelegateCommand (Prism.Commands): an ICommand over an Action and an
// optional Func<bool>, re-evaluated when an observed property changes.
using System;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Windows.Input;

namespace Prism.Commands
{
	public class DelegateCommand : ICommand
	{
		private readonly Action _execute;
		private readonly Func<bool> _canExecute;

		public DelegateCommand(Action execute) : this(execute, () => true) { }

		public DelegateCommand(Action execute, Func<bool> canExecute)
		{
			_execute = execute;
			_canExecute = canExecute;
		}

		public event EventHandler CanExecuteChanged;

		public bool CanExecute() => _canExecute();

		public void Execute() => _execute();

		bool ICommand.CanExecute(object parameter) => CanExecute();

		void ICommand.Execute(object parameter) => Execute();

		/// <summary>
		/// Raises CanExecuteChanged whenever the owner of the property (e.g. () => Owner.Name, or
		/// () => Name inside the owner) reports a change of that property.
		/// </summary>
		public DelegateCommand ObservesProperty<T>(Expression<Func<T>> propertyExpression)
		{
			var member = (MemberExpression)propertyExpression.Body;
			var owner = Expression.Lambda<Func<INotifyPropertyChanged>>(member.Expression).Compile()();
			owner.PropertyChanged += (s, e) =>
			{
				if (e.PropertyName == member.Member.Name)
					CanExecuteChanged?.Invoke(this, EventArgs.Empty);
			};
			return this;
		}
	}
}
