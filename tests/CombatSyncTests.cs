/*
 * Runs the plug-in in a LAN session against a simulated teammate and checks what combat sends
 * across the wire and what it changes here. Mate plays the teammate, acknowledging each message it
 * answers; Send delivers messages to this side and Data returns, by topic, what the teammate has
 * received. Every wait goes through PluginRun.Frames, which calls a tick until the condition holds
 * or its limit passes, and returns whether it held. Gather forms the party in the village, and
 * Descend, called after it, drags the party to floor Depth, spawns one skeleton and returns it
 * with the host's catalog of that floor.
 */
using System;
using System.IO;
using System.Linq;
using Tableflip;
using Tivola.Framework;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace FateDiagnostics.Tests;

public class CombatSyncTests
{
    const int Depth = 2;
    /// <summary>
    /// Read from Fate.CurrentFateVer rather than fixed, and shared by Village, the Mate's frames
    /// and the drag packet, so all of them name the same campaign.
    /// </summary>
    static int Campaign => Fate.CurrentFateVer;
    static WorldScope Village => new() { scene = "Scene_Town_First", expedition = "town", campaign = Campaign, realm = -1, depth = 0 };

    /// <summary>The teammate stands at (5, 0, 5) and sends its own roster with each acknowledgement.</summary>
    sealed class Mate : Party
    {
        internal Mate() => Frame = new(true, "Scene_Town_First", Campaign, 0, 0, 5, 0, 5, 0, false);

        // Quest rosters are exchanged and acknowledged before the party may leave the village.
        protected override void Answer(WireMessage message) => Acknowledge(message, "teammate");
    }

    /// <summary>The plug-in hosts from its panel in the village and the teammate joins; the host's own visual stream shows they share a scope.</summary>
    static void Gather(Mate mate)
    {
        // The village is entered before hosting; the wait ends once the teammate has received at
        // least one visual-motion message.
        mate.Run.EnterVillage();
        mate.Host();
        Assert.True(PluginRun.Frames(() => mate.Data("visual-motion").Any(), 10, mate.Tick));
    }

    /// <summary>The teammate leads the party to floor Depth (drag-begin, drag-floor); the game builds that floor here with one enemy, and the host catalogues it.</summary>
    static (Monster, ActorCatalog) Descend(Mate mate)
    {
        // Writes an empty JSON object as the main save and resolves its path through the save
        // backend before the portal and quest managers are created.
        File.WriteAllText(Path.Combine(mate.Run.Saves, SaveData.MainSave + ".save"), "{}");
        SaveManager.Backend.GetFilePath(SaveData.MainSave);
        new GameObject("PortalManager").AddComponent<PortalManager>();
        new GameObject("QuestManager").AddComponent<QuestManager>();
        // Waits for the host's quest roster to reach the teammate before any drag is sent.
        Assert.True(PluginRun.Frames(() => mate.Data("quest-roster").Any(), 5, mate.Tick));
        var seed = new DungeonSeed { seed = 77 };
        // One packet goes out twice: drag-begin without floor or seed, then drag-floor with both
        // set, each carrying seed 77 as JSON.
        var drag = new DragPacket { id = Guid.NewGuid().ToString("N"), expedition = Guid.NewGuid().ToString("N"), followers = new[] { "host" },
            sourceScene = Village.scene, campaign = Campaign, depth = Depth };
        mate.Send("drag-begin", drag);
        drag.floor = JsonUtility.ToJson(new DungeonSaveData { depth = Depth, savedSeed = seed });
        drag.seed = JsonUtility.ToJson(seed);
        mate.Send("drag-floor", drag);
        mate.Frame = new PlayerFrame(true, "Scene_Dungeon", Campaign, 0, Depth, 5, 0, 5, 0, false);
        // SceneManager.LoadScene destroys every root object of the old scene, so the managers are
        // made again below once the dungeon is active.
        Assert.True(PluginRun.Frames(() => SceneManager.GetActiveScene().name == "Scene_Dungeon", 10, mate.Tick));
        mate.Run.EnterVillage();
        new GameObject("QuestManager").AddComponent<QuestManager>();
        new GameObject("PlayerUI").AddComponent<PlayerUI>();
        new GameObject("InputBroker").AddComponent<Cleverous.Prodigy.Input.InputBroker>();
        var level = new GameObject("Level").AddComponent<LevelGenerator>();
        level.Create(0, 0, Depth, 0, true);
        var data = ScriptableObject.CreateInstance<MonsterData>();
        data.displayName = "Skeleton";
        var enemy = level.SpawnMonster(data, new Vector3(4, 0, 6), false, 3, false, Alignment.Enemy);
        // Takes the last catalog received for floor Depth, passing over any earlier village
        // catalogs.
        ActorCatalog Catalog() => mate.Data("actor-catalog").Select(PayloadCodec.Decode<ActorCatalog>).LastOrDefault(c => c.scope.depth == Depth);
        Assert.True(PluginRun.Frames(() => Catalog() != null, 10, mate.Tick));
        return (enemy, Catalog());
    }

