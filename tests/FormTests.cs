/*
 * Checks the forms the curse gives: which key, time of day and curse stage lead to which form, how
 * the body and form visuals are attached, and what each form's attacks hit and for how much.
 * Damage, effects and animations are read from the printed lines. PlaceStump adds a piece with two
 * colliders, and its Hits counter shows how often a single attack reached it.
 */
using UnityEngine;
using Xunit;
using static World;

public class FormTests
{
    /// <summary>
    /// Both constants are the same command. The first Curseberry curses, a second one a second
    /// later empowers, and the names only mark the step.
    /// </summary>
    const string Cursed = "eat Curseberry", Empower = "eat Curseberry";

    [Fact]
    public void GAtNightMakesAFenringAndGAgainReturns()
    {
        var output = Fresh(Cursed, "night", "key G", "wait 2", "status");
        Assert.Contains("You are a Fenring!", output);
        Assert.Contains("[fx] vfx_corpse_destruction", output);
        Assert.Contains("[fx] sfx_wolf_howl", output);
        // The transformation prints no [power] line. After the return, a direct gpower trigger
        // prints one again.
        Assert.DoesNotContain("[power]", output);
        // The body stays attached but at scale 0.001, and a clone of the Fenring visual is
        // attached beside it at full scale.
        Assert.Contains("attached: Visual [Body] scale 0.001; Visual(Clone) [Fenring] scale 1", output);
        Assert.True(Has("SE_FenrirForm"));
        // The form behaviour's object carries no CharacterAnimEvent.
        Assert.Null(Me.GetComponentInChildren<FenrirCurseMod.FenrirFormBehavior>().GetComponent<CharacterAnimEvent>());

        output = Run("key G", "wait 2", "status");
        Assert.Contains("You returned to human form.", output);
        // The newline after scale 1 shows that nothing follows the body on that line, so the form
        // visual is gone. Stripping carriage returns keeps the check the same with either line
        // ending.
        Assert.Contains("attached: Visual [Body] scale 1\n", output.Replace("\r", ""));
        Assert.False(Has("SE_FenrirForm"));
        Assert.Contains("[power]", Capture(() => Me.GetComponent<ZSyncAnimation>().SetTrigger("gpower")));
    }

    [Fact]
    public void GByDayOnlyWarnsAndEndsAForm()
    {
        var output = Fresh(Cursed, "key G", "wait 2");
        // By day, G only warns, and no form starts.
        Assert.Contains("The beast rests. You can only transform at night.", output);
        Assert.DoesNotContain("You are", output);
        // G by day still ends a form that began at night.
        output = Run("night", "key G", "wait 2", "day", "key G", "wait 2");
        Assert.Contains("You returned to human form.", output);
        Assert.False(Has("SE_FenrirForm"));
    }

    [Fact]
    public void FormFollowsTheCurseAndTheWhiteBerry()
    {
        Assert.Contains("[Wolf]", Fresh(Cursed, "key H", "wait 2", "status"));
        Assert.True(Has("SE_WolfForm"));
        Assert.Contains("You returned to human form.", Run("key H", "wait 2"));

        // State carries over: after empowering, H gives the Ulv form instead of the Wolf.
        Assert.Contains("[Ulv]", Run("wait 1", Empower, "key H", "wait 2", "status"));
        Run("key H", "wait 2");
        Assert.Contains("[Fenring_Cultist]", Run("night", "key G", "wait 2", "status"));
        Assert.True(Has("SE_EnhancedForm"));
        Run("key G", "wait 2");
        // It is still night from the earlier night command, and after the white berry, G gives the
        // Hildir cultist form.
        Assert.Contains("[Fenring_Cultist_Hildir]", Run("eat Whiteberry", "key G", "wait 2", "status"));
    }

    [Fact]
    public void NoCurseNoForm()
    {
        // Without the curse, neither key starts a form or sets the gpower trigger.
        var output = Fresh("night", "key G", "wait 2", "key H", "wait 2", "status");
        Assert.DoesNotContain("You are", output);
        Assert.DoesNotContain("gpower", output);
    }

