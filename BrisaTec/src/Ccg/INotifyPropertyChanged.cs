/*
 * Own interface, not System.ComponentModel's, with one PropertyChanged event.
 */
using System;

namespace BrisaTec.Ccg {
	public interface INotifyPropertyChanged {
		event EventHandler<PropertyChangedArgs> PropertyChanged;
	}
}
