/*
 * Checks the curse side of the plug-in by running host commands through World's Run and Fresh,
 * then asserting on the printed lines, the status effects and the profile's custom data. Each test
 * starts with Fresh, which logs the player out, clears inventory, known texts, custom data and
 * spawned objects, and reseeds UnityEngine.Random with 7. Later Run calls in the same test keep
 * that player and world, so steps build on each other.
 */
using System.Linq;
using HarmonyLib;
using Xunit;
using static World;

public class CurseTests
{
    [Fact]
    public void PluginRegistersItsContentAndPatchesTheGame()
    {
        var effects = ObjectDB.instance.m_StatusEffects.Select(se => se.name).ToList();
        foreach (var name in new[] { "SE_FenrirCurse", "SE_FenrirForm", "SE_FenrirCure", "SE_EnhancedCurse", "SE_EnhancedForm", "SE_WolfForm", "SE_CurseBerry", "SE_WhiteBerry" })
            Assert.Contains(name, effects);
        // Single fails both when no recipe makes the potion and when one is registered twice.
        var recipe = ObjectDB.instance.m_recipes.Single(r => r.m_item.name == "Potion_FenrirCure");
        Assert.Equal("piece_cauldron", recipe.m_craftingStation.name);
        // Assert.Equal compares the sequences in order, so the requirements must stay mead base,
        // five onions, one silver, in that order.
        Assert.Equal(new[] { "MeadBaseFrostResist x1", "Onion x5", "Silver x1" }, recipe.m_resources.Select(r => $"{r.m_resItem.name} x{r.m_amount}"));
        // Each patched method is named by its declaring type's name, a dot and the method name,
        // which is how the radial config's private AddEmoteGroup is matched.
        var patched = Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name).ToList();
        Assert.Contains("Player.OnDamaged", patched);
        Assert.Contains("ValheimRadialConfig.AddEmoteGroup", patched);