    [Fact]
    public void HostEnemyReachesTheTeammateTakesEachHitOnceAndDiesForBoth()
    {
        using var mate = new Mate();
        Gather(mate);
        var (enemy, catalog) = Descend(mate);
        var skeleton = Assert.Single(catalog.actors);
        Assert.Equal("Skeleton", skeleton.key);
        Assert.Equal(new[] { 4f, 0, 6 }, skeleton.position);
        // Scans every actor-state snapshot received so far and keeps the latest entry for the
        // skeleton, so each call sees the newest health.
        ActorState State() => mate.Data("actor-state").SelectMany(s => ActorCodec.Decode(s).actors).LastOrDefault(a => a.id == skeleton.id);
        Assert.True(PluginRun.Frames(() => State() != null, 5, mate.Tick));
        Assert.Equal(new[] { 4f, 0, 6 }, State().position);
        Assert.Equal(100f, State().health);
        // Every call draws a new ticket, so only resending the same encoded string repeats a hit.
        string Hit(int amount) => PayloadCodec.Encode(new ActorHit { scope = catalog.scope, generation = catalog.generation, target = skeleton.id,
            ticket = Guid.NewGuid().ToString("N"), amount = amount });
        // The first hit arrives twice: 100 - 30 - 60 leaves 10; a second 30 would have killed it.
        var first = Hit(30);
        foreach (var hit in new[] { first, first, Hit(60) }) mate.Send("actor-hit", hit);
        Assert.True(PluginRun.Frames(() => State().health <= 10, 5, mate.Tick));
        // Both the host's monster and the state it broadcasts must read 10, alive.
        Assert.Equal((10f, 10f, false), (enemy.hp, State().health, State().dead));
        // 10 more brings the health to 0, and the host's own vitals must agree that it is dead.
        mate.Send("actor-hit", Hit(10));
        Assert.True(PluginRun.Frames(() => State().dead, 5, mate.Tick));
        Assert.True(enemy.myVitals.IsDead);
    }

    [Fact]
    public void HostsTownNpcWalksHereThoughAStillNpcSharesItsPath()
    {
        using var mate = new Mate();
        mate.Run.EnterVillage();
        var people = new GameObject("People");
        // Both NPCs are named Smith under People, so the key People/Smith fits either; only the
        // one that can move is expected at the sent position.
        NPC Smith(bool moves) { var npc = new GameObject("Smith").AddComponent<NPC>(); npc.transform.SetParent(people.transform); npc.canMove = moves; return npc; }
        var smith = Smith(true);
        Smith(false);
        // Here the teammate sends the catalog and the state itself, the reverse of the tests that
        // start with Gather.
        mate.Join();
        var generation = Guid.NewGuid().ToString("N");
        mate.Send("actor-catalog", new ActorCatalog { scope = Village, generation = generation, actors = new[] { new ActorDefinition { id = "n0", key = "People/Smith", npc = true, slot = -1 } } }, "");
        mate.Send("actor-state", ActorCodec.Encode(new ActorSnapshot { scope = Village, generation = generation, sequence = 1, actors = new[] { new ActorState { id = "n0",
            position = new[] { 3f, 0, 4 }, rotation = new[] { 0f, 0, 0, 1 }, health = 100, shrineSeconds = -1,
            animation = new AnimationPose { layers = Array.Empty<AnimationLayer>(), values = Array.Empty<AnimationValue>() } } } }), "");
        // sqrMagnitude below .01 means within 0.1 units of (3, 0, 4).
        Assert.True(PluginRun.Frames(() => (smith.transform.position - new Vector3(3, 0, 4)).sqrMagnitude < .01f, 5, mate.Tick));
    }

