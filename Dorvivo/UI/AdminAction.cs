namespace Dorvivo.UI;

/// <summary>What the control panel asked for when it closed.</summary>
internal enum AdminAction
{
    /// <summary>
    /// First member, so it is the enum's default zero value.
    /// </summary>
    None,
    Reload,
    Reconfigure,
    Hardware,
    Network,
    ToggleAutoStart,
    ToggleLocked,
    ClearWebData,
    Info,
    Quit
}
