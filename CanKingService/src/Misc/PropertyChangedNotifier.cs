/*
 * Gives derived classes change notification that can be paused. While paused, OnPropertyChanged
 * records property names instead of raising events, and re-enabling can raise each recorded name
 * once. SetProperty notifies only when Equals reports a change.
 */
namespace CanKingService.Misc;

using System.ComponentModel;
using System.Runtime.CompilerServices;

public class PropertyChangedNotifier : INotifyPropertyChanged
{
    private readonly HashSet<string> _disabledEvents = new HashSet<string>();

    private bool _disablePropertyChangedEvents = false;

    public event PropertyChangedEventHandler? PropertyChanged;

    public void DisablePropertyChangedEvents()
    {
        if (!_disablePropertyChangedEvents)
        {
            // Clearing only on the first disable means a repeated Disable call keeps the names
            // already recorded.
            _disabledEvents.Clear();
            _disablePropertyChangedEvents = true;
        }
    }

    public void EnablePropertyChangedEvents(bool raiseAllDisabledEvents)
    {
        if (_disablePropertyChangedEvents)
        {
            var copy = _disabledEvents.ToArray();
            // The flag is reset before raising, so OnPropertyChanged invokes handlers instead of
            // recording the names again.
            _disablePropertyChangedEvents = false;
            _disabledEvents.Clear();

            if (raiseAllDisabledEvents)
            {
                foreach (var key in copy)
                {
                    OnPropertyChanged(key);
                }
            }
        }
    }

    protected virtual void OnPropertyChanged(string propertyName)
    {
        if (_disablePropertyChangedEvents)
        {
            // The set drops duplicates, so changing one property three times while paused yields a
            // single event later.
            _disabledEvents.Add(propertyName);
            return;
        }

        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    protected bool SetProperty<T>(ref T field, T newValue, [CallerMemberName] string propertyName = "")
    {
        if (!Equals(field, newValue))
        {
            field = newValue;
            OnPropertyChanged(propertyName);
            return true;
        }
        return false;
    }
}