    [Fact]
    public void DeathAndRelogEndTheFormAndTheKeyWorksAgain()
    {
        // Death ends the wolf form, leaving the body at full scale.
        Fresh(Cursed, "key H", "wait 2", "die");
        Assert.Contains("attached: Visual [Body] scale 1", Run("status"));
        Assert.Contains("You are a Wolf!", Run("key H", "wait 2"));
        // If the relog had left the form on, this H press would return to human form instead of
        // printing the wolf line.
        Run("relog");
        Assert.Contains("You are a Wolf!", Run("key H", "wait 2"));
    }

    [Fact]
    public void FenringClawsInAConeNotThroughWallsAndAddsTheSkill()
    {
        // The Wolf is spawned with no number and the Fenring with -2, and only the Wolf is
        // expected to take the claw.
        Fresh(Cursed, "night", "key G", "wait 2", "spawn Wolf", "spawn Fenring -2");
        var output = Run("mouse 0", "wait 1.5");
        Assert.Contains("[anim] Player(Clone): attack_claw0", output);
        Assert.Contains("Wolf(Clone) takes 60 slash damage", output);
        Assert.DoesNotContain("Fenring(Clone) takes", output);
        // No swing plays with the claw, and even a direct swing trigger prints nothing while in
        // form.
        Assert.DoesNotContain("swing", output);
        Assert.DoesNotContain("swing", Capture(() => Me.GetComponent<ZSyncAnimation>().SetTrigger("swing")));

        // The skill is raised by 10 for one attack and lowered back, so later hits in this test
        // are at the starting level.
        Me.GetSkills().CheatRaiseSkill("Unarmed", 10);
        Assert.Contains("Wolf(Clone) takes 120 slash damage", Run("mouse 1", "wait 1.5"));
        Me.GetSkills().CheatRaiseSkill("Unarmed", -10);

        // The stump's first collider sits 0.3 behind the player and the second 1.2 ahead. One
        // attack must count exactly one hit.
        var stump = PlaceStump();
        Run("mouse 0", "wait 1.5");
        Assert.Equal(1, stump.Hits);

        // With a wood wall spawned, the claw hits nothing.
        Assert.DoesNotContain("takes", Run("spawn woodwall 1", "mouse 0", "wait 1.5"));
        // O plays the taunt animation. After G returns to human form, the left button swings
        // again.
        Assert.Contains("[anim] Player(Clone): attack_taunt", Run("key O", "wait 2.5"));
        Assert.Contains("[anim] Player(Clone): swing", Run("key G", "wait 2", "mouse 0"));
    }

    [Fact]
    public void FenringLeapsForwardAndClaws()
    {
        var output = Fresh(Cursed, "night", "key G", "wait 2", "spawn Wolf", "mouse 2", "wait 2");
        Assert.Contains("[anim] Player(Clone): attack_jump", output);
        Assert.Contains("Wolf(Clone) takes 95 slash damage", output);
        // The leap must carry the player forward to a z between 0.5 and 1.2.
        Assert.InRange(Me.transform.position.z, 0.5f, 1.2f);
    }

    [Fact]
    public void FormsAttackOnlyOnTheGround()
    {
        Fresh(Cursed, "key H", "wait 2", "spawn Wolf");
        // At height 5 the player is in the air, and the first attack does not start.
        Me.transform.position = new Vector3(0f, 5f, 0f);
        Assert.DoesNotContain("attack1", Run("mouse 0", "wait 1"));
        // A second later, the same attack hits for 40.
        Assert.Contains("Wolf(Clone) takes 40 slash damage", Run("wait 1", "mouse 0", "wait 1"));
    }

