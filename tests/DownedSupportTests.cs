/*
 * Tests the downed, revive and support-heal flows of the plug-in while it hosts and a simulated
 * teammate is connected. DownedParty does the shared setup: it sets the teammate's frame, enters
 * the village, hosts, and waits until the session is connected and the host frame is ready. The
 * tests then act by hitting the player, sending wire messages or editing the plug-in's private
 * state through reflection. They observe the host frame's flags, the player's hp and effects, the
 * drawn GUI text and the session log. Until(() => false, t) is used as a fixed wait that keeps
 * ticking for t seconds.
 */
using System;
using System.Linq;
using HarmonyLib;
using Tableflip;
using UnityEngine;
using Xunit;

namespace FateDiagnostics.Tests;

public class DownedSupportTests
{
    const string Town = "Scene_Town_First";
    static int Campaign => Fate.CurrentFateVer;
    /// <summary>
    /// Matches the teammate frame below: same village scene and campaign, and depth 0.
    /// </summary>
    static WorldScope TownScope => new WorldScope { scene = Town, expedition = "town", campaign = Campaign, realm = -1, depth = 0 };

    /// <summary>The plug-in hosts from its panel; the teammate joins and sends Frame every tick, one unit from the player.</summary>
    sealed class DownedParty : Party
    {
        internal readonly Player Player;

        internal DownedParty()
        {
            // Without a standing argument this frame counts as a standing teammate; the bypass
            // test builds the same frame with standing: false.
            Frame = new PlayerFrame(true, Town, Campaign, 0, 0, 1, 0, 0, 0, false);
            Player = Run.EnterVillage();
            new GameObject("AudioManager").AddComponent<AudioManager>();
            // If hosting or the wait fails, the party is disposed before rethrowing, because the
            // test's using statement never receives the object.
            try
            {
                Host();
                Assert.True(Until(() => Session.IsConnected && Session.Frame("host").Ready));
            }
            catch { Dispose(); throw; }
            // A fixed 0.3 s of ticks before any test acts.
            Until(() => false, 0.3);
        }

        /// <summary>
        /// The tests treat 500 damage as lethal.
        /// </summary>
        internal void Hit() => Player.myVitals.ApplyDamage(new DamageInfo { value = 500 }, true, true);
    }

