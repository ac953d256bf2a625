using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using HarmonyLib;
using Tableflip;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace FateDiagnostics.Tests;

public class DownedSupportTests
{
    const string Town = "Scene_Town_First";
    static int Campaign => Fate.CurrentFateVer;
    static WorldScope TownScope => new WorldScope { scene = Town, expedition = "town", campaign = Campaign, realm = -1, depth = 0 };

    /// <summary>The plug-in hosts from its panel; the teammate joins and sends Frame every tick, one unit from the player.</summary>
    sealed class Party : IDisposable
    {
        internal readonly PluginRun Run = new PluginRun(settings: "Networking.UseSteam=false");
        internal readonly LoopbackSession Mate = new LoopbackSession();
        internal readonly List<WireMessage> Received = new List<WireMessage>();
        internal readonly Player Player;
        internal PlayerFrame Frame = new PlayerFrame(true, Town, Campaign, 0, 0, 1, 0, 0, 0, false);

        internal Party()
        {
            Player = Run.EnterVillage();
            new GameObject("AudioManager").AddComponent<AudioManager>();
            PluginRun.Frames(() => false, 0.2);
            Input.Press(KeyCode.F8);
            try
            {
                Assert.True(PluginRun.Frames(() => Panel("Host") != null));
                Panel("Host").GetComponent<Button>().OnPointerClick(new PointerEventData(EventSystem.current));
                Mate.Join(Campaign, IPAddress.Loopback.ToString());
                Assert.True(Until(() => Mate.IsConnected && Mate.Frame("host").Ready));
            }
            catch { Dispose(); throw; }
            Until(() => false, 0.3);
        }

        static Transform Panel(string path) => GameObject.Find("FateCoop.CoopMenu")?.transform.Find("Sheet/" + path);

        internal bool Until(Func<bool> done, double seconds = 10) => PluginRun.Frames(done, seconds, () =>
        {
            Mate.SubmitFrame(Frame);
            Mate.Tick();
            while (Mate.Messages.TryDequeue(out var message)) Received.Add(message);
        });

        internal void Hit() => Player.myVitals.ApplyDamage(new DamageInfo { value = 500 }, true, true);

        public void Dispose() { Mate.Dispose(); Run.Dispose(); }
    }

    [Fact]
    public void LethalHitNearAStandingTeammateDownsAndAnApprovedReviveStandsUp()
    {
        using var party = new Party();
        party.Hit();
        Assert.True(party.Until(() => party.Mate.Frame("host").Downed));
        party.Until(() => false, 0.3);
        Assert.Equal((1f, false), (party.Player.hp, party.Player.myVitals.IsDead));
        var request = new ReviveRequest { caster = party.Mate.MemberId, target = "host", episode = party.Mate.Frame("host").DownedId, scope = TownScope };
        party.Mate.Send(new WireMessage("revive-request", PayloadCodec.Encode(request), "", ""));
        Assert.True(party.Until(() => party.Mate.Frame("host").Standing));
        Assert.Equal(11f, party.Player.hp);
        Assert.Contains("DOWNED_CLICK_REVIVED caster=" + party.Mate.MemberId, party.Run.SessionLog());
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void WithoutAStandingTeammateOrInHardcoreTheHitKills(bool hardcore)
    {
        using var party = new Party();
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
        using var party = new Party();
        party.Hit();
        Assert.True(party.Until(() => GUI.Drawn.Any(text => text.StartsWith("DOWNED — 15s"))));
        // The countdown reads the engine's real clock; its deadline is moved to now instead of waiting 15 s.
        var state = AccessTools.Field(typeof(Plugin), "downedState").GetValue(party.Run.Plugin);
        AccessTools.Field(typeof(DownedState), "deadline").SetValue(state, Time.realtimeSinceStartup);
        Assert.True(party.Until(() => party.Player.myVitals.IsDead));
        Assert.Equal((0f, AIState.Dead), (party.Player.hp, party.Player.eAIState));
        Assert.Contains("DOWNED_EXPIRED native-death=true", party.Run.SessionLog());
    }

    static SupportCast Heal(Party party, WorldScope scope) => new SupportCast { id = Guid.NewGuid().ToString("N"), caster = party.Mate.MemberId,
        target = "host", spell = "Spell_MinorHeal", skill = 2, scope = scope };

    static Party HealerParty()
    {
        var party = new Party();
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
        party.Mate.SendTo(party.Mate.HostId, new WireMessage("support-request", body));
        party.Mate.SendTo(party.Mate.HostId, new WireMessage("support-request", body));
        Assert.True(party.Until(() => party.Received.Any(m => m.Kind == "support-approved")));
        party.Until(() => false, 0.3);
        Assert.Equal(2, Assert.Single(party.Player.effects).skill);
        Assert.Equal(body, Assert.Single(party.Received, m => m.Kind == "support-approved").Data);
    }

    [Fact]
    public void HealFromAnotherFloorIsRefused()
    {
        using var party = HealerParty();
        var floor = new WorldScope { scene = "Scene_Dungeon", expedition = "e1", campaign = Campaign, realm = 0, depth = 2 };
        party.Frame = new PlayerFrame(true, floor.scene, Campaign, 0, 2, 1, 0, 0, 0, false);
        party.Until(() => false, 0.3);
        party.Mate.SendTo(party.Mate.HostId, new WireMessage("support-request", PayloadCodec.Encode(Heal(party, floor))));
        Assert.True(party.Until(() => party.Run.SessionLog().Contains("SUPPORT_CAST_RECEIVED kind=support-request")));
        party.Until(() => false, 0.3);
        Assert.Empty(party.Player.effects);
        Assert.DoesNotContain(party.Received, m => m.Kind == "support-approved");
    }
}
