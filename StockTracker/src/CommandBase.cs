/*
 * Base ICommand for the app's commands. Any PropertyChanged on the shared DataModel raises
 * CanExecuteChanged on the UI dispatcher, so bound controls re-query CanExecute. Helpers take the
 * main view model or the selected position from the command parameter.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;

namespace StockTracker
{
	public class CommandBase : ICommand
	{
		protected DataModel Model { get; set; }

		public event EventHandler CanExecuteChanged;

		public CommandBase()
		{
		}

		public CommandBase(DataModel model)
		{
			Model = model;
			Model.PropertyChanged += HandlePropertyChanged;
		}

		public virtual void HandlePropertyChanged(object sender, PropertyChangedEventArgs args)
		{
			RaiseCanExecuteChanged();
		}

		public void RaiseCanExecuteChanged()
		{
			// Invoke is synchronous, so a caller on another thread waits for the handlers. Without
			// an application nothing is raised.
			if (CanExecuteChanged != null && Application.Current != null)
				Application.Current.Dispatcher.Invoke(() => CanExecuteChanged(this, EventArgs.Empty), System.Windows.Threading.DispatcherPriority.Normal);
		}

		public virtual bool CanExecute(object parameter)
		{
			return true;
		}

		public virtual void Execute(object parameter)
		{
		}

		protected static MainWindowViewModel GetMainWindowViewModel(object parameter)
		{
			return parameter as MainWindowViewModel;
		}

		/// <summary>
		/// A MainWindowViewModel parameter yields its selected position, which may be null.
		/// Otherwise the parameter itself is returned if it is a Position, or null if it is not.
		/// </summary>
		protected static Position GetPosition(object parameter)
		{
			MainWindowViewModel mainWindowVM = parameter as MainWindowViewModel;
			if (mainWindowVM != null)
			{
				return mainWindowVM.SelectedPosition;
			}

			return parameter as Position;
		}
	}
}
