using System.ComponentModel;

namespace ScreenBlackbox.Settings.Model;

/// <summary>
/// Base of the classes that WPF binds; raises PropertyChanged by name.
/// </summary>
public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged(string? name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>
    /// An empty name tells WPF that every property changed, so every binding reads again.
    /// </summary>
    protected void OnAllPropertiesChanged() => OnPropertyChanged(string.Empty);
}
