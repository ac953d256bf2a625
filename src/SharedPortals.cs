/*
 * Keeps player-created town portals the same on both sides of a connected session. A Harmony
 * postfix on the game's portal creation reads the new portal's save entry. The host commits it
 * directly, while a joiner sends it to the host as a proposal, and the host then broadcasts the
 * result as portal state. Each side keeps one packet per dungeon realm, writes it into the game's
 * save data by reflection, and spawns or moves the visible portal when the player is on the
 * matching floor or in the matching town. Tick must run repeatedly to reset, seed, replay and
 * resend that state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
namespace FateDiagnostics
{
 internal sealed class SharedPortals
 {
  /// <summary>
  /// Only the most recently constructed instance receives the static postfix's captures.
  /// </summary>
  private static SharedPortals current;
  private readonly LoopbackSession network;
  private readonly Func<WorldScope> scope;
  private readonly Action<string> log;
  private readonly Type managerType;
  private readonly Type portalSaveType;
  private readonly Type saveType;
  private string lastScene;
  private string lastMembers;
  private bool connected;
  /// <summary>
  /// Nesting depth of Apply. While it is nonzero, Created ignores portal creations, so replayed
  /// portals are not captured and sent again.
  /// </summary>
  private int replay;
  /// <summary>
  /// Holds one packet per dungeon realm, and a newer packet for a realm replaces the older one.
  /// </summary>
  private readonly Dictionary<int,PortalPacket> canonical=new Dictionary<int,PortalPacket>();
  /// <summary>
  /// Holds message kind joined with packet id, so a repeated delivery is dropped. It is cleared
  /// only on disconnect.
  /// </summary>
  private readonly HashSet<string> receipts=new HashSet<string>();
  /// <summary>
  /// Last JSON broadcast per realm, so Tick resends a packet only when its content has changed.
  /// </summary>
  private readonly Dictionary<int,string> sent=new Dictionary<int,string>();
  internal SharedPortals(Harmony harmony,Assembly game,LoopbackSession network,Func<WorldScope> scope,Action<string> log)
  {
   current=this;
   this.network=network; this.scope=scope; this.log=log;
   // Passing true makes a missing type throw, so construction fails before any patch is installed.
   managerType=game.GetType("Tableflip.PortalManager",true);
   portalSaveType=game.GetType("Tableflip.PortalSave",true);
   saveType=game.GetType("Tableflip.PortalSaveData",true);
   harmony.Patch(AccessTools.Method(managerType,"TryCreatePortal"),postfix:new HarmonyMethod(typeof(SharedPortals),nameof(Created)));
   log("SHARED_PORTAL_HOOK installed native player-created town portals");
  }
  private static object Read(object value,string name){return NativeMember.Read(value,name);}
  private static object Instance(Type type){return AccessTools.Property(type,"Instance").GetValue(null,null);}
  private static object Data{get{return AccessTools.Property(NativeTypes.Get("Tableflip.SaveData"),"CurrentSaveData").GetValue(null,null);}}
  private static object Realm(int realm)
  {
   object data=Data;
   var method=AccessTools.Method(data.GetType(),"GetRealmSave");
   // The realm number is converted to whatever enum type GetRealmSave's first parameter declares.
   return method.Invoke(data,new object[]{Enum.ToObject(method.GetParameters()[0].ParameterType,realm)});
  }
  private static void Created(object __instance,bool __result)
  {
   SharedPortals self=current;
   // Skips failed creations, replays, offline play and creations outside the dungeon scene.
   if(!__result||self.replay!=0||!self.network.IsConnected||SceneManager.GetActiveScene().name!="Scene_Dungeon") return;
   try
   {
    int dungeonRealm=Convert.ToInt32(Read(Instance(NativeTypes.Get("Tableflip.PlayerStatus")),"DungeonRealm"));
    var getTownRealm=AccessTools.Method(NativeTypes.Get("Tableflip.Fate"),"GetDungeonTownRealm");
    // The town that owns the portal list comes from the game's dungeon-to-town mapping.
    int realm=Convert.ToInt32(getTownRealm.Invoke(null,new object[]{Enum.ToObject(getTownRealm.GetParameters()[0].ParameterType,dungeonRealm)}));
    object portalSave=Read(Realm(realm),"portalSave");
    // Only the first save entry whose dungeon realm matches is sent.
    foreach(object item in (IEnumerable)Read(portalSave,"portalSaves"))
     if(Convert.ToInt32(Read(item,"dungeonRealm"))==dungeonRealm)
     {
      PortalPacket packet=self.Packet(realm,item);
      // The host commits locally. A joiner only proposes and applies nothing until the host's
      // portal-state arrives.
      if(self.network.IsHosting) self.Commit(packet); else self.Send("portal-propose",packet);
      return;
     }
   }catch(Exception exception){self.log("PORTAL_CAPTURE_FAILED "+exception.GetBaseException().Message);}
  }
  private PortalPacket Packet(int town,object saved)
  {
   Vector3 position=(Vector3)Read(saved,"dungeonPosition");
   // Every capture gets a fresh id, so the receipt check does not drop it. The campaign value lets
   // receivers ignore packets from another campaign.
   return new PortalPacket(){id=Guid.NewGuid().ToString("N"),campaign=Convert.ToInt32(AccessTools.Field(NativeTypes.Get("Tableflip.Fate"),"CurrentFateVer").GetValue(null)),town=town,realm=Convert.ToInt32(Read(saved,"dungeonRealm")),depth=Convert.ToInt32(Read(saved,"levelDepth")),x=position.x,y=position.y,z=position.z};
  }
  private void Send(string kind,PortalPacket packet)
  {
   network.Send(new WireMessage(kind,JsonUtility.ToJson(packet),"",""));
  }
  private void Commit(PortalPacket packet)
  {
   canonical[packet.realm]=packet; Apply(packet);
   // Recording the JSON in sent stops the next Tick from broadcasting the same packet again.
   Send("portal-state",packet); sent[packet.realm]=JsonUtility.ToJson(packet);
   log("PORTAL_COMMIT realm="+packet.realm+" depth="+packet.depth);
  }
  internal void Receive(WireMessage message)
  {
   PortalPacket packet=JsonUtility.FromJson<PortalPacket>(message.Data);
   if(!PortalValidation.Valid(packet)) throw new InvalidOperationException("Invalid portal state");
   if(packet.campaign!=Convert.ToInt32(AccessTools.Field(NativeTypes.Get("Tableflip.Fate"),"CurrentFateVer").GetValue(null))) return;
   // Checked after validation and the campaign test, so rejected packets leave no receipt.
   if(!receipts.Add(message.Kind+packet.id)) return;
   if(message.Kind=="portal-propose"&&network.IsHosting)
   {
    PlayerFrame remote=network.RemoteFrame;
    // The host accepts a proposal only if the joiner's last reported frame is on the same dungeon
    // realm and depth.
    if(!remote.Ready||remote.Scene!="Scene_Dungeon"||remote.Realm!=packet.realm||remote.Depth!=packet.depth) throw new InvalidOperationException("Portal proposal outside joiner floor");
    Commit(packet); return;
   }
   // Joiners accept state only when the message's source is the host.
   if(message.Kind=="portal-state"&&!network.IsHosting&&message.Source==network.HostId)
   {
    canonical[packet.realm]=packet; Apply(packet);
    log("PORTAL_APPLIED realm="+packet.realm+" depth="+packet.depth);
    return;
   }
   // Any other combination throws, for example a host receiving portal-state or a joiner receiving
   // a proposal.
   throw new InvalidOperationException("Wrong portal authority");
  }
  private void Apply(PortalPacket packet)
  {
   // Incremented before any game call, and the finally block undoes it even on an early return or
   // an exception.
   replay++;
   try
   {
    object realmSave=Realm(packet.town);
    object portalSave=Read(realmSave,"portalSave");
    if(portalSave==null){portalSave=Activator.CreateInstance(portalSaveType);AccessTools.Field(realmSave.GetType(),"portalSave").SetValue(realmSave,portalSave);}
    FieldInfo listField=AccessTools.Field(portalSaveType,"portalSaves");
    IList list=listField.GetValue(portalSave) as IList; if(list==null){list=(IList)Activator.CreateInstance(listField.FieldType);listField.SetValue(portalSave,list);}
    object existing=null; foreach(object item in list) if(Convert.ToInt32(Read(item,"dungeonRealm"))==packet.realm){existing=item;break;}
    // An existing entry for the realm is overwritten, otherwise one is appended, so each dungeon
    // realm keeps a single entry.
    if(existing==null){existing=Activator.CreateInstance(saveType);list.Add(existing);}
    AccessTools.Field(saveType,"dungeonRealm").SetValue(existing,Enum.ToObject(AccessTools.Field(saveType,"dungeonRealm").FieldType,packet.realm));
    AccessTools.Field(saveType,"levelDepth").SetValue(existing,packet.depth);
    AccessTools.Field(saveType,"dungeonPosition").SetValue(existing,new Vector3(packet.x,packet.y,packet.z));
    object manager=Instance(managerType); string scene=SceneManager.GetActiveScene().name;
    // Save data is written even when not ready. The visible portal is then created by Tick's
    // replay after the next scene change.
    if(!Ready()) return;
    if(scene=="Scene_Dungeon")
    {
     object level=AccessTools.Field(NativeTypes.Get("Tableflip.LevelGenerator"),"currentInstance").GetValue(null);
     if(level==null||Convert.ToInt32(Read(level,"levelRealm"))!=packet.realm) return;
     // Same realm but another depth means the shared portal is elsewhere, so the local active
     // portal is removed.
     if(Convert.ToInt32(Read(level,"levelDepth"))!=packet.depth){AccessTools.Method(managerType,"RemoveCurrentActivePortal").Invoke(manager,null);return;}
     GameObject currentPortal=Read(manager,"activeDungeonPortal") as GameObject;
     // A squared distance below 0.001 is a gap of about 0.03 units, which counts as the same
     // portal, so no duplicate is spawned.
     if(currentPortal && (currentPortal.transform.position-new Vector3(packet.x,packet.y,packet.z)).sqrMagnitude<0.001f) return;
     object data=Instance(NativeTypes.Get("Tableflip.FateDB"));
     GameObject prefab=(GameObject)Read(data,"portalPrefab");
     GameObject portal=UnityEngine.Object.Instantiate(prefab,new Vector3(packet.x,packet.y,packet.z),Quaternion.identity);
     AccessTools.Method(managerType,"SetPortal").Invoke(manager,new object[]{portal});
    }
    else if(scene.StartsWith("Scene_Town",StringComparison.Ordinal))
    {
     object status=Instance(NativeTypes.Get("Tableflip.PlayerStatus"));
     if(Convert.ToInt32(Read(status,"TownRealm"))!=packet.town) return;
     IDictionary dictionary=Read(manager,"activePortals") as IDictionary;
     object key=Enum.ToObject(AccessTools.Field(saveType,"dungeonRealm").FieldType,packet.realm);
     // Any earlier portal object for this dungeon realm is destroyed before Town.SpawnPortal makes
     // its replacement.
     if(dictionary!=null&&dictionary.Contains(key))
     {
      GameObject old=dictionary[key] as GameObject;
      if(old) UnityEngine.Object.Destroy(old);
     }
     object town=Instance(NativeTypes.Get("Tableflip.Town"));
     object portal=AccessTools.Method(town.GetType(),"SpawnPortal").Invoke(town,new object[]{key});
     if(dictionary!=null)dictionary[key]=portal;
    }
   }finally{replay--;}
  }
  internal void Tick()
  {
   // A disconnect clears all state, so a reconnect starts fresh.
   if(!network.IsConnected){connected=false;sent.Clear();canonical.Clear();receipts.Clear();lastScene=null;return;}
   if(!connected)
   {
    connected=true;
    // On connect, the host seeds its map from portals already saved, skipping entries whose depth
    // is not above zero. Each seeded packet gets a new id.
    if(network.IsHosting)
    {
     object saveData=Read(Data,"realmSaveData");
     if(saveData!=null)
      if(Read(saveData,"realms") is IEnumerable realms)
       foreach(object realmSave in realms)
        if(Read(Read(realmSave,"portalSave"),"portalSaves") is IEnumerable saved)
        {
         object realmId=Read(realmSave,"realm");
         if(realmId!=null)foreach(object item in saved){PortalPacket packet=Packet(Convert.ToInt32(realmId),item);if(packet.depth>0)canonical[packet.realm]=packet;}
        }
    }
   }
   string members=string.Join(",",network.PeerIds);
   // A change in peers clears sent, so every packet is broadcast again to the new set.
   if(members!=lastMembers){lastMembers=members;sent.Clear();}
   if(!Ready()) return;
   string name=SceneManager.GetActiveScene().name;
   // On a scene change, all packets are reapplied so the newly active scene gets its portal
   // objects.
   if(name!=lastScene)
   {
    lastScene=name;sent.Clear();
    foreach(PortalPacket packet in canonical.Values) Apply(packet);
   }
   if(!network.IsHosting) return;
   foreach(PortalPacket packet in canonical.Values)
   {
    string json=JsonUtility.ToJson(packet); string old;
    // If realm 3's stored JSON differs from the packet now serialized, for example after its depth
    // changed from 2 to 4, the packet is sent and the record is updated.
    if(!sent.TryGetValue(packet.realm,out old)||old!=json){Send("portal-state",packet);sent[packet.realm]=json;}
   }
  }
  /// <summary>
  /// Returns true only in a dungeon or town scene whose player character is active and has finished
  /// initializing.
  /// </summary>
  private static bool Ready()
  {
   string name=SceneManager.GetActiveScene().name;
   if(name!="Scene_Dungeon"&&!name.StartsWith("Scene_Town",StringComparison.Ordinal)) return false;
   Component c=AccessTools.Field(NativeTypes.Get("Tableflip.Player"),"PlayerChar").GetValue(null) as Component;
   return c&&c.gameObject.activeInHierarchy&&Convert.ToBoolean(Read(c,"hasInitialized"));
  }
 }
}
