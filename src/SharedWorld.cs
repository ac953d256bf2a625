/*
 * Keeps a fixed set of interactable world objects consistent across session members: breakable and
 * openable containers, fountains, anvil, shrine, statue and doors. Harmony prefixes block a local
 * container action and turn it into a claim to the scope's authority. The authority reserves the
 * object in a ledger and approves the claimant, who runs the native action with hooks bypassed and
 * reports the outcome; the authority then commits it and broadcasts the final state. Non-container
 * objects and door occupancy are instead polled in Tick and broadcast on change. Objects are
 * matched across machines by a key built from type, name and transform, and all state is rebuilt
 * whenever the scope changes.
 */
using System; using System.Collections; using System.Collections.Generic; using System.Linq; using HarmonyLib;using UnityEngine;
namespace FateDiagnostics;
internal sealed class SharedWorld
{
 /// <summary>
 /// Static so the static Harmony hooks can reach the instance; the most recently constructed
 /// instance is the one they use.
 /// </summary>
 static SharedWorld current; readonly LoopbackSession network;
 /// <summary>
 /// objects maps identity key to scene component; keys maps a component's instance id back to that
 /// key so hooks can look up the object they intercepted.
 /// </summary>
 readonly Dictionary<string,Component>objects=new();readonly Dictionary<int,string>keys=new();
 /// <summary>
 /// states holds the last state seen or sent per key, which Tick compares against to detect
 /// changes; reservations holds the authority's claims that are approved but not yet resolved.
 /// </summary>
 readonly Dictionary<string,string>states=new();readonly Dictionary<string,ObjectAction>reservations=new();
 /// <summary>
 /// requests holds keys this member is waiting on, so an object has at most one claim in flight
 /// from here; remoteDoorOccupancy holds, per door key, the ids of remote members standing in it.
 /// </summary>
 readonly HashSet<string>requests=new();readonly Dictionary<string,HashSet<string>>remoteDoorOccupancy=new();
 DropLedger ledger=new();readonly Func<WorldScope>scope;readonly Func<Component>player;readonly Action<string>log;
 /// <summary>
 /// replay is nonzero while this class calls native methods itself, so the prefixes let those calls
 /// through; presentationDepth is nonzero only inside Apply.
 /// </summary>
 WorldScope indexed;readonly Type[]types;int replay;int presentationDepth;float nextPoll;
 internal static bool RemotePresentation=>current?.presentationDepth>0;
 internal string Status{get;private set;}="Shared objects: awaiting shared dungeon";
 /// <summary>
 /// False until an index exists; otherwise true when the session's authority for the indexed scope
 /// is this member.
 /// </summary>
 bool Authority=>indexed!=null&&network.Authority(indexed.scene,indexed.campaign,indexed.realm,indexed.depth)==network.MemberId;
 string AuthorityFor(WorldScope active)=>network.Authority(active.scene,active.campaign,active.realm,active.depth);
 static object Read(object target,string name)=>NativeMember.Read(target,name);
 /// <summary>
 /// Falls back to a property of that name when no field is found.
 /// </summary>
 static void Write(object target,string name,object value){var field=AccessTools.Field(target.GetType(),name);if(field!=null)field.SetValue(target,value);else AccessTools.Property(target.GetType(),name).SetValue(target,value,null);}
 static object Invoke(object target,string name,params object[]args)=>AccessTools.Method(target.GetType(),name).Invoke(target,args);
 internal SharedWorld(Harmony harmony,System.Reflection.Assembly game,LoopbackSession network,Func<WorldScope>scope,Func<Component>player,Action<string>log)
 {
  current=this;this.network=network;this.scope=scope;this.player=player;this.log=log;
  // Order matters: the rest of the class refers to these types by position, for example types[0]
  // for breakable containers and types[6] for doors; GetType with true throws if any type is
  // absent.
  types=new[]{"Tableflip.ContainerDestroyable","Tableflip.ContainerInteractable","Tableflip.FountainInteractable","Tableflip.MagicAnvilInteractable","Tableflip.ShrineOfLearningInteractable","Tableflip.FateStatueInteractable","Deftly.Door"}.Select(name=>game.GetType(name,true)).ToArray();
  harmony.Patch(AccessTools.Method(types[0],"Destroyed"),prefix:new HarmonyMethod(typeof(SharedWorld),nameof(BeforeAction)));
  harmony.Patch(AccessTools.Method(types[1],"Interact"),prefix:new HarmonyMethod(typeof(SharedWorld),nameof(BeforeAction)));
  harmony.Patch(AccessTools.Method(types[6],"Update"),prefix:new HarmonyMethod(typeof(SharedWorld),nameof(BeforeDoorUpdate)),postfix:new HarmonyMethod(typeof(SharedWorld),nameof(AfterDoorUpdate)));
  log("SHARED_WORLD_HOOKS installed containers/fountains/anvil/shrine/statue/doors");
 }
 /// <summary>
 /// Adds remote occupants to the door's Occupancy just for the native Update; with local Occupancy
 /// 1 and two remote occupants, Update sees 3 and the postfix restores 1. int.MinValue marks that
 /// nothing was changed.
 /// </summary>
 static void BeforeDoorUpdate(object __instance,ref int __state)
 {
  __state=int.MinValue;
  if(__instance is Component item&&item&&current.indexed!=null&&current.network.IsConnected&&current.keys.TryGetValue(item.GetInstanceID(),out var key)&&current.remoteDoorOccupancy.TryGetValue(key,out var occupants)&&occupants.Count>0)
  {__state=Convert.ToInt32(Read(item,"Occupancy"));Write(item,"Occupancy",__state+occupants.Count);}
 }
 static void AfterDoorUpdate(object __instance,int __state){if(__state!=int.MinValue)Write(__instance,"Occupancy",__state);}
 static bool BeforeAction(object __instance)
 {
  // Native behaviour runs unchanged during replay and for destroyed components.
  if(current.replay!=0||!(__instance is Component item)||!item)return true;
  try
  {
   // Outside a dungeon (no scope or depth below 1) the action is not shared.
   var active=current.scope();if(active==null||active.depth<1)return true;current.EnsureIndex(active);
   // Unindexed objects, including those dropped as ambiguous, cannot be used inside a dungeon.
   if(!current.keys.TryGetValue(item.GetInstanceID(),out var key))return false;
   if(State(item)!="available")return false;
   // Add fails while a claim for this key is pending, so repeated interactions send only one
   // claim.
   if(!current.requests.Add(key))return false;
   var packet=new ObjectAction{scope=active,key=key,claim=Guid.NewGuid().ToString("N"),recipient=current.network.MemberId};
   // The pending marker is removed before rethrowing so a failed send does not block later
   // attempts.
   try{if(current.Authority)current.Claim(packet);else current.Send("world-claim",packet);}catch{current.requests.Remove(key);throw;}
  }
  catch(Exception error){current.log("WORLD_ACTION_FAILED "+error.GetBaseException().Message);current.Status="Shared object request failed";}
  // Every path reaching here suppresses the native call; it runs only later through Execute.
  return false;
 }
 /// <summary>
 /// Doors have four states: manually triggered doors report open or closed, others vacant or
 /// occupied by Occupancy; all other types report used or available.
 /// </summary>
 static string State(Component item)
 {
  return item.GetType().FullName switch
  {
   "Tableflip.ContainerDestroyable"=>Convert.ToBoolean(Read(item,"IsDestroyed"))?"used":"available",
   "Tableflip.ContainerInteractable"=>Convert.ToBoolean(Read(item,"IsOpen"))?"used":"available",
   "Tableflip.FountainInteractable"=>Convert.ToBoolean(Read(item,"IsUsed"))?"used":"available",
   "Deftly.Door"=>Convert.ToBoolean(Read(item,"ManuallyTriggered"))?(Convert.ToBoolean(Read(item,"DoorIsOpen"))?"open":"closed"):(Convert.ToInt32(Read(item,"Occupancy"))<=0?"vacant":"occupied"),
   _=>Convert.ToBoolean(Read(item,"used"))?"used":"available"
  };
 }
 void EnsureIndex(WorldScope active)
 {
  // Any scope change discards index, states, claims, reservations, door occupancy and the ledger.
  if(indexed!=null&&indexed.Matches(active))return;indexed=active;objects.Clear();keys.Clear();states.Clear();requests.Clear();reservations.Clear();remoteDoorOccupancy.Clear();ledger=new DropLedger();
  var duplicates=new HashSet<string>();
  foreach(var type in types)foreach(UnityEngine.Object raw in UnityEngine.Object.FindObjectsOfType(type))
  {
   if(raw is not Component item||!item||item.gameObject.scene.name!=active.scene)continue;
   var position=item.transform.position;var baseItem=type==types[0]||type==types[1]?Read(item,"Item"):null;
   var name=baseItem==null?item.name:Convert.ToString(Read(baseItem,"itemBaseName"));
   // Containers use their item's base name rather than the object name, so equal objects on each
   // machine give equal keys.
   var key=WorldIdentity.Key(type.FullName,name,position.x,position.y,position.z,item.transform.eulerAngles.y);
   if(objects.ContainsKey(key))duplicates.Add(key);else objects[key]=item;
  }
  // Both copies of a colliding key are dropped, since neither can be matched reliably across
  // machines.
  foreach(var key in duplicates){objects.Remove(key);log("WORLD_AMBIGUOUS_OBJECT "+key);}
  // Non-manual doors are seeded as vacant even if occupied, so the first Tick poll broadcasts any
  // existing occupancy.
  foreach(var pair in objects)
  {keys[pair.Value.GetInstanceID()]=pair.Key;states[pair.Key]=pair.Value.GetType()==types[6]&&!Convert.ToBoolean(Read(pair.Value,"ManuallyTriggered"))?"vacant":State(pair.Value);ledger.Register(pair.Key);}
  Status="Shared objects indexed: "+objects.Count;log("WORLD_INDEX objects="+objects.Count+" expedition="+active.expedition);
 }
 void Send(string kind,ObjectAction packet)
 {
  // Claims and results go to the authority, approvals and denials to the claimant, and anything
  // else, such as world-state, to an empty target.
  var target=kind is "world-claim" or "world-result"?AuthorityFor(packet.scope):kind is "world-approved" or "world-denied"?packet.recipient:"";
  network.SendTo(target,new WireMessage(kind,PayloadCodec.Encode(packet)));
 }
 void Claim(ObjectAction packet)
 {
  // A refused claim is denied to a remote claimant; a local one just drops its pending marker.
  if(!objects.TryGetValue(packet.key,out var item)||!item||State(item)!="available"||!ledger.Reserve(packet.key,packet.claim)){packet.success=false;if(packet.recipient!=network.MemberId)Send("world-denied",packet);requests.Remove(packet.key);return;}
  // The authority acting for itself skips the approval message and executes directly.
  reservations[packet.key]=packet;if(packet.recipient==network.MemberId)Execute(packet);else Send("world-approved",packet);
 }
 void Execute(ObjectAction packet)
 {
  var success=false;
  try
  {
   if(!objects.TryGetValue(packet.key,out var item)||!item||State(item)!="available")throw new InvalidOperationException("Container unavailable");
   // Breakable containers are triggered with Destroyed and others with Interact on the local
   // player; replay makes the prefixes let these calls run.
   replay++;try{if(item.GetType()==types[0])Invoke(item,"Destroyed");else Invoke(item,"Interact",player());}finally{replay--;}
   // Success means the object ended in the used state; an exception leaves success false, which
   // still produces a result.
   success=State(item)=="used";states[packet.key]=State(item);
   // Each listed buff code plays the matching refresh burst at the fountain; other codes play
   // nothing.
   if(success&&item.GetType()==types[2]&&Read(item,"fountainEffects") is IEnumerable effects)foreach(var effect in effects){var buff=Convert.ToInt32(Read(effect,"buffType"));var spell=buff switch{6 or 32 or 82=>"HealthRefresh",5 or 31 or 83=>"ManaRefresh",7 or 33 or 84=>"StaminaRefresh",_=>null};if(spell!=null)CombatVisuals.WorldBurst(spell,item.transform.position);}
  }
  catch(Exception error){log("WORLD_EXECUTE_FAILED "+error.GetBaseException().Message);}
  packet.success=success;requests.Remove(packet.key);
  if(Authority)Finish(packet);else Send("world-result",packet);
 }
 void Finish(ObjectAction packet)
 {
  // A receipt must match the stored reservation's claim and claimant and be accepted by the
  // ledger, otherwise it is rejected.
  if(!reservations.TryGetValue(packet.key,out var reserved)||reserved.claim!=packet.claim||reserved.recipient!=packet.recipient||!ledger.Resolve(packet.key,packet.claim,packet.success))throw new InvalidOperationException("Invalid shared object receipt");
  reservations.Remove(packet.key);requests.Remove(packet.key);
  if(!packet.success){if(packet.recipient!=network.MemberId)Send("world-denied",packet);return;}
  // When the winner is remote the authority replays the outcome on its own copy; when the winner
  // is itself, Execute already changed the object.
  packet.state="used";if(packet.recipient!=network.MemberId)Apply(packet,true);Send("world-state",packet);
  Status="Shared container opened/broken once";log("WORLD_COMMIT key="+packet.key+" winner="+packet.recipient);
 }
 void Apply(ObjectAction packet,bool live=false)
 {
  if(!objects.TryGetValue(packet.key,out var item)||!item)throw new InvalidOperationException("Shared object not found");
  // Non-door objects already in the target state are only recorded, so the native effects do not
  // run twice.
  if(item.GetType()!=types[6]&&State(item)==packet.state){states[packet.key]=packet.state;return;}
  replay++;presentationDepth++;
  try
  {
   var type=item.GetType();
   if(type==types[0])
   {
    Invoke(item,"Init",true,Read(item,"ContainedGold"),Read(item,"TrapType"),Read(item,"ContainedItems"));
    // With live set, the breakable container is hidden and its simulated object is spawned in
    // place, replacing any earlier replacement.
    if(live&&Read(item,"simulatedObject") is GameObject simulation&&simulation)
    {
     if(Read(item,"replacingObject") is GameObject old&&old)UnityEngine.Object.Destroy(old);
     var renderer=item.GetComponent<Renderer>();if(renderer)renderer.enabled=false;
     var collider=item.GetComponent<Collider>();if(collider)collider.enabled=false;
     Write(item,"replacingObject",UnityEngine.Object.Instantiate(simulation,item.transform.position,item.transform.rotation));
    }
   }
   else if(type==types[1])
   {
    // The lid rotation is saved before Init so it can be reset and then animated open.
    var lid=Read(item,"chestLid") as GameObject;var closed=lid?lid.transform.localRotation:Quaternion.identity;
    Invoke(item,"Init",true,Read(item,"ContainedGold"),Read(item,"TrapType"),Read(item,"ContainedItems"),false);
    if(live&&lid){lid.transform.localRotation=closed;((MonoBehaviour)item).StartCoroutine((IEnumerator)Invoke(item,"RotateToTarget"));}
   }
   else if(type==types[2])
   {
    Invoke(item,"SetAsUsed");
    // Records the fountain's index in the level's used list once.
    if(Read(Level(),"usedFountainIndexes") is System.Collections.IList used&&!used.Contains(Read(item,"fountainIndex")))used.Add(Read(item,"fountainIndex"));
   }
   else if(type==types[6])
   {
    if(packet.state is "occupied" or "vacant")
    {
     // Occupancy is tracked per sending member; with no message context the occupant is "arrival",
     // which Tick's peer pruning never removes.
     var occupant=network.ContextPeer??"arrival";
     if(!remoteDoorOccupancy.TryGetValue(packet.key,out var occupants))remoteDoorOccupancy[packet.key]=occupants=new();
     if(packet.state=="occupied")occupants.Add(occupant);else occupants.Remove(occupant);
    }
    else Invoke(item,packet.state=="open"?"Open":"Close");
   }
   else
   {
    Invoke(item,"SetUsed");
    Write(Level(),type==types[3]?"usedMagicAnvil":type==types[4]?"usedShrineOfLearning":"usedFateStatue",true);
   }
   // Occupancy states are not stored for non-manual doors, so states keeps only local occupancy,
   // which is what Tick compares against.
   if(type!=types[6]||Convert.ToBoolean(Read(item,"ManuallyTriggered")))states[packet.key]=packet.state;
   log("WORLD_STATE_APPLIED key="+packet.key+" state="+packet.state+" loot-replayed=false");
  }
  finally{replay--;presentationDepth--;}
 }
 static object Level()=>AccessTools.Field(NativeTypes.Get("Tableflip.LevelGenerator"),"currentInstance").GetValue(null);
 internal bool Receive(WireMessage message)
 {
  // Returns false only for non-world messages; any handled world message returns true.
  if(!message.Kind.StartsWith("world-",StringComparison.Ordinal))return false;
  var packet=PayloadCodec.Decode<ObjectAction>(message.Data);var active=scope();
  // Messages for another scope are logged and consumed without effect.
  if(active==null||packet?.scope==null||!active.Matches(packet.scope)){log("WORLD_STALE_MESSAGE "+message.Kind);return true;}
  EnsureIndex(active);if(packet.key==null||packet.key.Length>1024||!objects.ContainsKey(packet.key))throw new InvalidOperationException("Invalid shared object identity");
  switch(message.Kind)
  {
   case "world-claim":
    if(!Authority||packet.recipient!=message.Source||!Guid.TryParseExact(packet.claim,"N",out _))throw new InvalidOperationException("Invalid object claim");
    Claim(packet);
    break;
   case "world-approved":
    // An approval must come from the authority to this member for a key it is still waiting on.
    if(Authority||message.Source!=AuthorityFor(active)||packet.recipient!=network.MemberId||!requests.Contains(packet.key))throw new InvalidOperationException("Unrequested object approval");
    Execute(packet);
    break;
   case "world-result":
    if(!Authority||packet.recipient!=message.Source)throw new InvalidOperationException("Invalid result recipient");
    Finish(packet);
    break;
   case "world-denied":
    requests.Remove(packet.key);Status="Shared object unavailable or key missing";
    break;
   case "world-state":
    // Container states are committed by the authority and broadcast, so they are accepted only
    // from it, and the authority rejects any sent to it.
    if((objects[packet.key].GetType()==types[0]||objects[packet.key].GetType()==types[1])&&message.Source!=AuthorityFor(active))throw new InvalidOperationException("Wrong container authority");
    if(Authority&&(objects[packet.key].GetType()==types[0]||objects[packet.key].GetType()==types[1]))throw new InvalidOperationException("Container commits must come from host");
    if(packet.state is not ("used" or "open" or "closed" or "occupied" or "vacant"))throw new InvalidOperationException("Invalid object state");
    Apply(packet,true);
    break;
  }
  return true;
 }
 internal void Tick()
 {
  var active=scope();if(active==null||active.depth<1){indexed=null;remoteDoorOccupancy.Clear();return;}EnsureIndex(active);
  // Drops occupants whose member is no longer connected, keeping "arrival".
  foreach(var occupants in remoteDoorOccupancy.Values)occupants.RemoveWhere(id=>id!="arrival"&&!network.PeerIds.Contains(id));
  if(Time.realtimeSinceStartup<nextPoll)return;
  // Polling runs at most every quarter second.
  nextPoll=Time.realtimeSinceStartup+.25f;
  foreach(var entry in objects)
  {
   // Containers are skipped because their changes go through the claim flow.
   if(!entry.Value||entry.Value.GetType()==types[0]||entry.Value.GetType()==types[1])continue;
   var state=State(entry.Value);if(states[entry.Key]==state)continue;
   states[entry.Key]=state;Send("world-state",new ObjectAction{scope=active,key=entry.Key,state=state});log("WORLD_STATE_SENT key="+entry.Key+" state="+state);
  }
 }
 internal ObjectAction[] CaptureArrival(WorldScope active)
 {
  // Every door is included, because door states are never "available".
  EnsureIndex(active);var snapshot=new List<ObjectAction>();
  foreach(var pair in objects)
   if(pair.Value&&State(pair.Value)!="available")snapshot.Add(new ObjectAction{scope=active,key=pair.Key,state=State(pair.Value)});
  return snapshot.ToArray();
 }
 internal void ApplyArrival(WorldScope active,ObjectAction[] snapshot)
 {
  // Applies without live presentation and skips keys not found in this scene.
  EnsureIndex(active);foreach(var item in snapshot)if(objects.ContainsKey(item.key))Apply(item);
  log("FLOOR_ARRIVAL_OBJECTS_APPLIED count="+snapshot.Length);
 }
}