    [Fact]
    public void LethalHitNearAStandingTeammateDownsAndAnApprovedReviveStandsUp()
    {
        using var party = new DownedParty();
        party.Hit();
        Assert.True(party.Until(() => party.Session.Frame("host").Downed));
        party.Until(() => false, 0.3);
        // Downed leaves the player at 1 hp and not dead.
        Assert.Equal((1f, false), (party.Player.hp, party.Player.myVitals.IsDead));
        // The episode is copied from the host frame's DownedId, so the request names the current
        // downing and not an earlier one.
        var request = new ReviveRequest { caster = party.Session.MemberId, target = "host", episode = party.Session.Frame("host").DownedId, scope = TownScope };
        party.Session.Send(new WireMessage("revive-request", PayloadCodec.Encode(request), "", ""));
        Assert.True(party.Until(() => party.Session.Frame("host").Standing));
        // The approved revive leaves the player standing with 11 hp.
        Assert.Equal(11f, party.Player.hp);
        Assert.Contains("DOWNED_CLICK_REVIVED caster=" + party.Session.MemberId, party.Run.SessionLog());
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void WithoutAStandingTeammateOrInHardcoreTheHitKills(bool hardcore)
    {
        using var party = new DownedParty();
        // Difficulty 4 makes the hardcore case; in the other case the teammate no longer stands.
        // Both cases must end in a real death logged as a bypass.
        if (hardcore) PlayerStatus.Instance.Difficulty = 4;
        else party.Frame = new PlayerFrame(true, Town, Campaign, 0, 0, 1, 0, 0, 0, false, standing: false);
        party.Until(() => false, 0.3);
        party.Hit();
        Assert.Equal((0f, true, AIState.Dead), (party.Player.hp, party.Player.myVitals.IsDead, party.Player.eAIState));
        Assert.Contains("DOWNED_BYPASS path=CharacterVitals", party.Run.SessionLog());
    }

    [Fact]
    public void WhenTheDownedTimeRunsOutTheGamesDeathRuns()
    {
        using var party = new DownedParty();
        party.Hit();
        // The drawn HUD text shows that the countdown starts at 15 s.
        Assert.True(party.Until(() => GUI.Drawn.Any(text => text.StartsWith("DOWNED — 15s"))));
        // The countdown reads the engine's real clock; its deadline is moved to now instead of waiting 15 s.
        var state = AccessTools.Field(typeof(Plugin), "downedState").GetValue(party.Run.Plugin);
        // The private field downedState is reached by reflection because the test has no other way
        // to its deadline.
        AccessTools.Field(typeof(DownedState), "deadline").SetValue(state, Time.realtimeSinceStartup);
        Assert.True(party.Until(() => party.Player.myVitals.IsDead));
        Assert.Equal((0f, AIState.Dead), (party.Player.hp, party.Player.eAIState));
        Assert.Contains("DOWNED_EXPIRED native-death=true", party.Run.SessionLog());
    }

    /// <summary>
    /// Each call makes a fresh id; the duplicate test encodes one cast once and sends those bytes
    /// twice, so both copies share an id.
    /// </summary>
    static SupportCast Heal(DownedParty party, WorldScope scope) => new SupportCast { id = Guid.NewGuid().ToString("N"), caster = party.Session.MemberId,
        target = "host", spell = "Spell_MinorHeal", skill = 2, scope = scope };

    static DownedParty HealerParty()
    {
        var party = new DownedParty();
        // Registers a support spell named Spell_MinorHeal in a new FateDB, so the host can look up
        // the spell that the casts name.
        var heal = ScriptableObject.CreateInstance<SpellData>();
        heal.spellName = "Spell_MinorHeal"; heal.sphereType = SphereType.Support; heal.targetAlignment = 4; heal.targetType = 1;
        heal.effects.Add(new SpellEffect { buffType = 1 });
        new GameObject("FateDB").AddComponent<FateDB>().allSpells.Add(heal);
        return party;
    }

    [Fact]
    public void HealOnTheSelectedTeammateGoesThroughTheHostAndAppliesOnce()
    {
        using var party = HealerParty();
        var body = PayloadCodec.Encode(Heal(party, TownScope));
        party.Session.SendTo(party.Session.HostId, new WireMessage("support-request", body));
        // The same body is sent twice, and the asserts below expect one effect and one approval.
        party.Session.SendTo(party.Session.HostId, new WireMessage("support-request", body));
        Assert.True(party.Until(() => party.Inbox.Any(m => m.Kind == "support-approved")));
        party.Until(() => false, 0.3);
        // The single effect carries the cast's skill value of 2.
        Assert.Equal(2, Assert.Single(party.Player.effects).skill);
        // The approval echoes the request body unchanged.
        Assert.Equal(body, Assert.Single(party.Inbox, m => m.Kind == "support-approved").Data);
    }

    [Fact]
    public void HealFromAnotherFloorIsRefused()
    {
        using var party = HealerParty();
        // The teammate moves to dungeon depth 2 and casts within that scope while the player stays
        // in the village.
        var floor = new WorldScope { scene = "Scene_Dungeon", expedition = "e1", campaign = Campaign, realm = 0, depth = 2 };
        party.Frame = new PlayerFrame(true, floor.scene, Campaign, 0, 2, 1, 0, 0, 0, false);
        party.Until(() => false, 0.3);
        party.Session.SendTo(party.Session.HostId, new WireMessage("support-request", PayloadCodec.Encode(Heal(party, floor))));
        // Waits until the request has been logged as received, so the empty-effects check runs
        // after it was handled.
        Assert.True(party.Until(() => party.Run.SessionLog().Contains("SUPPORT_CAST_RECEIVED kind=support-request")));
        party.Until(() => false, 0.3);
        Assert.Empty(party.Player.effects);
        Assert.DoesNotContain(party.Inbox, m => m.Kind == "support-approved");
    }
}
