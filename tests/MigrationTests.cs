/*
 * Tests connection health and host migration with the real plug-in, PluginRun, against separate
 * Teammate sessions over LAN. Freeze takes a member transport's internal lock by reflection, so
 * that member goes silent without disconnecting; each test releases the lock in finally. Start
 * enters the village, clicks the panel button and reads the plug-in's session from its private
 * localSession field. PluginRun.Frames polls a condition with a limit and an optional tick for the
 * teammates. The tests check stall and drop timing on the host, recovery to character selection on
 * a joiner, and the handover of a checkpoint to the earliest joiner.
 */
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Tableflip;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using static FateDiagnostics.Tests.Party;

namespace FateDiagnostics.Tests;

public class MigrationTests
{
    static readonly int Campaign = Fate.CurrentFateVer;

    // A member whose program hangs: its transport's threads wait on the lock the test holds.
    static object Freeze(LoopbackSession member)
    {
        // Follows the member's private backend field to its PartyTransport and then that
        // transport's gate object.
        var gate = Field<object>(Field<PartyTransport>(member, "backend"), "gate");
        // Monitor locks belong to a thread, so the test thread that takes this lock must also
        // release it, which each test does in finally.
        Monitor.Enter(gate);
        return gate;
    }

    // The player opens the panel in the village and hosts or joins over LAN from it.
    static LoopbackSession Start(PluginRun run, string button)
    {
        run.EnterVillage();
        Open(button);
        return Field<LoopbackSession>(run.Plugin, "localSession");
    }

    [Fact]
    public void HostBlocksASilentMemberThenDropsIt()
    {
        using var run = new PluginRun(settings: "Networking.UseSteam=false");
        var session = Start(run, "Host");
        using var guest = new Teammate();
        guest.Session.Join(Campaign);
        Assert.True(guest.Until(() => guest.Session.MemberId != "" && session.PeerIds.Contains(guest.Session.MemberId)));
        var id = guest.Session.MemberId;
        // ConnectionBlocked is read for the peer named in ContextPeer; the finally block clears it
        // even if the read throws.
        bool Blocked() { session.ContextPeer = id; try { return Plugin.ConnectionBlocked; } finally { session.ContextPeer = null; } }
        var gate = Freeze(guest.Session);
        try
        {
            var silence = Stopwatch.StartNew();
            // The checks must come in this order: not blocked at first, blocked once the silence
            // passes StallSeconds (with 0.5 s of slack), still listed while blocked, and removed
            // only after DropSeconds.
            Assert.False(Blocked());
            Assert.True(PluginRun.Frames(Blocked, 3));
            Assert.True(silence.Elapsed.TotalSeconds >= ConnectionHealth.StallSeconds - 0.5);
            Assert.Contains(id, session.PeerIds);
            Assert.True(PluginRun.Frames(() => !session.PeerIds.Contains(id), 4));
            Assert.True(silence.Elapsed.TotalSeconds >= ConnectionHealth.DropSeconds - 0.5);
        }
        finally { Monitor.Exit(gate); }
    }

    [Fact]
    public void JoinerWhoseHostGoesSilentRecoversToCharacterSelection()
    {
        using var run = new PluginRun(settings: "Networking.UseSteam=false");
        using var host = new Teammate();
        host.Session.Host(Campaign);
        var session = Start(run, "Join");
        // Waits for at least one ready frame from the host, so that the freeze later is a change
        // the joiner can notice.
        Assert.True(host.Until(() => session.IsConnected && session.FramesReceived > 0 && session.RemoteFrame?.Ready == true));
        var gate = Freeze(host.Session);
        try
        {
            Assert.False(Plugin.ConnectionBlocked);
            Assert.True(PluginRun.Frames(() => Plugin.ConnectionBlocked, 3));
            // The joiner is blocked but still connected; only after that does it fall back to the
            // main menu.
            Assert.True(session.IsConnected);
            Assert.True(PluginRun.Frames(() => SceneManager.GetActiveScene().name == "Scene_MainMenu", 4));
            Assert.False(session.Busy);
            Assert.Contains("CONNECTION_RECOVERY destination=character-selection reason=Connection timed out", run.SessionLog());
            // A MainMenuUI object is added, and the test then expects the plug-in to move on to
            // Scene_GameSelect.
            new GameObject("MainMenu").AddComponent<MainMenuUI>();
            Assert.True(PluginRun.Frames(() => SceneManager.GetActiveScene().name == "Scene_GameSelect", 1));
        }
        finally { Monitor.Exit(gate); }
    }

