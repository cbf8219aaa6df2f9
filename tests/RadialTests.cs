/*
 * Checks the curse group added to the radial ring, whose entries act as the form keys, and
 * FenrirInput's short-lived key presses.
 */
using FenrirCurseMod;
using UnityEngine;
using Xunit;
using static World;

public class RadialTests
{
    [Fact]
    public void CurseGroupListsTheFormsAndPickingActsAsTheKey()
    {
        Assert.Contains("[radial] Emotes\n", Fresh("radial").Replace("\r", ""));
        // Picking Wave closes the ring, since emote elements close on interact.
        Run("pick Emotes", "pick Wave");

        // Pick matches a name prefix, ignoring case, and the group's Interact opens the curse
        // ring.
        var output = Run("eat Curseberry", "radial", "pick Fenrir Curse");
        Assert.Contains("[radial] Emotes | Fenrir Curse [TrophyFenring]", output);
        // Each entry shows its key and, in brackets, its icon sprite.
        Assert.Contains("[radial] Fenring Form (G) [TrophyFenring] | Wolf Form (H) [TrophyWolf]\n", output.Replace("\r", ""));
        Assert.Contains("You are a Wolf!", Run("pick Wolf Form", "wait 2"));

        Run("key H", "wait 2", "wait 1", "eat Curseberry", "night", "key G", "wait 2");
        // Empowered and in the Cultist form, the ring lists three entries.
        Assert.Contains("[radial] Cultist Form (G) [TrophyCultist] | Ulv Form (H) [TrophyUlv] | Howl (O) [TrophyWolf]", Run("radial", "pick Fenrir Curse"));
    }

    [Fact]
    public void PressedKeyLastsHalfASecondAndIsTakenOnce()
    {
        Fresh();
        // A pressed key reads as down once, and a different key does not.
        FenrirInput.Press(KeyCode.O);
        Assert.True(FenrirInput.KeyDown(KeyCode.O));
        Assert.False(FenrirInput.KeyDown(KeyCode.O));
        FenrirInput.Press(KeyCode.O);
        Assert.False(FenrirInput.KeyDown(KeyCode.H));
        // After 0.6 s, past the half second, an untaken press has lapsed.
        Run("wait 0.6");
        Assert.False(FenrirInput.KeyDown(KeyCode.O));
    }
}
