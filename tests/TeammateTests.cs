/*
 * Hosts the plug-in in the village and plays a teammate from the test session, which sends frames,
 * class, name, appearance and party HUD messages. The tests check the teammate's avatar and the
 * HUD row built from a minimal copy of the game's party panel. They also check that a HUD message
 * with a wrong-sized portrait is refused. Frames resubmits the teammate's position from the at
 * field while waiting, so moving at moves the teammate.
 */
using System;
using System.Linq;
using TMPro;
using Tableflip;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace FateDiagnostics.Tests;

/// <summary>The plug-in hosts in the village; the teammate is a session here sending what its plug-in sends.</summary>
public class TeammateTests : IDisposable
{
    readonly Party party = new();
    Vector3 at = new Vector3(3, 0, 4);

    public void Dispose() => party.Dispose();

    // The teammate's plug-in submits its frame, at `at`, every tick.
    bool Frames(Func<bool> done)
    {
        // The frame is rebuilt from at on every call, so a changed at is seen on the next wait.
        party.Frame = new PlayerFrame(true, "Scene_Town_First", Teammate.Campaign, -1, 0, at.x, at.y, at.z, 90, false);
        return party.Until(done);
    }

    void Host()
    {
        party.Host();
        Assert.True(Frames(() => party.Session.IsConnected));
    }

    // The game's party panel: its pet row is the template the teammate rows copy.
    static void PartyPanel()
    {
        // Only the pet row and its four named children are built; Row and Fill look up the copied
        // rows by these same names.
        var party = new GameObject("PartyUI", typeof(RectTransform)).AddComponent<PartyUI>();
        var pet = party.petUI = new GameObject("PetUI", typeof(RectTransform)).AddComponent<PetUI>();
        pet.transform.SetParent(party.transform, false);
        T Part<T>(string name) where T : Component
        {
            var part = new GameObject(name, typeof(RectTransform));
            part.transform.SetParent(pet.transform, false);
            return part.AddComponent<T>();
        }
        (pet.hpMeter, pet.manaMeter, pet.profilePictureImage, pet.nameText) = (Part<Image>("HP"), Part<Image>("Mana"), Part<RawImage>("Face"), Part<TextMeshProUGUI>("Name"));
    }

    /// <summary>
    /// A teammate row is identified by its name and by the text of its Name child.
    /// </summary>
    static Transform Row(string name) => UnityEngine.Object.FindObjectsOfType<Transform>()
        .FirstOrDefault(t => t.name == "Fate.TeammateHud" && t.Find("Name").GetComponent<TextMeshProUGUI>().text == name);
    static float Fill(Transform row, string meter) => row.Find(meter).GetComponent<Image>().fillAmount;

    static Texture2D Portrait(int size, Func<int, Color32> shade)
    {
        var texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
        // Pixels are filled row by row from index 0. For example, at size 64, index 65 is column 1
        // of row 1.
        texture.SetPixels32(Enumerable.Range(0, size * size).Select(shade).ToArray());
        return texture;
    }

    /// <summary>
    /// The vitals are fixed: 60 of 120 health and 10 of 40 mana, sent as class 2 with the portrait
    /// as base64 PNG.
    /// </summary>
    void SendHud(string name, Texture2D portrait) => party.Session.Send(new WireMessage("party-hud", PayloadCodec.Encode(new PartyHudStatus
        { name = name, ready = true, health = 60, maxHealth = 120, mana = 10, maxMana = 40, partyClass = 2, portrait = Convert.ToBase64String(portrait.EncodeToPNG()) })));

    [Fact]
    public void TeammateAvatarFollowsItsFramesWearsItsClassAndGoesWhenItLeaves()
    {
        party.Run.EnterVillage();
        Host();
        var look = new GameObject("Mira");
        var body = new GameObject("Body");
        body.transform.SetParent(look.transform, false);
        body.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "MiraBody", vertices = new Vector3[8] };
        body.AddComponent<MeshRenderer>().sharedMaterials = new[] { new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Cloth" } };
        party.Session.Send(new WireMessage("player-class", "2"));
        party.Session.Send(new WireMessage("player-name", "Mira"));
        party.Session.Send(new WireMessage("appearance", VisualAppearance.Encode(VisualAppearance.Capture(new Component[] { look.transform }))));
        // The avatar copies the name "Mira", so the captured source object is excluded from the
        // search.
        GameObject Avatar() => UnityEngine.Object.FindObjectsOfType<Transform>().FirstOrDefault(t => t.name == "Mira" && t != look.transform)?.gameObject;
        Assert.True(Frames(() => Avatar() && Avatar().transform.position == at));
        var avatar = Avatar();
        at = new Vector3(6, 0, 1);
        Assert.True(Frames(() => avatar.transform.position == at));
        var marked = avatar.GetComponentInChildren<MeshRenderer>();
        Assert.StartsWith("FateMarker.", marked.sharedMaterials.Single().name);
        var glow = new MaterialPropertyBlock();
        marked.GetPropertyBlock(glow);
        // The marker's emission is the class 2 ring tint, scaled by 0.35 from the player-class
        // message sent earlier.
        Assert.Equal(PartyClass.RingTint(2) * .35f, glow.GetColor("_EmissionColor"));
        party.Session.Dispose();
        // Closing the teammate's session must remove the avatar; Unity reports the destroyed
        // object as false.
        Assert.True(PluginRun.Frames(() => !avatar));
    }

    [Fact]
    public void PartyHudFillsTheTeammateRowWithNameVitalsAndDecodedPortrait()
    {
        PartyPanel();
        // Clearing the character name forces the plug-in's own row to use its fallback name.
        party.Run.EnterVillage().CharacterName = null;
        Host();
        // A 64 by 64 gradient: red rises by 4 per column and green by 4 per row, up to 252. The
        // decoded texture must match it pixel for pixel.
        var face = Portrait(64, i => new Color32((byte)(i % 64 * 4), (byte)(i / 64 * 4), 90, 255));
        SendHud("Mira", face);
        Assert.True(Frames(() => Row("Mira") is { } row && Fill(row, "HP") > 0));
        var mira = Row("Mira");
        // Each asserted fill is half the plain ratio: 60/120 = 0.5 gives 0.25, and 10/40 = 0.25
        // gives 0.125.
        Assert.Equal((.25f, .125f), (Fill(mira, "HP"), Fill(mira, "Mana")));
        Assert.Equal(face.GetPixels(), Assert.IsType<Texture2D>(mira.Find("Face").GetComponent<RawImage>().texture).GetPixels());
        // The plug-in's own row goes out under the fallback name when its character has none.
        Assert.Equal("Adventurer", party.Got<PartyHudStatus>("party-hud").Last(s => s.ready).name);
    }

    [Fact]
    public void MalformedPartyHudIsRefused()
    {
        PartyPanel();
        party.Run.EnterVillage();
        Host();
        // A 32 by 32 portrait is refused, because the rule requires exactly 64x64.
        SendHud("Mira", Portrait(32, i => new Color32(200, 40, 90, 255)));
        // The plug-in's own row appearing shows the panel was built, so a missing Mira row means
        // the refusal and not a panel that never loaded.
        Assert.True(Frames(() => Row("Adventurer") && party.Run.SessionLog().Contains("NETWORK_MESSAGE_FAILED party-hud")));
        Assert.Contains("Party portrait must be a bounded 64x64 PNG", party.Run.SessionLog());
        Assert.Null(Row("Mira"));
        Assert.Equal(0f, Fill(Row("Adventurer"), "HP"));
    }
}
