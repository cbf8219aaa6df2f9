/*
 * Checks what a second player, made by the observer command and held as Host.Observer, shows of
 * the local player. It covers the form visual, animation triggers, sounds and fire, carried by the
 * player's ZNetView, the ZDO values under FenrirNet's keys and the RPC_Anim call. ObserverLine
 * cuts the output at the observer's status line, so the local player's own lines before it don't
 * count.
 */
using FenrirCurseMod;
using UnityEngine;
using Xunit;
using static World;

public class NetTests
{
    static string ObserverLine(string output) => output.Substring(output.IndexOf("[status] observer's view"));

    [Fact]
    public void ObserverSeesTheFormItsAttacksAndFire()
    {
        var output = Fresh("eat Curseberry", "wait 1", "eat Curseberry", "night", "observer", "key G", "wait 2", "status");
        // The observer shows the hidden body and a Fenring_Cultist clone, as the owner does.
        Assert.Contains("[status] observer's view: Visual [Body] scale 0.001; Visual(Clone) [Fenring_Cultist] scale 1", output);
        // The howl prints on two lines, consistent with one per player.
        Assert.Equal(2, Count(output, "[fx] sfx_wolf_howl"));

        output = Run("mouse 0", "wait 1");
        Assert.Contains("[anim] Player(Observer): attack_claw", output);
        Assert.Equal(2, Count(output, "[fx] sfx_cultist_attack"));

        Run("wait 10");
        Input.PressMouse(1);
        // While the fire button is held, the observer shows the flames. They are gone 0.1 s after
        // release.
        Assert.Contains("fx_fenring_flames(Clone)", ObserverLine(Run("wait 0.5", "status")));
        Input.ReleaseMouse(1);
        Assert.DoesNotContain("fx_fenring_flames", ObserverLine(Run("wait 0.1", "status")));

        Assert.Contains("observer's view: Visual [Body] scale 1\n", Run("key G", "wait 2", "status").Replace("\r", ""));
        Run("key G", "wait 2", "die");
        // After death, the observer's status is marked dead and shows only the body.
        Assert.Contains("observer's view (dead): Visual [Body] scale 1\n", Run("wait 0.1", "status").Replace("\r", ""));
    }

    [Fact]
    public void ViewTakesOnlyTheOwnersAllowedTriggersAndSounds()
    {
        Fresh("eat Curseberry", "night", "observer", "key G", "wait 2");
        var mine = Me.GetComponent<ZNetView>();
        var theirs = Host.Observer.GetComponent<ZNetView>();
        // The arguments are the trigger, then the sound. Sent through the observer's own view, the
        // RPC changes nothing on it.
        Assert.DoesNotContain("Observer", Capture(() => theirs.InvokeRPC(ZNetView.Everybody, FenrirNet.RPC_Anim, "attack_claw0", "sfx_wolf_attack")));
        // Through the owner's view, a trigger alone and a sound alone each reach the observer, but
        // vfx_corpse_destruction plays no effect.
        Assert.Contains("[anim] Player(Observer): attack_claw0", Capture(() => mine.InvokeRPC(ZNetView.Everybody, FenrirNet.RPC_Anim, "attack_claw0", "")));
        Assert.Contains("[fx] sfx_wolf_attack", Capture(() => mine.InvokeRPC(ZNetView.Everybody, FenrirNet.RPC_Anim, "", "sfx_wolf_attack")));
        Assert.DoesNotContain("[fx]", Capture(() => mine.InvokeRPC(ZNetView.Everybody, FenrirNet.RPC_Anim, "", "vfx_corpse_destruction")));
    }

    [Fact]
    public void ViewShowsOnlyAllowedFormsAndFireOnlyWithAForm()
    {
        Fresh("observer");
        var zdo = Me.GetComponent<ZNetView>().GetZDO();
        // A form off the allowed list shows nothing, and the fire flag set with it shows no
        // flames.
        zdo.Set(FenrirNet.FormKey, "Kvastur");
        zdo.Set(FenrirNet.FireKey, true);
        Assert.Contains("observer's view: Visual [Body] scale 1\n", Run("wait 0.1", "status").Replace("\r", ""));
        // With an allowed form, the still-set fire flag now shows the flames.
        zdo.Set(FenrirNet.FormKey, "Fenring_Cultist");
        Assert.Contains("[Fenring_Cultist] scale 1; fx_fenring_flames(Clone)", ObserverLine(Run("wait 0.1", "status")));
    }

    [Fact]
    public void ViewMirrorsMovementAndIdlesWhenCrouchingOrAirborne()
    {
        Fresh("observer");
        Me.GetComponent<ZNetView>().GetZDO().Set(FenrirNet.FormKey, "Wolf");
        // The move direction reaches the observer's form animator as forward 1 and sideways 0.5.
        Me.m_moveDir = new Vector3(0.5f, 0f, 1f);
        Run("wait 0.1");
        var form = Host.Observer.transform.Find("Visual(Clone)").GetComponent<Animator>();
        Assert.Equal(1f, form.GetFloat("forward_speed"));
        Assert.Equal(0.5f, form.GetFloat("sideway_speed"));
        // Crouching sets forward speed to 0. The crouch is cleared before the lift, so the
        // airborne check (sideways 0, onGround false) stands alone.
        Me.m_crouchToggled = true;
        Run("wait 0.1");
        Assert.Equal(0f, form.GetFloat("forward_speed"));
        Me.m_crouchToggled = false;
        Me.transform.position = new Vector3(0f, 5f, 0f);
        Run("wait 0.1");
        Assert.Equal(0f, form.GetFloat("sideway_speed"));
        Assert.False(form.GetBool("onGround"));
    }
}
