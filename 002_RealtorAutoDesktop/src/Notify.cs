/*
 * Base for bindable classes: Set assigns the value and raises PropertyChanged only when it differs
 * under default equality, returning whether it changed. CallerMemberName fills in the property
 * name.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
namespace RealtorAuto.Desktop;
public abstract class Notify : INotifyPropertyChanged {
	public event PropertyChangedEventHandler? PropertyChanged;
	protected void Changed([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
	protected bool Set<T>(ref T value, T next, [CallerMemberName] string? name = null) {
		if (EqualityComparer<T>.Default.Equals(value, next)) return false;
		value = next; Changed(name); return true;
	}
}
