namespace Jalnolor.Ui.Rules;

/// <summary>
/// A control that needs arming fires only when pressed again within the window.
/// </summary>
internal static class ArmRules
{
    internal const float Window = 4f;

    /// <summary>
    /// An empty key can never fire, even when nothing is armed.
    /// </summary>
    internal static bool Fires(string armed, string key, float armedAt, float now, float window = Window)
        => !string.IsNullOrEmpty(key) && armed == key && now - armedAt <= window;

    /// <summary>
    /// Touching a different control disarms; touching the armed one keeps it armed.
    /// </summary>
    internal static string Disarm(string armed, string touched) => armed == touched ? armed : string.Empty;

    internal static bool Expired(string armed, float armedAt, float now, float window = Window)
        => !string.IsNullOrEmpty(armed) && now - armedAt > window;
}