    [Fact]
    public void EarliestJoinerTakesOverWithTheCheckpointAndRefusesABadPart()
    {
        using var run = new PluginRun(settings: "Networking.UseSteam=false");
        using var host = new Teammate();
        using var last = new Teammate();
        host.Session.Host(Campaign);
        var session = Start(run, "Join");
        Assert.True(host.Until(() => session.MemberId != "" && host.Session.PeerIds.Contains(session.MemberId)));
        last.Session.Join(Campaign);
        // Both teammates are ticked until the host lists two peers and has stopped waiting, and
        // the two joiners list each other.
        Assert.True(PluginRun.Frames(() => host.Session.PeerIds.Length == 2 && !host.Session.WaitingForVillagePeer && last.Session.PeerIds.Contains(session.MemberId) && session.PeerIds.Contains(last.Session.MemberId),
            10, () => { host.Tick(); last.Tick(); }));

        // The old host checkpoints items and quests as its plug-in does; a part under an unknown key fails validation.
        var drop = new DropPacket { id = "drop-1", item = "Sword", scene = "Scene_Dungeon", campaign = Campaign };
        // The amount is whatever AssistXp gives for a base of 100, so the checkpoint holds a value
        // the registry produced.
        var credit = new QuestCredit { owner = "owner", recipient = "member", token = "token", key = "token:member", state = "granted", baseXp = 100, amount = PartyQuestRegistry.AssistXp(100) };
        // The group is 64 characters long.
        var reward = new QuestReward { group = new string('a', 64), token = "token", recipient = "member", item = "Ring", state = "offered" };
        foreach (var (key, body) in new[] { ("saves", "{}"),
            ("items", PayloadCodec.Encode(new ItemAuthorityState { items = new[] { new ItemJournal { drop = drop, state = "available" } } })),
            ("quests", PayloadCodec.Encode(new QuestAuthorityState { credits = new[] { credit }, rewards = new[] { reward }, groups = new QuestReward[0] })) })
            host.Session.Send(new WireMessage("migration-state", PayloadCodec.Encode(new MigrationPart { key = key, body = body, revision = 1 })));
        // Sorted by key, so the comparison does not depend on the order the acknowledgements
        // arrive in.
        string[] Acked() => host.Got<MigrationPart>("migration-ack").Select(p => p.key).OrderBy(k => k).ToArray();
        // Expects exactly items and quests to be acknowledged; the saves part is refused and the
        // log holds the validation error.
        Assert.True(PluginRun.Frames(() => Acked().Length == 2, 5, () => { host.Tick(); last.Tick(); }));
        Assert.Equal(new[] { "items", "quests" }, Acked());
        Assert.Contains("NETWORK_MESSAGE_FAILED migration-state System.IO.IOException: Invalid host migration checkpoint", run.SessionLog());

        // The host leaves: the plug-in joined first and takes over, the other member reconnects to it,
        // and the new host sends it the restored checkpoint.
        host.Dispose();
        MigrationPart Sent(string key) => last.Inbox.Where(m => m.Kind == "migration-state" && m.Source == session.MemberId)
            .Select(m => PayloadCodec.Decode<MigrationPart>(m.Data)).LastOrDefault(p => p.key == key);
        // The plug-in must be hosting with its migration finished, the last member must be
        // connected to it as its host, and both checkpoint parts must have been sent to that
        // member.
        Assert.True(last.Until(() => session.IsHosting && !session.Migrating && last.Session.HostId == session.MemberId && !last.Session.Migrating && Sent("items") != null && Sent("quests") != null));
        Assert.Contains(last.Session.MemberId, session.PeerIds);
        // Only the two accepted parts are restored.
        Assert.Contains("HOST_MIGRATION_CHECKPOINT_RESTORED parts=2", run.SessionLog());
        Assert.Equal(drop.id, PayloadCodec.Decode<ItemAuthorityState>(Sent("items").body).items.Single().drop.id);
        var quests = PayloadCodec.Decode<QuestAuthorityState>(Sent("quests").body);
        Assert.Equal(credit.key, quests.credits.Single().key);
        Assert.Equal(reward.group, quests.rewards.Single().group);

        // The new host leaves too: the last member hosts alone, and no second migration keeps running.
        Click("Leave");
        Assert.True(last.Until(() => last.Session.IsHosting && !last.Session.Migrating, 5));
        // Clears the events logged so far, so the check below sees only what happens in the next
        // 0.6 s.
        while (last.Session.Events.TryDequeue(out _)) { }
        last.Until(() => false, 0.6);
        Assert.DoesNotContain(last.Session.Events, e => e.StartsWith("MIGRATION_RETRY"));
        Assert.True(last.Session.IsHosting);
    }
}
