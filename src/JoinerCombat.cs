/*
 * Lets an authority's enemies fight remote party members by giving each connected peer a disabled
 * native Character/Vitals proxy, posed from that peer's frame and fed by the defense reports the
 * peer sends every 0.25 s. On the authority, Harmony hooks make a proxy's armor, resistance,
 * effects and damage resolve from a report younger than 2 s and forward each hit as a ticketed
 * "joiner-hit". The joiner checks the sender and scope, applies each ticket once through native
 * ApplyDamage, and blocks any other damage from known enemies. Static patches reach instance state
 * through `current`, and the proxy properties address whichever peer `selectedMember` names, so
 * code sets it before touching them. Tick keeps proxies or reports current; Receive handles both
 * message kinds, and a floor or actor-generation change clears everything.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace FateDiagnostics;
// The authority forwards enemy hits on joiner proxies; the joiner applies each
// ticketed hit once and reports its defenses back.
internal sealed class JoinerCombat{
/// <summary>
/// Latest constructed instance; every static patch reaches instance state through it, and while it
/// is null each patch falls back to native behavior.
/// </summary>
private static JoinerCombat current;
private readonly LoopbackSession network;
private readonly Func<WorldScope> scope;
private readonly Func<Component> player;
private readonly SharedActors actors;
private readonly Action<string> log;
private readonly Type characterType, vitalsType, damageType, levelType;
private readonly MethodInfo applyDamage, checkSight, armorMethod;
/// <summary>
/// Per-peer proxy objects and latest defense report, keyed by peer id.
/// </summary>
private readonly Dictionary<string,TargetState>memberTargets=new();
/// <summary>
/// Chooses which memberTargets entry the proxy, defense and lastDefense properties below read and
/// write.
/// </summary>
private string selectedMember;
private Component proxy{get{return Selected.proxy;}set{Selected.proxy=value;}}
private Component proxyVitals{get{return Selected.vitals;}set{Selected.vitals=value;}}
private GameObject proxyRoot{get{return Selected.root;}set{Selected.root=value;}}
private JoinerDefense defense{get{return Selected.defense;}set{Selected.defense=value;}}
private float lastDefense{get{return Selected.lastDefense;}set{Selected.lastDefense=value;}}
/// <summary>
/// Id falls back from selectedMember to ContextPeer, then the first peer, then "pending"; a missing
/// entry is created on first access, so even reading a property adds an empty state.
/// </summary>
private TargetState Selected{get{
    string id=selectedMember??network.ContextPeer??network.PeerIds.FirstOrDefault()??"pending";
    if(!memberTargets.TryGetValue(id,out TargetState state))memberTargets[id]=state=new TargetState();
    return state;
}}
/// <summary>
/// Tickets of hits already applied; replaced in Clear, so deduplication lasts one floor and
/// generation.
/// </summary>
private ActorReceipts receipts=new();
/// <summary>
/// Floor and actor generation the current state belongs to; while indexed is null most hooks leave
/// native behavior alone.
/// </summary>
private WorldScope indexed;
private string generation;
private float nextDefense,nextLog;
/// <summary>
/// replay is above zero only while a received hit is being applied, letting ProxyDamage pass it;
/// targets counts provocations for the periodic log.
/// </summary>
private int replay,targets;
private readonly System.Random aggroRandom=new();
internal Component QuestOwnerTarget{get{return TargetFor(network.ContextPeer);}}
internal Component TargetFor(string member){return member!=null&&memberTargets.TryGetValue(member,out TargetState state)?state.proxy:null;}
private static object Read(object value,string field)=>NativeMember.Read(value,field);
private static void Write(object value,string field,object data)=>AccessTools.Field(value.GetType(),field).SetValue(value,data);
/// <summary>
/// Resolves the overload from the runtime types of the arguments, so every argument must be
/// non-null.
/// </summary>
private static object Invoke(object value,string method,params object[] args)=>AccessTools.Method(value.GetType(),method,args.Select(a=>a.GetType()).ToArray()).Invoke(value,args);
internal string Status{get;private set;}="Joiner combat: awaiting shared floor";
/// <summary>
/// Resolves game types, throwing if any is missing, installs every patch and subscribes Provoke to
/// guest attacks; damageType comes from ApplyDamage's first parameter.
/// </summary>
internal JoinerCombat(Harmony harmony,Assembly game,LoopbackSession network,Func<WorldScope>scope,Func<Component>player,SharedActors actors,Action<string>log){
    current=this;
    this.network=network;
    this.scope=scope;
    this.player=player;
    this.actors=actors;
    this.log=log;
    characterType=game.GetType("Tableflip.Character",true);
    vitalsType=game.GetType("Tableflip.CharacterVitals",true);
    levelType=game.GetType("Tableflip.LevelGenerator",true);
    harmony.Patch(AccessTools.Method(characterType,"Update"),transpiler:new HarmonyMethod(typeof(JoinerCombat),nameof(ActivationRange)));
    applyDamage=AccessTools.Method(vitalsType,"ApplyDamage");
    damageType=applyDamage.GetParameters()[0].ParameterType;
    checkSight=AccessTools.Method(levelType,"CheckValidLineSight");
    armorMethod=AccessTools.Method(characterType,"AC");
    harmony.Patch(AccessTools.Method(levelType,"FindCharacterWithinView"),postfix:new HarmonyMethod(typeof(JoinerCombat),nameof(FindTarget)));
    harmony.Patch(armorMethod,prefix:new HarmonyMethod(typeof(JoinerCombat),nameof(ProxyArmor)));
    harmony.Patch(AccessTools.Method(characterType,"ModifyDamage"),prefix:new HarmonyMethod(typeof(JoinerCombat),nameof(ProxyResistance)));
    harmony.Patch(applyDamage,prefix:new HarmonyMethod(typeof(JoinerCombat),nameof(ProxyDamage)));
    // Patches every overload named AddEffect or Knockbacked that Character declares itself, not
    // inherited ones.
    foreach(MethodInfo method in characterType.GetMethods(BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic)
        .Where(m=>m.DeclaringType==characterType&&(m.Name=="AddEffect"||m.Name=="Knockbacked")))
        harmony.Patch(method,prefix:new HarmonyMethod(typeof(JoinerCombat),nameof(ProxyEffect)));
    Type input=game.GetType("Cleverous.Prodigy.Input.InputBroker",true);
    harmony.Patch(AccessTools.Method(input,"TryGetMousePositionRaycastHit"),
        prefix:new HarmonyMethod(typeof(JoinerCombat),nameof(BeforeMouseRay)),
        postfix:new HarmonyMethod(typeof(JoinerCombat),nameof(AfterMouseRay)));
    harmony.Patch(AccessTools.Method(input,"IsTargetValid"),prefix:new HarmonyMethod(typeof(JoinerCombat),nameof(PlayerTargetValid)));
    foreach(MethodInfo method in characterType.GetMethods(BindingFlags.Instance|BindingFlags.Public).Where(m=>m.Name=="SetTarget"&&m.GetParameters().Length==3))
        harmony.Patch(method,prefix:new HarmonyMethod(typeof(JoinerCombat),nameof(PlayerSetTarget)));
    harmony.Patch(AccessTools.Method(game.GetType("Tableflip.Monster",true),"RespondToAttack",new[]{damageType}),
        postfix:new HarmonyMethod(typeof(JoinerCombat),nameof(BiasDamageTarget)));
    actors.GuestAttack+=Provoke;
    log("JOINER_COMBAT_HOOKS installed native sight/armor/damage bridge; no Player instantiation");
}
/// <summary>
/// Inserts a call to ActivationLimit after each load of the float 3000, so that call takes the
/// constant and leaves the adjusted value in its place; any count other than exactly one throws, so
/// a changed Update fails at patch time.
/// </summary>
private static IEnumerable<CodeInstruction>ActivationRange(IEnumerable<CodeInstruction>instructions){
    int matches=0;
    foreach(CodeInstruction instruction in instructions){
        yield return instruction;
        if(instruction.opcode==OpCodes.Ldc_R4&&instruction.operand is float value&&value==3000f){matches++;
            yield return new CodeInstruction(OpCodes.Call,AccessTools.Method(typeof(JoinerCombat),nameof(ActivationLimit)));}
    }
    if(matches!=1)throw new InvalidOperationException("Native monster activation cutoff changed; expected exactly one 3000 squared-distance check");
}
/// <summary>
/// While connected with at least one peer the squared cutoff is multiplied by 25, i.e. five times
/// the distance: 3000 (about 54.8 units) becomes 75000 (about 273.9 units).
/// </summary>
private static float ActivationLimit(float squaredDistance){
    return current!=null&&current.network.IsConnected&&current.network.PeerIds.Length>0?squaredDistance*25f:squaredDistance;
}
// Native input never receives the remote avatar.  While a mouse/target query runs,
// turn off the proxies' enabled colliders and restore them afterwards.
private static void BeforeMouseRay(ref Collider[] __state){
    if(current==null)return;
    // Collects only colliders enabled right now, so AfterMouseRay re-enables exactly these and
    // leaves already-disabled ones off.
    __state=current.memberTargets.Values.Where(t=>t.proxy).Select(t=>Read(t.proxy,"myCollider")as Collider).Where(c=>c&&c.enabled).ToArray();
    foreach(Collider proxyCollider in __state)proxyCollider.enabled=false;
}
/// <summary>
/// Destroyed colliders are skipped when restoring.
/// </summary>
private static void AfterMouseRay(Collider[] __state){if(__state!=null)foreach(Collider proxyCollider in __state)if(proxyCollider)proxyCollider.enabled=true;}
private bool AnyProxy(object value){return memberTargets.Values.Any(t=>t.proxy&&(object)t.proxy==value);}
private static bool PlayerTargetValid(object[] __args,ref bool __result){
    // Compares GameObjects, so any component on a proxy's object counts; the result is forced to
    // false and the native check is skipped.
    if(current!=null&&__args[0]is Component target&&current.memberTargets.Values.Any(t=>t.proxy&&t.proxy.gameObject==target.gameObject)){
        __result=false;return false;}
    return true;
}
// The local player never sets a joiner proxy as its target.
private static bool PlayerSetTarget(object __instance,object[] __args){
    // Blocks only calls on the local player whose first argument is a proxy; other characters and
    // targets reach the native method.
    return current==null||__instance!=current.player()||!current.AnyProxy(__args[0]);
}
// Only a proxy with a fresh defense report is handled by the hooks below.
private bool ActiveProxy(object value){
    // Matches by reference; with no match FirstOrDefault yields a pair with a null Key. On success
    // selectedMember points at the owner, which is why the hooks below read current.defense right
    // after this call.
    KeyValuePair<string,TargetState> owner=memberTargets.FirstOrDefault(p=>p.Value.proxy&&(object)p.Value.proxy==value);
    if(owner.Key==null||!network.IsConnected||!actors.Authority||indexed==null||Time.realtimeSinceStartup-owner.Value.lastDefense>=2f)return false;
    selectedMember=owner.Key;
    return true;
}
private static bool ProxyArmor(object __instance,ref int __result){
    if(current==null||!current.ActiveProxy(__instance))return true;
    // Reports the joiner's own armor value instead of the native AC.
    __result=current.defense.armor;
    return false;
}
private static bool ProxyResistance(object __instance,object[]__args,ref int __result){
    if(current==null||!current.ActiveProxy(__instance))return true;
    // Returns the first argument unchanged and writes 0 into the third argument, skipping the
    // native method.
    __result=Convert.ToInt32(__args[0]);
    __args[2]=0;
    return false;
}
/// <summary>
/// AddEffect and Knockbacked never run on an active proxy.
/// </summary>
private static bool ProxyEffect(object __instance){return current==null||!current.ActiveProxy(__instance);}
private static bool ProxyDamage(object __instance,object[]__args){
    if(current==null)return true;
    // A hit on an active proxy is sent to its peer and not applied here; the proxy's hp changes
    // only through UpdateProxy from later reports.
    if(current.ActiveProxy(Read(__instance,"character"))){current.Forward(__args[0]);return false;}
    // On a joiner, damage from a known enemy to the local player is applied only
    // through the hits replayed from the authority.
    if(current.replay==0&&!current.actors.Authority&&current.indexed!=null&&Read(__instance,"character")==current.player()){
        Component enemy=Read(Read(__args[0],"source"),"character")as Component;
        // Only enemies known to the shared actor table are blocked; damage from unknown sources
        // still applies locally.
        if(current.actors.EnemyId(enemy)!=null)return false;
    }
    return true;
}
// Most of the time prefers the strongest visible party member, else the nearest one
// when there is no native target.  Shrines and wards keep the native target.
private Component Preferred(object level,Transform origin,object alignment,object motion,object view,object attention,Component native){
    // Shrines and wards are recognized by their full type name.
    if(native&&native.GetType().FullName=="Tableflip.Shrine"||native&&native.GetType().FullName=="Tableflip.Ward")return native;
    List<(Component target,int strength,float range)>candidates=new();
    int mask=~(1<<LayerMask.NameToLayer("Player")|1<<LayerMask.NameToLayer("Player Damagable"));
    bool Visible(Component character)=>character&&Convert.ToBoolean(checkSight.Invoke(level,new[]{character,alignment,origin,motion,view,attention,mask}));
    Component local=player();
    // The local player qualifies when alive and visible, ranked by its native Strength; proxies
    // qualify only with a live, fresh report and rank by the reported strength.
    if(local&&Convert.ToSingle(Read(local,"hp"))>0f&&Visible(local))candidates.Add((local,Convert.ToInt32(Read(local,"Strength")),(local.transform.position-origin.position).sqrMagnitude));
    foreach(TargetState state in memberTargets.Values)
        if(state.proxy&&state.defense!=null&&!state.defense.dead&&state.defense.health>0f&&Time.realtimeSinceStartup-state.lastDefense<2f&&Visible(state.proxy))
            candidates.Add((state.proxy,state.defense.strength,(state.proxy.transform.position-origin.position).sqrMagnitude));
    if(candidates.Count==0)return native;
    // With probability 0.8 the highest strength wins, ties going to the smaller squared distance:
    // local strength 12 at 100 and a proxy with 15 at 400 gives the proxy.
    if(aggroRandom.NextDouble()<.8)return candidates.OrderByDescending(c=>c.strength).ThenBy(c=>c.range).First().target;
    // The other 20%: the nearest candidate only when there is no native target, otherwise the
    // native target stays.
    if(!native)return candidates.OrderBy(c=>c.range).First().target;
    return native;
}
private static void FindTarget(object __instance,object[]__args,ref object __result){
    // Acts only on the authority with a floor indexed, when the second argument equals 1 and the
    // first is a Transform.
    JoinerCombat owner=current;if(owner==null||!owner.actors.Authority||owner.indexed==null||Convert.ToInt32(__args[1])!=1||__args[0]is not Transform origin)return;
    __result=owner.Preferred(__instance,origin,__args[1],__args[2],__args[3],__args[4],__result as Component);
}
/// <summary>
/// After a monster responds to an attack, re-runs Preferred for it; dead monsters and AI states
/// above 21 are left alone.
/// </summary>
private static void BiasDamageTarget(object __instance){
    JoinerCombat owner=current;if(owner==null||!owner.actors.Authority||owner.indexed==null||__instance is not Component enemy||
        Convert.ToSingle(Read(enemy,"hp"))<=0f||Convert.ToInt32(Read(enemy,"eAIState"))>21)return;
    object data=Read(enemy,"monsterData");
    // Radii are a quarter of the monster data values: a viewRadius of 40 is checked as 10.
    float motion=Convert.ToSingle(Read(data,"motionRadius"))*.25f,view=Convert.ToSingle(Read(data,"viewRadius"))*.25f,attention=Convert.ToSingle(Read(data,"attentionRadius"))*.25f;
    // Alignment is the value 1 of the sight check's enum, matching the value FindTarget filters
    // on.
    object alignment=Enum.ToObject(owner.checkSight.GetParameters()[1].ParameterType,1);
    object level=AccessTools.Field(owner.levelType,"currentInstance").GetValue(null);
    Component preferred=owner.Preferred(level,enemy.transform,alignment,motion,view,attention,Read(enemy,"targetCharacter")as Component);
    if(preferred)AccessTools.Method(owner.characterType,"SetTarget").Invoke(enemy,new object[]{preferred,true,true});
}
/// <summary>
/// On a guest attack, may pull the enemy onto the context peer's proxy.
/// </summary>
private void Provoke(Component enemy){
    selectedMember=network.ContextPeer;
    if(!ActiveProxy(proxy)||defense.dead||!enemy||Convert.ToSingle(Read(enemy,"hp"))<=0f)return;
    object data=Read(enemy,"monsterData");
    // Range is a quarter of the attention radius but at least 5; the squared test against
    // range*range*4 allows twice that distance. Attention 40 gives range 10 and 20 units;
    // attention 12 gives range 5 and 10 units.
    float range=Math.Max(5f,Convert.ToSingle(Read(data,"attentionRadius"))*.25f);
    if((enemy.transform.position-proxy.transform.position).sqrMagnitude>range*range*4f)return;
    Component local=player();
    // A living local player stronger than the peer keeps the enemy with probability 0.8.
    if(local&&Convert.ToSingle(Read(local,"hp"))>0f&&Convert.ToInt32(Read(local,"Strength"))>defense.strength&&aggroRandom.NextDouble()<.8)return;
    Component currentTarget=Read(enemy,"targetCharacter")as Component;
    if(currentTarget&&(currentTarget.GetType().FullName=="Tableflip.Shrine"||currentTarget.GetType().FullName=="Tableflip.Ward")) return;
    bool malice=local&&defense.strength>Convert.ToInt32(Read(local,"Strength"))&&aggroRandom.NextDouble()<.8;
    // Without malice, a living current target other than this proxy stays when its squared
    // distance is below 0.7 of the proxy's.
    bool stable=!malice&&currentTarget&&Convert.ToSingle(Read(currentTarget,"hp"))>0f&&currentTarget!=proxy&&
        (currentTarget.transform.position-enemy.transform.position).sqrMagnitude<(proxy.transform.position-enemy.transform.position).sqrMagnitude*.7f;
    if(!malice&&stable)return;
    AccessTools.Method(characterType,"SetTarget").Invoke(enemy,new object[]{proxy,true,true});
    // Switches the enemy to AI state 4 after retargeting.
    AccessTools.Method(characterType,"SetAIState").Invoke(enemy,new[]{Enum.ToObject(AccessTools.Field(characterType,"eAIState").FieldType,4)});
    targets++;
}
private int hits;
// Sends the hit's value, damage type and critical flag; the wire identifies only
// a known enemy Character.
private void Forward(object damage){
    // No hit is sent to a peer without a report or one reported dead or at zero health.
    if(defense==null||defense.dead||defense.health<=0f)return;
    Component source=Read(Read(damage,"source"),"character")as Component;
    string target=actors.EnemyId(source);
    int amount=Convert.ToInt32(Read(damage,"value"));
    // Only hits from known enemies with 1 to 1000000 damage are sent, the same range Receive
    // enforces.
    if(target==null||amount<=0||amount>1000000)return;
    // Goes to the selectedMember set by ActiveProxy; a fresh GUID ticket per hit lets the joiner
    // drop duplicates.
    network.SendTo(selectedMember,new WireMessage("joiner-hit",PayloadCodec.Encode(new ActorHit{scope=indexed,generation=generation,target=target,ticket=Guid.NewGuid().ToString("N"),amount=amount,type=Convert.ToInt32(Read(damage,"damageType")),critical=Convert.ToBoolean(Read(damage,"isCritical")),raw=false,respond=true})));
    hits++;
}

/// <summary>
/// Builds the proxy on an inactive root with Character and Vitals disabled; needs defense set,
/// since maxHealth and health are read. Attributes are four 16s, the listed collections get fresh
/// empty instances, and the collider is a trigger capsule on the Player Damagable layer, or the
/// template's layer when that layer is absent. On any exception the root is destroyed, the state
/// cleared and the exception rethrown.
/// </summary>
private void CreateProxy(Component template){
    GameObject root=new("Fate.HostJoinerCombatTarget");
    root.SetActive(false);
    try{
        Component local=root.AddComponent(characterType);
        ((Behaviour)local).enabled=false;
        ConstructorInfo attributes=AccessTools.Field(characterType,"attributes").FieldType.GetConstructors().Single(c=>c.GetParameters().Length==5&&c.GetParameters().Take(4).All(p=>p.ParameterType==typeof(int)));
        Write(local,"attributes",attributes.Invoke(new object[]{16,16,16,16,null}));
        foreach(string listField in new[]{"petCharacters","wardCharacters","partyCharacters","inventory","effectChildren","effects","currentEffectValues","damageResists","knownSpells"}){FieldInfo field=AccessTools.Field(characterType,listField);field.SetValue(local,Activator.CreateInstance(field.FieldType));}
        CapsuleCollider collider=root.AddComponent<CapsuleCollider>();
        collider.radius=.35f;collider.height=1.8f;collider.center=new Vector3(0,.9f,0);collider.isTrigger=true;
        int layer=LayerMask.NameToLayer("Player Damagable");
        root.layer=layer>=0?layer:template.gameObject.layer;
        Write(local,"myTransform",root.transform);
        Write(local,"myCollider",collider);
        Write(local,"alignment",Enum.ToObject(AccessTools.Field(characterType,"alignment").FieldType,1));
        Write(local,"baseLevel",1);Write(local,"maxHpBase",defense.maxHealth);Write(local,"hp",defense.health);
        Component vitals=root.AddComponent(vitalsType);
        ((Behaviour)vitals).enabled=false;
        Write(vitals,"character",local);
        Write(local,"myVitals",vitals);
        proxy=local;proxyVitals=vitals;proxyRoot=root;
        UpdateProxy();
        root.SetActive(true);
        log("JOINER_TARGET_CREATED native Character/Vitals only, no input/Player/save registration");
    }catch{UnityEngine.Object.Destroy(root);proxy=null;proxyVitals=null;proxyRoot=null;throw;}
}
/// <summary>
/// Copies the peer's frame and report onto the proxy. Position is rewritten only past a squared
/// distance of 1e-6 (0.001 units) and rotation only past 0.05 degrees; eAIState is 6 when dead,
/// otherwise 0.
/// </summary>
private void UpdateProxy(){
    if(!proxy||defense==null)return;
    PlayerFrame frame=network.Frame(selectedMember);
    Vector3 target=new(frame.X,frame.Y,frame.Z);
    Quaternion rotation=Quaternion.Euler(0,frame.Yaw,0);
    if((proxy.transform.position-target).sqrMagnitude>1e-6f)proxy.transform.position=target;
    if(Quaternion.Angle(proxy.transform.rotation,rotation)>.05f)proxy.transform.rotation=rotation;
    Write(proxy,"hp",defense.health);Write(proxy,"maxHpBase",defense.maxHealth);Write(proxy,"running",frame.Moving);
    AccessTools.Property(characterType,"Level").SetValue(proxy,defense.level,null);
    Write(proxy,"eAIState",Enum.ToObject(AccessTools.Field(characterType,"eAIState").FieldType,defense.dead?6:0));
    Write(proxyVitals,"m_isDead",defense.dead);
}
internal void Tick(){
    WorldScope now=scope();
    string actorGeneration=actors.Generation;
    // Leaving a shared floor, or having no actor generation, clears everything once.
    if(now==null||now.depth<1||actorGeneration==null){if(indexed!=null)Clear();return;}
    // A floor or generation change clears all state; nextDefense reset to 0 makes a joiner report
    // at once.
    if(indexed==null||!indexed.Matches(now)||generation!=actorGeneration){Clear();indexed=now;generation=actorGeneration;nextDefense=0f;}
    Component local=player();
    if(!local)return;
    if(actors.Authority){
        // Drop proxies of departed peers, then keep one proxy per peer on this floor
        // with a fresh defense report.
        foreach(string stale in memberTargets.Keys.Where(id=>!network.PeerIds.Contains(id)).ToArray()){
            selectedMember=stale;
            ClearProxy();
            memberTargets.Remove(stale);
        }
        foreach(string id in network.PeerIds){
            selectedMember=id;
            PlayerFrame frame=network.Frame(id);
            // A peer keeps a proxy only while its frame is ready on the same scene, realm and
            // depth and its report is under 2 s old; otherwise any proxy is removed.
            if(frame.Ready&&frame.Scene==now.scene&&frame.Realm==now.realm&&frame.Depth==now.depth&&defense!=null&&Time.realtimeSinceStartup-lastDefense<2f){
                if(!proxy)CreateProxy(local);
                UpdateProxy();
            }else if(proxyRoot)ClearProxy();
        }
        Status="Remote combat targets: "+memberTargets.Values.Count(t=>t.proxy)+" | hits "+hits;
        if(Time.realtimeSinceStartup>=nextLog){nextLog=Time.realtimeSinceStartup+15f;log("PARTY_COMBAT targets="+targets+" hits="+hits+" proxies="+memberTargets.Values.Count(t=>t.proxy));}
    }else if(Time.realtimeSinceStartup>=nextDefense){
        // Joiners report every 0.25 s to the authority derived from the current floor.
        nextDefense=Time.realtimeSinceStartup+.25f;
        JoinerDefense packet=new(){scope=now,generation=actorGeneration,health=Math.Max(0,Convert.ToSingle(Read(local,"hp"))),strength=Math.Max(0,Convert.ToInt32(Read(local,"Strength"))),armor=Convert.ToInt32(armorMethod.Invoke(local,new object[]{true})),level=Convert.ToInt32(Read(local,"Level")),maxHealth=Convert.ToInt32(AccessTools.Method(characterType,"MaxHP").Invoke(local,new object[]{true})),dead=Convert.ToBoolean(Read(Read(local,"myVitals"),"m_isDead"))};packet.Validate();
        string coordinator=network.Authority(now.scene,now.campaign,now.realm,now.depth);
        network.SendTo(coordinator,new WireMessage("joiner-defense",PayloadCodec.Encode(packet)));
        Status="Combat defenses sent | received hits "+hits;
    }
    // Cleared so later property access falls back to the context peer.
    selectedMember=null;
}
internal void Receive(WireMessage message){
    // Ties the incoming defense report to its sender's entry.
    selectedMember=message.Source;
    WorldScope now=scope();
    string actorGeneration=actors.Generation;
    if(now==null||now.depth<1||actorGeneration==null)return;
    // Clear nulls selectedMember, so it is restored to the sender afterwards.
    if(indexed==null||!indexed.Matches(now)||generation!=actorGeneration){Clear();indexed=now;generation=actorGeneration;nextDefense=0f;selectedMember=message.Source;}
    if(message.Kind=="joiner-defense"&&actors.Authority){
        JoinerDefense packet=PayloadCodec.Decode<JoinerDefense>(message.Data);packet.Validate();
        // Reports from another floor or generation are dropped silently.
        if(!now.Matches(packet.scope)||packet.generation!=actorGeneration)return;
        defense=packet;lastDefense=Time.realtimeSinceStartup;
    }else if(message.Kind=="joiner-hit"&&!actors.Authority){
        // A hit from any peer but this floor's authority throws; bad amount or damage type throws
        // too, while other-scope hits are merely dropped.
        if(message.Source!=network.Authority(now.scene,now.campaign,now.realm,now.depth))throw new InvalidOperationException("Wrong enemy damage authority");
        ActorHit packet=PayloadCodec.Decode<ActorHit>(message.Data);
        if(!now.Matches(packet.scope)||packet.generation!=actorGeneration)return;
        if(packet.amount<=0||packet.amount>1000000||!Enum.IsDefined(AccessTools.Field(damageType,"damageType").FieldType,packet.type))throw new InvalidOperationException("Invalid enemy hit");
        // A repeated ticket is ignored; a ticket is consumed even when the hit is then dropped for
        // a missing enemy or a block.
        if(!receipts.Accept(packet.ticket))return;
        Component enemy=actors.EnemyById(packet.target),local=player();
        if(!enemy||!local||Convert.ToBoolean(Read(Read(local,"myVitals"),"m_isDead")))return;
        if(Convert.ToBoolean(AccessTools.Method(characterType,"Blocked").Invoke(local,null)))return;
        object damage=Activator.CreateInstance(damageType);
        Write(damage,"source",Read(enemy,"myVitals"));Write(damage,"value",packet.amount);
        Write(damage,"damageType",Enum.ToObject(AccessTools.Field(damageType,"damageType").FieldType,packet.type));
        Write(damage,"isCritical",packet.critical);
        // replay lets ProxyDamage pass this hit; finally restores the counter even if ApplyDamage
        // throws.
        replay++;try{applyDamage.Invoke(Read(local,"myVitals"),new object[]{damage,true,false});hits++;}finally{replay--;}
        // Forces an immediate report carrying the new health.
        nextDefense=0f;
        log("JOINER_DAMAGE_APPLIED enemy="+packet.target+" rolled="+packet.amount+" health="+Read(local,"hp"));
    }
}
/// <summary>
/// Clears the target of every monster aimed at the proxy before destroying its root.
/// </summary>
private void ClearProxy(){
    if(proxy){
        foreach(Component m in UnityEngine.Object.FindObjectsOfType(NativeTypes.Get("Tableflip.Monster")).OfType<Component>())
            if(m&&Read(m,"targetCharacter")==(object)proxy)
                AccessTools.Method(characterType,"SetTarget").Invoke(m,new object[]{null,true,true});
    }
    if(proxyRoot){UnityEngine.Object.Destroy(proxyRoot);}
    proxy=null;proxyVitals=null;proxyRoot=null;
}
/// <summary>
/// One peer's proxy objects, latest defense report and the time it arrived.
/// </summary>
private sealed class TargetState{internal Component proxy,vitals;internal GameObject root;internal JoinerDefense defense;internal float lastDefense;}
private void Clear(){
 // Each peer's proxy is removed before the dictionary is emptied; a new receipt set starts dedup
 // afresh.
 foreach(string id in memberTargets.Keys.ToArray()){selectedMember=id;ClearProxy();}
 memberTargets.Clear();
 selectedMember=null;indexed=null;generation=null;receipts=new();Status="Joiner combat: awaiting shared floor";
}
}
