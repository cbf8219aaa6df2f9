/*
 * Checks the NPC side of the curse: Kvastur's lines and his trophy exchange, and the BogWitch's
 * white berry offer. Each is reached by looking at the spawned NPC and pressing a key.
 */
using Xunit;
using static World;

public class NpcTests
{
    [Fact]
    public void KvasturTalksToTheCursedInTurn()
    {
        // Without the curse, Kvastur says nothing.
        Assert.DoesNotContain("[Kvastur]", Fresh("spawn Kvastur", "look Kvastur", "key E"));
        var output = Run("eat Curseberry", "key E", "key E", "key E");
        // Three presses give three lines in order, and the third repeats the first, so the two
        // lines alternate.
        Assert.Contains("[Kvastur] Wait! I've seen this before! You have a curse on yourself!\n> key E\n[Kvastur] Bring me the head of a cultist and i'll unlock your true power!\n> key E\n[Kvastur] Wait!", output.Replace("\r", ""));
    }

    [Fact]
    public void CultistTrophyEmpowersTheCurseOnlyBeforeKvastur()
    {
        // Uncursed, Alpha1 at Kvastur takes no trophy.
        Fresh("give TrophyCultist 2", "spawn Kvastur", "look Kvastur", "key Alpha1");
        Assert.Equal(2, Me.GetInventory().CountItems("TrophyCultist"));
        // Cursed but looking at nothing, Alpha1 neither empowers nor takes a trophy.
        Assert.DoesNotContain("Curse Empowered", Run("eat Curseberry", "look", "key Alpha1"));
        Assert.Equal(2, Me.GetInventory().CountItems("TrophyCultist"));
        // Looking at Kvastur, one of the two trophies is used.
        Assert.Contains("Curse Empowered", Run("look Kvastur", "key Alpha1"));
        Assert.Equal(1, Me.GetInventory().CountItems("TrophyCultist"));
        Assert.True(Has("SE_EnhancedCurse"));
        Assert.False(Has("SE_FenrirCurse"));
    }

    [Fact]
    public void BogwitchSellsTheWhiteberryOnceToTheEnhancedCurse()
    {
        Fresh("spawn BogWitch", "look BogWitch");
        Assert.Contains("[trade] nothing on offer", Run("trade"));
        Assert.Contains("[trade] nothing on offer", Run("eat Curseberry", "trade"));
        // Only the enhanced curse brings one Whiteberry at 300, and the newline shows nothing else
        // follows on that line.
        Assert.Contains("[trade] Whiteberry stack 1 price 300\n", Run("wait 1", "eat Curseberry", "trade").Replace("\r", ""));
        // Eating it prints the pale line, ends the offer and sets WhiteBerry_Active.
        var output = Run("eat Whiteberry", "trade");
        Assert.Contains("Your Cultist form turns pale.", output);
        Assert.Contains("[trade] nothing on offer", output);
        Assert.Equal("true", Me.m_customData["WhiteBerry_Active"]);
    }
}
