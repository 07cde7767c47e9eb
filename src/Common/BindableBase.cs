/*
 * Gives bindable objects INotifyPropertyChanged support: SetProperty stores a changed value and
 * raises PropertyChanged, while OnPropertyChanged logs, rather than rethrows, any exception that a
 * handler throws.
 */
using System;
using System.Runtime.CompilerServices;
using System.ComponentModel;

namespace Freda_Maui.Common
{
	public abstract class BindableBase : INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler? PropertyChanged;

		protected bool SetProperty<T>(ref T storage, T value,
				[CallerMemberName] string? propertyName=null)
		{
			// Values equal under object.Equals, including two nulls, return false and raise no
			// event.
			if (object.Equals(storage, value))
			{
				return false;
			}
			storage = value;
			OnPropertyChanged(propertyName);
			return true;
		}

		protected void OnPropertyChanged([CallerMemberName] string? propertyName=null)
		{
			// The pattern reads the delegate once, so a handler removed meanwhile can't cause a
			// null call.
			if (PropertyChanged is PropertyChangedEventHandler curEventHandler)
			{
				try
				{
					curEventHandler(this, new PropertyChangedEventArgs(propertyName));
				}
				catch (Exception ex)
				{
					if (propertyName == null)
					{
						App.LogMessage("ERROR: BindableBase.OnPropertyChanged: exception throw when handling change to NULL");
					}
					else
						App.LogMessage($"ERROR: BindableBase.OnPropertyChanged: exception throw when handling change to '{propertyName.ToString()}'");
				}
			}
		}
	}
}
