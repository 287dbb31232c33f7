// Stands in for the SDM host platform (not available here): text lookup, dialog helpers and toasts.
using System.Reflection;
using System.Resources;
using Prism.Dialogs;
using Prism.Events;

namespace SDM.UI.Foundation.Localization
{
    public interface ILocalizationService
    {
        string GetText(string key, string defaultValue);

        void RegisterResourceProviders(string module, Assembly assembly);
    }

    /// <summary>Looks keys up in the string resources of the assemblies registered with it.</summary>
    public sealed class LocalizationService : ILocalizationService
    {
        private readonly List<ResourceManager> _providers = new();

        public LocalizationService()
        {
            Loc.Service = this;
        }

        public string GetText(string key, string defaultValue)
        {
            foreach (var provider in _providers)
            {
                var text = provider.GetString(key);
                if (text != null)
                {
                    return text;
                }
            }

            return defaultValue;
        }

        public void RegisterResourceProviders(string module, Assembly assembly)
        {
            foreach (var name in assembly.GetManifestResourceNames().Where(n => n.EndsWith(".resources", StringComparison.Ordinal)))
            {
                _providers.Add(new ResourceManager(name[..^".resources".Length], assembly));
            }
        }
    }

    public static class Loc
    {
        internal static ILocalizationService? Service { get; set; }

        /// <summary>The registered translation, else the fallback, else the key.</summary>
        public static string T(string key, string? fallback)
            => Service?.GetText(key, fallback ?? key) ?? fallback ?? key;
    }
}

namespace SDM.UI.Foundation.Dialogs
{
    public static class DialogServiceExtensions
    {
        public static Task<IDialogResult> ShowConfirmAsync(this IDialogService dialogs, string message, string? title)
            => ShowAsync(dialogs, "Confirm", message, title);

        public static Task<IDialogResult> ShowWarningAsync(this IDialogService dialogs, string message, string? title)
            => ShowAsync(dialogs, "Warning", message, title);

        public static Task<IDialogResult> ShowErrorAsync(this IDialogService dialogs, string message, string? title)
            => ShowAsync(dialogs, "Error", message, title);

        private static Task<IDialogResult> ShowAsync(IDialogService dialogs, string name, string message, string? title)
        {
            var completion = new TaskCompletionSource<IDialogResult>();
            dialogs.ShowDialog(
                name,
                new DialogParameters { ["Message"] = message, ["Title"] = title },
                result => completion.TrySetResult(result));
            return completion.Task;
        }
    }
}

namespace SDM.Core.Events
{
    public enum ToastLevel
    {
        Info,
        Success,
        Warning,
        Error
    }

    public sealed record ToastMessage(string Message, ToastLevel Level, int DurationMs);

    public sealed class ToastEvent : PubSubEvent<ToastMessage>;

    public static class ToastExtensions
    {
        public static void PublishToast(this IEventAggregator events, string message, ToastLevel level, int durationMs = 3000)
            => events.GetEvent<ToastEvent>().Publish(new ToastMessage(message, level, durationMs));
    }
}
