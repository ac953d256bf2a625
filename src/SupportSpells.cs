/*
 * Makes friendly support spells in a networked session either require a chosen party member or
 * reach the whole group, then relays each completed cast to the other players through the session
 * host. Harmony hooks on the character's cast attempt, spell completion, spell hit and impact
 * visual pass the chosen target along through the pending and executing records. Once a cast
 * completes, a SupportCast packet goes to the host, or is approved directly when hosting. The host
 * validates it, deduplicates it, applies it and broadcasts an approval, which clients apply to
 * their own character and companions. While a received cast is being reapplied, the replay counter
 * makes every hook pass through.
 */
using HarmonyLib; using System; using System.Collections; using System.Collections.Generic; using System.IO; using System.Linq; using System.Reflection; using UnityEngine;
namespace FateDiagnostics {
 internal sealed class SupportSpells {
  /// <summary>
  /// The Harmony hooks are static, so they reach the most recently constructed instance through
  /// this field.
  /// </summary>
  static SupportSpells current;
  readonly LoopbackSession network; readonly Func<Component> player; readonly Func<WorldScope> scope; readonly Action<string> log; readonly Type characterType, spellType, dbType; readonly MethodInfo addEffect, impact;
  /// <summary>
  /// The catalog caches spell objects by name. The set and the queue together keep a bounded record
  /// of packet ids that have already been handled.
  /// </summary>
  readonly Dictionary<string,object> catalog=new Dictionary<string,object>(); readonly HashSet<string> seen=new HashSet<string>(); readonly Queue<string> receipts=new Queue<string>();
  internal string Selected { get; private set; } internal string Status { get; private set; }="Select a portrait for single-target support spells";
  /// <summary>
  /// BeforeTry sets pending, and it carries the chosen target into BeforeComplete. Executing is the
  /// cast whose completion is running. Replay is above zero while Apply reapplies a remote cast.
  /// InputFrame and consumedWorldInput cache one input result per frame.
  /// </summary>
  class Pending { internal object spell; internal string target; internal bool group, observed; internal Component caster; } Pending pending, executing; int replay; float nextNotice; int inputFrame=-1; bool consumedWorldInput;
  /// <summary>
  /// An optional picker, assigned from outside, that maps a camera ray to a member id or null.
  /// </summary>
  internal Func<Ray,string> PickModel;
  internal SupportSpells(Harmony harmony,Assembly game,LoopbackSession network,Func<Component> player,Func<WorldScope> scope,Action<string> log){
   current=this;this.network=network;this.player=player;this.scope=scope;this.log=log;
   characterType=game.GetType("Tableflip.Character",true);spellType=game.GetType("Tableflip.SpellData",true);dbType=game.GetType("Tableflip.FateDB",true);
   // Single throws unless exactly one five-parameter AddEffect exists, so construction fails at
   // once instead of later during a cast.
   addEffect=characterType.GetMethods(BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic).Single(m=>m.Name=="AddEffect"&&m.GetParameters().Length==5);
   impact=AccessTools.Method(characterType,"SpawnImpactVfxForSpellOnSelf");
   harmony.Patch(AccessTools.Method(characterType,"TryCastCurrentSpell"),prefix:new HarmonyMethod(typeof(SupportSpells),nameof(BeforeTry)),postfix:new HarmonyMethod(typeof(SupportSpells),nameof(AfterTry)));
   harmony.Patch(AccessTools.Method(characterType,"CompleteSpell"),prefix:new HarmonyMethod(typeof(SupportSpells),nameof(BeforeComplete)),finalizer:new HarmonyMethod(typeof(SupportSpells),nameof(AfterComplete)));
   harmony.Patch(AccessTools.Method(characterType,"WasHitBySpell"),prefix:new HarmonyMethod(typeof(SupportSpells),nameof(BeforeImpact)));
   harmony.Patch(impact,prefix:new HarmonyMethod(typeof(SupportSpells),nameof(BeforeVisual)));
   log("SUPPORT_SPELL_HOOKS installed party-only targeting and automatic group effects");
  }
  static int Number(object value,string name)=>Convert.ToInt32(Read(value,name));
  static object Read(object value,string name)=>NativeMember.Read(value,name);
  static bool Group(object spell)=>spell!=null&&SupportSpellRules.Group(Number(spell,"sphereType"),Number(spell,"targetAlignment"),Number(spell,"targetType"));
  /// <summary>
  /// Counts a spell as single-target through SupportSpellRules, which also receives whether any of
  /// its effects has buffType 64.
  /// </summary>
  static bool Single(object spell){if(spell==null)return false;var effects=Read(spell,"effects") as IEnumerable;return SupportSpellRules.Targeted(Number(spell,"sphereType"),Number(spell,"targetAlignment"),Number(spell,"targetType"),effects!=null&&effects.Cast<object>().Any(e=>Number(e,"buffType")==64));}
  /// <summary>
  /// Hooks and selection work only with a live connection, at least one peer, a current world scope
  /// and no connection block.
  /// </summary>
  bool Active=>network.IsConnected&&network.PeerIds.Length>0&&scope()!=null&&!Plugin.ConnectionBlocked;
  /// <summary>
  /// Choosing the current selection again with toggle on clears it, and an invalid member also
  /// clears it. The selection sound plays only when the selection changes to a non-null member.
  /// </summary>
  internal void Select(string member,bool toggle=true){if(!Active)return;var previous=Selected;Selected=toggle&&Selected==member?null:TargetValid(member)?member:null;if(Selected!=null&&Selected!=previous)SpellAudio.PlaySelection(Selected==network.MemberId);Status=Selected==null?"No friendly target selected":Selected==network.MemberId?"Friendly target: yourself":"Friendly target selected";log("SUPPORT_TARGET_SELECTED member="+Selected);}
  /// <summary>
  /// Selects without toggling and then drives the game's own cast attempt, so BeforeTry picks up
  /// the selection. The status text reflects the boolean it returns.
  /// </summary>
  internal void CastSelected(string member){if(!Active||!Single(Read(player(),"activeSpell")))return;if(!TargetValid(member)||DownedState.Active)return;Select(member,false);var started=(bool)AccessTools.Method(characterType,"TryCastCurrentSpell").Invoke(player(),new object[]{null,null,player(),null});Status=started?"Casting on selected teammate":"Cannot cast yet: check mana, cooldown and spell requirements";log("SUPPORT_CAST_ATTEMPT target="+member+" started="+started);}
  internal static bool SelectingWorldTarget=>current?.CaptureWorldInput()??false;
  /// <summary>
  /// The result is cached for the frame, so repeated queries in one frame neither re-pick nor act
  /// twice. Held and released buttons also count, which consumes the click for its whole duration.
  /// Selecting happens only on a left-button press, and casting only on a right-button press while
  /// a single-target spell is active.
  /// </summary>
  bool CaptureWorldInput(){if(inputFrame==Time.frameCount)return consumedWorldInput;inputFrame=Time.frameCount;consumedWorldInput=false;if(!Active||DownedState.Active||Plugin.PanelOwnsInput||SessionPause.PersonalScreenOpen||Plugin.FloorEntryPending||TeammateHud.PointerOverPortrait)return false;bool selecting=Input.GetMouseButton(0)||Input.GetMouseButtonUp(0);bool targeting=Single(Read(player(),"activeSpell"))&&(Input.GetMouseButton(1)||Input.GetMouseButtonUp(1));if(!selecting&&!targeting||selecting&&DownedState.ClickingDowned)return false;var target=WorldTarget();if(target==null)return false;consumedWorldInput=true;if(Input.GetMouseButtonDown(0)){Select(target,false);log("SUPPORT_MODEL_PICK target="+target);}if(targeting&&Input.GetMouseButtonDown(1))CastSelected(target);return true;}
  /// <summary>
  /// Drops a selection once its member leaves, changes floor or the session becomes inactive.
  /// </summary>
  internal void Tick(){if(Selected!=null&&(!Active||!TargetValid(Selected)))Selected=null;CaptureWorldInput();}
  internal bool IsMemberHere(string member)=>Active&&TargetValid(member);
  /// <summary>
  /// Falls back to screen-space proximity: each same-floor peer is projected as a segment from the
  /// feet to 1.8 units above them. The mouse's distance to the nearest point on that segment must
  /// beat a threshold of 28 pixels scaled by screen height, so a 1440-pixel-tall screen allows 56.
  /// Peers behind the camera are skipped, and the closest one wins.
  /// </summary>
  string WorldTarget(){var camera=Camera.main;if(!camera)return null;var picked=PickModel?.Invoke(camera.ScreenPointToRay(Input.mousePosition));if(picked!=null&&TargetValid(picked))return picked;string best=null;float bestScore=28f*Mathf.Max(1f,Screen.height/720f);var activeScope=scope();foreach(var id in network.PeerIds){var frame=network.RecentFrame(id,2);if(!SameFloor(frame,activeScope))continue;var feet=new Vector3(frame.X,frame.Y,frame.Z);var projected=camera.WorldToScreenPoint(feet);var head=camera.WorldToScreenPoint(feet+Vector3.up*1.8f);if(projected.z<=0||head.z<=0)continue;var start=new Vector2(projected.x,projected.y);var finish=new Vector2(head.x,head.y);var mouse=(Vector2)Input.mousePosition;var span=finish-start;float position=span.sqrMagnitude>0?Mathf.Clamp01(Vector2.Dot(mouse-start,span)/span.sqrMagnitude):0;float distance=Vector2.Distance(mouse,start+span*position);if(distance<bestScore){bestScore=distance;best=id;}}return best;}
  /// <summary>
  /// Campaign and scene must always match. Realm and depth are compared only when the active depth
  /// is not zero.
  /// </summary>
  bool SameFloor(PlayerFrame frame,WorldScope active)=>active!=null&&frame.Ready&&frame.Campaign==active.campaign&&frame.Scene==active.scene&&(active.depth==0||(frame.Realm==active.realm&&frame.Depth==active.depth));
  /// <summary>
  /// The local member is always valid, whatever its floor.
  /// </summary>
  bool TargetValid(string id)=>id==network.MemberId||(id!=null&&network.PeerIds.Contains(id)&&SameFloor(network.RecentFrame(id,2),scope()));
  /// <summary>
  /// Returning true lets the original attempt run. Replays, other characters, active rage spells,
  /// non-single spells and a running cast timer pass through untouched. Without a valid target the
  /// cast is refused, with the notice limited to once per two seconds. Otherwise the target is
  /// recorded and the third argument is forced to the player, so the game casts on itself.
  /// </summary>
  static bool BeforeTry(object __instance,object[] __args,ref bool __result,ref Pending __state){var self=current;if(self==null||self.replay!=0||!self.Active||!ReferenceEquals(__instance,self.player()))return true;if(Read(__instance,"activeRageSpell") is UnityEngine.Object rage&&rage)return true;var spell=Read(__instance,"activeSpell");if(!Single(spell))return true;if(Convert.ToSingle(Read(__instance,"castTimer"))>0)return true;if(!self.TargetValid(self.Selected)){if(Time.realtimeSinceStartup>=self.nextNotice){self.nextNotice=Time.realtimeSinceStartup+2;self.Status="Choose your portrait or a teammate's portrait before casting";self.log("SUPPORT_TARGET_REQUIRED spell="+Read(spell,"spellName"));}__result=false;return false;}__state=new Pending{spell=spell,target=self.Selected,caster=self.player()};self.pending=__state;__args[2]=self.player();return true;}
  /// <summary>
  /// Clears pending only when this exact attempt failed, leaving a newer record alone.
  /// </summary>
  static void AfterTry(bool __result,Pending __state){if(!__result&&__state!=null&&ReferenceEquals(current?.pending,__state)){current.pending=null;}}
  /// <summary>
  /// Saving the previous executing record lets nested completions restore the outer cast.
  /// </summary>
  class Execution { internal Pending cast,previous; }
  /// <summary>
  /// The spell comes from the fifth argument or, failing that, the active spell. Group spells are
  /// always tracked, but a single-target spell only when it is the same object recorded by
  /// BeforeTry.
  /// </summary>
  static void BeforeComplete(object __instance,object[] __args,ref Execution __state){var self=current;if(self==null||self.replay!=0||!self.Active||!ReferenceEquals(__instance,self.player()))return;var spell=__args[4]??Read(__instance,"activeSpell");bool group=Group(spell);if(!group&&(!Single(spell)||self.pending==null||!ReferenceEquals(self.pending.spell,spell)))return;var started=new Pending{spell=spell,caster=self.player(),group=group,target=group?null:self.pending.target};__state=new Execution{cast=started,previous=self.executing};self.executing=started;}
  /// <summary>
  /// Only hits of the executing spell from its own caster are filtered. A self-hit marks the cast
  /// observed, which AfterComplete requires before sending. The local hit proceeds only for group
  /// casts or self-targeted ones, because other targets receive the effect over the network.
  /// </summary>
  static bool BeforeImpact(object __instance,object[] __args){var self=current;var cast=self?.executing;if(cast==null||self.replay!=0||!ReferenceEquals(__args[0],cast.spell))return true;if(!ReferenceEquals(__args[1],cast.caster))return true;if(ReferenceEquals(__instance,cast.caster))cast.observed=true;return cast.group||cast.target==self.network.MemberId;}
  /// <summary>
  /// Suppresses the impact visual on the local player for a single-target cast aimed at someone
  /// else.
  /// </summary>
  static bool BeforeVisual(object __instance){var self=current;return self?.executing==null||self.replay!=0||self.executing.group||self.executing.target==self.network.MemberId||!ReferenceEquals(__instance,self.player());}
  /// <summary>
  /// As a finalizer this runs even if completion throws, so executing and pending are always
  /// restored first. Nothing is sent after an exception, an unobserved cast or a lost session.
  /// Self-targeted single casts already took effect locally. The caster's skill level for the
  /// spell's sphere travels with the packet, and any send failure is only logged.
  /// </summary>
  static void AfterComplete(Execution __state,Exception __exception){var self=current;if(self==null||__state==null)return;self.executing=__state.previous;self.pending=null;if(__exception!=null||!__state.cast.observed||!self.Active)return;try{var cast=__state.cast;if(!cast.group&&cast.target==self.network.MemberId)return;int sphereValue=Number(cast.spell,"sphereType");object sphere=Enum.ToObject(AccessTools.Field(self.spellType,"sphereType").FieldType,sphereValue);object level=AccessTools.Method(self.characterType,"GetSpellSphereSkillLevel").Invoke(cast.caster,new[]{sphere});var packet=new SupportCast{id=Guid.NewGuid().ToString("N"),caster=self.network.MemberId,target=cast.target,group=cast.group,spell=Convert.ToString(Read(cast.spell,"spellName")),skill=Convert.ToInt32(level),scope=self.scope()};if(self.network.IsHosting)self.Approve(packet);else self.network.SendTo(self.network.HostId,new WireMessage("support-request",PayloadCodec.Encode(packet)));self.log("SUPPORT_CAST_SENT spell="+packet.spell+" group="+packet.group+" target="+packet.target);}catch(Exception ex){self.log("SUPPORT_CAST_SEND_FAILED "+ex.GetBaseException());}}
  /// <summary>
  /// On a miss the whole spell database is rescanned into the cache, with later spells of the same
  /// name overwriting earlier ones. An unknown name therefore rescans on every call.
  /// </summary>
  object Spell(string name){if(catalog.TryGetValue(name,out var existing))return existing;var values=Read(AccessTools.Property(dbType,"Instance").GetValue(null,null),"allSpells") as IEnumerable;if(values!=null)foreach(var value in values)if(value!=null)catalog[Convert.ToString(Read(value,"spellName"))]=value;return catalog.TryGetValue(name,out existing)?existing:null;}
  /// <summary>
  /// Plays only the heal spell's impact visual on the actor, without applying any effect, and logs
  /// failures.
  /// </summary>
  internal static void PlayManualReviveEffect(Component actor){var self=current;if(self==null||!actor)return;try{var heal=self.Spell("Spell_MinorHeal");if(heal!=null)self.impact.Invoke(actor,new object[]{heal,1f});}catch(Exception ex){self.log("REVIVE_EFFECT_FAILED "+ex.GetBaseException().Message);}}
  /// <summary>
  /// The packet's group flag must agree with the spell's own rules, otherwise an IOException is
  /// thrown.
  /// </summary>
  object Validate(SupportCast packet){packet.Validate();var spell=Spell(packet.spell);if(spell==null||(packet.group?!Group(spell):!Single(spell)))throw new IOException("Not a supported friendly spell");return spell;}
  /// <summary>
  /// Requests are accepted only by the host, from a peer whose id matches the caster and who stands
  /// on the packet's floor. Approvals are accepted only by clients and only from the host. Other
  /// kinds are validated but otherwise ignored.
  /// </summary>
  internal void Receive(WireMessage message){var packet=PayloadCodec.Decode<SupportCast>(message.Data);Validate(packet);log("SUPPORT_CAST_RECEIVED kind="+message.Kind+" source="+message.Source+" target="+packet.target);if(message.Kind=="support-request"){if(!network.IsHosting||packet.caster!=message.Source||!network.PeerIds.Contains(message.Source)||!SameFloor(network.RecentFrame(message.Source,2),packet.scope))throw new IOException("Invalid support caster");Approve(packet);}else if(message.Kind=="support-approved"){if(network.IsHosting||message.Source!=network.HostId)throw new IOException("Only host approves support casts");Apply(packet);}}
  /// <summary>
  /// Single-target packets are dropped unless the target is the host or a known peer on the
  /// packet's floor. The "host:" prefix keeps this deduplication separate from Apply's plain-id
  /// check.
  /// </summary>
  void Approve(SupportCast packet){Validate(packet);if(!packet.group&&packet.target!=network.MemberId&&!network.PeerIds.Contains(packet.target))return;if(!packet.group&&(packet.target==network.MemberId?!packet.scope.Matches(scope()):!SameFloor(network.RecentFrame(packet.target,2),packet.scope)))return;if(seen.Contains("host:"+packet.id))return;Remember("host:"+packet.id);Apply(packet);network.Send(new WireMessage("support-approved",PayloadCodec.Encode(packet)));}
  /// <summary>
  /// Keeps at most 512 ids in insertion order; adding a 513th evicts the oldest.
  /// </summary>
  void Remember(string id){if(!seen.Add(id))return;receipts.Enqueue(id);while(receipts.Count>512)seen.Remove(receipts.Dequeue());}
  /// <summary>
  /// Skips own casts, single casts for others, other scopes and repeats. Recipients are the local
  /// character, up to 4 pets and up to 8 unique party members. Replay is raised so the hooks pass
  /// through, and it is restored in finally. An effect with a chance of 30 applies when
  /// Random.Range(0,100) returns 0 to 29, while a chance of 0 always applies.
  /// </summary>
  void Apply(SupportCast packet){if(!Active||packet.caster==network.MemberId||(!packet.group&&packet.target!=network.MemberId)||!packet.scope.Matches(scope())||seen.Contains(packet.id))return;var spell=Validate(packet);Remember(packet.id);var caster=player();var recipients=new List<Component>{caster};if(packet.group){int pets=Convert.ToInt32(AccessTools.Method(characterType,"GetPetCount").Invoke(caster,null));for(int i=0;i<Math.Min(pets,4);i++){if(AccessTools.Method(characterType,"GetPet").Invoke(caster,new object[]{i}) is Component pet&&pet)recipients.Add(pet);}int companions=Convert.ToInt32(AccessTools.Method(characterType,"GetPartyMemberCount").Invoke(caster,null));for(int i=0;i<Math.Min(companions,8);i++){if(AccessTools.Method(characterType,"GetPartyMember").Invoke(caster,new object[]{i}) is Component companion&&companion&&!recipients.Contains(companion))recipients.Add(companion);}}replay++;try{foreach(var recipient in recipients){if(ReferenceEquals(recipient,caster)&&!DownedState.ReceiveSupport(packet))continue;if(!recipient||!recipient.gameObject.activeInHierarchy||!Convert.ToBoolean(AccessTools.Method(characterType,"Alive").Invoke(recipient,null)))continue;var effects=Read(spell,"effects") as IEnumerable;if(effects==null)continue;foreach(var effect in effects){int chance=Number(effect,"chance");if(chance!=0&&UnityEngine.Random.Range(0,100)>=chance)continue;var applied=addEffect.Invoke(recipient,new[]{effect,packet.skill,caster,-1,true});if(applied!=null)AccessTools.Field(applied.GetType(),"sourceSpriteName").SetValue(applied,Read(spell,"IconName"));}impact.Invoke(recipient,new object[]{spell,1f});}log("SUPPORT_CAST_APPLIED spell="+packet.spell+" group="+packet.group+" recipients="+recipients.Count);}finally{replay--;}}
 }
}
