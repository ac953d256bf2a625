/*
 * Keeps dungeon floors consistent across a networked party: the host assigns every floor seed and
 * caches one canonical snapshot per realm and depth, and each player still takes stairs
 * individually. Harmony prefixes intercept the native stair transition and floor creation. A stair
 * use becomes a ticketed request that the host settles by granting a cached snapshot, a live copy
 * from the current occupant, a copy retained by a peer, or a fresh generation from the preset
 * seed. Receive dispatches wire messages and Tick advances each transfer: load, settle, verify,
 * then publish and announce arrival. Quest recovery runs on the same caches and regenerates a
 * floor with a new seed once nobody is on it.
 */
using System;
using HarmonyLib;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using UnityEngine.SceneManagement;
using UnityEngine;
namespace FateDiagnostics;
/// <summary>
/// Single coordinator per session; the static Harmony callbacks reach it through the static field
/// below.
/// </summary>
internal sealed class SharedFloors
{
 /// <summary>
 /// Set by the constructor so the static patch methods can find live state; the most recently
 /// constructed instance wins.
 /// </summary>
 private static SharedFloors current;
 private readonly LoopbackSession network;
 private readonly DungeonDrag drag;
 private readonly Func<bool> ready;
 private readonly Func<int> campaign;
 private readonly Action<string> log;
 private readonly Type levelType,floorType;
 /// <summary>
 /// Both maps use Key(realm, depth). floors holds the canonical snapshot per floor; generating
 /// holds requests granted with generate=true whose first snapshot has not been committed yet.
 /// </summary>
 private readonly Dictionary<string,FloorPacket> floors=new Dictionary<string,FloorPacket>(),generating=new Dictionary<string,FloorPacket>();
 /// <summary>
 /// Keyed by member id, so a member keeps at most one deferred request and a newer one replaces the
 /// older.
 /// </summary>
 private readonly Dictionary<string,FloorPacket> deferredRequests=new Dictionary<string,FloorPacket>();
 /// <summary>
 /// Requests parked behind a floor that is being generated, refreshed from its occupant or queried
 /// from peers; Commit or a floor-unavailable reply grants them.
 /// </summary>
 private readonly Dictionary<string,List<FloorPacket>> waiting=new Dictionary<string,List<FloorPacket>>();
 /// <summary>
 /// Keyed by request ticket; each entry tracks which peers still owe an answer about a retained
 /// copy of a floor.
 /// </summary>
 private readonly Dictionary<string,SavedQuery> savedQueries=new Dictionary<string,SavedQuery>();
 private readonly Dictionary<string,int> seeds=new Dictionary<string,int>();
 /// <summary>
 /// Arrival snapshots from recent departures, keyed by floor; Capture trims the map back to eight
 /// entries.
 /// </summary>
 private readonly Dictionary<string,FloorArrival> departures=new Dictionary<string,FloorArrival>();
 /// <summary>
 /// questRepairs holds at most one pending repair per floor; completedRepairs keeps applied resets
 /// so authority exports can carry them.
 /// </summary>
 private readonly Dictionary<string,QuestFloorRepair> questRepairs=new(),completedRepairs=new();
 /// <summary>
 /// Attempt counts are keyed "realm:depth:objective"; resetSeeds holds the replacement seed of each
 /// floor that has been reset.
 /// </summary>
 private readonly Dictionary<string,int> questRepairAttempts=new(),resetSeeds=new();
 /// <summary>
 /// Time at which a repair floor was first seen empty; any sign of occupancy removes the entry,
 /// which restarts the vacancy timer.
 /// </summary>
 private readonly Dictionary<string,float> vacantSince=new();
 /// <summary>
 /// Member id to the floor key of a transfer granted to that member. The entry stays until arrival
 /// or failure and blocks quest resets of that floor meanwhile.
 /// </summary>
 private readonly Dictionary<string,string> recoveryTransfers=new();
 /// <summary>
 /// The granted packet currently loading; non-null from Load until the arrival is verified in Tick
 /// or Fail clears it.
 /// </summary>
 private FloorPacket entry;
 /// <summary>
 /// request is the ticket of a stair request still waiting for its grant; Load accepts only a grant
 /// that carries this ticket.
 /// </summary>
 private string expedition,request;
 /// <summary>
 /// deadline is one 90-second timer reused for the request, the load and the hold. settle is 0
 /// until the destination first appears, and nextPublish set to infinity stops the periodic
 /// bootstrap branch in Tick.
 /// </summary>
 private int requestDepth,requestRealm; private float deadline,nextPublish,settle; private bool bootstrapped,awaitingArrival;
 private int holdDepth; private bool held;
 /// <summary>
 /// Hooks supplied by the owner. FilterGold is called whenever a granted snapshot carries gold; the
 /// other hooks are skipped when null.
 /// </summary>
 internal Func<WorldScope,FloorArrival> CaptureArrival; internal Action<WorldScope,FloorArrival> ApplyArrival; internal Action<WorldScope,DropPacket[]> ApplyGold; internal Func<DropPacket[],DropPacket[]> FilterGold; internal Func<FloorPacket,string> FilterItems; internal Func<bool> QuestsReady; internal Func<int,int,string,bool> NeedsQuestRecovery;
 internal string Status{get;private set;}="Shared floors: individual stairs";
 /// <summary>
 /// True from a stair request until its load finishes or fails; while true, new stair uses are
 /// swallowed.
 /// </summary>
 internal bool Loading=>entry!=null||request!=null;
 /// <summary>
 /// The game types are looked up with throwOnError, so an unexpected game build fails here before
 /// any patch is installed.
 /// </summary>
 internal SharedFloors(Harmony harmony,Assembly game,LoopbackSession network,DungeonDrag drag,Func<bool> ready,Func<int> campaign,Action<string> log)
 {
  current=this; this.network=network;this.drag=drag;this.ready=ready;this.campaign=campaign;this.log=log;
  levelType=game.GetType("Tableflip.LevelGenerator",true);floorType=game.GetType("Tableflip.DungeonSaveData",true);
  // The stair prefix replaces the native next-level generation whenever it returns false.
  harmony.Patch(AccessTools.Method(game.GetType("Tableflip.MoveUpOrDownDungeon",true),"GenerateNextLevel"),prefix:new HarmonyMethod(typeof(SharedFloors),nameof(Stairs)));
  // BeforeCreate and RestoreSeedFlags pass the original seed flags through Harmony's __state, so a
  // forced seed does not outlive one Create call.
  harmony.Patch(AccessTools.Method(levelType,"Create"),prefix:new HarmonyMethod(typeof(SharedFloors),nameof(BeforeCreate)),postfix:new HarmonyMethod(typeof(SharedFloors),nameof(RestoreSeedFlags)));
  harmony.Patch(AccessTools.Method(levelType,"LoadSaveData"),prefix:new HarmonyMethod(typeof(SharedFloors),nameof(BeforeLoadSave)));
  log("SHARED_FLOOR_HOOKS installed individual stairs and predetermined native seeds");
 }
 /// <summary>
 /// A change of expedition, including to or from null, drops every cache and transfer and cancels
 /// any hold, so nothing leaks between expeditions.
 /// </summary>
 private void EnsureSession(){if(expedition==drag.Expedition)return;ResetQuestRecovery();Release();departures.Clear();floors.Clear();seeds.Clear();generating.Clear();waiting.Clear();savedQueries.Clear();entry=null;request=null;bootstrapped=false;expedition=drag.Expedition;}
 /// <summary>
 /// Only floors cached for the current expedition count as known.
 /// </summary>
 internal bool Known(int realm,int depth)=>expedition==drag.Expedition&&floors.ContainsKey(Key(realm,depth));
 private string Role=>network.MemberId;private static string Key(int realm,int depth)=>realm+":"+depth;
 private static object Read(object value,string name)=>NativeMember.Read(value,name);
 private static object Instance(string name)=>AccessTools.Property(NativeTypes.Get(name),"Instance").GetValue(null,null);
 private static object Data=>AccessTools.Property(NativeTypes.Get("Tableflip.SaveData"),"CurrentSaveData").GetValue(null,null);
 /// <summary>
 /// The realm number is converted to the enum type of GetRealmSave's first parameter, so callers
 /// can pass plain ints.
 /// </summary>
 private static object Realm(int realm){object data=Data;var m=AccessTools.Method(data.GetType(),"GetRealmSave");return m.Invoke(data,new[]{Enum.ToObject(m.GetParameters()[0].ParameterType,realm)});}
 private object Level=>AccessTools.Field(levelType,"currentInstance").GetValue(null);
 /// <summary>
 /// Splits the authority state into one part per cached floor ("floor-cache:realm:depth") plus a
 /// "floor-control" part with repairs, resets and every pending request, keeping each payload
 /// small.
 /// </summary>
 internal Dictionary<string,string> ExportAuthorityParts(){var result=new Dictionary<string,string>();foreach(var floor in floors.Values)result["floor-cache:"+Key(floor.realm,floor.depth)]=PayloadCodec.Encode(new FloorAuthorityState{expedition=expedition,floors=new[]{floor},pending=Array.Empty<FloorPacket>()});
  // Pending requests come from four places: waiting lists, floors being generated, open peer
  // queries and deferred requests.
  result["floor-control"]=PayloadCodec.Encode(new FloorAuthorityState{expedition=expedition,floors=Array.Empty<FloorPacket>(),repairs=questRepairs.Values.ToArray(),resets=completedRepairs.Values.ToArray(),pending=waiting.Values.SelectMany(p=>p).Concat(generating.Values).Concat(savedQueries.Values.Select(q=>q.request)).Concat(deferredRequests.Values).ToArray()});
  return result;}
 /// <summary>
 /// Same content as ExportAuthorityParts in a single payload, with all floors inlined.
 /// </summary>
 internal string ExportAuthority()=>PayloadCodec.Encode(new FloorAuthorityState{expedition=expedition,floors=floors.Values.ToArray(),repairs=questRepairs.Values.ToArray(),resets=completedRepairs.Values.ToArray(),pending=waiting.Values.SelectMany(p=>p).Concat(generating.Values).Concat(savedQueries.Values.Select(q=>q.request)).Concat(deferredRequests.Values).ToArray()});
 /// <summary>
 /// Rebuilds host state from another host's export. Any mismatch throws IOException before the
 /// pending maps are cleared, and each pending request is replayed through Request rather than
 /// restored as-is.
 /// </summary>
 internal void ImportAuthority(string encoded)
 {
  var state=PayloadCodec.Decode<FloorAuthorityState>(encoded);
  // Caps of 64 floors and 32 pending requests bound how much an imported payload can install.
  if(state.expedition!=drag.Expedition||state.floors==null||state.pending==null||state.floors.Length>64||state.pending.Length>32)throw new IOException("Invalid migrated floor authority");
  expedition=state.expedition;
  foreach(var floor in state.floors){
   if(floor.expedition!=expedition)throw new IOException("Migration floor belongs to another expedition");
   // The floor's own seed becomes authoritative, so later grants and checks agree with the
   // imported snapshot.
   floors[Key(floor.realm,floor.depth)]=floor;seeds[Key(floor.realm,floor.depth)]=floor.seed;
  }
  foreach(var repair in state.repairs??Array.Empty<QuestFloorRepair>()){questRepairs[Key(repair.realm,repair.depth)]=repair;questRepairAttempts[Key(repair.realm,repair.depth)+":"+repair.objective]=repair.attempt;}
  // A reset also overwrites the seed, so Request regenerates that floor under the repaired seed.
  foreach(var reset in state.resets??Array.Empty<QuestFloorRepair>()){var key=Key(reset.realm,reset.depth);resetSeeds[key]=reset.seed;seeds[key]=reset.seed;completedRepairs[key]=reset;questRepairAttempts[key+":"+reset.objective]=reset.attempt;}
  waiting.Clear();generating.Clear();savedQueries.Clear();deferredRequests.Clear();
  // Pending requests are deduplicated by ticket, and only those from this member or a connected
  // peer are replayed; requests from members who left are dropped.
  foreach(var packet in state.pending.GroupBy(p=>p.ticket).Select(g=>g.First()))if(packet.role==Role||network.PeerIds.Contains(packet.role))Request(packet);
  log("HOST_MIGRATION_FLOOR_CACHE_IMPORTED floors="+state.floors.Length);
 }
 /// <summary>
 /// Publishes a snapshot of the current floor only if a live level component exists.
 /// </summary>
 internal void PublishDeparture(){EnsureSession();if(expedition!=null&&Level is Component level&&level)Publish(Capture());}
 /// <summary>
 /// Moves to an arbitrary depth in the current realm through the normal request path. The direction
 /// flag is derived from the depth: going from 3 to 5 gives down=true, and 5 to 3 gives down=false.
 /// </summary>
 internal void EnterRecoveryFloor(int depth){EnsureSession();if(Loading||depth<1)throw new IOException("Death floor recovery unavailable");int realm=Convert.ToInt32(Read(Level,"levelRealm")),previous=Convert.ToInt32(Read(Level,"levelDepth"));Publish(Capture());var packet=new FloorPacket{expedition=expedition,ticket=Guid.NewGuid().ToString("N"),role=Role,campaign=campaign(),realm=realm,depth=depth,seed=SeedFor(realm,depth),down=depth>previous};request=packet.ticket;requestRealm=realm;requestDepth=depth;deadline=Time.realtimeSinceStartup+90f;if(network.IsHosting)Request(packet);else Send("floor-request",packet);log("DEATH_RECOVERY_FLOOR requested="+depth+" realm="+realm);}
 /// <summary>
 /// Seed lookup: a cached value wins. Without a cache a client returns 0, meaning unknown, which
 /// the host fills in when it handles the request. The host derives the seed from the expedition
 /// and floor and caches it.
 /// </summary>
 private int SeedFor(int realm,int depth)
 {
  var key=Key(realm,depth);
  if(seeds.TryGetValue(key,out int cached))return cached;
  if(!network.IsHosting)return 0;
  int seed=FloorPlan.Seed(expedition,realm,depth);seeds[key]=seed;log("HOST_FLOOR_SEED realm="+realm+" depth="+depth+" seed="+seed);return seed;
 }
 /// <summary>
 /// Host only: tells everyone the seeds of the floor and its two neighbours, skipping depths below
 /// 1. Depth 1 announces depths 1 and 2.
 /// </summary>
 private void AnnounceAdjacent(int realm,int depth){
  if(!network.IsHosting)return;
  // "floor-plan" matches none of Send's routing branches, so it goes out with an empty target.
  foreach(int other in new[]{depth,depth+1,depth-1}){if(other<=0)continue;Send("floor-plan",new FloorPacket{expedition=expedition,role=Role,campaign=campaign(),realm=realm,depth=other,seed=SeedFor(realm,other)});}
 }
 /// <summary>
 /// Harmony prefix on the native stair transition: returning true lets native generation run, false
 /// suppresses it. Offline play, no expedition, and floors that are neither shared nor cached keep
 /// native behaviour.
 /// </summary>
 private static bool Stairs(object __instance)
 {
  var owner=current;if(owner==null||!owner.network.IsConnected||owner.drag.Expedition==null)return true;
  try
  {
   // A second stair use while a transfer is in progress is swallowed rather than starting another
   // request.
   owner.EnsureSession();if(owner.Loading)return false;
   // The current floor is published before leaving, so whoever arrives next gets its latest state.
   object level=owner.Level;int origin=Convert.ToInt32(Read(level,"levelRealm"));int oldDepth=Convert.ToInt32(Read(level,"levelDepth"));if(!owner.drag.SharedFloor(origin,oldDepth)&&!owner.Known(origin,oldDepth))return true;int depth=Convert.ToInt32(Read(__instance,"levelDepth"));if(depth<1)return true;FloorPacket departure=owner.Capture();owner.Publish(departure);
   var packet=new FloorPacket{expedition=owner.expedition,ticket=Guid.NewGuid().ToString("N"),role=owner.Role,campaign=owner.campaign(),realm=origin,depth=depth,seed=owner.SeedFor(origin,depth),down=Convert.ToBoolean(Read(__instance,"goesDown"))};
   // These three fields let Load reject any grant that does not answer this exact request.
   owner.request=packet.ticket;owner.requestDepth=depth;owner.requestRealm=origin;owner.deadline=Time.realtimeSinceStartup+90f;
   // Stops the player's automatic pathing so it doesn't carry on during the wait.
   if(AccessTools.Field(NativeTypes.Get("Tableflip.Player"),"PlayerChar").GetValue(null) is Component player&&player) AccessTools.Method(player.GetType(),"StopPathing").Invoke(player,null);
   owner.Status="Stairs: awaiting shared floor "+depth;if(owner.network.IsHosting)owner.Request(packet);else owner.Send("floor-request",packet);return false;
  }catch(Exception ex){owner.Fail(ex);return false;}
 }
 /// <summary>
 /// Prefix on level creation; it acts only when the floor being created matches the pending entry.
 /// Arguments 2 and 3 are read as depth and realm.
 /// </summary>
 private static void BeforeCreate(object __instance,object[] __args,ref SeedSettings __state)
 {
  var owner=current;if(owner?.entry==null||!owner.network.IsConnected||Convert.ToInt32(__args[2])!=owner.entry.depth||Convert.ToInt32(__args[3])!=owner.entry.realm)return;
  if(owner.entry.generate)
  {
   // The native seed flags are saved here and restored by RestoreSeedFlags after Create.
   __state=new SeedSettings{changed=true,useSeed=Convert.ToBoolean(Read(__instance,"useSeed")),seed=Convert.ToInt32(Read(__instance,"seed"))};
   // Retained native saves for this depth are removed first, so Create builds from the seed
   // instead of loading an old save.
   if(Read(Read(Realm(owner.entry.realm),"dungeonSave"),"dungeons") is IList floors)for(int i=floors.Count-1;i>=0;i--)if(Convert.ToInt32(Read(floors[i],"depth"))==owner.entry.depth)floors.RemoveAt(i);
   AccessTools.Field(owner.levelType,"useSeed").SetValue(__instance,true);AccessTools.Field(owner.levelType,"seed").SetValue(__instance,owner.entry.seed);
  }
  else owner.InstallForEntry(owner.entry);
  owner.log("FLOOR_CREATE depth="+owner.entry.depth+" preset="+owner.entry.seed+" generated="+owner.entry.generate);
 }
 /// <summary>
 /// __state keeps its default changed=false unless BeforeCreate forced a seed, so the postfix does
 /// nothing otherwise.
 /// </summary>
 private static void RestoreSeedFlags(object __instance,SeedSettings __state){if(__state.changed){AccessTools.Field(current.levelType,"useSeed").SetValue(__instance,__state.useSeed);AccessTools.Field(current.levelType,"seed").SetValue(__instance,__state.seed);}}
 /// <summary>
 /// Covers loading through the save path: the granted snapshot is installed before LoadSaveData
 /// reads it, but only for a non-generated entry whose realm and depth match.
 /// </summary>
 private static void BeforeLoadSave(object __instance){var owner=current;if(owner?.entry==null||owner.entry.generate||!owner.network.IsConnected)return;if(Convert.ToInt32(Read(__instance,"levelDepth"))!=owner.entry.depth||Convert.ToInt32(Read(__instance,"levelRealm"))!=owner.entry.realm)return;owner.InstallForEntry(owner.entry);}
 /// <summary>
 /// Installs the snapshot and reads it back. If native save handling dropped or replaced it, its
 /// creation seed no longer matches and the transfer fails.
 /// </summary>
 private void InstallForEntry(FloorPacket packet){var realm=Realm(packet.realm);AccessTools.Method(realm.GetType(),"SetLastVisitedDungeonDepth").Invoke(realm,new object[] {packet.depth});Install(packet);var floor=AccessTools.Method(realm.GetType(),"GetDungeonSave").Invoke(realm,new object[] {packet.depth});if(floor==null||JsonUtility.ToJson(Read(floor,"savedSeed"))!=packet.creationSeed)throw new IOException("Canonical destination was removed by native retention");log("FLOOR_DESTINATION_RETAINED realm="+packet.realm+" depth="+packet.depth);}
 private FloorPacket Capture(){
  object level=Level;int realm=Convert.ToInt32(Read(level,"levelRealm"));int depth=Convert.ToInt32(Read(level,"levelDepth"));
  // PreSaveTask runs first so the realm save holds the live floor state rather than the state from
  // the last save.
  AccessTools.Method(levelType,"PreSaveTask").Invoke(level,new[]{Data});
  object floor=AccessTools.Method(Realm(realm).GetType(),"GetDungeonSave").Invoke(Realm(realm),new object[] {depth});
  if(floor==null)throw new IOException("Current shared floor cannot be saved");
  var packet=new FloorPacket{expedition=expedition,campaign=campaign(),role=Role,realm=realm,depth=depth,seed=SeedFor(realm,depth),
   floor=JsonUtility.ToJson(floor),creationSeed=JsonUtility.ToJson(Read(floor,"savedSeed"))};
  if(CaptureArrival!=null){
   var arrival=CaptureArrival(new WorldScope{scene="Scene_Dungeon",expedition=expedition,campaign=campaign(),realm=realm,depth=depth});
   // Only drops with positive gold travel in the packet, and the full arrival is kept for later
   // live catch-up requests.
   arrival.floor=packet;packet.gold=arrival.drops.Where(drop=>drop.gold>0).ToArray();departures[Key(realm,depth)]=arrival;
   // When more than eight departures are stored, one entry other than the floor just captured is
   // removed.
   if(departures.Count>8)foreach(var key in new List<string>(departures.Keys))if(key!=Key(realm,depth)){departures.Remove(key);break;}
  }
  return packet;
 }
 /// <summary>
 /// Checks the snapshot before writing it: it must parse as the native floor type, match the depth
 /// and creation seed, and have monsters, containers and dropped items. Otherwise it throws and
 /// leaves the realm save untouched.
 /// </summary>
 private void Install(FloorPacket packet)
 {
  object data=JsonUtility.FromJson(packet.floor,floorType);
  if(data==null||Convert.ToInt32(Read(data,"depth"))!=packet.depth||JsonUtility.ToJson(Read(data,"savedSeed"))!=packet.creationSeed)throw new IOException("Shared floor seed/snapshot mismatch");
  foreach(string section in new[]{"monsters","containers","droppedItems"})if(Read(data,section)==null)throw new IOException("Incomplete floor snapshot");
  object realm=Realm(packet.realm);
  AccessTools.Method(realm.GetType(),"SetDungeonSave").Invoke(realm,new object[] {packet.depth,data});
 }
 /// <summary>
 /// Routing: grants and holds go to the requesting member, refresh and arrival requests go to the
 /// floor's provider, and replies, requests and publications go to the host. Any other kind, such
 /// as cache, plan, saved-query or arrived, is sent with an empty target.
 /// </summary>
 private void Send(string kind,FloorPacket packet){
  string target="";
  if(kind=="floor-grant" || kind=="floor-hold")target=packet.role;
  else if(kind=="floor-refresh" || kind=="floor-arrival-request")target=packet.provider;
  else if(kind=="floor-saved-result" || kind=="floor-saved-missing" || kind=="floor-request" || kind=="floor-publish" || kind=="floor-unavailable")target=network.HostId;
  network.SendTo(target,new WireMessage(kind,PayloadCodec.Encode(packet)));
 }
 /// <summary>
 /// The host commits its own snapshot directly; a client sends it to the host, which commits it.
 /// </summary>
 private void Publish(FloorPacket packet){if(network.IsHosting)Commit(packet);else Send("floor-publish",packet);}
 /// <summary>
 /// True only when this member is settled on exactly that floor with no load in progress.
 /// </summary>
 private bool LocalFloor(int realm,int depth)=>ready()&&entry==null&&Level is Component level&&level&&Convert.ToInt32(Read(level,"levelRealm"))==realm&&Convert.ToInt32(Read(level,"levelDepth"))==depth;
 /// <summary>
 /// The member that currently has authority over the floor, or null when nobody is on it.
 /// </summary>
 private string Occupant(FloorPacket packet)=>network.Authority("Scene_Dungeon",campaign(),packet.realm,packet.depth);
 /// <summary>
 /// Adds the request to the floor's waiting list, at most once per ticket.
 /// </summary>
 private void Queue(FloorPacket packet){var key=Key(packet.realm,packet.depth);if(!waiting.TryGetValue(key,out var list))waiting[key]=list=new List<FloorPacket>();if(!list.Any(p=>p.ticket==packet.ticket))list.Add(packet);}
 /// <summary>
 /// Accepts a snapshot as canonical. While the floor is occupied, only the occupant's publication
 /// counts, so a departing player cannot overwrite live state.
 /// </summary>
 private void Commit(FloorPacket packet){
  string key=Key(packet.realm,packet.depth);string occupant=Occupant(packet);
  if(occupant!=null&&packet.role!=occupant)return;
  packet.provider=packet.role;packet.seed=SeedFor(packet.realm,packet.depth);floors[key]=packet;generating.Remove(key);Send("floor-cache",packet);AnnounceAdjacent(packet.realm,packet.depth);
  // Waiting requests take the snapshot. Any requester who is not the occupant is flagged catch-up,
  // so after loading it fetches the occupant's live arrival state.
  if(waiting.TryGetValue(key,out var list)){waiting.Remove(key);foreach(var request in list){request.provider=packet.provider;request.catchup=occupant!=null&&request.role!=occupant;Grant(request,packet);}}
 }
 /// <summary>
 /// Host decision chain, checked in order: defer if the host is busy or quests are not ready, defer
 /// while a quest repair is pending, queue behind an active generation or query, copy from a live
 /// occupant, grant the cached snapshot, regenerate a reset floor, use the host's own retained
 /// save, ask peers for a deeper floor, and otherwise generate.
 /// </summary>
 private void Request(FloorPacket packet){
  if(!ready()||entry!=null||drag.Pending||QuestsReady?.Invoke()==false){deferredRequests[packet.role]=packet;log("FLOOR_REQUEST_DEFERRED member="+packet.role+" depth="+packet.depth);return;}
  packet.seed=SeedFor(packet.realm,packet.depth);
  string key=Key(packet.realm,packet.depth);
  if(questRepairs.ContainsKey(key)){deferredRequests[packet.role]=packet;return;}
  // A second request for a floor already being generated or queried waits for that result instead
  // of starting another generation.
  if(generating.ContainsKey(key)||savedQueries.Values.Any(q=>Key(q.request.realm,q.request.depth)==key)){Queue(packet);return;}
  string occupant=Occupant(packet);
  if(occupant!=null&&occupant!=packet.role){
   packet.catchup=true;packet.provider=occupant;
   // When the host itself occupies the floor it captures and grants at once. Otherwise it asks the
   // occupant to republish and the request waits for that Commit or a floor-unavailable reply.
   if(occupant==Role&&LocalFloor(packet.realm,packet.depth))Grant(packet,Capture());
   else{Queue(packet);Send("floor-refresh",packet);}
   return;
  }
  if(floors.TryGetValue(key,out var canonical)){packet.catchup=false;Grant(packet,canonical);return;}
  if(resetSeeds.ContainsKey(key)){Generate(packet);return;}
  object saved=AccessTools.Method(Realm(packet.realm).GetType(),"GetDungeonSave").Invoke(Realm(packet.realm),new object[] {packet.depth});
  // The host's retained save becomes canonical with the host as provider and is broadcast before
  // it is granted.
  if(saved!=null){var result=new FloorPacket{expedition=expedition,campaign=campaign(),role=Role,provider=Role,realm=packet.realm,depth=packet.depth,seed=packet.seed,floor=JsonUtility.ToJson(saved),creationSeed=JsonUtility.ToJson(Read(saved,"savedSeed"))};floors[key]=result;Send("floor-cache",result);Grant(packet,result);return;}
  // max is the deepest floor the host knows in this realm, from its saves or its current level. If
  // the host is on depth 4 with saves for 1 to 3, max is 4.
  int max=0;if(Read(Read(Realm(packet.realm),"dungeonSave"),"dungeons") is IList dungeons)foreach(object d in dungeons)max=Math.Max(max,Convert.ToInt32(Read(d,"depth")));if(ready()&&Level is Component currentLevel&&currentLevel&&Convert.ToInt32(Read(currentLevel,"levelRealm"))==packet.realm)max=Math.Max(max,Convert.ToInt32(Read(currentLevel,"levelDepth")));
  // Only floors deeper than anything the host has seen are worth asking peers about; shallower
  // misses generate directly.
  if(packet.depth>max&&network.PeerIds.Length>0)
  {
   var query=new SavedQuery{request=packet};foreach(string peer in network.PeerIds)query.pending.Add(peer);savedQueries[packet.ticket]=query;Send("floor-saved-query",packet);
   return;
  }
  Generate(packet);
 }
 /// <summary>
 /// Completes a peer query only once every asked peer has answered or left (Tick removes peers that
 /// leave).
 /// </summary>
 private void FinishQuery(string ticket,SavedQuery query)
 {
  if(query.pending.Count!=0)return;
  savedQueries.Remove(ticket);
  // Several retained copies are resolved deterministically by the lowest member id in ordinal
  // order: replies from "b1…" and "a9…" pick "a9…".
  var best=query.results.OrderBy(p=>p.Key,StringComparer.Ordinal).Select(p=>p.Value).FirstOrDefault();
  if(best==null){Generate(query.request);return;}
  // The adopted copy is installed, cached and granted, then committed, which grants any requests
  // queued behind the query.
  Install(best);floors[Key(best.realm,best.depth)]=best;Send("floor-cache",best);Grant(query.request,best);Commit(best);log("GUEST_RETAINED_FLOOR_ADOPTED depth="+best.depth);
 }
 /// <summary>
 /// Marks the floor as generating so later requests queue until the first snapshot is committed.
 /// </summary>
 private void Generate(FloorPacket packet){packet.generate=true;generating[Key(packet.realm,packet.depth)]=packet;Grant(packet,null);}
 /// <summary>
 /// Builds the grant from the request and an optional snapshot. A null snapshot means the requester
 /// generates from the seed. The requester loads it directly when it is this member; otherwise it
 /// is sent.
 /// </summary>
 private void Grant(FloorPacket requestPacket,FloorPacket saved){
  recoveryTransfers[requestPacket.role]=Key(requestPacket.realm,requestPacket.depth);
  var packet=new FloorPacket{expedition=expedition,ticket=requestPacket.ticket,role=requestPacket.role,campaign=campaign(),realm=requestPacket.realm,depth=requestPacket.depth,seed=SeedFor(requestPacket.realm,requestPacket.depth),down=requestPacket.down,catchup=requestPacket.catchup,provider=requestPacket.provider??(saved?.provider),generate=saved==null,floor=saved?.floor,creationSeed=saved?.creationSeed,gold=saved?.gold==null?null:FilterGold(saved.gold)};
  // FilterItems returns the floor text that is actually sent, so it can adjust items per
  // recipient.
  if(saved!=null&&FilterItems!=null)packet.floor=FilterItems(packet);
  if(packet.role==Role)Load(packet);
  else Send("floor-grant",packet);
 }
 /// <summary>
 /// Starts the native floor swap for a granted request. A grant that doesn't match the outstanding
 /// ticket, depth and realm, or arrives during another load, throws.
 /// </summary>
 private void Load(FloorPacket packet)
 {
  if(request!=packet.ticket||requestDepth!=packet.depth||requestRealm!=packet.realm||entry!=null)throw new IOException("Unrequested stair destination");
  // request is cleared and entry set in one step, so Loading stays true while the timeout restarts
  // for the load phase.
  entry=packet;request=null;settle=0;awaitingArrival=false;deadline=Time.realtimeSinceStartup+90f;
  // The native player flags are set to match a stair arrival in the granted direction, not a
  // town-door entry.
  AccessTools.Field(NativeTypes.Get("Tableflip.Player"),"latestStairsUsedWasDown").SetValue(null,packet.down);
  AccessTools.Field(NativeTypes.Get("Tableflip.Player"),"isEnteringDungeonFromTownDoor").SetValue(null,false);
  AccessTools.Method(levelType,"ReplaceDungeon").Invoke(Level,new object[]{0f,0f,packet.depth,packet.realm,packet.down,false,false,false});
  Status="Stairs: loading synchronized floor "+packet.depth;
  log("FLOOR_GRANTED role="+Role+" depth="+packet.depth+" seed="+packet.seed+" generate="+packet.generate);
 }
 /// <summary>
 /// Message dispatcher. Messages are ignored without an expedition or while a drag is pending.
 /// Quest messages have their own handler, and the host relays routed arrival traffic between
 /// guests.
 /// </summary>
 internal void Receive(WireMessage message){
  EnsureSession();if(expedition==null)return;
  if(drag.Pending)return;
  if(message.Kind=="floor-quest-repair" || message.Kind=="floor-quest-reset" || message.Kind=="floor-quest-pending" || message.Kind=="floor-quest-healthy"){ReceiveQuestRecovery(message);return;}
  if(network.IsHosting && !String.IsNullOrEmpty(message.Recipient) && message.Recipient!=Role)
  {
   // The host forwards only arrival requests and states to other members; any other addressed
   // message is rejected.
   if(message.Kind!="floor-arrival-request" && message.Kind!="floor-arrival-state") throw new IOException("Invalid routed floor message");
   if(!network.PeerIds.Contains(message.Recipient))return;
   network.Relay(message);return;
  }
  // Final step of a catch-up load on the arriving member: apply the occupant's live state, install
  // its snapshot, unpause and report arrival.
  if(message.Kind=="floor-arrival-state")
  {
   var arrival=PayloadCodec.Decode<FloorArrival>(message.Data);
   // The state must answer the current catch-up entry exactly, matching ticket, expedition, depth
   // and realm.
   if(entry==null||!awaitingArrival||arrival.ticket!=entry.ticket||arrival.floor.expedition!=expedition||arrival.floor.depth!=entry.depth||arrival.floor.realm!=entry.realm)throw new IOException("Unexpected arrival state");
   var scope=new WorldScope{scene="Scene_Dungeon",expedition=expedition,campaign=campaign(),realm=entry.realm,depth=entry.depth};
   ApplyArrival(scope,arrival);
   Install(arrival.floor);
   var local=entry;entry=null;awaitingArrival=false;bootstrapped=true;floors[Key(local.realm,local.depth)]=arrival.floor;
   DungeonDrag.RestoreArrivalInput("floor-catchup");
   // Undoes the pause set when catch-up began and clears player invincibility.
   AccessTools.Method(NativeTypes.Get("Tableflip.Fate"),"SetPause").Invoke(null,new object[] {false});object player=AccessTools.Field(NativeTypes.Get("Tableflip.Player"),"PlayerChar").GetValue(null);if(player is Component playerComponent&&playerComponent)AccessTools.Method(player.GetType(),"SetInvincible").Invoke(player,new object[] {false});
   // Setting nextPublish to infinity stops Tick from running its bootstrap publish for this floor.
   Send("floor-arrived",local);nextPublish=float.PositiveInfinity;
   log("FLOOR_ARRIVAL_CAUGHT_UP depth="+local.depth+" occupant-paused=false");
   return;
  }
  var packet=PayloadCodec.Decode<FloorPacket>(message.Data);
  // Packets from another expedition or campaign are ignored silently; malformed ones below throw.
  if(packet==null||packet.expedition!=expedition||packet.campaign!=campaign())return;
  // Accepted ranges: depth 1 to 100000, realm 0 to 20, seed at least 0, and role either "host" or
  // a 32-digit hex GUID.
  if(packet.depth<1||packet.depth>100000||packet.realm<0||packet.realm>20||packet.seed<0||(packet.role!="host"&&!Guid.TryParseExact(packet.role,"N",out _)))throw new IOException("Invalid shared floor plan");
  string key=Key(packet.realm,packet.depth);
  if(message.Kind=="floor-plan"){
   if(network.IsHosting||packet.role!=network.HostId)throw new IOException("Only the host assigns floor seeds");
   // A client accepts one seed per floor; a different seed for a planned floor is treated as a
   // protocol error.
   if(seeds.TryGetValue(key,out int planned)&&planned!=packet.seed)throw new IOException("Host floor seed changed");seeds[key]=packet.seed;return;
  }
  // Handled by the floor's occupant. It captures a fresh snapshot if it is on the floor, otherwise
  // it falls back to its stored departure, and replies directly to the requester.
  if(message.Kind=="floor-arrival-request")
  {
   FloorArrival arrival;
   if(ready()&&entry==null&&Convert.ToInt32(Read(Level,"levelRealm"))==packet.realm&&Convert.ToInt32(Read(Level,"levelDepth"))==packet.depth){Capture();arrival=departures[key];}
   else if(!departures.TryGetValue(key,out arrival))throw new IOException("Arrival floor snapshot no longer available");
   arrival.ticket=packet.ticket;network.SendTo(packet.role,new WireMessage("floor-arrival-state",PayloadCodec.Encode(arrival)));
   log("FLOOR_ARRIVAL_STATE_SENT depth="+packet.depth+" occupant-paused=false");
   return;
  }
  // Clients learn seeds from any host packet and reject changes. The host checks non-request
  // packets whose seed is non-zero; 0 means the sender did not know the seed.
  if(!network.IsHosting){if(seeds.TryGetValue(key,out int known)&&known!=packet.seed)throw new IOException("Floor grant differs from host seed");seeds[key]=packet.seed;}
  else if(message.Kind!="floor-request"&&packet.seed!=0&&packet.seed!=SeedFor(packet.realm,packet.depth))throw new IOException("Client floor differs from host seed");
  // Client side of a peer query: reply with its retained save for the floor, or report that it has
  // none.
  if(message.Kind=="floor-saved-query"&&!network.IsHosting){
   object realm=Realm(packet.realm);object saved=AccessTools.Method(realm.GetType(),"GetDungeonSave").Invoke(realm,new object[] {packet.depth});
   if(saved==null){Send("floor-saved-missing",packet);return;}
   packet.provider=Role;packet.floor=JsonUtility.ToJson(saved);packet.creationSeed=JsonUtility.ToJson(Read(saved,"savedSeed"));
   Send("floor-saved-result",packet);return;
  }
  if((message.Kind=="floor-saved-result" || message.Kind=="floor-saved-missing")&&network.IsHosting){
   // Unknown tickets and repeated or unexpected responders are ignored, so each peer counts once.
   if(!savedQueries.TryGetValue(packet.ticket,out var query)||!query.pending.Remove(message.Source))return;
   if(packet.realm!=query.request.realm||packet.depth!=query.request.depth)throw new IOException("Retained response destination changed");
   // Provider and role are set from the transport source rather than from the payload.
   if(message.Kind=="floor-saved-result"){packet.provider=message.Source;packet.role=message.Source;query.results[message.Source]=packet;}
   FinishQuery(packet.ticket,query);return;
  }
  if(message.Kind=="floor-request"&&network.IsHosting)
  {
   // A request must come from the member it names and carry a valid ticket.
   if(packet.role!=message.Source||!Guid.TryParseExact(packet.ticket,"N",out _))throw new IOException("Invalid stair request");Request(packet);
  }else if(message.Kind=="floor-grant"&&!network.IsHosting)
  {
   if(packet.role!=Role)throw new IOException("Wrong stair grant");Load(packet);
  }else if(message.Kind=="floor-publish"&&network.IsHosting)
  {
   if(packet.role!=message.Source||String.IsNullOrEmpty(packet.floor))throw new IOException("Invalid floor publication");Commit(packet);
  }else if(message.Kind=="floor-cache"&&!network.IsHosting)
  {
   // A client caches the host's canonical snapshot so it can later be exported or treated as
   // known.
   if(String.IsNullOrEmpty(packet.floor))throw new IOException("Empty canonical floor");floors[Key(packet.realm,packet.depth)]=packet;
  }else if(message.Kind=="floor-refresh"&&!network.IsHosting)
  {
   // The occupant asked to refresh publishes its live floor, or reports that it is no longer
   // there.
   if(ready()&&entry==null&&Convert.ToInt32(Read(Level,"levelRealm"))==packet.realm&&Convert.ToInt32(Read(Level,"levelDepth"))==packet.depth)Publish(Capture());
   else Send("floor-unavailable",packet);
  }else if(message.Kind=="floor-hold")
  {
   holdDepth=packet.depth;
  }else if(message.Kind=="floor-arrived")
  {
   // On the host, an arrival must come from the member it names. Arrival clears that member's
   // transfer marker and releases a hold on that depth.
   if(network.IsHosting&&packet.role!=message.Source)throw new IOException("Wrong floor arrival member");
   recoveryTransfers.Remove(packet.role);
   if(holdDepth==packet.depth)Release();
  }else if(message.Kind=="floor-unavailable" && network.IsHosting)
  {
   // Requests that were waiting on an occupant who left are granted the last cached snapshot
   // without catch-up.
   if(waiting.TryGetValue(key,out var list)&&floors.TryGetValue(key,out var cached)){waiting.Remove(key);foreach(var request in list){request.catchup=false;Grant(request,cached);}}
  }
 }
 /// <summary>
 /// Per-frame driver. It resets on disconnect, runs quest recovery, replays deferred requests and
 /// closes peer queries on the host, then advances the local load.
 /// </summary>
 internal void Tick()
 {
  if(!network.IsConnected || expedition!=drag.Expedition)deferredRequests.Clear();
  // Losing the connection clears all floor state, though quest repair records survive until the
  // expedition changes.
  if(!network.IsConnected){Release();if(expedition!=null){departures.Clear();awaitingArrival=false;expedition=null;floors.Clear();seeds.Clear();generating.Clear();waiting.Clear();savedQueries.Clear();entry=null;request=null;bootstrapped=false;}return;}
  EnsureSession();if(expedition==null)return;
  TickQuestRecovery();
  if(network.IsHosting && ready() && entry==null && !drag.Pending && (QuestsReady?.Invoke()??true))
  {
   // Replays deferred requests only while the host is idle; it stops as soon as one of them makes
   // the host load a floor itself. Requests from departed members or another expedition are
   // dropped.
   foreach(var pending in deferredRequests.Values.ToArray()){if(entry!=null)break;deferredRequests.Remove(pending.role);if(pending.expedition==expedition&&(pending.role==Role||network.PeerIds.Contains(pending.role)))Request(pending);}
  }
  // Removing departed peers from pending lets FinishQuery complete without waiting for them.
  if(network.IsHosting)foreach(var item in savedQueries.ToArray()){item.Value.pending.RemoveWhere(id=>!network.PeerIds.Contains(id));FinishQuery(item.Key,item.Value);}
  // Nothing is verified or published while a drag is pending or in a town scene.
  if(drag.Pending||SceneManager.GetActiveScene().name.StartsWith("Scene_Town",StringComparison.Ordinal))return;
  if(Loading&&Time.realtimeSinceStartup>deadline){Fail(new IOException("Shared floor transfer timed out"));return;}
  // Waits until the native level is ready and present.
  if(!ready()||Level is not Component level||!level)return;
  if(entry!=null)
  {
   if(Convert.ToInt32(Read(level,"levelDepth"))!=entry.depth||Convert.ToInt32(Read(level,"levelRealm"))!=entry.realm)return;
   // The first frame on the destination starts a 2-second settle; verification happens only after
   // it ends.
   if(settle==0){settle=Time.realtimeSinceStartup+2f;return;}if(Time.realtimeSinceStartup<settle)return;
   // A loaded snapshot must keep its creation seed and a generated floor must use the preset seed;
   // otherwise the transfer fails and the invalid floor is recovered.
   if(!entry.generate&&JsonUtility.ToJson(Read(level,"creationSeed"))!=entry.creationSeed){Fail(new IOException("Loaded shared floor has a different seed"));Plugin.RecoverInvalidFloor();return;}
   if(entry.generate&&Convert.ToInt32(Read(level,"currentSeed"))!=entry.seed){Fail(new IOException("Generated floor ignored predetermined seed"));Plugin.RecoverInvalidFloor();return;}
   // A catch-up arrival pauses the game once, asks the occupant for live state, and waits for the
   // floor-arrival-state message to finish.
   if(entry.catchup){if(!awaitingArrival){awaitingArrival=true;AccessTools.Method(NativeTypes.Get("Tableflip.Fate"),"SetPause").Invoke(null,new object[]{true});Send("floor-arrival-request",entry);Status="Loading: applying live floor changes";}return;}
   if(entry.gold!=null)ApplyGold(new WorldScope{scene="Scene_Dungeon",expedition=expedition,campaign=campaign(),realm=entry.realm,depth=entry.depth},entry.gold);
   // Finalising: the fresh snapshot becomes canonical, is published to the host and the arrival is
   // announced, which releases holds and transfer markers.
   FloorPacket packet=Capture();floors[Key(packet.realm,packet.depth)]=packet;entry=null;if(holdDepth==packet.depth)Hold();Publish(packet);Send("floor-arrived",packet);bootstrapped=true;recoveryTransfers.Remove(Role);
   DungeonDrag.RestoreArrivalInput("floor-loaded");
   Status="Individual stairs: shared floor "+packet.depth;
   log("FLOOR_LOADED depth="+packet.depth+" same-seed=true quests=native-validation");nextPublish=float.PositiveInfinity;
  }
  else if(!bootstrapped || Time.realtimeSinceStartup>=nextPublish)
  {
   int realm=Convert.ToInt32(Read(level,"levelRealm")),depth=Convert.ToInt32(Read(level,"levelDepth"));
   if(!drag.SharedFloor(realm,depth)&&!Known(realm,depth))return;
   if(network.Authority("Scene_Dungeon",campaign(),realm,depth)==Role)Publish(Capture());
   Status="Shared stairs ready | players move individually";log("FLOOR_PLAN realm="+realm+" current="+depth+" next-seed="+FloorPlan.Seed(expedition,realm,depth+1));bootstrapped=true;nextPublish=float.PositiveInfinity;
  }
  // A hold that runs past the shared 90-second deadline is released.
  if(held&&Time.realtimeSinceStartup>deadline){Release();log("FLOOR_HOLD_TIMEOUT released");}
 }
 private void Hold(){held=false;deadline=Time.realtimeSinceStartup+90f;Status="Floor transfer: occupant continues playing";}
 /// <summary>
 /// Clears the hold depth. It unpauses the game only when a hold was active.
 /// </summary>
 private void Release(){holdDepth=0;if(!held)return;held=false;AccessTools.Method(NativeTypes.Get("Tableflip.Fate"),"SetPause").Invoke(null,new object[] {false});}
 /// <summary>
 /// Abandons the current transfer. It clears request and entry, unpauses, drops invincibility and
 /// restores input, so the player is not stuck paused after an error.
 /// </summary>
 internal void Fail(Exception ex){recoveryTransfers.Remove(Role);Release();entry=null;request=null;Status="Shared floor failed: "+ex.GetBaseException().GetType().Name;log("SHARED_FLOOR_FAILED "+ex.GetBaseException());AccessTools.Method(NativeTypes.Get("Tableflip.Fate"),"SetPause").Invoke(null,new object[] {false});object player=AccessTools.Field(NativeTypes.Get("Tableflip.Player"),"PlayerChar").GetValue(null);if(player is Component component&&component)AccessTools.Method(player.GetType(),"SetInvincible").Invoke(player,new object[] {false});DungeonDrag.RestoreArrivalInput("floor-failed");}
 private void ResetQuestRecovery(){questRepairs.Clear();questRepairAttempts.Clear();resetSeeds.Clear();completedRepairs.Clear();vacantSince.Clear();recoveryTransfers.Clear();}
 /// <summary>
 /// Clients forward the request to the host; only the host queues repairs.
 /// </summary>
 internal void RequestQuestRecovery(int realm,int depth,string objective){EnsureSession();if(expedition==null||Loading||depth<1)return;var repair=new QuestFloorRepair{expedition=expedition,campaign=campaign(),realm=realm,depth=depth,objective=objective};if(network.IsHosting)QueueQuestRecovery(repair);else network.SendTo(network.HostId,new WireMessage("floor-quest-repair",PayloadCodec.Encode(repair)));}
 /// <summary>
 /// At most one repair per floor and two attempts per objective. Each attempt gets its own seed,
 /// derived from the expedition, objective and attempt number, so attempt 1 and attempt 2 rebuild
 /// differently and a third request is refused.
 /// </summary>
 private void QueueQuestRecovery(QuestFloorRepair packet){string key=Key(packet.realm,packet.depth);if(questRepairs.ContainsKey(key))return;string objectiveKey=key+":"+packet.objective;int attempts=questRepairAttempts.TryGetValue(objectiveKey,out int current)?current:0;if(attempts>=2){log("QUEST_FLOOR_REPAIR_LIMIT realm="+packet.realm+" depth="+packet.depth);return;}packet.attempt=attempts+1;questRepairAttempts[objectiveKey]=packet.attempt;packet.seed=FloorPlan.Seed(expedition+":quest-repair:"+packet.objective+":"+packet.attempt,packet.realm,packet.depth);questRepairs[key]=packet;network.Send(new WireMessage("floor-quest-pending",PayloadCodec.Encode(packet)));SessionPause.ShowNotice("Quest floor needs rebuilding. Leave floor "+packet.depth+"; it will regenerate when everyone has left.");log("QUEST_FLOOR_REPAIR_QUEUED realm="+packet.realm+" depth="+packet.depth+" attempt="+packet.attempt);}
 /// <summary>
 /// Cancels a pending repair for the floor: directly on the host, or by messaging the host from a
 /// client.
 /// </summary>
 internal void ReportHealthyFloor(int realm,int depth,string objective){if(expedition==null)return;var signal=new QuestFloorRepair{expedition=expedition,campaign=campaign(),realm=realm,depth=depth,objective=objective};if(network.IsHosting)questRepairs.Remove(Key(realm,depth));else network.SendTo(network.HostId,new WireMessage("floor-quest-healthy",PayloadCodec.Encode(signal)));}
 /// <summary>
 /// Host only. It runs when no load or drag is active and every peer frame is ready, and drops
 /// repairs the quest hook no longer needs.
 /// </summary>
 private void TickQuestRecovery(){if(!network.IsHosting||entry!=null||drag.Pending||QuestsReady?.Invoke()==false||network.PeerIds.Any(id=>!network.Frame(id).Ready))return;foreach(var item in questRepairs.ToArray()){var repair=item.Value;if(NeedsQuestRecovery?.Invoke(repair.realm,repair.depth,repair.objective)==false){questRepairs.Remove(item.Key);vacantSince.Remove(item.Key);continue;}
   // Any occupant, local presence, generation, waiting list, open query or in-flight transfer to
   // the floor by a present member resets its vacancy timer.
   if(network.Authority("Scene_Dungeon",campaign(),repair.realm,repair.depth)!=null||LocalFloor(repair.realm,repair.depth)||generating.ContainsKey(item.Key)||waiting.ContainsKey(item.Key)||savedQueries.Values.Any(q=>Key(q.request.realm,q.request.depth)==item.Key)||recoveryTransfers.Any(p=>(p.Key==Role||network.PeerIds.Contains(p.Key))&&p.Value==item.Key)){vacantSince.Remove(item.Key);continue;}
   // Demand a short continuous vacancy before discarding a visited floor.
   if(!vacantSince.TryGetValue(item.Key,out float since)){vacantSince[item.Key]=Time.realtimeSinceStartup;continue;}
   // With 3 seconds required, a floor first seen empty at t=10.0 is reset on the first tick at or
   // after t=13.0, provided it stays empty throughout.
   if(Time.realtimeSinceStartup-since<3f)continue;
   // The host invalidates locally first, then tells clients to do the same with the same seed.
   InvalidateQuestFloor(repair);network.Send(new WireMessage("floor-quest-reset",PayloadCodec.Encode(repair)));questRepairs.Remove(item.Key);
  }
 }
 /// <summary>
 /// Forgets the cached snapshot and departure, installs the repair seed and deletes native saves
 /// for that depth. The next request for the floor then goes through the reset-seed branch and
 /// regenerates it.
 /// </summary>
 private void InvalidateQuestFloor(QuestFloorRepair packet){string key=Key(packet.realm,packet.depth);floors.Remove(key);departures.Remove(key);seeds[key]=packet.seed;resetSeeds[key]=packet.seed;completedRepairs[key]=packet;if(Read(Read(Realm(packet.realm),"dungeonSave"),"dungeons") is IList list)for(int i=list.Count-1;i>=0;i--)if(Convert.ToInt32(Read(list[i],"depth"))==packet.depth)list.RemoveAt(i);log("QUEST_FLOOR_INVALIDATED realm="+packet.realm+" depth="+packet.depth+" seed="+packet.seed);}
 /// <summary>
 /// Every quest message is validated: matching expedition and campaign, realm 0 to 20, depth 1 to
 /// 100000, a 64-character objective and a non-negative seed.
 /// </summary>
 private void ReceiveQuestRecovery(WireMessage message){var repair=PayloadCodec.Decode<QuestFloorRepair>(message.Data);if(repair==null||repair.expedition!=expedition||repair.campaign!=campaign()||repair.realm<0||repair.realm>20||repair.depth<1||repair.depth>100000||repair.objective?.Length!=64||repair.seed<0)throw new IOException("Invalid quest floor recovery");
  // Only the floor's current authority may ask the host to repair it or report it healthy.
  if(message.Kind=="floor-quest-repair" || message.Kind=="floor-quest-healthy"){if(!network.IsHosting||network.Authority("Scene_Dungeon",campaign(),repair.realm,repair.depth)!=message.Source)throw new IOException("Only the floor authority can request quest recovery");if(message.Kind=="floor-quest-healthy")questRepairs.Remove(Key(repair.realm,repair.depth));else QueueQuestRecovery(repair);return;}
  if(message.Kind=="floor-quest-pending"){if(network.IsHosting||message.Source!=network.HostId)throw new IOException("Only the host queues floor recovery");SessionPause.ShowNotice("Quest floor needs rebuilding. Leave floor "+repair.depth+"; it will regenerate after everyone leaves.");return;}
  // Anything else is a reset, accepted only from the host with attempt 1 or 2.
  if(network.IsHosting||message.Source!=network.HostId||repair.attempt<1||repair.attempt>2)throw new IOException("Only the host can reset a quest floor");
  string key=Key(repair.realm,repair.depth);
  // A repeated reset with the same seed is ignored, so a duplicate broadcast is harmless.
  if(resetSeeds.TryGetValue(key,out int known)&&known==repair.seed)return;
  // Resetting the floor the member is on, or is loading into, throws instead of invalidating it
  // under the player.
  if(LocalFloor(repair.realm,repair.depth)||(Loading && requestRealm==repair.realm && requestDepth==repair.depth && entry!=null))throw new IOException("Quest floor reset arrived during occupancy or transfer");
  InvalidateQuestFloor(repair);SessionPause.ShowNotice("Quest floor "+repair.depth+" will regenerate on the next visit.");
 }
 /// <summary>
 /// Carries the native seed flags from BeforeCreate to RestoreSeedFlags. changed is false unless a
 /// seed was forced.
 /// </summary>
 private struct SeedSettings{internal bool changed,useSeed;internal int seed;}
 /// <summary>
 /// pending holds the peers still owed an answer; results maps each answering member to its
 /// retained copy.
 /// </summary>
 private sealed class SavedQuery{internal FloorPacket request;internal readonly HashSet<string> pending=new();internal readonly Dictionary<string,FloorPacket> results=new();}
}
