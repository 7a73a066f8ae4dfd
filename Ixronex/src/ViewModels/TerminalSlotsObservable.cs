/*
 * Raises property-change notices; Changed takes the caller's member name unless given one, and
 * null signals every property.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Ixronex.ViewModels
{
    public abstract class TerminalSlotsObservable : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        protected void Changed([CallerMemberName] string? name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
