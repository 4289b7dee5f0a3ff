using System.Media;

namespace LansarelTray;

/// <summary>Short cues for a hands-free take, which has no key held to tell it is running.</summary>
public static class Sounds
{
    public static void HandsFreeStart() => SystemSounds.Asterisk.Play();
    public static void HandsFreeStop() => SystemSounds.Exclamation.Play();
}