        var output = Fresh("give Curseberry", "give Potion_FenrirCure", "give Whiteberry", "status");
        Assert.Contains("[status] inventory: Curseberry x1, Potion_FenrirCure x1, Whiteberry x1", output);
        // Run keeps the player from the Fresh call above. An unknown item name only prints an
        // error.
        Assert.Contains("error: no item named Nothing", Run("give Nothing"));
    }

    [Fact]
    public void CultistBiteInfectsOnceAndTheCurseMakesSpiritHurtMore()
    {
        // An uncursed player takes the hit's 10 spirit damage unchanged, which is the baseline for
        // the last assertion.
        Assert.Contains("takes 10 spirit damage", Fresh("hit Wolf 10 spirit"));
        // This is thirty identical hit commands. The infection message must print once, so an
        // infected player is not infected again.
        var output = Run(Enumerable.Repeat("hit Fenring_Cultist", 30).ToArray());
        Assert.Equal(1, Count(output, "The beast's blood enters your veins..."));
        Assert.True(Has("SE_FenrirCurse"));
        // With the curse, the same 10 spirit hit prints 15, a factor of 1.5.
        Assert.Contains("takes 15 spirit damage", Run("hit Wolf 10 spirit"));
    }

    [Fact]
    public void InfectionChanceFollowsTheAttacker()
    {
        // These are the expected infection rates per attacker, with Kvastur expected at 0.
        foreach (var (attacker, chance) in new[] { ("Wolf", 0.10), ("Ulv", 0.25), ("Fenring", 0.25), ("Fenring_Cultist", 0.50), ("Kvastur", 0.0) })
        {
            Fresh();
            int infected = 0;
            // Each hit deals 0 damage. RemoveStatusEffect returns true only when the curse was
            // present, so one call both counts the infection and clears it, letting the next hit
            // infect again.
            for (int i = 0; i < 1000; i++)
            {
                Run($"hit {attacker} 0");
                if (Me.GetSEMan().RemoveStatusEffect("SE_FenrirCurse".GetStableHashCode())) infected++;
            }
            // The tolerance is five points: for Wolf, 50 to 150 infections out of 1000 pass, and
            // for Kvastur, at most 50.
            Assert.InRange(infected / 1000.0, chance - 0.05, chance + 0.05);
        }
    }

    [Fact]
    public void EnhancedCurseBlocksANewInfection()
    {
        // Two berries a second apart give the enhanced curse, as
        // CurseberryGivesThenEmpowersTheCurse shows.
        Fresh("eat Curseberry", "wait 1", "eat Curseberry");
        var output = Run(Enumerable.Repeat("hit Fenring_Cultist", 30).ToArray());
        Assert.DoesNotContain("enters your veins", output);
        Assert.False(Has("SE_FenrirCurse"));
    }

    [Fact]
    public void CurseComesBackAfterRelogAndDeath()
    {
        // The curse is back after relog and after death, and the profile holds FenrirCurse_Active
        // set to "true".
        Fresh("eat Curseberry", "relog");
        Assert.True(Has("SE_FenrirCurse"));
        Run("die");
        Assert.True(Has("SE_FenrirCurse"));
        Assert.Equal("true", Me.m_customData["FenrirCurse_Active"]);
        // Once the curse is empowered, relog restores the enhanced curse instead, and the
        // FenrirCurse_Active entry is gone.
        Run("eat Curseberry", "relog");
        Assert.True(Has("SE_EnhancedCurse"));
        Assert.False(Has("SE_FenrirCurse"));
        Assert.False(Me.m_customData.ContainsKey("FenrirCurse_Active"));
    }

    [Fact]
    public void CompendiumPageFollowsTheCurse()
    {
        // Fresh clears the known texts, so a new profile shows none.
        Assert.DoesNotContain("known text", Fresh("status"));
        Assert.Contains("at night you become a Fenring", Run("eat Curseberry", "status"));
        // Empowering swaps the page: the enhanced text appears and the plain curse's Fenring line
        // is gone.
        var enhanced = Run("wait 1", "eat Curseberry", "status");
        Assert.Contains("Your curse has been empowered", enhanced);
        Assert.DoesNotContain("become a Fenring", enhanced);
        // The cure potion leaves no known text at all.
        Assert.DoesNotContain("known text", Run("eat Potion_FenrirCure", "status"));
    }

    [Fact]
    public void CurseberryGivesThenEmpowersTheCurse()
    {
        Fresh("eat Curseberry");
        Assert.True(Has("SE_FenrirCurse"));
        // The second berry, a second after the first, prints Curse Empowered and replaces the
        // plain curse.
        Assert.Contains("Curse Empowered", Run("wait 1", "eat Curseberry"));
        Assert.True(Has("SE_EnhancedCurse"));
        Assert.False(Has("SE_FenrirCurse"));
        // A third berry on the enhanced curse changes nothing and prints no empowerment.
        Assert.DoesNotContain("Curse Empowered", Run("wait 1", "eat Curseberry"));
        Assert.True(Has("SE_EnhancedCurse"));
    }

    [Fact]
    public void PotionIsCraftedAtTheCauldronAndLiftsTheCurse()
    {
        // The recipe needs one mead base, five onions and one silver, all given here.
        Fresh("give MeadBaseFrostResist", "give Onion 5", "give Silver");
        Assert.Contains("refused: requires piece_cauldron in reach", Run("craft Potion_FenrirCure"));
        // Spawning the cauldron puts it in reach, while give Onion -1 leaves four onions, so the
        // next refusal is about the onion count.
        Run("spawn piece_cauldron", "give Onion -1");
        Assert.Contains("refused: requires 5 Onion", Run("craft Potion_FenrirCure"));
        // One more onion makes five and the craft goes through. The potion is then the only item
        // left, so all seven ingredients were used.
        Assert.Contains("Potion_FenrirCure crafted", Run("give Onion", "craft Potion_FenrirCure"));
        Assert.Contains("[status] inventory: Potion_FenrirCure x1", Run("status"));

        // This puts the player under the enhanced curse, the white berry and the Fenring form at
        // night, so the potion must undo all of them.
        Run("eat Curseberry", "wait 1", "eat Curseberry", "eat Whiteberry", "night", "key G", "wait 2");
        var output = Run("eat Potion_FenrirCure", "wait 1");
        Assert.Contains("The curse has been broken.", output);
        Assert.Contains("You returned to human form.", output);
        Assert.False(Has("SE_EnhancedCurse") || Has("SE_FenrirCurse") || Has("SE_EnhancedForm"));
        // Both the curse entry and the white berry entry are removed from the profile.
        Assert.Empty(Me.m_customData);
    }
}