    [Fact]
    public void CultistBreathesFireWhileEitrLasts()
    {
        Fresh(Cursed, "wait 1", Empower, "night", "key G", "wait 2");
        // The empowered Cultist form gives 50 maximum eitr.
        Assert.Equal(50f, Me.GetMaxEitr());
        var stump = PlaceStump();
        // The stump and the Fenring must each take four or five fire hits of 20, and more than 10
        // eitr must be spent.
        var output = Run("wait 10", "spawn Fenring", "mouse 1 1", "status");
        Assert.InRange(stump.Hits, 4, 5);
        Assert.Contains("[fx] fx_fenring_flames", output);
        Assert.InRange(Count(output, "Fenring(Clone) takes 20 fire damage"), 4, 5);
        Assert.True(Me.GetEitr() < 40f);
        // After the command, the fire stops: a further second brings no hits, and the animator's
        // attack_fire is false.
        Assert.DoesNotContain("takes", Run("wait 1"));
        Assert.False(Me.GetComponentInChildren<FenrirCurseMod.CultistFormBehavior>().GetComponentInChildren<Animator>().GetBool("attack_fire"));

        // The longer hold empties eitr to 0. Only the text from [status] on is checked, so flames
        // printed earlier in the same output don't count.
        output = Run("mouse 1 5", "status");
        Assert.Equal(0f, Me.GetEitr());
        Assert.DoesNotContain("fx_fenring_flames(Clone)", output.Substring(output.IndexOf("[status]")));

        // The claw and the leap each add one stump hit and the howl adds none, so the count rises
        // by exactly 2.
        int fired = stump.Hits;
        output = Run("wait 3", "mouse 0", "wait 1", "mouse 2", "wait 2", "key O", "wait 2.5");
        Assert.Contains("Fenring(Clone) takes 85 slash damage", output);
        Assert.Contains("Fenring(Clone) takes 140 slash damage", output);
        Assert.Equal(fired + 2, stump.Hits);
        Assert.Contains("[anim] Player(Clone): attack_taunt", output);
        Assert.DoesNotContain("swing", output);

        // The howl ends the fire.
        Input.PressMouse(1);
        output = Run("wait 0.5", "key O", "wait 1", "status");
        Input.ReleaseMouse(1);
        Assert.DoesNotContain("fx_fenring_flames(Clone)", output.Substring(output.IndexOf("[status]")));
    }

    [Fact]
    public void WolfBitesThreeWays()
    {
        // The three buttons bite for 40, 60 and 80, and the third plays attack3.
        var output = Fresh(Cursed, "key H", "wait 2", "spawn Fenring", "mouse 0", "wait 1", "mouse 1", "wait 1", "mouse 2", "wait 1.5");
        Assert.Contains("Fenring(Clone) takes 40 slash damage", output);
        Assert.Contains("Fenring(Clone) takes 60 slash damage", output);
        Assert.Contains("Fenring(Clone) takes 80 slash damage", output);
        Assert.Contains("[anim] Player(Clone): attack3", output);
        var stump = PlaceStump();
        Run("mouse 0", "wait 1");
        // One bite counts one stump hit, as with the claw.
        Assert.Equal(1, stump.Hits);
    }

    [Fact]
    public void UlvBitesAndLeapsForward()
    {
        var output = Fresh(Cursed, "wait 1", Empower, "key H", "wait 2", "spawn Wolf", "mouse 0", "wait 1", "mouse 1", "wait 1");
        Assert.Contains("Wolf(Clone) takes 40 slash damage", output);
        Assert.Contains("Wolf(Clone) takes 60 slash damage", output);
        // The leap reaches the Fenring spawned with 6, hits it for 80, and leaves the player at a
        // z between 4 and 5.
        output = Run("spawn Fenring 6", "mouse 2", "wait 1.5");
        Assert.Contains("Fenring(Clone) takes 80 slash damage", output);
        Assert.InRange(Me.transform.position.z, 4f, 5f);
        var stump = PlaceStump();
        Run("mouse 0", "wait 1");
        Assert.Equal(1, stump.Hits);
    }
}
