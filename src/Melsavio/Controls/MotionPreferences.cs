namespace Melsavio.Controls;

// Whether entrance and transition animations play (off = reduced motion).
public static class MotionPreferences
{
    public static bool AnimationsEnabled { get; set; } = true;
}
