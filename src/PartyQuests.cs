/*
 * Keeps each party member's quests in step with the others'. Game methods are patched through
 * Harmony so that the static hooks reach the single live instance held in `current`. Refresh
 * describes each local quest as a hashed descriptor (PartyQuest) and sends the list as a roster.
 * Receive rebuilds peers' rosters as native "shadow" quests. During floor generation, Project adds
 * those shadows to the game's quest lists. Progress on one copy of a shared objective is mirrored
 * onto the others. Helper XP credits, shared item rewards and quest identities are written to
 * append-only journals so retries and restarts stay consistent. Tick drives the periodic roster,
 * credit and floor checks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace FateDiagnostics;

internal sealed class PartyQuests {
    /// <summary>
    /// Maps a patched manager method name to the quest method that ForwardEvent calls on each
    /// shadow quest. ForwardEvent returns early for the four item-related targets, so only the
    /// first five entries are ever replayed onto shadows.
    /// </summary>
    private static readonly Dictionary<string, string> events=new Dictionary<string, string>{
        {"UniqueMonsterKilled","OnUniqueMonsterKilled"},{"TargetMonsterKilled","OnTargetMonsterKilled"},
        {"WardEscortKilled","OnWardEscortKilled"},{"ShrineDestroyed","OnShrineDestroyed"},
        {"ReachedTown","OnReachedTown"},{"OnItemEnteredPlayerControl","OnItemLooted"},
        {"OnItemExitedPlayerControl","OnItemLost"},{"OnQuestItemPreEnchantment","OnItemPreEnchantment"},
        {"OnItemEquippedInHeroStatue","OnItemEquippedOnStatue"}
    };
    /// <summary>
    /// Takes a network member id; TickJournal falls back to "Teammate" when the delegate is unset
    /// or returns null.
    /// </summary>
    internal Func<string,string> MemberName;
    internal Func<string,Color> MemberColor;
    /// <summary>
    /// Harmony hooks are static, so they reach instance state through this field; the constructor
    /// overwrites it, and the most recently constructed instance receives every hook call.
    /// </summary>
    private static PartyQuests current;
    private readonly LoopbackSession network;
    private readonly Func<Component> player;
    private readonly Func<int> campaign;
    private readonly Action<string> log;
    private readonly Type questType,saveType,managerType;
    /// <summary>
    /// The game's Quest constructor that takes a save object first. Single() throws during
    /// construction unless exactly one three-parameter constructor of that shape exists. Receive
    /// uses it to turn a peer's serialized quest into a native shadow.
    /// </summary>
    private readonly ConstructorInfo restore;
    private readonly string installation,journal,identities,rewardJournal;
    /// <summary>
    /// Called with the reward and a completion callback; the callback marks the reward received
    /// (locally) or sends the acknowledgement (on a client).
    /// </summary>
    internal Action<QuestReward,Action> GrantItemReward;
    /// <summary>
    /// When set, reward deliveries and XP award sends are handed to this delegate to run later
    /// instead of immediately.
    /// </summary>
    internal Action<Action> MigrationFence;
    /// <summary>
    /// Quest token to reward-group hash. Every token in a group shares one group value, and
    /// itemRewards is keyed by that group, so a group yields at most one shared item reward.
    /// </summary>
    private readonly Dictionary<string,string> rewardGroups=new Dictionary<string,string>();
    private readonly Dictionary<string,QuestReward> itemRewards=new Dictionary<string,QuestReward>();
    /// <summary>
    /// Holds a quest's native ItemReward, keyed by token, while it is stripped from the quest
    /// during ClaimRewards; AfterClaim or the finalizer puts it back.
    /// </summary>
    private readonly Dictionary<string,object> suppressedRewards=new Dictionary<string,object>();
    /// <summary>
    /// Holds both reward-group hashes and credit keys that are waiting on MigrationFence, so the
    /// same delivery is not scheduled twice while one is pending.
    /// </summary>
    private readonly HashSet<string> fencedRewards=new HashSet<string>();
    /// <summary>
    /// Quest identity hash to epoch record, reloaded from the identities journal. An epoch marked
    /// inactive is replaced with a new GUID on the next Describe, so a quest with identical content
    /// accepted again gets a new token.
    /// </summary>
    private readonly Dictionary<string,QuestEpoch> epochs=new Dictionary<string,QuestEpoch>();
    /// <summary>
    /// Native quest object to identity hash, filled by Describe; Changed uses it to find which
    /// epoch to retire when a quest is cancelled or removed.
    /// </summary>
    private readonly Dictionary<object,string> instanceKeys=new Dictionary<object,string>();
    /// <summary>
    /// Credit keys whose XP has been applied but whose save receipt has not completed; Award
    /// returns early for these so a retry cannot apply the delta again.
    /// </summary>
    private readonly HashSet<string> pendingSaves=new HashSet<string>();
    /// <summary>
    /// Tokens seen reaching status 4 this session. RecordParticipation uses the set to still credit
    /// helpers after members have left the objective floor.
    /// </summary>
    private readonly HashSet<string> completedInSession=new HashSet<string>();
    private readonly PartyQuestRegistry registry=new PartyQuestRegistry();
    /// <summary>
    /// own maps tokens to this character's native quests and is rebuilt on every Refresh; shadows
    /// maps tokens to native quests restored from peers' rosters.
    /// </summary>
    private readonly Dictionary<string,object> own=new Dictionary<string,object>(), shadows=new Dictionary<string,object>();
    /// <summary>
    /// The last encoded QuestProgress sent per shadow token, so identical progress is not resent
    /// every tick.
    /// </summary>
    private readonly Dictionary<string,string> shadowProgress=new Dictionary<string,string>();
    /// <summary>
    /// Helper credits keyed "token:recipient", loaded from the credit journal with the last line
    /// for a key winning.
    /// </summary>
    private readonly Dictionary<string,QuestCredit> credits=new Dictionary<string,QuestCredit>();
    /// <summary>
    /// Network member id to the character owner string taken from that member's roster.
    /// </summary>
    private readonly Dictionary<string,string> peerOwners=new Dictionary<string,string>();
    /// <summary>
    /// Highest roster revision each member has acknowledged; Ready requires all of them to equal
    /// the current revision.
    /// </summary>
    private readonly Dictionary<string,long> acknowledgements=new Dictionary<string,long>();
    /// <summary>
    /// lastRoster is the encoded quest list last sent, used to skip unchanged rosters; lastMembers
    /// is the joined peer id list used to detect joins and leaves.
    /// </summary>
    private string owner,lastRoster,lastMembers;
    private long revision;
    private float nextTick,nextCredit;
    /// <summary>
    /// Reentrancy counters. preparation is nonzero while level generation runs, which enables
    /// Project. replaying makes the progress hooks ignore writes made by this code. shrineReplay
    /// lets a replayed remote shrine activation pass the shrine hooks. claiming defers Refresh in
    /// Changed during a claim.
    /// </summary>
    private int preparation,replaying,shrineReplay,claiming;
    private bool connected;
    internal Func<string,Component> PeerFollower;
    private PartyQuestJournal journalUi;
    /// <summary>
    /// Remembers accepted activation tickets so a duplicated or replayed activation message starts
    /// the defense only once.
    /// </summary>
    private readonly ActorReceipts shrineReceipts=new ActorReceipts();
    /// <summary>
    /// These four maps are keyed by Unity instance id and are only meaningful for objects in the
    /// current scene; ReleaseSceneActors and disconnect clear them together.
    /// </summary>
    private readonly Dictionary<int,object> shrineCoroutines=new Dictionary<int,object>();
    private readonly Dictionary<int,float> shrineSeconds=new Dictionary<int,float>();
    private readonly Dictionary<int,float> shrineResume=new Dictionary<int,float>();
    private readonly Dictionary<int,string> actorQuests=new Dictionary<int,string>();
    /// <summary>
    /// Both callbacks receive the floor's realm, depth and the objective hash computed by
    /// TickFloorRecovery.
    /// </summary>
    internal Action<int,int,string> RecoverFloor;
    internal Action<int,int,string> HealthyFloor;
    /// <summary>
    /// checkedFloor is the floor key last fully validated; pendingFloor is the key whose native
    /// validation ran and whose actor check is waiting for checkFloorAt.
    /// </summary>
    private string checkedFloor,pendingFloor;
    private bool validationFailed;
    private float checkFloorAt;
    private bool reconcilingItems;

    /// <summary>
    /// Reads or creates the installation id, replays the three journals into memory, then installs
    /// every hook. The journals are loaded before the patches so that the first hook call already
    /// sees persisted epochs, credits and reward groups. A journal line that fails to decode is
    /// skipped silently.
    /// </summary>
    internal PartyQuests(Harmony harmony,Assembly game,LoopbackSession network,Func<Component> player,
        Func<int> campaign,string directory,Action<string> log){
        current=this;
        this.network=network;this.player=player;this.campaign=campaign;this.log=log;
        questType=game.GetType("Tableflip.Quest",true);
        saveType=game.GetType("Tableflip.QuestSaveData",true);
        managerType=game.GetType("Tableflip.QuestManager",true);
        restore=questType.GetConstructors(BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance)
            .Single(c=>c.GetParameters().Length==3&&c.GetParameters()[0].ParameterType==saveType);
        var identity=Path.Combine(directory,"party-installation-id.txt");
        // The id is created once and reused on later runs, so owner strings built from it stay
        // stable across restarts.
        if(!File.Exists(identity))File.WriteAllText(identity,Guid.NewGuid().ToString("N"));
        installation=File.ReadAllText(identity).Trim();journal=Path.Combine(directory,"quest-credits.jsonl");
        identities=Path.Combine(directory,"quest-identities.jsonl");
        // Identity lines are appended whenever an epoch changes, so replaying them in order with
        // assignment leaves the newest record for each key.
        if(File.Exists(identities))foreach(var line in File.ReadLines(identities))try{
            var epoch=PayloadCodec.Decode<QuestEpoch>(PayloadCodec.Pack(line,1<<21));
            epochs[epoch.key]=epoch;}catch{}
        if(File.Exists(journal))foreach(var line in File.ReadLines(journal))try{
            var c=PayloadCodec.Decode<QuestCredit>(PayloadCodec.Pack(line,1<<21));
            if(c!=null&&c.key!=null)credits[c.key]=c;}catch{}
        rewardJournal=Path.Combine(directory,"quest-item-rewards.jsonl");
        if(File.Exists(rewardJournal))foreach(var line in File.ReadLines(rewardJournal))try{
            var r=PayloadCodec.Decode<QuestReward>(PayloadCodec.Pack(line,1<<21));
            // Reward records need a 64-character group, the length of a Hash result. Lines with
            // state "group" rebuild the token-to-group map; all other lines are reward records
            // keyed by group.
            if(r?.group?.Length!=64)continue;
            if(r.state=="group")rewardGroups[r.token]=r.group;else itemRewards[r.group]=r;}catch{}
        var level=game.GetType("Tableflip.LevelGenerator",true);
        // The finalizer runs even when the patched method throws, so preparation is always
        // decremented and Project cannot stay enabled after a failed generation.
        foreach(var name in new[]{"GenerateQuests","ValidateQuestsPostLoad"})
            harmony.Patch(AccessTools.Method(level,name),prefix:new HarmonyMethod(typeof(PartyQuests),"BeginPrepare"),
                finalizer:new HarmonyMethod(typeof(PartyQuests),"EndPrepare"));
        // The nested types whose names begin with "<HookupWardToQuest>" carry that routine's
        // steps. Bracketing each MoveNext the same way keeps projection active for every step,
        // even when the routine spans several frames.
        foreach(var nested in level.GetNestedTypes(BindingFlags.NonPublic).Where(t=>t.Name.StartsWith("<HookupWardToQuest>",StringComparison.Ordinal)))
            harmony.Patch(AccessTools.Method(nested,"MoveNext"),prefix:new HarmonyMethod(typeof(PartyQuests),"BeginPrepare"),
                finalizer:new HarmonyMethod(typeof(PartyQuests),"EndPrepare"));
        harmony.Patch(AccessTools.Method(game.GetType("Tableflip.Ward",true),"FollowAI"),
            prefix:new HarmonyMethod(typeof(PartyQuests),"FollowQuestOwner"));
        // The int overload filters by realm; the other single-parameter GetQuests overloads take a
        // predicate. Project handles both shapes.
        harmony.Patch(AccessTools.Method(managerType,"GetQuests",new[]{typeof(int)}),
            postfix:new HarmonyMethod(typeof(PartyQuests),"Project"));
        foreach(var method in managerType.GetMethods(BindingFlags.Public|BindingFlags.Instance)
            .Where(m=>m.Name=="GetQuests"&&m.GetParameters().Length==1&&m.GetParameters()[0].ParameterType!=typeof(int)))
            harmony.Patch(method,postfix:new HarmonyMethod(typeof(PartyQuests),"Project"));
        foreach(var name in new[]{"AcceptQuest","CancelQuest","RemoveQuest"})
            harmony.Patch(AccessTools.Method(managerType,name),postfix:new HarmonyMethod(typeof(PartyQuests),"Changed"));
        // Items already in the inventory are replayed into the local quests before the manager
        // claims rewards, so an objective met by an item picked up earlier can count as complete.
        harmony.Patch(AccessTools.Method(managerType,"ClaimRewards"),
            prefix:new HarmonyMethod(typeof(PartyQuests),"ReconcileLocalQuestItems"));
        foreach(var name in new[]{"UniqueMonsterKilled","TargetMonsterKilled","WardEscortKilled","ShrineDestroyed","ReachedTown",
            "OnItemEnteredPlayerControl","OnItemExitedPlayerControl","OnQuestItemPreEnchantment","OnItemEquippedInHeroStatue"})
            harmony.Patch(AccessTools.Method(managerType,name),postfix:new HarmonyMethod(typeof(PartyQuests),"ForwardEvent"));
        foreach(var name in new[]{"OnUniqueMonsterKilled","OnTargetMonsterKilled","OnWardInteracted","OnShrineDestroyed","OnShrineSurvived",
            "OnItemLooted","OnItemPreEnchantment","OnItemEquippedOnStatue","OnReachedTown","OnNewLevelDepth"})
            harmony.Patch(AccessTools.Method(questType,name),prefix:new HarmonyMethod(typeof(PartyQuests),"BeforeProgress"),
                postfix:new HarmonyMethod(typeof(PartyQuests),"AfterProgress"));
        foreach(var nested in game.GetType("Tableflip.Shrine",true).GetNestedTypes(BindingFlags.NonPublic).Where(t=>t.Name.StartsWith("<DoSurvive>",StringComparison.Ordinal)))
            harmony.Patch(AccessTools.Method(nested,"MoveNext"),prefix:new HarmonyMethod(typeof(PartyQuests),"BeforeShrineTimer"),
                postfix:new HarmonyMethod(typeof(PartyQuests),"AfterShrineTimer"));
        harmony.Patch(AccessTools.Method(game.GetType("Tableflip.ShrineInteractable",true),"Interact"),
            prefix:new HarmonyMethod(typeof(PartyQuests),"ShrineInteract"));
        // The CanInteract getter belongs to a shared interactable base type, so the postfix runs
        // for every such object and filters for the shrine interactable by type name.
        harmony.Patch(AccessTools.PropertyGetter(
                game.GetType("Cleverous.VaultInventory.InteractableSceneObject",true),"CanInteract"),
            postfix:new HarmonyMethod(typeof(PartyQuests),"ShrineCanInteract"));
        // Prefix, postfix and finalizer: the finalizer still restores a stripped item reward and
        // releases claiming when ClaimRewards throws.
        harmony.Patch(AccessTools.Method(questType,"ClaimRewards"),new HarmonyMethod(typeof(PartyQuests),"BeforeClaim"),
            new HarmonyMethod(typeof(PartyQuests),"AfterClaim"),null,new HarmonyMethod(typeof(PartyQuests),"RestoreClaimReward"));
        log("PARTY_QUEST_HOOKS installed separate owner registry, native floor validation and reward receipts");}

    private static object Read(object value,string name)=>NativeMember.Read(value,name);
    private static object Invoke(object value,string name,params object[] args)=>AccessTools.Method(value.GetType(),name).Invoke(value,args);
    private object Manager=>AccessTools.Property(managerType,"Instance").GetValue(null,null);
    /// <summary>
    /// Walks from the runtime type up through base types using DeclaredOnly, so private members
    /// declared on a base class are found. On each type a field is tried before a property. Throws
    /// MissingMemberException if no type in the chain declares the name.
    /// </summary>
    private static void Write(object value,string name,object data){
        const BindingFlags flags=BindingFlags.DeclaredOnly|BindingFlags.Instance|BindingFlags.Static|BindingFlags.Public|BindingFlags.NonPublic;
        for(var type=value.GetType();type!=null;type=type.BaseType){
            var field=type.GetField(name,flags);if(field!=null){field.SetValue(value,data);return;}
            var property=type.GetProperty(name,flags);if(property!=null){property.SetValue(value,data,null);return;}}
        throw new MissingMemberException(value.GetType().FullName,name);}
    /// <summary>
    /// Converts the integer into the Status property's own enum type, because reflection will not
    /// assign a plain int to an enum property.
    /// </summary>
    private static void StatusSet(object quest,int value){var property=AccessTools.Property(quest.GetType(),"Status");
        property.SetValue(quest,Enum.ToObject(property.PropertyType,value),null);}
    /// <summary>
    /// SHA-256 of the UTF-8 text rendered as lowercase hex: 32 bytes become 64 characters. This is
    /// why group and token checks throughout require Length == 64.
    /// </summary>
    private static string Hash(string text){using(var sha=SHA256.Create())
        return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-","").ToLowerInvariant();}

    /// <summary>
    /// Owner string is installation id, campaign number and save slot id joined by colons, for
    /// example "&lt;32 hex chars&gt;:3:12345". The same character in another campaign or on another
    /// installation gets a different owner.
    /// </summary>
    private string CharacterOwner(){
        var slot=AccessTools.Property(NativeTypes.Get("Tableflip.SaveData"),"CurrentSaveSlot").GetValue(null,null);
        return installation+":"+campaign()+":"+Convert.ToUInt32(Read(slot,"uniqueId"));}

    /// <summary>
    /// Merges the manager's three quest lists in order, dropping nulls and any quest already added,
    /// so a quest present in two lists appears once.
    /// </summary>
    private IEnumerable<object> Personal(){var result=new List<object>();
        foreach(var name in new[]{"GetAllQuests","GetAllRealmQuests","GetHiddenQuests"})
            if(Invoke(Manager,name) is System.Collections.IEnumerable values)foreach(var q in values)
                if(q!=null&&!result.Contains(q))result.Add(q);return result;}

    /// <summary>
    /// Builds a native save object by copying each pair (save field, quest member) through
    /// reflection. monsterInfo takes the questMonsters list, or the single unique monster only when
    /// that list is empty or absent.
    /// </summary>
    private object Save(object quest){
        var save=Activator.CreateInstance(saveType);
        foreach(var item in new[]{new[]{"questId","QuestId"},new[]{"questgiver","QuestGiverName"},new[]{"questLevel","QuestLevel"},
                new[]{"status","Status"},new[]{"targetCount","TargetCount"},new[]{"originalTargetCount","OriginalTargetCount"},
                new[]{"goldReward","GoldReward"},new[]{"xpReward","XPReward"},new[]{"fameReward","FameReward"},
                new[]{"hasPlayedCompleteSound","hasPlayedCompleteSound"},new[]{"questItem","questItem"},
                new[]{"wardInfo","questWard"},new[]{"heroType","heroItemType"}})Write(save,item[0],Read(quest,item[1]));
        var minion=Read(quest,"MinionData");Write(save,"minionMonsterId",Convert.ToString(Read(minion,"displayName")));
        var itemReward=Read(quest,"ItemReward");
        if(itemReward!=null)Write(save,"rewardItem",Invoke(itemReward,"GetItemSave"));
        var monsters=Read(quest,"questMonsters") as System.Collections.IList;var unique=Read(quest,"uniqueQuestMonster");
        var values=new List<object>();if(monsters!=null)foreach(var monster in monsters)values.Add(monster);
        if(values.Count==0&&unique!=null)values.Add(unique);var field=AccessTools.Field(saveType,"monsterInfo");
        var array=Array.CreateInstance(field.FieldType.GetElementType(),values.Count);
        for(int i=0;i<values.Count;i++)array.SetValue(values[i],i);field.SetValue(save,array);return save;}

    /// <summary>
    /// Derives three keys from a native quest. The identity text, including owner, realm, id,
    /// giver, level, counts, type, depth, monsters and ward, hashes to the epoch key. The token
    /// hashes that key with the current epoch GUID. The objective hash leaves out owner and giver,
    /// so two members holding the same objective produce the same objective value.
    /// </summary>
    private PartyQuest Describe(object quest){
        var save=Save(quest);
        var text=owner+":"+Read(quest,"RealmId")+":"+Read(quest,"QuestId")+":"+Read(quest,"QuestGiverName")+
            ":"+Read(quest,"QuestLevel")+":"+Read(quest,"OriginalTargetCount")+":"+Read(quest,"QuestType")+
            ":"+Read(quest,"TargetDepth");var monsters=Read(save,"monsterInfo") as System.Collections.IEnumerable;
        if(monsters!=null)foreach(var monster in monsters)text+="|"+Read(monster,"uniqueName")+":"+
            Read(monster,"monsterDataId")+":"+Read(monster,"targetDepth");
        text+="|"+Read(Read(quest,"questWard"),"uniqueName");string epochKey=Hash(text);instanceKeys[quest]=epochKey;
        // A new GUID is issued when no epoch exists or the stored one was retired by Changed; it
        // is journaled at once so the token survives a restart.
        if(!epochs.TryGetValue(epochKey,out var epoch)||!epoch.active){epoch=new QuestEpoch{key=epochKey,epoch=Guid.NewGuid().ToString("N"),active=true};
            StoreEpoch(epoch);}
        string objective=Read(quest,"QuestType")+":"+Read(quest,"RealmId")+":"+Read(quest,"TargetDepth")+":"+
            Read(quest,"OriginalTargetCount")+":"+Read(save,"heroType")+":"+Read(save,"minionMonsterId");
        if(monsters!=null)foreach(var monster in monsters)objective+="|monster:"+Read(monster,"monsterDataId")+":"+
            Read(monster,"targetRealm")+":"+Read(monster,"targetDepth")+":"+
            Read(Read(Read(monster,"targetItem"),"itemSaveData"),"baseName")+":"+
            (Convert.ToInt32(Read(quest,"QuestType"))==1?"":Convert.ToString(Read(monster,"uniqueName")));
        var ward=Read(save,"wardInfo");objective+="|ward:"+Read(ward,"monsterDataId")+":"+Read(ward,"targetRealm")+":"+
            Read(ward,"targetDepth")+":"+Convert.ToString(Read(ward,"uniqueName"));
        var item=Read(save,"questItem");
        objective+="|item:"+Read(Read(item,"itemSaveData"),"baseName")+":"+Read(item,"targetRealm")+":"+
            Read(item,"targetDepth")+":"+Read(Read(item,"itemSaveData"),"name");
        // Depth is clamped at 0. story is true only when realmQuestData is a live Unity object.
        // The full save JSON travels with the descriptor so a peer can restore the quest.
        return new PartyQuest{owner=owner,objective=Hash(objective),token=Hash(epochKey+":"+epoch.epoch),name=Convert.ToString(Read(quest,"QuestName")),realm=Convert.ToInt32(Read(quest,"RealmId")),
            depth=Math.Max(0,Convert.ToInt32(Read(quest,"TargetDepth"))),id=Convert.ToInt32(Read(quest,"QuestId")),type=Convert.ToInt32(Read(quest,"QuestType")),
            status=Convert.ToInt32(Read(quest,"Status")),count=Convert.ToInt32(Read(quest,"TargetCount")),xp=Convert.ToInt32(Read(quest,"XPReward")),
            story=Read(quest,"realmQuestData") is UnityEngine.Object o&&o,save=JsonUtility.ToJson(save)};}

    /// <summary>
    /// Packs credits, item rewards and the token-to-group map for transfer; groups use the same
    /// QuestReward shape with state "group" as the reward journal does.
    /// </summary>
    internal string ExportAuthority(){return PayloadCodec.Encode(new QuestAuthorityState{credits=credits.Values.ToArray(),
        rewards=itemRewards.Values.ToArray(),groups=rewardGroups.Select(p=>new QuestReward{token=p.Key,group=p.Value,state="group"}).ToArray()});}
    /// <summary>
    /// Rejects the payload when any list is null or longer than 10000 entries. A credit is imported
    /// only if its key equals "token:recipient" and its amount matches AssistXp(baseXp). An
    /// imported credit never overwrites this character's own credit that is "started" or
    /// "received", so an award already in progress or finished locally keeps its state.
    /// </summary>
    internal void ImportAuthority(string encoded){var state=PayloadCodec.Decode<QuestAuthorityState>(encoded);
        if(state.credits==null||state.rewards==null||state.groups==null||state.credits.Length>10000||state.rewards.Length>10000||state.groups.Length>10000)
            throw new IOException("Invalid migrated quest receipts");
        foreach(var credit in state.credits)if(credit.key==credit.token+":"+credit.recipient&&credit.amount==PartyQuestRegistry.AssistXp(credit.baseXp)&&
            (!credits.TryGetValue(credit.key,out var current)||(current.recipient!=owner||(current.state!="started"&&current.state!="received"))))Store(credit);
        // Only entries carrying 64-character hashes are merged; each is also appended to the local
        // reward journal so it persists here.
        foreach(var reward in state.rewards)if(reward.group?.Length==64){itemRewards[reward.group]=reward;StoreReward(reward);}
        foreach(var group in state.groups)if(group.token?.Length==64&&group.group?.Length==64){rewardGroups[group.token]=group.group;
            StoreReward(new QuestReward{group=group.group,token=group.token,state="group"});}
        log("HOST_MIGRATION_QUEST_RECEIPTS_IMPORTED credits="+state.credits.Length);}
    /// <summary>
    /// Runs only while connected, with a player present and the manager loaded. Items are
    /// reconciled first so the statuses read below reflect the current inventory.
    /// </summary>
    internal void Refresh(){if(!network.IsConnected||!player()||!Convert.ToBoolean(Read(Manager,"HasLoaded")))return;
        ReconcileOwnedQuestItems();
        owner=CharacterOwner();var values=new List<PartyQuest>();own.Clear();
        foreach(var quest in Personal()){int status=Convert.ToInt32(Read(quest,"Status"));
            // Only statuses 1 through 4 are published; quests outside that range drop out of own
            // and out of the roster.
            if(status<1||status>4)continue;
            var descriptor=Describe(quest);
            var previous=registry.All.FirstOrDefault(q=>q.owner==owner&&q.token==descriptor.token);
            // Participation is recorded only when a quest that was below status 3 in the last
            // roster has changed count or status, so unchanged quests do not re-record helpers
            // every half second.
            if(previous!=null&&previous.status<3&&(previous.count!=descriptor.count||previous.status!=descriptor.status)){RecordParticipation(descriptor);
                if(descriptor.status==4)completedInSession.Add(descriptor.token);}
            values.Add(descriptor);own[descriptor.token]=quest;}
        // The roster is sent only when the encoded quest list differs from the last one sent;
        // revision advances only on a send. Tick clears lastRoster when membership changes, which
        // forces a resend with a new revision.
        string next=PayloadCodec.Encode(values.ToArray());if(next==lastRoster)return;
        var roster=new QuestRoster{owner=owner,campaign=campaign(),revision=++revision,quests=values.ToArray()};
        registry.Replace(roster);RegisterRewardGroups();lastRoster=next;Send("quest-roster",roster);
        log("PARTY_QUEST_ROSTER owner="+owner+" entries="+values.Count+" revision="+revision);}

    private void StoreReward(QuestReward reward){File.AppendAllText(rewardJournal,
        PayloadCodec.Unpack(PayloadCodec.Encode(reward),1<<21)+Environment.NewLine);}

    /// <summary>
    /// For each active quest (status below 3), all active quests with the same objective form a
    /// set; sets of fewer than two are skipped. An existing group on any member is reused;
    /// otherwise the group is the hash of the sorted tokens, so tokens "b" and "a" give Hash("a:b")
    /// on every machine. The canonical member is the lowest owner, then the lowest token, in
    /// ordinal order.
    /// </summary>
    private void RegisterRewardGroups(){var active=registry.All.Where(q=>q.status<3).ToArray();
        foreach(var quest in active){
            var eligible=active.Where(q=>PartyQuestRegistry.SameObjective(quest,q)).ToArray();
            if(eligible.Length<2)continue;
            string group=eligible.Select(q=>rewardGroups.TryGetValue(q.token,out var current)?current:null)
                .FirstOrDefault(g=>g!=null)??Hash(string.Join(":",eligible.Select(q=>q.token).OrderBy(t=>t,StringComparer.Ordinal)));
            var canonical=eligible.OrderBy(q=>q.owner,StringComparer.Ordinal).ThenBy(q=>q.token,StringComparer.Ordinal).First();
            var source=canonical.owner==owner?own.TryGetValue(canonical.token,out var local)?local:null
                :shadows.TryGetValue(canonical.token,out var offered)?offered:null;
            if(source!=null)foreach(var member in eligible){
                var copy=member.owner==owner?own.TryGetValue(member.token,out var mine)?mine:null
                    :shadows.TryGetValue(member.token,out var shadow)?shadow:null;
                // Each other copy's quest item and unique-monster target item get the canonical
                // quest's item save data, so one physical item matches every member's objective.
                if(copy!=null&&copy!=source){CanonicalItem(Read(source,"questItem"),Read(copy,"questItem"));
                    CanonicalItem(Read(Read(source,"uniqueQuestMonster"),"targetItem"),
                        Read(Read(copy,"uniqueQuestMonster"),"targetItem"));}}
            // Group assignment is written only for tokens without one, so an existing assignment
            // is never changed by later rosters.
            foreach(var member in eligible)if(!rewardGroups.ContainsKey(member.token)){rewardGroups[member.token]=group;
                StoreReward(new QuestReward{group=group,token=member.token,state="group"});}}}
    /// <summary>
    /// The JSON round trip gives the target its own copy of the item data rather than a reference
    /// to the source's object.
    /// </summary>
    private static void CanonicalItem(object source,object target){var reference=Read(source,"itemSaveData");if(reference==null||target==null)return;
        Write(target,"itemSaveData",JsonUtility.FromJson(JsonUtility.ToJson(reference),reference.GetType()));}
    /// <summary>
    /// With a fence, the first call records the group and schedules delivery; calls made while it
    /// is pending return without doing anything, and the group is released once delivery runs.
    /// Without a fence, delivery happens immediately.
    /// </summary>
    private void DeliverItemReward(QuestReward reward){
        if(MigrationFence!=null&&!fencedRewards.Contains(reward.group)){fencedRewards.Add(reward.group);
            MigrationFence(()=>{DeliverItemRewardNow(reward);fencedRewards.Remove(reward.group);});return;}
        if(fencedRewards.Contains(reward.group))return;
        DeliverItemRewardNow(reward);}
    /// <summary>
    /// A local recipient is granted directly and marked received through the callback. A remote
    /// recipient with a known member id is sent the reward. If neither applies, the state stays
    /// "queued" and the host's Tick tries again every two seconds.
    /// </summary>
    private void DeliverItemRewardNow(QuestReward reward){if(reward.recipient==owner)GrantItemReward?.Invoke(reward,()=>{reward.state="received";StoreReward(reward);});
        else if(MemberForOwner(reward.recipient)!=null)Send("quest-item-reward",reward);}

    /// <summary>
    /// The recipient is derived from the payload type: activations go to the floor authority,
    /// progress to the quest owner's member, item rewards and awards to the recipient's member,
    /// acks to the peer whose message is being handled. All other kinds leave the recipient empty.
    /// </summary>
    private void Send<T>(string kind,T value){
        string recipient="";if(value is QuestActivation activation)recipient=network.Authority("Scene_Dungeon",campaign(),activation.realm,activation.depth);
        else if(value is QuestProgress progress)recipient=MemberForOwner(progress.owner);
        else if(value is QuestReward reward&&kind=="quest-item-reward")recipient=MemberForOwner(reward.recipient);
        else if(value is QuestCredit credit&&kind=="quest-award")recipient=MemberForOwner(credit.recipient);
        else if(kind=="quest-ack")recipient=network.ContextPeer;
        network.SendTo(recipient,new WireMessage(kind,PayloadCodec.Encode(value)));}
    /// <summary>
    /// Owner string of the member whose message is currently being handled, or null when that
    /// member has not sent a roster.
    /// </summary>
    private string peerOwner=>network.ContextPeer!=null&&peerOwners.TryGetValue(network.ContextPeer,out var id)?id:null;
    /// <summary>
    /// Reverse lookup from owner to member id; yields null when no member maps to that owner.
    /// Receive rejects a roster whose owner is already claimed by another member, so at most one
    /// member holds each owner.
    /// </summary>
    private string MemberForOwner(string questOwner)=>peerOwners.FirstOrDefault(p=>p.Value==questOwner).Key;
    private bool KnownOwner(string value)=>value==owner||peerOwners.Values.Contains(value);
    private void StoreEpoch(QuestEpoch epoch){epochs[epoch.key]=epoch;File.AppendAllText(identities,
        PayloadCodec.Unpack(PayloadCodec.Encode(epoch),1<<21)+Environment.NewLine);}

    /// <summary>
    /// For cancel and remove, the quest's epoch is marked inactive and journaled, so recreating
    /// identical content later yields a new token. While a claim is in progress Refresh is skipped,
    /// because AfterClaim refreshes once the claim settles.
    /// </summary>
    private static void Changed(MethodBase __originalMethod,object[] __args){try{var self=current;if(self==null||!self.network.IsConnected)return;
        if(__originalMethod.Name!="AcceptQuest"&&__args.Length>0&&self.instanceKeys.TryGetValue(__args[0],out string key)&&self.epochs.TryGetValue(key,out var epoch))
        {epoch.active=false;self.StoreEpoch(epoch);}if(self.claiming==0)self.Refresh();}
        catch(Exception e){current?.log("QUEST_REGISTRY_FAILED "+e.GetBaseException()?.ToString());}}
    /// <summary>
    /// __state records whether this call incremented preparation, so EndPrepare only decrements a
    /// matching increment; Math.Max keeps the counter from going negative.
    /// </summary>
    private static void BeginPrepare(ref bool __state){__state=current!=null&&current.network.IsConnected;if(!__state)return;
        current.Refresh();current.preparation++;}
    private static void EndPrepare(bool __state){if(__state)current.preparation=Math.Max(0,current.preparation-1);}

    /// <summary>
    /// Only while level generation runs. Other owners' active shadow quests in the realm are added
    /// to the list the game asked for. The int overload also requires the generator's current
    /// depth, while the predicate overload filters with the game's own predicate. The result is
    /// then narrowed so only one copy of each shared objective spawns.
    /// </summary>
    private static void Project(object[] __args,ref object __result){
        var self=current;if(self==null||self.preparation==0||!(__result is System.Collections.IList original))return;
        var predicate=__args[0] as Delegate;
        // The int overload carries the realm itself; the predicate overload has no realm argument,
        // so it is read from the current level generator.
        int realm=predicate==null?Convert.ToInt32(__args[0]):Convert.ToInt32(Read(
            AccessTools.Field(NativeTypes.Get("Tableflip.LevelGenerator"),"currentInstance").GetValue(null),"levelRealm"));
        // The result is created as the original's runtime list type, so the game receives the list
        // type it expects.
        var result=(System.Collections.IList)Activator.CreateInstance(original.GetType());
        foreach(var quest in original)result.Add(quest);
        var generator=AccessTools.Field(NativeTypes.Get("Tableflip.LevelGenerator"),"currentInstance").GetValue(null);
        int depth=Convert.ToInt32(Read(generator,"levelDepth"));
        foreach(var party in self.registry.All.Where(q=>q.owner!=self.owner&&q.realm==realm&&q.status<3&&
                (predicate!=null||q.depth==depth))){
            if(!self.shadows.TryGetValue(party.token,out var quest)||result.Contains(quest))continue;
            if(predicate!=null&&!Convert.ToBoolean(predicate.DynamicInvoke(quest)))continue;
            result.Add(quest);}
        var kept=new List<object>();
        foreach(var quest in result){
            // Predicate queries, quests without a descriptor and quests with an empty objective
            // are kept as they are; only int-overload results are deduplicated.
            var descriptor=self.Descriptor(quest);if(predicate!=null||descriptor==null||string.IsNullOrEmpty(descriptor.objective)){kept.Add(quest);continue;}
            var canonical=self.registry.All.Where(q=>q.status<3&&PartyQuestRegistry.SameObjective(descriptor,q))
                .OrderBy(q=>q.owner,StringComparer.Ordinal).ThenBy(q=>q.token,StringComparer.Ordinal).FirstOrDefault();
            // Of two members with the same objective, the one with the lower owner string keeps
            // their quest in the floor list and the other copy is dropped, so the objective's
            // targets spawn once.
            if(canonical==null||canonical.token==descriptor.token)kept.Add(quest);}
        result.Clear();
        foreach(var quest in kept)result.Add(quest);
        __result=result;
        self.log("PARTY_FLOOR_QUESTS realm="+realm+" depth="+depth+" objectives="+result.Count);}

    /// <summary>
    /// Looks up the token by reference, in own first and then in shadows, and returns the registry
    /// descriptor for it; null for quests this code does not track.
    /// </summary>
    private PartyQuest Descriptor(object quest){string key=own.FirstOrDefault(p=>p.Value==quest).Key??shadows.FirstOrDefault(p=>p.Value==quest).Key;
        return key==null?null:registry.All.FirstOrDefault(q=>q.token==key);}

    /// <summary>
    /// Copies a native quest's progress onto every other active quest with the same objective. Each
    /// copy takes the smaller of the two counts and the source's status. replaying is raised so
    /// these writes do not trigger the progress hooks again. Copies owned by others are reported to
    /// their owners. Inventory objectives are skipped because each member must hold the item.
    /// </summary>
    private void MirrorObjective(PartyQuest source,object native){
        if(InventoryObjective(source.type))return;
        int count=Math.Max(0,Convert.ToInt32(Read(native,"TargetCount")));int status=Convert.ToInt32(Read(native,"Status"));
        foreach(var target in registry.All.Where(q=>q.token!=source.token&&q.status<3&&PartyQuestRegistry.SameObjective(source,q)).ToArray()){
            if(!(target.owner==owner?own.TryGetValue(target.token,out var quest):shadows.TryGetValue(target.token,out quest)))continue;
            replaying++;try{Write(quest,"TargetCount",Math.Min(count,Convert.ToInt32(Read(quest,"TargetCount"))));StatusSet(quest,status);}finally{replaying--;}
            RecordParticipation(target);if(status==4)completedInSession.Add(target.token);
            if(target.owner!=owner)SendProgress(target,quest);}}

    /// <summary>
    /// The shrine is read from the iterator's "&lt;&gt;4__this" field. On a member that is not the
    /// floor authority but shares the floor with a peer, MoveNext is skipped and reports false,
    /// ending the local timer. Otherwise this coroutine instance is registered as the shrine's
    /// active timer.
    /// </summary>
    private static bool BeforeShrineTimer(object __instance,ref bool __result){var self=current;var actor=Read(__instance,"<>4__this") as Component;
        if(self==null||!self.network.IsConnected||!actor)return true;var descriptor=self.Descriptor(Read(actor,"ConnectedQuest"));
        if(descriptor==null)return true;
        // The timer is descriptor-owned and deterministic per floor authority.
        if(!self.FloorAuthority(descriptor.realm,descriptor.depth)&&self.Together(descriptor.realm,descriptor.depth))
        {self.shrineCoroutines.Remove(actor.GetInstanceID());__result=false;return false;}
        self.shrineCoroutines[actor.GetInstanceID()]=__instance;return true;}
    /// <summary>
    /// Acts only for the registered coroutine instance. When MoveNext returns false the timer is
    /// cleared and 0 seconds recorded. A pending resume value is written into the aliveTime local
    /// before it is read, and the remaining seconds are then stored for ShrineRemaining.
    /// </summary>
    private static void AfterShrineTimer(object __instance,bool __result){var self=current;var actor=Read(__instance,"<>4__this") as Component;
        if(self==null||!actor||!self.shrineCoroutines.TryGetValue(actor.GetInstanceID(),out var active)||active!=__instance)return;
        if(!__result){self.shrineCoroutines.Remove(actor.GetInstanceID());self.shrineSeconds[actor.GetInstanceID()]=0;return;}
        if(self.shrineResume.TryGetValue(actor.GetInstanceID(),out float seconds)){
            Write(__instance,"<aliveTime>5__2",TimeSpan.FromSeconds(seconds));self.shrineResume.Remove(actor.GetInstanceID());}
        var time=Read(__instance,"<aliveTime>5__2");if(time is TimeSpan span)self.shrineSeconds[actor.GetInstanceID()]=
            (float)Math.Max(0,span.TotalSeconds);}
    /// <summary>
    /// Unity instance ids only identify objects in the loaded scene, so every map keyed by them is
    /// emptied together.
    /// </summary>
    internal static void ReleaseSceneActors(){var self=current;if(self==null)return;self.actorQuests.Clear();
        self.shrineCoroutines.Clear();self.shrineSeconds.Clear();self.shrineResume.Clear();}
    /// <summary>
    /// Returns -1 when no time is known, which callers can tell apart from a timer at 0.
    /// </summary>
    internal static float ShrineRemaining(Component actor){var self=current;return self!=null&&actor&&
        self.shrineSeconds.TryGetValue(actor.GetInstanceID(),out float seconds)?seconds:-1;}
    /// <summary>
    /// Accepts only Shrine actors and non-negative seconds. The timer display is visible only in AI
    /// state 21, and the text is formatted mm:ss, so 75.4 seconds shows "01:15". On the floor
    /// authority, a running state with time left restarts the native wave.
    /// </summary>
    internal static void ApplyShrineTimer(Component actor,float seconds,int state){var self=current;
        if(self==null||!actor||actor.GetType().FullName!="Tableflip.Shrine"||seconds<0)return;
        self.shrineSeconds[actor.GetInstanceID()]=seconds;
        if(Read(actor,"timerParent") is GameObject timer&&timer)timer.SetActive(state==21);
        var display=Read(actor,"timerText");if(display!=null)
            Write(display,"text",TimeSpan.FromSeconds(seconds).ToString(@"mm\:ss"));
        if(self.LocalAuthority&&state==21&&seconds>0)self.ResumeShrine(actor,seconds);}
    /// <summary>
    /// Returns if a timer coroutine is already registered for this shrine. Otherwise the saved
    /// seconds are stored, and the AI state is set to 0 and then 21 through SetAIState, which makes
    /// the game start its own timer coroutine. AfterShrineTimer injects the stored time on that
    /// coroutine's first step.
    /// </summary>
    private void ResumeShrine(Component actor,float seconds){
        if(shrineCoroutines.ContainsKey(actor.GetInstanceID()))return;
        // Live updates and joins reconstruct the same native wave after its saved deadline.
        shrineResume[actor.GetInstanceID()]=seconds;
        var state=AccessTools.Field(actor.GetType(),"eAIState");state.SetValue(actor,Enum.ToObject(state.FieldType,0));
        var set=AccessTools.Method(actor.GetType(),"SetAIState");set.Invoke(actor,new[]{Enum.ToObject(set.GetParameters()[0].ParameterType,21)});
        log("DEFEND_TIMER_RESUMED remaining="+seconds);}
    /// <summary>
    /// Restarts a shrine left in state 21 with time remaining, but only on the floor authority,
    /// when no floor entry is pending and the shrine belongs to a tracked quest.
    /// </summary>
    internal static void ResumeSoloShrine(Component actor){var self=current;if(self==null||!self.network.IsConnected||!self.LocalAuthority||
        Plugin.FloorEntryPending||!actor||actor.GetType().FullName!="Tableflip.Shrine"||Convert.ToInt32(Read(actor,"eAIState"))!=21)return;
        var descriptor=self.Descriptor(Read(actor,"ConnectedQuest"));if(descriptor==null||!self.FloorAuthority(descriptor.realm,descriptor.depth))return;
        float seconds=ShrineRemaining(actor);if(seconds>0)self.ResumeShrine(actor,seconds);}
    /// <summary>
    /// Tags an outgoing actor definition with its quest's owner and token, checking both spellings
    /// of the quest member, and remembers the token for this actor.
    /// </summary>
    internal static void StampQuestActor(Component actor,ActorDefinition definition){var self=current;if(self==null||!actor)return;
        object quest=Read(actor,"ConnectedQuest")??Read(actor,"connectedQuest");var descriptor=self.Descriptor(quest);
        if(descriptor==null)return;definition.questOwner=descriptor.owner;definition.questToken=descriptor.token;
        self.actorQuests[actor.GetInstanceID()]=descriptor.token;}
    /// <summary>
    /// Reattaches a received actor to the matching local or shadow quest; the descriptor must match
    /// both token and owner. Kind 2 calls ConnectToQuest and kind 1 calls SetQuest.
    /// </summary>
    internal static void BindQuestActor(Component actor,ActorDefinition definition){var self=current;
        if(self==null||!actor||definition.questToken==null)return;
        var descriptor=self.registry.All.FirstOrDefault(q=>q.token==definition.questToken&&q.owner==definition.questOwner);if(descriptor==null)return;
        var quest=descriptor.owner==self.owner?self.own.TryGetValue(descriptor.token,out var local)?local:null
            :self.shadows.TryGetValue(descriptor.token,out var shadow)?shadow:null;if(quest==null)return;
        self.actorQuests[actor.GetInstanceID()]=descriptor.token;
        if(definition.kind==2)Invoke(actor,"ConnectToQuest",quest);else if(definition.kind==1)Invoke(actor,"SetQuest",quest);}
    /// <summary>
    /// Finds the shrine from the interactable's "shrine" member or a Shrine component on the same
    /// object. A token bound by StampQuestActor or BindQuestActor takes precedence over the
    /// shrine's ConnectedQuest.
    /// </summary>
    private PartyQuest ShrineQuest(object interactable){Component actor=Read(interactable,"shrine") as Component;
        if(!actor)actor=(interactable as Component)?.GetComponent(NativeTypes.Get("Tableflip.Shrine"));
        if(!actor)return null;if(actorQuests.TryGetValue(actor.GetInstanceID(),out string token))
            return registry.All.FirstOrDefault(q=>q.token==token);
        return Descriptor(Read(actor,"ConnectedQuest"));}
    /// <summary>
    /// Makes a type-10 shrine non-interactable when its quest is not in the registry or belongs to
    /// another owner; replayed activations (shrineReplay) are not filtered.
    /// </summary>
    private static void ShrineCanInteract(object __instance,ref bool __result){var self=current;
        if(!__result||self==null||!self.network.IsConnected||self.shrineReplay>0||__instance.GetType().FullName!="Tableflip.ShrineInteractable")return;
        var descriptor=self.ShrineQuest(__instance);object quest=Read(Read(__instance,"shrine"),"ConnectedQuest");
        if((descriptor==null&&Convert.ToInt32(Read(quest,"QuestType"))==10)||
            (descriptor!=null&&descriptor.type==10&&descriptor.owner!=self.owner))__result=false;}
    /// <summary>
    /// An unknown type-10 shrine is refused, and other quest types run natively. A type-10 shrine
    /// can only be started by its owner standing on its floor. The floor authority, or an owner
    /// alone on the floor, runs it locally. Otherwise a one-time ticket is sent to the authority,
    /// which replays Interact, and the local interactable is disabled.
    /// </summary>
    private static bool ShrineInteract(object __instance){
        var self=current;if(self==null||!self.network.IsConnected||self.shrineReplay>0)return true;
        var descriptor=self.ShrineQuest(__instance);if(descriptor==null)
        {object q=Read(Read(__instance,"shrine"),"ConnectedQuest");if(Convert.ToInt32(q==null?null:Read(q,"QuestType"))==10)return false;}
        if(descriptor==null||descriptor.type!=10)return true;
        if(descriptor.owner!=self.owner||!self.LocalAt(descriptor.realm,descriptor.depth)){self.log("DEFEND_ACTIVATION_DENIED owner-only");return false;}
        if(self.FloorAuthority(descriptor.realm,descriptor.depth)||!self.Together(descriptor.realm,descriptor.depth))return true;
        self.Send("quest-shrine-activate",new QuestActivation{owner=self.owner,token=descriptor.token,ticket=Guid.NewGuid().ToString("N"),
            realm=descriptor.realm,depth=descriptor.depth});
        Write(__instance,"CanInteract",false);return false;}

    /// <summary>
    /// Only wards attached to shadow quests are redirected. They follow the owning member's
    /// follower, and stop pathing when that member has no follower here; returning false skips the
    /// native follow step.
    /// </summary>
    private static bool FollowQuestOwner(object __instance){var self=current;if(self==null||!self.network.IsConnected)return true;
        var quest=Read(__instance,"connectedQuest");if(!self.shadows.Values.Any(q=>q==quest))return true;
        var descriptor=self.Descriptor(quest);var peer=self.PeerFollower?.Invoke(self.MemberForOwner(descriptor?.owner));
        if(!peer){Invoke(__instance,"StopPathing");return false;}
        if(Read(__instance,"masterCharacter")!=(object)peer)Invoke(__instance,"SetMasterCharacter",peer);return true;}

    /// <summary>
    /// active defaults to false, so AfterProgress ignores every call whose prefix returned before
    /// taking a snapshot.
    /// </summary>
    private struct ProgressBefore{internal bool active;internal int count,status;}
    /// <summary>
    /// For an active shared objective, only the canonical copy (lowest owner, then token) may
    /// progress; returning false skips the native method on every other copy, and MirrorObjective
    /// brings them up to date instead. Looting on the caller's own quest always proceeds, because
    /// item objectives are per owner.
    /// </summary>
    private static bool BeforeProgress(object __instance,MethodBase __originalMethod,ref ProgressBefore __state){
        var self=current;if(self==null||!self.network.IsConnected||self.replaying>0)return true;
        var descriptor=self.Descriptor(__instance);
        bool personal=__originalMethod.Name=="OnItemLooted"&&self.Personal().Any(q=>q==__instance);
        if(!personal&&descriptor!=null&&descriptor.status<3){
            var canonical=self.registry.All.Where(q=>q.status<3&&PartyQuestRegistry.SameObjective(descriptor,q))
                .OrderBy(q=>q.owner,StringComparer.Ordinal).ThenBy(q=>q.token,StringComparer.Ordinal).FirstOrDefault();
            if(canonical!=null&&canonical.token!=descriptor.token)return false;
        }
        __state=new ProgressBefore{active=true,count=Convert.ToInt32(Read(__instance,"TargetCount")),status=Convert.ToInt32(Read(__instance,"Status"))};
        return true;}
    internal static void ReconcileLocalQuestItems(){current?.ReconcileOwnedQuestItems();}
    /// <summary>
    /// The reconcilingItems flag stops nested calls. Every inventory item is replayed through
    /// OnItemLooted on each personal inventory-objective quest at status 1 or 2. replaying is
    /// raised so the progress hooks ignore these calls. Failures are logged rather than thrown,
    /// because this also runs from the claim prefix.
    /// </summary>
    private void ReconcileOwnedQuestItems(){if(reconcilingItems||!network.IsConnected||!player()||!Convert.ToBoolean(Read(Manager,"HasLoaded")))return;
        if(!(Read(player(),"inventory") is System.Collections.IEnumerable bag))return;
        var items=new List<object>();foreach(var item in bag)if(item!=null)items.Add(item);if(items.Count==0)return;
        reconcilingItems=true;replaying++;try{
        foreach(var quest in Personal()){int before=Convert.ToInt32(Read(quest,"Status"));
            if(before!=1&&before!=2)continue;
            if(!InventoryObjective(Convert.ToInt32(Read(quest,"QuestType"))))continue;
            foreach(var owned in items)Invoke(quest,"OnItemLooted",owned);
            if(Convert.ToInt32(Read(quest,"Status"))!=before)
                log("QUEST_LOCAL_ITEM_RECONCILED quest="+Read(quest,"QuestId")+" status="+Read(quest,"Status"));}}
        catch(Exception e){log("QUEST_LOCAL_ITEM_RECONCILE_FAILED "+e.GetBaseException()?.ToString());}
        finally{replaying--;reconcilingItems=false;}}
    /// <summary>
    /// Acts only when count or status actually changed. A shadow quest reports to its owner through
    /// SendProgress. The caller's own quest is described afresh and published through Refresh. In
    /// both cases completion, participation and mirroring are recorded first.
    /// </summary>
    private static void AfterProgress(object __instance,ProgressBefore __state){var self=current;
        if(!__state.active||self==null||self.replaying>0)return;
        if(__state.count==Convert.ToInt32(Read(__instance,"TargetCount"))&&__state.status==Convert.ToInt32(Read(__instance,"Status")))return;
        try{var token=self.shadows.FirstOrDefault(pair=>pair.Value==__instance).Key;
            if(token==null&&!self.Personal().Any(q=>q==__instance))return;
            var descriptor=token==null?self.Describe(__instance):self.registry.All.FirstOrDefault(q=>q.token==token);if(descriptor==null)return;
            if(Convert.ToInt32(Read(__instance,"Status"))==4)self.completedInSession.Add(descriptor.token);
            self.RecordParticipation(descriptor);self.MirrorObjective(descriptor,__instance);
            if(token!=null)self.SendProgress(descriptor,__instance);else self.Refresh();}
        catch(Exception e){self.log("QUEST_PROGRESS_FAILED "+e.GetBaseException()?.ToString());}}

    /// <summary>
    /// Replays a manager event onto every shadow quest in the player's current dungeon realm whose
    /// status is at most 4. Item events are excluded here. Each invocation is wrapped on its own,
    /// so one failing shadow does not stop the rest.
    /// </summary>
    private static void ForwardEvent(MethodBase __originalMethod,object[] __args){
        var self=current;if(self==null||!self.network.IsConnected||self.replaying>0||
            !events.TryGetValue(__originalMethod.Name,out string name))return;
        if(name=="OnItemLooted"||name=="OnItemLost"||name=="OnItemPreEnchantment"||name=="OnItemEquippedOnStatue")return;
        // Call each native shadow's own entrypoint so subclass progress cannot skip steps
        int realm=Convert.ToInt32(Read(AccessTools.Property(NativeTypes.Get("Tableflip.PlayerStatus"),"Instance").GetValue(null,null),"DungeonRealm"));
        foreach(var quest in self.shadows.Values.ToArray()){if(Convert.ToInt32(Read(quest,"RealmId"))!=realm||Convert.ToInt32(Read(quest,"Status"))>4)continue;
            try{Invoke(quest,name,__args);}catch(Exception e){self.log("QUEST_SHADOW_EVENT_FAILED "+name+" "+e.GetBaseException()?.ToString());}}
    }

    /// <summary>
    /// Skips inventory objectives and progress equal to the registered roster entry, then
    /// suppresses a payload identical to the last one sent for the token. The count is clamped at 0
    /// before sending.
    /// </summary>
    private void SendProgress(PartyQuest descriptor,object quest){
        if(InventoryObjective(descriptor.type))return;
        var progress=new QuestProgress{owner=descriptor.owner,token=descriptor.token,realm=descriptor.realm,depth=descriptor.depth,
            count=Math.Max(0,Convert.ToInt32(Read(quest,"TargetCount"))),status=Convert.ToInt32(Read(quest,"Status"))};
        if(progress.status==descriptor.status&&progress.count==descriptor.count)return;
        var encoded=PayloadCodec.Encode(progress);
        if(shadowProgress.TryGetValue(descriptor.token,out var previous)&&previous==encoded)return;
        shadowProgress[descriptor.token]=encoded;Send("quest-progress",progress);
        log("QUEST_PROGRESS_SENT token="+descriptor.token+" count="+progress.count+" status="+progress.status);}

    /// <summary>
    /// True only in Scene_Dungeon when the live level generator's realm and depth both match.
    /// </summary>
    private bool LocalAt(int realm,int depth){var level=AccessTools.Field(NativeTypes.Get("Tableflip.LevelGenerator"),"currentInstance").GetValue(null) as Component;
        return level&&SceneManager.GetActiveScene().name=="Scene_Dungeon"&&Convert.ToInt32(Read(level,"levelRealm"))==realm&&
            Convert.ToInt32(Read(level,"levelDepth"))==depth;}
    private bool PeerAt(int realm,int depth){var frame=network.RemoteFrame;return frame.Ready&&frame.Scene=="Scene_Dungeon"&&frame.Realm==realm&&frame.Depth==depth;}
    /// <summary>
    /// Requires the local player on the floor and at least one peer whose frame reports the same
    /// floor.
    /// </summary>
    private bool Together(int realm,int depth)=>LocalAt(realm,depth)&&network.PeerIds.Any(id=>MemberAt(id,realm,depth));
    /// <summary>
    /// A client only records itself as a helper on another owner's quest it is standing on, and
    /// reports that to the host. The host skips owners with no member. The owner (or the host for
    /// its own quest) must be on the floor unless the quest completed this session. The host
    /// records itself when helping, then every other member present on that floor.
    /// </summary>
    private void RecordParticipation(PartyQuest quest){
        if(!network.IsHosting){if(quest.owner==owner||!LocalAt(quest.realm,quest.depth))return;RecordHelper(quest,owner);return;}
        if(quest.owner!=owner&&MemberForOwner(quest.owner)==null)return;
        if(quest.owner!=owner&&!MemberAt(MemberForOwner(quest.owner),quest.realm,quest.depth)&&!completedInSession.Contains(quest.token))return;
        if(quest.owner==owner&&!LocalAt(quest.realm,quest.depth)&&!completedInSession.Contains(quest.token))return;
        if(quest.owner!=owner&&LocalAt(quest.realm,quest.depth))RecordHelper(quest,owner);
        foreach(var peer in peerOwners)if(peer.Value!=quest.owner&&MemberAt(peer.Key,quest.realm,quest.depth))RecordHelper(quest,peer.Value);}
    private bool MemberAt(string member,int realm,int depth){var frame=network.Frame(member);
        return frame.Ready&&frame.Scene=="Scene_Dungeon"&&frame.Realm==realm&&frame.Depth==depth;}
    /// <summary>
    /// The key "token:recipient" means the first eligibility for a helper wins and later calls
    /// return without storing or sending. The amount is always AssistXp of the quest's XP at that
    /// moment.
    /// </summary>
    private void RecordHelper(PartyQuest quest,string recipient){
        var credit=new QuestCredit{owner=quest.owner,recipient=recipient,token=quest.token,key=quest.token+":"+recipient,state="eligible",
            baseXp=quest.xp,amount=PartyQuestRegistry.AssistXp(quest.xp)};
        if(credits.ContainsKey(credit.key))return;
        Store(credit);if(!network.IsHosting)Send("quest-eligible",credit);
        log("QUEST_ASSIST_ELIGIBLE token="+quest.token+" helper="+recipient);}
    /// <summary>
    /// Appends the whole credit; on reload the last line for a key replaces earlier ones, so each
    /// state change is persisted by appending.
    /// </summary>
    private void Store(QuestCredit credit){credits[credit.key]=credit;File.AppendAllText(journal,
        PayloadCodec.Unpack(PayloadCodec.Encode(credit),1<<21)+Environment.NewLine);}

    private bool FloorAuthority(int realm,int depth)=>network.Authority("Scene_Dungeon",campaign(),realm,depth)==network.MemberId;
    private bool LocalAuthority{get{var instance=AccessTools.Field(NativeTypes.Get("Tableflip.LevelGenerator"),"currentInstance").GetValue(null);
        return instance!=null&&FloorAuthority(Convert.ToInt32(Read(instance,"levelRealm")),Convert.ToInt32(Read(instance,"levelDepth")));}}
    /// <summary>
    /// True once a roster has been sent and every current peer has both sent its own roster and
    /// acknowledged exactly the current revision. With revision 3 and a peer that acknowledged 2,
    /// it stays false until the newer acknowledgement arrives.
    /// </summary>
    internal bool Ready=>network.IsConnected&&revision>0&&network.PeerIds.All(id=>peerOwners.ContainsKey(id)&&
        acknowledgements.TryGetValue(id,out long value)&&value==revision);
    /// <summary>
    /// The journal window exists only while at least one peer is connected. It lists other owners'
    /// quests, using shadow data for text and rewards when a shadow exists and the descriptor's
    /// name otherwise.
    /// </summary>
    private void TickJournal(){if(!network.IsConnected||network.PeerIds.Length==0){journalUi?.Dispose();journalUi=null;return;}
        journalUi??=new PartyQuestJournal();journalUi.Tick(
            registry.All.Where(q=>q.owner!=owner).ToArray(),
            q=>MemberName?.Invoke(MemberForOwner(q.owner))??"Teammate",
            q=>shadows.TryGetValue(q.token,out var shadow)?
                QuestJournalText.Plain(Convert.ToString(Read(shadow,"QuestGiverDisplayName")))+"\n"
                    +QuestJournalText.Plain(Convert.ToString(Invoke(shadow,"GetShortDesc")))
                    +"\n\nGold: "+Read(shadow,"GoldReward")+"   XP: "+Read(shadow,"XPReward")+"   Fame: "+Read(shadow,"FameReward")
                :QuestJournalText.Plain(q.name),
            q=>shadows.TryGetValue(q.token,out var shadow)?QuestJournalText.Plain(Convert.ToString(Read(shadow,"QuestGiverDisplayName"))):QuestJournalText.Plain(q.name),
            q=>MemberColor?.Invoke(MemberForOwner(q.owner))??NativeUiTheme.Text);}
    /// <summary>
    /// Recomputes the floor objective hash from this registry (tokens sorted ordinally, each with
    /// its status) and reports true only when the floor has quests and the hash equals the one
    /// supplied.
    /// </summary>
    internal bool NeedsFloorRecovery(int realm,int depth,string objective){
        var expected=registry.Floor(realm,depth).OrderBy(q=>q.token,StringComparer.Ordinal).ToArray();
        return expected.Length>0&&Hash(string.Join("|",expected.Select(q=>q.token+":"+q.status)))==objective;}
    /// <summary>
    /// Runs in two phases. The first calls the game's ValidateQuestsPostLoad, records any error it
    /// logs, and waits two seconds. The second checks that every objective still has its monsters,
    /// wards or items. Whenever the preconditions fail, the state is reset and checks are held off
    /// for five seconds.
    /// </summary>
    private void TickFloorRecovery(){
        if(!Ready||!LocalAuthority||SceneManager.GetActiveScene().name!="Scene_Dungeon"||Plugin.FloorEntryPending){
            checkedFloor=pendingFloor=null;checkFloorAt=Time.realtimeSinceStartup+5;return;}
        var instance=AccessTools.Field(NativeTypes.Get("Tableflip.LevelGenerator"),"currentInstance").GetValue(null) as Component;
        if(!instance||!player())return;
        int realm=Convert.ToInt32(Read(instance,"levelRealm"));
        int depth=Convert.ToInt32(Read(instance,"levelDepth"));
        var expected=registry.Floor(realm,depth).OrderBy(q=>q.token,StringComparer.Ordinal).ToArray();
        string objective=Hash(string.Join("|",expected.Select(q=>q.token+":"+q.status)));
        // The key combines the level instance, the objective hash and a 30-second bucket; for
        // example instance 1234 at 95 seconds gives "1234:<hash>:3". The key therefore changes at
        // least every 30 seconds, or sooner when any status changes.
        string floor=instance.GetInstanceID()+":"+objective+":"+(int)(Time.realtimeSinceStartup/30);
        if(expected.Length==0)return;
        if(pendingFloor!=floor){if(floor==checkedFloor||Time.realtimeSinceStartup<checkFloorAt)return;validationFailed=false;
            // Any Error or Exception logged while validation runs counts as failure; the handler
            // is removed in the finally block so it cannot outlive this call.
            UnityEngine.Application.LogCallback capture=(message,stack,type)=>{if(type==UnityEngine.LogType.Error||type==UnityEngine.LogType.Exception)validationFailed=true;};
            UnityEngine.Application.logMessageReceived+=capture;
            try{Invoke(instance,"ValidateQuestsPostLoad");}
            catch(Exception error){validationFailed=true;log("QUEST_FLOOR_VALIDATION_FAILED "+error.GetBaseException().Message);}
            finally{UnityEngine.Application.logMessageReceived-=capture;}pendingFloor=floor;checkFloorAt=Time.realtimeSinceStartup+2;return;}
        if(Time.realtimeSinceStartup<checkFloorAt)return;
        checkedFloor=floor;pendingFloor=null;checkFloorAt=Time.realtimeSinceStartup+5;
        bool recover=validationFailed;
        // Living actors are components on the level's active character objects that expose an
        // Alive method returning true.
        var actors=(Read(instance,"activeCharacters") as System.Collections.IEnumerable)?.Cast<object>()
            .OfType<GameObject>().Where(g=>g).SelectMany(g=>g.GetComponents<Component>())
            .Where(c=>c&&AccessTools.Method(c.GetType(),"Alive")!=null&&Convert.ToBoolean(Invoke(c,"Alive"))).ToArray()??Array.Empty<Component>();
        // A tracked quest with no native object triggers recovery, and quests at status 3 or above
        // are skipped. Types 0, 4, 12, 13, 9 and 10 need a living actor named like the unique
        // monster. Type 1 needs at least TargetCount living monsters of its kind. Types 6 and 8
        // need their wards, and types 2, 3 and 5 need their item to exist somewhere.
        foreach(var descriptor in expected){
            if(!(descriptor.owner==owner?own.TryGetValue(descriptor.token,out var quest)
                    :shadows.TryGetValue(descriptor.token,out quest))||quest==null){recover=true;continue;}
            if(Convert.ToInt32(Read(quest,"Status"))>=3)continue;
            if(descriptor.type==0||descriptor.type==4||descriptor.type==12||descriptor.type==13){
                var unique=Convert.ToString(Read(Read(quest,"uniqueQuestMonster"),"uniqueName"));
                if(!string.IsNullOrEmpty(unique)&&!actors.Any(a=>Convert.ToString(Read(a,"CharacterName"))==unique))recover=true;}
            if(descriptor.type==1&&Read(quest,"questMonsters") is System.Collections.IList monsters&&monsters.Count>0){
                string kind=Convert.ToString(Read(monsters[0],"monsterDataId"));
                if(actors.Count(a=>Convert.ToString(Read(Read(a,"monsterData"),"displayName"))==kind)<Convert.ToInt32(Read(quest,"TargetCount")))
                    recover=true;}
            if(descriptor.type==6||descriptor.type==8){
                string unique=Convert.ToString(Read(Read(quest,"questWard"),"uniqueName"));
                int wards=actors.Count(a=>Read(a,"connectedQuest")==quest||
                    (!string.IsNullOrEmpty(unique)&&Convert.ToString(Read(a,"CharacterName"))==unique));
                // Type 8 needs at least descriptor.count matching wards; type 6 needs at least one
                // ward, but only while its status is 1.
                if((descriptor.type==8&&wards<descriptor.count)||(descriptor.type==6&&descriptor.status==1&&wards==0))
                    recover=true;}
            if(descriptor.type==9||descriptor.type==10){
                var unique=Convert.ToString(Read(Read(quest,"uniqueQuestMonster"),"uniqueName"));
                if(!string.IsNullOrEmpty(unique)&&!actors.Any(a=>Convert.ToString(Read(a,"CharacterName"))==unique))recover=true;}
            if(descriptor.type==2||descriptor.type==3||descriptor.type==5){
                var saved=Read(Read(quest,"questItem")??Read(Read(quest,"uniqueQuestMonster"),"targetItem"),"itemSaveData");
                if(saved!=null&&!QuestItemExists(instance,actors,saved))recover=true;}
        }
        // Any failed check hands the floor to RecoverFloor and tells the player to leave;
        // otherwise HealthyFloor is notified with the same realm, depth and hash.
        if(recover){log("QUEST_FLOOR_UNCOMPLETABLE realm="+realm+" depth="+depth+" objectives="+expected.Length);
            RecoverFloor?.Invoke(realm,depth,objective);
            SessionPause.ShowNotice("Quest objectives could not be repaired. Leave floor "+depth+
                " so the party can rebuild it.");}
        else {HealthyFloor?.Invoke(realm,depth,objective);
            log("QUEST_FLOOR_VALIDATED realm="+realm+" depth="+depth+" objectives="+expected.Length);}}
    /// <summary>
    /// Searches in order: items the manager knows as player items, any living actor's inventory,
    /// items dropped on the level, then containers under the level's container parent. It stops at
    /// the first match.
    /// </summary>
    private bool QuestItemExists(Component level,Component[] actors,object saved){
        bool matches(object item)=>item!=null&&Convert.ToBoolean(Invoke(saved,"MatchesItem",item));
        if(Convert.ToBoolean(Invoke(Manager,"IsKnownPlayerItem",saved)))return true;
        foreach(var actor in actors)if(Read(actor,"inventory") is System.Collections.IEnumerable bag&&
            bag.Cast<object>().Any(matches))return true;
        if(Read(level,"droppedItems") is System.Collections.IEnumerable drops&&drops.Cast<object>().Any(d=>matches(Read(d,"Item"))))return true;
        if(Read(level,"activeContainersParent") is GameObject roots&&roots)foreach(var c in roots.GetComponentsInChildren<Component>())
            if(Read(c,"ContainedItems") is System.Collections.IEnumerable contained&&contained.Cast<object>().Any(matches))return true;
        return false;
    }
    internal string Status=>"Party quests: "+registry.All.Count()+" registered | shared XP 75%";
    /// <summary>
    /// The local member computes its owner live; other members use their last roster. A null member
    /// becomes an empty key, because looking up a null key in a Dictionary throws.
    /// </summary>
    internal string OwnerForMember(string member)=>member==network.MemberId?CharacterOwner():peerOwners.TryGetValue(member??"",out var value)?value:null;
    /// <summary>
    /// An item matches when any template (the quest item, the unique monster's target item or any
    /// listed monster's target item) reports MatchesItem.
    /// </summary>
    private bool MatchesQuestItem(object quest,object item){
        var values=new List<object>{Read(quest,"questItem"),Read(Read(quest,"uniqueQuestMonster"),"targetItem")};
        if(Read(quest,"questMonsters") is System.Collections.IEnumerable list)foreach(var monster in list)values.Add(Read(monster,"targetItem"));
        return values.Any(template=>{var save=Read(template,"itemSaveData");return save!=null&&(bool)Invoke(save,"MatchesItem",item);});}
    /// <summary>
    /// Lists each distinct owner holding a quest at status 4 or below whose templates match the
    /// item.
    /// </summary>
    internal string[] ItemOwners(object item)=>registry.All.Where(q=>q.status<=4).Where(q=>{
        var quest=q.owner==owner?own.TryGetValue(q.token,out var mine)?mine:null:shadows.TryGetValue(q.token,out var shadow)?shadow:null;return quest!=null&&MatchesQuestItem(quest,item);
        }).Select(q=>q.owner).Distinct(StringComparer.Ordinal).ToArray();
    private static bool InventoryObjective(int type)=>PartyQuestRegistry.RequiresOwnedItem(type);
    // Similarly titled turn-ins can demand different names; never credit such a discovery to every owner.
    internal string ItemObjective(object item){var families=new List<string>();
        foreach(var q in registry.All.Where(q=>q.status<=4)){
            var quest=q.owner==owner?own.TryGetValue(q.token,out var mine)?mine:null:shadows.TryGetValue(q.token,out var shadow)?shadow:null;if(quest==null)continue;
            var values=new List<object>{Read(quest,"questItem"),Read(Read(quest,"uniqueQuestMonster"),"targetItem")};
            if(Read(quest,"questMonsters") is System.Collections.IEnumerable list)foreach(var monster in list)values.Add(Read(monster,"targetItem"));
            if(values.Any(template=>{var save=Read(template,"itemSaveData");return save!=null&&(bool)Invoke(save,"MatchesItem",item);}))
                families.Add(Hash(q.name+":"+q.objective+":"+(rewardGroups.TryGetValue(q.token,out var group)?group:q.token)));
        }
        var distinct=families.Distinct(StringComparer.Ordinal).ToArray();return distinct.Length==1?distinct[0]:null;}

    /// <summary>
    /// On the host, a message addressed to another member is checked and relayed, not handled. Only
    /// ack, progress and shrine activation may be routed. Progress must come from a member on the
    /// objective floor, and an activation must come from its owner and be addressed to that floor's
    /// authority.
    /// </summary>
    internal void Receive(WireMessage message){
        if(network.IsHosting&&!string.IsNullOrEmpty(message.Recipient)&&message.Recipient!=network.HostId){
            if(message.Kind!="quest-ack"&&message.Kind!="quest-progress"&&message.Kind!="quest-shrine-activate")
                throw new IOException("Invalid routed quest message");
            // A routed message for a member who is no longer connected is dropped without error.
            if(!network.PeerIds.Contains(message.Recipient))return;
            if(message.Kind=="quest-progress"){var route=PayloadCodec.Decode<QuestProgress>(message.Data);
                var descriptor=registry.All.FirstOrDefault(q=>q.token==route.token&&MemberForOwner(q.owner)==message.Recipient);
                if(descriptor==null||!MemberAt(message.Source,descriptor.realm,descriptor.depth))throw new IOException("Quest progress outside objective floor");}
            if(message.Kind=="quest-shrine-activate"){var activation=PayloadCodec.Decode<QuestActivation>(message.Data);
                if(activation.owner!=peerOwner||message.Recipient!=network.Authority("Scene_Dungeon",campaign(),activation.realm,activation.depth)||
                    !MemberAt(message.Source,activation.realm,activation.depth))throw new IOException("Invalid routed defense activation");}
            network.Relay(message);return;}
        // The owner string is set on the first message, in case one arrives before Tick has
        // established the connection.
        if(!connected){connected=true;owner=CharacterOwner();}
        // Only the floor authority runs a shared defense. The activation must name a type-10 quest
        // below status 4 owned by the sender, on the matching floor with both members present, and
        // carry a GUID ticket not accepted before. The shrine's own Interact is then replayed
        // under shrineReplay and the owner's follower set as its master.
        if(message.Kind=="quest-shrine-activate"){if(!LocalAuthority)throw new IOException("Only floor authority runs shared defense AI");
            var activation=PayloadCodec.Decode<QuestActivation>(message.Data);
            var descriptor=registry.All.FirstOrDefault(q=>q.owner==peerOwner&&q.token==activation.token&&q.type==10&&q.status<4);
            if(descriptor==null||activation.owner!=peerOwner||activation.realm!=descriptor.realm||activation.depth!=descriptor.depth||!Together(descriptor.realm,descriptor.depth)||
                !Guid.TryParseExact(activation.ticket,"N",out _)||!shrineReceipts.Accept(activation.ticket))return;
            foreach(var shrine in UnityEngine.Object.FindObjectsOfType(NativeTypes.Get("Tableflip.ShrineInteractable")))
                if(ShrineQuest(shrine)?.token==descriptor.token){var actor=Read(shrine,"shrine") as Component;
                    // A shrine already in state 21 is left running, so a second activation cannot
                    // restart it.
                    if(Convert.ToInt32(Read(actor,"eAIState"))==21)return;
                    shrineReplay++;try{Invoke(shrine,"Interact",player());
                        var peer=PeerFollower?.Invoke(MemberForOwner(descriptor.owner));
                        if(peer)Invoke(actor,"SetMasterCharacter",peer);
                    }finally{shrineReplay--;}
                    log("DEFEND_ACTIVATED owner="+descriptor.owner+" token="+descriptor.token);return;}
            return;}
        // Rejects rosters for another campaign, rosters claiming this character's own owner, a
        // member switching owners, and an owner already held by another member. When the registry
        // accepts the roster, shadows for vanished tokens are dropped, existing shadows are
        // updated in place, and new ones are built from the saved JSON.
        if(message.Kind=="quest-roster"){var roster=PayloadCodec.Decode<QuestRoster>(message.Data);
            if(roster.campaign!=campaign()||roster.owner==owner||(peerOwner!=null&&peerOwner!=roster.owner))
                throw new IOException("Wrong quest roster owner");
            if(peerOwners.Any(p=>p.Key!=message.Source&&p.Value==roster.owner))throw new IOException("Character already in lobby");
            peerOwners[message.Source]=roster.owner;
            if(registry.Replace(roster)){
                foreach(var key in shadows.Keys.Where(key=>!registry.All.Any(q=>q.token==key)).ToArray()){shadows.Remove(key);shadowProgress.Remove(key);}
                foreach(var item in roster.quests){
                    if(shadows.TryGetValue(item.token,out var existing)){bool itemObjective=InventoryObjective(item.type);
                        StatusSet(existing,QuestProgressRules.ShadowStatus(Convert.ToInt32(Read(existing,"Status")),item.status,itemObjective));
                        // An inventory objective takes the owner's count as sent, since items are
                        // checked per owner; other objectives keep the lower of the local and sent
                        // counts.
                        Write(existing,"TargetCount",itemObjective?item.count:Math.Min(Convert.ToInt32(Read(existing,"TargetCount")),item.count));continue;}
                    var save=UnityEngine.JsonUtility.FromJson(item.save,saveType);
                    var quest=restore.Invoke(new[]{save,Enum.ToObject(restore.GetParameters()[1].ParameterType,item.realm),item.story});
                    // A restored quest whose target depth differs from the roster entry is
                    // rejected, so shadows never attach to the wrong floor.
                    if(Math.Max(0,Convert.ToInt32(Read(quest,"TargetDepth")))!=item.depth)throw new IOException("Quest template lost target floor");
                    if(shadows.TryGetValue(item.token,out var previous)&&Convert.ToInt32(Read(previous,"Status"))==4&&item.status<4){
                        StatusSet(quest,4);Write(quest,"TargetCount",0);}
                    shadows[item.token]=quest;}
                RegisterRewardGroups();log("PARTY_PEER_QUESTS entries="+roster.quests.Length+" owner="+peerOwner);}
            // The host forwards the roster to the other members, and the acknowledgement echoes
            // the roster's revision back to the sender.
            if(network.IsHosting)network.Relay(message);
            Send("quest-ack",new QuestRoster{owner=roster.owner,campaign=campaign(),revision=roster.revision,quests=Array.Empty<PartyQuest>()});return;}
        if(message.Kind=="quest-ack"){var ack=PayloadCodec.Decode<QuestRoster>(message.Data);
            // An acknowledgement is counted only for this character's roster and a revision it has
            // actually sent; the stored value only ever increases.
            if(ack.owner==owner&&ack.revision<=revision)acknowledgements[message.Source]=Math.Max(
                acknowledgements.TryGetValue(message.Source,out long current)?current:0,ack.revision);
            return;}
        // Accepts progress only for this character's own, non-terminal quests, with counts from 0
        // to 100000 and statuses 1 to 4. Inventory objectives re-scan the local inventory instead
        // of trusting the count. Status 3 is applied as sent, while any other status can only
        // raise the current one.
        if(message.Kind=="quest-progress"){var progress=PayloadCodec.Decode<QuestProgress>(message.Data);
            if(progress.owner!=owner||progress.count<0||progress.count>100000||progress.status<1||progress.status>4)
                throw new IOException("Invalid quest progress");
            if(!own.TryGetValue(progress.token,out var quest)||QuestProgressRules.Terminal(Convert.ToInt32(Read(quest,"Status"))))return;
            if(InventoryObjective(Convert.ToInt32(Read(quest,"QuestType"))))
            {ReconcileOwnedQuestItems();return;}
            var descriptor=Describe(quest);if(descriptor.realm!=progress.realm||descriptor.depth!=progress.depth)
                throw new IOException("Quest progress floor mismatch");
            replaying++;try{Write(quest,"TargetCount",Math.Min(Convert.ToInt32(Read(quest,"TargetCount")),progress.count));
                StatusSet(quest,progress.status==3?3:Math.Max(Convert.ToInt32(Read(quest,"Status")),progress.status));}
            finally{replaying--;}
            MirrorObjective(descriptor,quest);if(progress.status==4)completedInSession.Add(progress.token);Refresh();
            log("QUEST_PROGRESS_APPLIED token="+progress.token+" status="+progress.status);return;}
        // Only the host approves claims. The claim must match a registered quest of the sending
        // member, be at status 4 and carry the registered XP. A copy of the host's registry entry
        // is claimed, not the sender's data, with sharedReward taken from the host's groups.
        if(message.Kind=="quest-claim"){if(!network.IsHosting)throw new IOException("Only host approves quest assists");
            var quest=PayloadCodec.Decode<PartyQuest>(message.Data);
            var registered=registry.All.FirstOrDefault(q=>q.token==quest.token&&q.owner==peerOwner);
            if(registered==null||quest.owner!=peerOwner||quest.status!=4||registered.xp!=quest.xp)
                throw new IOException("Invalid quest claimant");
            registered=PayloadCodec.Decode<PartyQuest>(PayloadCodec.Encode(registered));registered.status=4;registered.sharedReward=rewardGroups.ContainsKey(registered.token);Claim(registered);return;}
        // Clients accept reward items only from the host, addressed to this owner, with a
        // 64-character group and item JSON of at most 65536 characters; the host is acknowledged
        // after the grant completes.
        if(message.Kind=="quest-item-reward"){if(network.IsHosting||message.Source!=network.HostId)throw new IOException("Only host assigns quest reward items");
            var reward=PayloadCodec.Decode<QuestReward>(message.Data);
            if(reward.group?.Length!=64||reward.recipient!=owner||reward.item==null||reward.item.Length>65536)
                throw new IOException("Invalid quest item reward");
            GrantItemReward?.Invoke(reward,()=>{if(network.IsConnected)Send("quest-item-reward-ack",reward);});return;}
        if(message.Kind=="quest-item-reward-ack"){var ack=PayloadCodec.Decode<QuestReward>(message.Data);
            // The host marks a reward received only when the acknowledgement comes from the
            // recipient's member and names the recorded token.
            if(network.IsHosting&&itemRewards.TryGetValue(ack.group,out var current)&&current.recipient==peerOwner&&current.token==ack.token)
            {current.state="received";StoreReward(current);}return;}
        // All remaining kinds carry a credit. The recipient must be a known owner, and the key and
        // amount must be consistent. An unknown quest owner is allowed only when the credit is
        // already stored, so credits for members who have left still settle.
        var credit=PayloadCodec.Decode<QuestCredit>(message.Data);
        if(credit==null||
            (!KnownOwner(credit.owner)&&!credits.ContainsKey(credit.key))||
            (!KnownOwner(credit.recipient))||
            credit.token?.Length!=64||credit.key!=credit.token+":"+credit.recipient||
            credit.amount!=PartyQuestRegistry.AssistXp(credit.baseXp))throw new IOException("Invalid quest credit");
        // Host only. The credit must match a registered quest's XP, the helper must be the sender
        // and not the owner, and the sender must be on the objective floor. Only a new key is
        // stored.
        if(message.Kind=="quest-eligible"){if(!network.IsHosting)throw new IOException("Invalid eligibility direction");
            var descriptor=registry.All.FirstOrDefault(q=>q.token==credit.token&&q.owner==credit.owner);
            if(descriptor==null||descriptor.xp!=credit.baseXp||credit.owner==credit.recipient)
                throw new IOException("Eligibility differs from registered quest");
            if(credit.recipient!=peerOwner)throw new IOException("Eligibility sender differs from helper");
            if(!MemberAt(message.Source,descriptor.realm,descriptor.depth)){
                log("QUEST_ELIGIBILITY_REJECTED helper not on objective floor");return;}
            if(!credits.ContainsKey(credit.key)){credit.state="eligible";Store(credit);}return;}
        if(message.Kind=="quest-award"){if(network.IsHosting||message.Source!=network.HostId)throw new IOException("Only host sends XP grants");
            Award(credit);return;}
        // Only an approved credit acknowledged by its own recipient moves to received; repeated
        // acknowledgements find it no longer approved and change nothing.
        if(message.Kind=="quest-award-ack"&&credit.recipient==peerOwner&&network.IsHosting&&
            credits.TryGetValue(credit.key,out var stored)&&stored.state=="approved"){
            stored.state="received";Store(stored);}}

    /// <summary>
    /// Acts only on a status-4 quest in this character's lists. When the quest is in a reward group
    /// its native ItemReward is set aside, so the game's claim does not hand out the item; the
    /// group's single reward goes through ShareItemReward instead. claiming is raised until the
    /// finalizer runs.
    /// </summary>
    private static void BeforeClaim(object __instance,ref PartyQuest __state){current?.ReconcileOwnedQuestItems();
        var self=current;if(self==null||!self.network.IsConnected||Convert.ToInt32(Read(__instance,"Status"))!=4)return;
        if(!self.Personal().Any(q=>q==__instance))return;
        __state=self.Describe(__instance);self.claiming++;
        if(self.rewardGroups.ContainsKey(__state.token)){__state.sharedReward=true;
            self.suppressedRewards[__state.token]=Read(__instance,"ItemReward");Write(__instance,"ItemReward",null);}}
    /// <summary>
    /// The stashed item reward is put back first. Sync continues only when the game moved the quest
    /// to status 5. The host settles the claim itself; a client asks the host.
    /// </summary>
    private static void AfterClaim(object __instance,PartyQuest __state){var self=current;if(__state==null||self==null)return;
        if(self.suppressedRewards.TryGetValue(__state.token,out var item)){Write(__instance,"ItemReward",item);self.suppressedRewards.Remove(__state.token);}
        if(Convert.ToInt32(Read(__instance,"Status"))!=5)return;
        try{if(self.network.IsHosting)self.Claim(__state);else self.Send("quest-claim",__state);self.Refresh();}
        catch(Exception e){self.log("QUEST_CLAIM_SYNC_FAILED "+e.GetBaseException()?.ToString());}}
    /// <summary>
    /// The finalizer always runs after a prefix that set __state, so claiming is released even if
    /// ClaimRewards threw, and any reward not yet restored is put back.
    /// </summary>
    private static void RestoreClaimReward(object __instance,PartyQuest __state){var self=current;if(self==null||__state==null)return;
        self.claiming=Math.Max(0,self.claiming-1);
        if(self.suppressedRewards.TryGetValue(__state.token,out var item)){Write(__instance,"ItemReward",item);self.suppressedRewards.Remove(__state.token);}}

    /// <summary>
    /// The shared item reward is handled before XP credits. Each eligible credit is journaled as
    /// approved before it is sent, so Tick's retry of approved credits can deliver it again after
    /// an interruption, and Award's receipt checks stop a second grant.
    /// </summary>
    private void Claim(PartyQuest quest){ShareItemReward(quest);
        log("QUEST_REWARD_CLAIM owner="+quest.owner+" token="+quest.token+" xp="+quest.xp+" eligible-helpers="+
            credits.Values.Count(c=>c.token==quest.token&&c.owner==quest.owner&&c.state=="eligible"));
        // Retire eligibility before any transport yield, then grant each helper exactly once.
        foreach(var credit in credits.Values.Where(c=>c.token==quest.token&&c.owner==quest.owner&&c.state=="eligible").ToArray()){
            credit.state="approved";Store(credit);
            void send(){if(credit.recipient==owner)Award(credit);else Send("quest-award",credit);}
            if(MigrationFence!=null)MigrationFence(send);
            else send();log("QUEST_ASSIST_APPROVED amount="+credit.amount+" recipient="+credit.recipient);}}
    /// <summary>
    /// Only the first claim in a group creates its reward: once itemRewards holds the group, later
    /// claims return. The item comes from the rewardItem in the claimed quest's saved JSON and
    /// starts as "queued".
    /// </summary>
    private void ShareItemReward(PartyQuest quest){if(!quest.sharedReward||!rewardGroups.TryGetValue(quest.token,out string group)||itemRewards.ContainsKey(group))return;
        var item=Read(JsonUtility.FromJson(quest.save,saveType),"rewardItem");if(item==null)return;
        var reward=new QuestReward{group=group,token=quest.token,recipient=quest.owner,item=JsonUtility.ToJson(item),state="queued"};
        itemRewards[group]=reward;StoreReward(reward);
        DeliverItemReward(reward);}

    /// <summary>
    /// Validates the credit and returns while a save for it is pending. A credit already received
    /// is only re-acknowledged. A started credit whose target experience is already reached is
    /// marked received without another grant. Otherwise before, after and "started" are journaled
    /// before XP is applied, so at 1000 experience and amount 75 the target is 1075. The receipt is
    /// finished after the game saves.
    /// </summary>
    private void Award(QuestCredit credit){
        if(credit.recipient!=owner||credit.amount!=PartyQuestRegistry.AssistXp(credit.baseXp)||
            credit.key!=credit.token+":"+owner||!player())throw new IOException("Invalid quest assist award");
        if(pendingSaves.Contains(credit.key))return;
        // Retries must reconcile an already-applied delta instead of awarding it twice.
        if(credits.TryGetValue(credit.key,out var current)&&current.state=="received"){
            if(!network.IsHosting)Send("quest-award-ack",current);return;}
        if(current?.state=="started"&&Convert.ToUInt64(Read(player(),"experience"))>=current.after){
            credit=current;credit.state="received";Store(credit);if(!network.IsHosting)Send("quest-award-ack",credit);return;}
        credit.before=Convert.ToUInt64(Read(player(),"experience"));
        // The checked block throws OverflowException instead of wrapping when before plus amount
        // exceeds ulong's range.
        credit.after=checked(credit.before+(ulong)credit.amount);credit.state="started";Store(credit);
        Invoke(player(),"AwardExperience",credit.amount,false,false);pendingSaves.Add(credit.key);
        log("QUEST_ASSIST_XP_APPLIED amount="+credit.amount+" before="+credit.before+" after="+Read(player(),"experience"));
        var savedCredit=credit;
        Action save=()=>{pendingSaves.Remove(savedCredit.key);savedCredit.state="received";Store(savedCredit);
            if(network.IsConnected&&!network.IsHosting)Send("quest-award-ack",savedCredit);};
        Plugin.SaveReceipt(save);
    }

    /// <summary>
    /// On disconnect, session state is cleared but the journals' credits, rewards and epochs are
    /// kept. A change in membership prunes departed members' registry entries and shadows and
    /// forces a roster resend. Every half second the roster, participation and shadow progress are
    /// refreshed. Every two seconds queued rewards and unfinished awards are retried.
    /// </summary>
    internal void Tick(){
        TickJournal();
        TickFloorRecovery();
        if(!network.IsConnected){if(connected){registry.Clear();actorQuests.Clear();shrineCoroutines.Clear();shrineSeconds.Clear();shrineResume.Clear();
            own.Clear();shadows.Clear();shadowProgress.Clear();completedInSession.Clear();peerOwners.Clear();acknowledgements.Clear();lastRoster=lastMembers=null;connected=false;}return;}
        if(!connected){connected=true;owner=CharacterOwner();}
        string members=string.Join(",",network.PeerIds);if(members!=lastMembers){lastMembers=members;lastRoster=null;
            foreach(var id in peerOwners.Keys.Where(id=>!network.PeerIds.Contains(id)).ToArray()){registry.Remove(peerOwners[id]);peerOwners.Remove(id);acknowledgements.Remove(id);}
            foreach(var key in shadows.Keys.Where(token=>!registry.All.Any(q=>q.token==token)).ToArray()){shadows.Remove(key);shadowProgress.Remove(key);}}
        if(Time.realtimeSinceStartup>=nextTick){nextTick=Time.realtimeSinceStartup+.5f;Refresh();
            foreach(var quest in registry.All.ToArray()){
                // Participation is recorded for quests completed this session or for active quests
                // shared on a floor with a peer; RecordHelper's key check keeps repeats from
                // storing twice.
                if(completedInSession.Contains(quest.token)||(quest.status<3&&Together(quest.realm,quest.depth)))RecordParticipation(quest);
                if(quest.owner!=owner&&shadows.TryGetValue(quest.token,out var shadow))SendProgress(quest,shadow);}}
        if(Time.realtimeSinceStartup>=nextCredit&&player()){nextCredit=Time.realtimeSinceStartup+2;
            if(network.IsHosting)foreach(var reward in itemRewards.Values.Where(r=>r.state=="queued").ToArray())DeliverItemReward(reward);
            foreach(var credit in credits.Values.ToArray())
                if(credit.recipient==owner&&credit.state=="started")Award(credit);
                else if(network.IsHosting&&credit.state=="approved"&&fencedRewards.Add(credit.key)){
                    Action send=()=>{if(credit.recipient==owner)Award(credit);
                        else if(MemberForOwner(credit.recipient)!=null)Send("quest-award",credit);
                        fencedRewards.Remove(credit.key);};
                    if(MigrationFence!=null)MigrationFence(send);else send();}}
    }
}
