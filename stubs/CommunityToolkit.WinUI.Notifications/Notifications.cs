/*
 * Stand-in for CommunityToolkit.WinUI.Notifications and Windows' notification centre, with only
 * what WindowsToastService calls: a shown toast is kept in an in-memory history and its texts are
 * written to the trace; History.Remove drops the toast with that tag and group.
 */
using System.Diagnostics;

namespace CommunityToolkit.WinUI.Notifications;

public enum ToastGenericAppLogoCrop
{
    Default
}

public sealed class ToastNotification
{
    public string Tag { get; set; } = "";
    public string Group { get; set; } = "";
    public IReadOnlyList<string> Texts { get; init; } = [];
    public IReadOnlyDictionary<string, string> Arguments { get; init; } = new Dictionary<string, string>();
    public Uri? AppLogo { get; init; }
}

public sealed class ToastContentBuilder
{
    private readonly List<string> _texts = new();
    private readonly Dictionary<string, string> _arguments = new();
    private Uri? _appLogo;

    public ToastContentBuilder AddArgument(string key, string value)
    {
        _arguments[key] = value;
        return this;
    }

    public ToastContentBuilder AddText(string text)
    {
        _texts.Add(text);
        return this;
    }

    public ToastContentBuilder AddAppLogoOverride(Uri uri, ToastGenericAppLogoCrop hintCrop, string alternateText)
    {
        _appLogo = uri;
        return this;
    }

    public void Show(Action<ToastNotification> customize)
    {
        var toast = new ToastNotification { Texts = _texts.ToList(), Arguments = new Dictionary<string, string>(_arguments), AppLogo = _appLogo };
        customize(toast);
        ToastNotificationManagerCompat.History.Add(toast);
        Trace.WriteLine("Toast: " + string.Join(" | ", toast.Texts));
    }
}

public sealed class ToastNotificationHistoryCompat
{
    private readonly List<ToastNotification> _shown = new();

    internal void Add(ToastNotification toast)
    {
        lock (_shown) _shown.Add(toast);
    }

    public void Remove(string tag, string group)
    {
        lock (_shown) _shown.RemoveAll(t => t.Tag == tag && t.Group == group);
    }
}

public static class ToastNotificationManagerCompat
{
    public static ToastNotificationHistoryCompat History { get; } = new();
}
