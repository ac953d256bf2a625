/*
 * Checks the actor wire format end to end: ActorCodec's base64 body must round-trip a full
 * snapshot, stay within the message size limit and reject any damaged body. Activity,
 * ActorReceipts and ReviveRequest.Validate are then checked for the fields, tickets and ids they
 * accept.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using Xunit;

namespace FateDiagnostics.Tests;

public class ActorWireTests
{
    static WorldScope Scope() => new WorldScope { scene = "Scene_Dungeon", expedition = "x1", campaign = 1, realm = 2, depth = 3 };

    /// <summary>
    /// Each actor carries a 128-character id, eight animation layers and 128 animation values, and
    /// its fields vary with i, so sixty-four of them make a heavy payload.
    /// </summary>
    static ActorState State(int i) => new ActorState { id = i.ToString().PadLeft(128, 'e'),
        position = new[] { i, 2.5f, -i }, rotation = new[] { 0f, 0.7071f, 0f, 0.7071f }, health = 100 - i, shrineSeconds = -1, state = i % 7, dead = i % 5 == 0,
        animation = new AnimationPose { speed = 1.25f,
            layers = Enumerable.Range(0, 8).Select(l => new AnimationLayer { hash = l * 31 + i, time = l * 0.1f, weight = 1, loop = l % 2 == 0 }).ToArray(),
            values = Enumerable.Range(0, 128).Select(v => new AnimationValue { hash = v * 7 + i, type = v % 4, integer = v, value = v * 0.5f, flag = v % 3 == 0 }).ToArray() } };

    /// <summary>
    /// IncludeFields makes the comparison cover public fields as well as properties, so the two
    /// JSON texts compare every member by value.
    /// </summary>
    static string Json(object value) => JsonSerializer.Serialize(value, new JsonSerializerOptions { IncludeFields = true });

    static string Sample(int count) => ActorCodec.Encode(new ActorSnapshot { scope = Scope(), generation = Guid.NewGuid().ToString("N"), sequence = 42,
        actors = Enumerable.Range(0, count).Select(State).ToArray() });

    [Fact]
    public void FullSnapshotRoundTripsWithinWireLimit()
    {
        var snapshot = new ActorSnapshot { scope = Scope(), generation = Guid.NewGuid().ToString("N"), sequence = long.MaxValue,
            actors = Enumerable.Range(0, 64).Select(State).ToArray() };
        string body = ActorCodec.Encode(snapshot);
        Assert.Equal(Json(snapshot), Json(ActorCodec.Decode(body)));
        // Wrapping the body in an actor-state WireMessage and writing it must not throw at this
        // size.
        using var writer = new BinaryWriter(new MemoryStream());
        new WireMessage("actor-state", body).Write(writer);
        Assert.True(body.Length <= 262144);
        // A sixty-fifth actor passes the limit, and Encode itself must throw IOException instead
        // of returning an oversized body.
        snapshot.actors = snapshot.actors.Append(State(64)).ToArray();
        Assert.Throws<IOException>(() => ActorCodec.Encode(snapshot));
    }

    [Fact]
    public void MalformedOrTruncatedBodyThrows()
    {
        byte[] raw = Convert.FromBase64String(Sample(2));
        // Every strict prefix, from zero bytes up, must fail, so truncation is detected at any
        // byte.
        for (int length = 0; length < raw.Length; length++)
            Assert.ThrowsAny<Exception>(() => ActorCodec.Decode(Convert.ToBase64String(raw, 0, length)));
        // One trailing zero byte must fail too, so Decode has to consume the body exactly.
        Assert.ThrowsAny<Exception>(() => ActorCodec.Decode(Convert.ToBase64String(raw.Append((byte)0).ToArray())));
        Assert.ThrowsAny<Exception>(() => ActorCodec.Decode("not base64!"));
        Assert.ThrowsAny<Exception>(() => ActorCodec.Decode(null));
        // A body of intact length whose first byte differs is rejected as well, so that byte is
        // checked rather than skipped.
        raw[0] = 9;
        Assert.ThrowsAny<Exception>(() => ActorCodec.Decode(Convert.ToBase64String(raw)));
    }

    [Fact]
    public void ActivityFollowsWhatIsWorthResending()
    {
        int before = ActorCodec.Activity(State(1));
        Assert.Equal(before, ActorCodec.Activity(State(1)));
        // Each change touches one field of State(1): for example health 99 becomes 96, dead goes
        // from false (1 % 5 is 1) to true, values[4].flag goes from false (4 % 3 is 1) to true,
        // and layers[1].time goes from 0.1 to 0.9.
        Action<ActorState>[] changes = { s => s.position[0] += 0.5f, s => s.rotation[1] = 0.5f, s => s.health -= 3, s => s.dead = !s.dead,
            s => s.state = 21, s => s.shrineSeconds = 30, s => s.animation.values[4].flag = !s.animation.values[4].flag,
            s => s.animation.values[1].value = 9, s => s.animation.layers[1].time = 0.9f, s => s.animation.speed = 0 };
        foreach (var change in changes)
        {
            // A fresh state for each change keeps the edits from piling up.
            var state = State(1); change(state);
            Assert.NotEqual(before, ActorCodec.Activity(state));
        }
    }

    [Fact]
    public void ReceiptsAcceptEachTicketOnce()
    {
        var receipts = new ActorReceipts(); string ticket = Guid.NewGuid().ToString("N");
        Assert.True(receipts.Accept(ticket));
        Assert.False(receipts.Accept(ticket));
        // Empty and null tickets are refused even though neither was offered before.
        Assert.False(receipts.Accept(""));
        Assert.False(receipts.Accept(null));
    }

    [Fact]
    public void ReviveRequestFromDownedFrameValidates()
    {
        var scope = Scope(); var stream = new MemoryStream();
        // The downed frame is written and read back, so DownedId is taken from what Read recovers.
        new PlayerFrame(true, scope.scene, scope.campaign, scope.realm, scope.depth, 1, 0, 1, 0, false, null, -1, true, false, Guid.NewGuid().ToString("N")).Write(new BinaryWriter(stream));
        stream.Position = 0;
        PlayerFrame target = PlayerFrame.Read(new BinaryReader(stream));
        var caster = new PlayerFrame(true, scope.scene, scope.campaign, scope.realm, scope.depth, 0, 0, 0, 0, false);
        ReviveRequest Request() => new ReviveRequest { caster = "76561198000000001", target = "76561198000000002", episode = target.DownedId, scope = scope };
        Request().Validate();
        Assert.True(DownedRules.CanClickRevive(caster, target, scope, Request().episode));
        // The D form of a GUID has hyphens and 36 characters, and 32 g characters have the length
        // of the N form but are not hex digits; 129 characters is one more than the ids State
        // builds.
        Action<ReviveRequest>[] invalid = { r => r.episode = "", r => r.episode = null, r => r.episode = Guid.NewGuid().ToString("D"),
            r => r.episode = new string('g', 32), r => r.caster = "", r => r.target = null, r => r.target = new string('p', 129), r => r.scope = null };
        foreach (var spoil in invalid)
        {
            var request = Request(); spoil(request);
            Assert.Throws<IOException>(request.Validate);
        }
    }
}
