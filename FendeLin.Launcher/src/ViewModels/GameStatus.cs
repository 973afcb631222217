namespace FendeLin.Launcher.ViewModels;

public enum GameInstallState
{
    NotInstalled,
    NeedsUpdate,
    Ready
}

public enum GameAvailability
{
    Available,
    Maintenance,
    Soon
}

// UI color category for status display
public enum GameStatusKind
{
    Neutral,
    Warning,
    Ok,
    Disabled
}