    [Fact]
    public void EnemyAttackOnTheJoinerProxyReachesTheJoinerOnceAndNotOnceItIsDead()
    {
        using var mate = new Mate();
        Gather(mate);
        var (enemy, catalog) = Descend(mate);
        string Defense(bool dead) => PayloadCodec.Encode(new JoinerDefense { scope = catalog.scope, generation = catalog.generation,
            health = 80, armor = 5, level = 3, maxHealth = 100, strength = 50, dead = dead });
        // The joiner's plug-in reports its defenses four times a second.
        var report = Defense(false);
        // Report ticks on every call but sends at most once each quarter second; next starts at
        // DateTime.MinValue, so the first call sends at once, and since report is captured,
        // reassigning it below changes what is sent.
        var next = DateTime.MinValue;
        void Report() { mate.Tick(); if (DateTime.UtcNow < next) return; next = DateTime.UtcNow.AddSeconds(.25); mate.Send("joiner-defense", report); }
        Character Proxy() => GameObject.Find("Fate.HostJoinerCombatTarget")?.GetComponent<Character>();
        Assert.True(PluginRun.Frames(() => Proxy() != null, 5, Report));
        var proxy = Proxy();
        // The proxy stands where the Mate's frame puts the teammate.
        Assert.Equal(new Vector3(5, 0, 5), proxy.transform.position);
        enemy.SetTarget(proxy, true, true);
        enemy.Attack();
        Assert.True(PluginRun.Frames(() => mate.Data("joiner-hit").Any(), 5, Report));
        var hit = PayloadCodec.Decode<ActorHit>(mate.Data("joiner-hit").Single());
        Assert.Equal(catalog.actors[0].id, hit.target);
        Assert.InRange(hit.amount, 1, enemy.Strength);
        // The hit goes to the teammate rather than being applied here, so the proxy keeps the 80
        // from the report.
        Assert.Equal(80f, proxy.hp);
        report = Defense(true);
        // Once the report says dead, the proxy dies here as well.
        Assert.True(PluginRun.Frames(() => proxy.myVitals.IsDead, 5, Report));
        enemy.attackTimer = 0;
        enemy.Attack();
        // With a condition that never holds, Frames ticks for its whole .5 limit, giving any
        // second joiner-hit time to arrive before the count is checked.
        PluginRun.Frames(() => false, .5, Report);
        Assert.Single(mate.Data("joiner-hit"));
    }

    [Fact]
    public void TeammateSpellVisualShowsHereWithoutItsGameplayAndEndsWithIt()
    {
        using var mate = new Mate();
        Gather(mate);
        // The prefab carries both a ParticleSystem and a SpellProjectile, and FateDB lists it so
        // an effect can name it by prefab.name.
        var prefab = new GameObject("PS_Fireball");
        prefab.AddComponent<ParticleSystem>();
        prefab.AddComponent<SpellProjectile>();
        new GameObject("FateDB").AddComponent<FateDB>().particlePrefabs.Add(prefab);
        string Motion(params string[] ids) => MotionCodec.Encode(new VisualMotion { scope = Village, actors = Array.Empty<AnimationPose>(),
            effects = ids.Select(id => new EffectPose { id = id, prefab = prefab.name, position = new[] { 3f, 1, 4 }, rotation = new[] { 0f, 0, 0, 1 }, scale = new[] { 1f, 1, 1 } }).ToArray() });
        GameObject Visual() => GameObject.Find("Fate.RemoteSpellVisual");
        mate.Send("visual-motion", Motion(Guid.NewGuid().ToString("N")));
        Assert.True(PluginRun.Frames(() => Visual() != null, 5, mate.Tick));
        Assert.Equal(new Vector3(3, 1, 4), Visual().transform.position);
        Assert.NotNull(Visual().GetComponentInChildren<ParticleSystem>());
        // The copy keeps the particles but has no SpellProjectile, so the spell's gameplay is
        // absent here.
        Assert.Null(Visual().GetComponentInChildren<SpellProjectile>());
        // The spell has ended once the teammate's stream no longer carries it.
        mate.Send("visual-motion", Motion());
        Assert.True(PluginRun.Frames(() => Visual() == null, 5, mate.Tick));
        // An effect id that fails is logged as NETWORK_MESSAGE_FAILED and makes no visual.
        mate.Send("visual-motion", Motion("not-an-effect-id"));
        Assert.True(PluginRun.Frames(() => mate.Run.SessionLog().Contains("NETWORK_MESSAGE_FAILED visual-motion"), 5, mate.Tick));
        Assert.True(Visual() == null);
    }

    [Fact]
    public void TeammateSpellSoundPlaysHereAtItsPlaceOnce()
    {
        using var mate = new Mate();
        Gather(mate);
        var audio = new GameObject("AudioManager").AddComponent<AudioManager>();
        string Sound(int clip) => PayloadCodec.Encode(new SpellSound { scope = Village, id = Guid.NewGuid().ToString("N"), clip = clip, position = new[] { 3f, 0, 4 } });
        var sound = Sound((int)AudioClipType.MaleDeath);
        // The same encoded sound is sent twice and clip 999 once; the duplicate plays only once
        // and 999 is logged as failed, leaving a single play at (3, 0, 4).
        foreach (var data in new[] { sound, sound, Sound(999) }) mate.Send("spell-sound", data);
        Assert.True(PluginRun.Frames(() => mate.Run.SessionLog().Contains("NETWORK_MESSAGE_FAILED spell-sound"), 5, mate.Tick));
        Assert.Equal((AudioClipType.MaleDeath, new Vector3(3, 0, 4)), Assert.Single(audio.played));
    }
}
