// Stand-in for the host's UI SDK (SDM.UI.Foundation; the host SDK is not to be had here): the
// themed control base, MVVM helpers and localization the plug-in uses.
using System.Collections;
using System.ComponentModel;
using System.Reflection;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Windows.Controls;
using System.Windows.Input;

namespace SDM.UI.Foundation
{
    /// <summary>Base of the host's views; the host's theme resources are not part of the stand-in.</summary>
    public class ThemedUserControl : UserControl
    {
    }
}

namespace SDM.UI.Foundation.Mvvm
{
    public abstract class ObservableObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        /// <summary>Raises PropertyChanged only when the value differs.</summary>
        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }
    }

    public sealed class RelayCommand(Action<object?> execute, Func<object?, bool>? canExecute = null) : ICommand
    {
        public event EventHandler? CanExecuteChanged;

        public bool CanExecute(object? parameter) => canExecute?.Invoke(parameter) ?? true;

        public void Execute(object? parameter) => execute(parameter);

        public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }

    public static class AsyncUi
    {
        /// <summary>Starts the operation; a failure is written to the error output with its name.</summary>
        public static void FireAndForget(Func<Task> operation, string operationName) => _ = Run(operation, operationName);

        private static async Task Run(Func<Task> operation, string operationName)
        {
            try
            {
                await operation();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"{operationName} failed: {ex}");
            }
        }
    }
}

namespace SDM.UI.Foundation.Localization
{
    public sealed record Language(string CultureName);

    public interface ILocalizationService
    {
        void RegisterResourceProviders(string prefix, Assembly assembly);
        string GetText(string key, string defaultValue);
    }

    /// <summary>Texts come from the .resources an assembly embeds, by key prefix; unknown keys keep their default.</summary>
    public sealed class LocalizationService : ILocalizationService
    {
        private readonly Dictionary<string, string> _texts = new();

        public void RegisterResourceProviders(string prefix, Assembly assembly)
        {
            foreach (var name in assembly.GetManifestResourceNames().Where(n => n.EndsWith(".resources")))
            {
                using var resources = new ResourceSet(assembly.GetManifestResourceStream(name)!);
                foreach (DictionaryEntry entry in resources)
                {
                    if (entry.Key is string key && key.StartsWith(prefix + ".") && entry.Value is string text)
                        _texts[key] = text;
                }
            }
        }

        public string GetText(string key, string defaultValue) => _texts.GetValueOrDefault(key, defaultValue);
    }

    public static class Loc
    {
        /// <summary>Set by the host; without it every text is its default.</summary>
        public static ILocalizationService? Service { get; set; }

        public static string T(string key, string defaultValue) => Service?.GetText(key, defaultValue) ?? defaultValue;
    }
}
