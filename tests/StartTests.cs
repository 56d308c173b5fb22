/*
 * Checks what startup left in the running game: three creature definitions, names in English and
 * Russian, the lair console command, a dev-mode test character made after a missing world, and the
 * one-shot command file.
 */
using System.IO;
using System.Linq;
using WC3Creatures;
using Xunit;

public class StartTests
{
    /// <summary>
    /// xunit builds a new instance for each fact, so every fact waits on TestGame.Ready first.
    /// </summary>
    public StartTests() => TestGame.Ready();

    [Fact]
    public void StartLoadsDefinitionsNamesInBothLanguagesAndTheLairCommand()
    {
        Assert.Equal(3, Defs.All.Count);
        // The three ids must all be keys of Plugin.Creatures; extra keys are allowed.
        Assert.Subset(Plugin.Creatures.Keys.ToHashSet(), new[] { "WC3_Ghoul", "WC3_Lich", "WC3_SkeletalMage" }.ToHashSet());
        var loc = Localization.instance;
        Assert.Equal("Skeletal Mage", loc.Localize("$enemy_wc3_skeletalmage"));
        loc.SetLanguage("Russian");
        Assert.Equal("Скелет-маг", loc.Localize("$enemy_wc3_skeletalmage"));
        Assert.Equal("Эссенция смерти", loc.Localize("$item_wc3_essence_death"));
        // Language goes back to English so later lookups here and in other facts read English
        // names.
        loc.SetLanguage("English");
        Assert.Equal("Ghoul", loc.Localize("$enemy_wc3_ghoul"));
        Assert.True(Terminal.commands.ContainsKey("wc3_lairs_populate"));
    }

    [Fact]
    public void DevModeWalksTheMenusCreatingTheCharacterAndReportsAMissingWorldOnce()
    {
        // The missing world is logged exactly once and never started, while the later start log
        // shows clabworld starting.
        Assert.Equal(1, TestGame.Count(TestGame.MissingWorldLog, "world 'nowhere' not found"));
        Assert.DoesNotContain("starting world", TestGame.MissingWorldLog);
        Assert.Contains("created test character '" + TestGame.Character + "'", TestGame.MissingWorldLog);
        Assert.Contains("starting world clabworld", TestGame.StartLog);
        Assert.True(Player.m_localPlayer);
        Assert.Equal(TestGame.Character, Game.instance.m_playerProfile.GetName());
        Assert.True(Player.m_localPlayer.m_godMode && Player.m_localPlayer.m_noPlacementCost);
    }

    [Fact]
    public void CommandFileRunsOnceIsRemovedAndPassesOtherLinesToTheConsole()
    {
        var console = Console.instance.m_chatBuffer;
        var said = TestGame.Dev("wc3hp", "nosuchcommand now");
        Assert.False(File.Exists(TestGame.CmdFile));
        Assert.Contains("> wc3hp", said);
        Assert.Contains("hp: ", said);
        Assert.Equal("Unknown command: nosuchcommand", console.Last());
        // After two more seconds the output log still holds the unknown line once, so the file was
        // not run again.
        TestGame.Step(2f);
        Assert.Equal(1, TestGame.Count(File.ReadAllText(TestGame.OutLog), "> nosuchcommand now"));
    }
}
