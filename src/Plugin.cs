/*
 * Adds networked co-op to the game as a BepInEx plugin. Awake checks the SHA-256 of the loaded
 * game assembly against a pinned value, then Setup binds config, either redirects save paths to a
 * test folder or backs up normal saves, installs Harmony hooks, and builds the feature objects,
 * wiring them to each other through delegates. A DiagnosticsDriver component calls DriverUpdate
 * every frame, which runs Poll. Poll ticks the transport, checks connection health and drives
 * recovery, routes each incoming message by its Kind prefix (relaying as host after scope and
 * authority checks), sends local frames and appearance, updates per-peer remote avatars, and
 * writes throttled status lines. Per-peer work sets localSession.ContextPeer first, so that
 * View(null) and the remote* properties address that peer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace FateDiagnostics
{
    [BepInPlugin(Id, "FATE Co-op", "0.20.6")]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Serves as the BepInEx plugin GUID and as the Harmony instance id, so every patch Setup
        /// installs is grouped under this one id.
        /// </summary>
        public const string Id = "fate.local.diagnostics";
        /// <summary>
        /// Lowercase hex SHA-256 that Awake compares with Hash of the loaded Assembly-CSharp file.
        /// Any other value makes Awake throw and disables the plugin before Setup runs.
        /// </summary>
        private const string PinnedAssemblySha256 = "4590187091e0e8f064759ce9be534ebac862281744a19bdb030b8293dae5f72b";
        /// <summary>
        /// The single live instance, assigned first thing in Awake. The static Harmony callbacks
        /// and driver entry points reach instance state only through it.
        /// </summary>
        private static Plugin self;
        /// <summary>
        /// Created lazily by EnsureNativeMenu and disposed by TickNativeMenu whenever MenuAvailable
        /// turns false, so it exists only in village or dungeon gameplay.
        /// </summary>
        private NativeCoopMenu nativeMenu;
        /// <summary>
        /// Unscaled time of the next menu state rebuild. Callbacks set it to 0 so the next
        /// TickNativeMenu redraws at once instead of waiting for the 0.2 s throttle.
        /// </summary>
        private float nextMenuRefresh;
        private string status = "Waiting for player";
        private string previousState = "";
        private Harmony harmony;
        private static string saveDirectory;
        private StreamWriter events;
        private float nextPoll;
        private int snapshotCount;
        private string snapshotFeedback = "No manual snapshots recorded yet.";
        private double feedbackUntil;
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private VisualAvatar visualAvatar;
        private string avatarFeedback = "Visual avatar: not spawned";
        /// <summary>
        /// Log counts non-essential lines in total and per one-second window. nextBudgetReset marks
        /// the end of the current window, and rateWarning keeps the cap warning to once per window.
        /// </summary>
        private int eventCount;
        private int eventsThisSecond;
        private double nextBudgetReset;
        private bool rateWarning;
        /// <summary>
        /// The native player component. It is set by RefreshStatus every two seconds and by
        /// RefreshPauseReadiness, and nulled on every scene load. Many gates test it with Unity's
        /// bool operator, so a destroyed player counts as absent.
        /// </summary>
        private Component cachedPlayer;
        private string instanceLabel = "SINGLE TEST";
        /// <summary>
        /// Holds all transport state: hosting or joined, peer ids, frames, message queues and the
        /// ContextPeer used to pick a RemoteView.
        /// </summary>
        private readonly LoopbackSession localSession = new LoopbackSession();
        private bool detailedEvents;
        private SessionPause sessionPause;
        /// <summary>
        /// Last hosting and connection values pushed to sessionPause. Poll compares them with the
        /// live session every frame and reapplies only on a change.
        /// </summary>
        private bool appliedConnection;
        private bool appliedHosting;
        private bool gameplayLoading;
        /// <summary>
        /// Set on a joiner once a ready frame has arrived from the host. Only then can a slow or
        /// lost link stop the session and schedule recovery.
        /// </summary>
        private bool peerEstablished;
        private bool joinedAsHost;
        private bool connectionStalled;
        /// <summary>
        /// recoveryPending means a return to village or character selection is owed, and
        /// recoveryStarted means the scene load for it was issued. recoveryTown picks the village
        /// as the destination.
        /// </summary>
        private bool recoveryPending;
        private bool recoveryStarted;
        private bool recoveryTown;
        /// <summary>
        /// Clock seconds at which the joiner's round trip first reached the slow threshold; -1
        /// means it is not currently slow.
        /// </summary>
        private double slowSince = -1;
        /// <summary>
        /// Host-side counterparts of slowSince and connectionStalled, keyed by peer id.
        /// CheckConnectionHealth rebuilds stalledPeers on every host tick.
        /// </summary>
        private readonly Dictionary<string, double> peerSlowSince = new Dictionary<string, double>();
        private readonly HashSet<string> stalledPeers = new HashSet<string>();
        /// <summary>
        /// Comma-joined peer ids from the previous Poll. A change forces name, class and appearance
        /// to be sent again, so that newcomers receive them.
        /// </summary>
        private string lastMemberSet;
        private string recoveryReason;
        /// <summary>
        /// Campaign value captured at StartSession. Frames from other campaigns are ignored, and
        /// Poll stops the session if the local campaign changes.
        /// </summary>
        private int sessionCampaign;
        private bool steamMode;
        private string joinCode = "";
        private string connectionError = "";
        private string localAddress = "127.0.0.1";
        /// <summary>
        /// LAN addresses offered while hosting. They are refreshed from
        /// LocalTransport.HostAddresses on each LAN host start, and the menu cycles through them
        /// with hostAddressIndex.
        /// </summary>
        private string[] hostAddresses = new[] { "127.0.0.1" };
        private int hostAddressIndex;
        /// <summary>
        /// Clock seconds until which the menu shows the copied-code or copied-IP note instead of
        /// its normal hint.
        /// </summary>
        private double codeCopiedUntil;
        private float nextFrame;
        /// <summary>
        /// Previous local position, sampled every 0.1 s. The moving flag compares against it, and
        /// it is invalidated when the player is not ready or a scene loads.
        /// </summary>
        private Vector3 previousPosition;
        private bool hasPreviousPosition;
        /// <summary>
        /// runInBackground is forced on while a session is busy; previousRunInBackground keeps the
        /// value to restore it when the session ends.
        /// </summary>
        private bool backgroundApplied;
        private bool previousRunInBackground;
        private SharedItems sharedItems;
        private SharedPortals sharedPortals;
        private PartyQuests partyQuests;
        private TeammateHud teammateHud;
        private SupportSpells supportSpells;
        private ReceiptSaveQueue receiptSaves;
        /// <summary>
        /// Null means the name must be sent again on the next one-second pass. Scene loads,
        /// membership changes and connection events reset it.
        /// </summary>
        private String lastSentPlayerName;
        /// <summary>
        /// Per-peer remote state: the spawned avatar and pet avatars, the last decoded appearance,
        /// a minimap marker, and the display name and class the peer announced.
        /// </summary>
        private sealed class RemoteView
        {
            internal VisualAvatar avatar;
            internal VisualBundle appearance;
            internal RemoteMinimap minimap;
            internal readonly List<VisualAvatar> pets = new List<VisualAvatar>();
            internal string name = "Teammate";
            internal int partyClass;
            /// <summary>
            /// realtimeSinceStartup at which UpdateMemberMovement may next rebuild this peer's
            /// avatar (3 s after the previous try). 0 allows an immediate rebuild.
            /// </summary>
            internal float nextAttempt;
        }
        /// <summary>
        /// Keyed by peer id, plus a "pending" key that View uses when no peer exists. Poll removes
        /// the entries of departed peers but keeps "pending".
        /// </summary>
        private readonly Dictionary<string, RemoteView> remoteViews =
            new Dictionary<string, RemoteView>();
        private string remoteStatus = "No remote avatar";
        private int selectedClass;
        /// <summary>
        /// Set to -1 to request that the cosmetic class be sent again on the next one-second pass.
        /// </summary>
        private int lastSentClass = -1;
        /// <summary>
        /// Persisted cosmetic class. The menu's classChanged callback writes it back, and Setup
        /// clamps it into selectedClass.
        /// </summary>
        private ConfigEntry<int> classPreference;
        private readonly ClassMarkerTint localClassMarker = new ClassMarkerTint();
        /// <summary>
        /// The local player at index 0, followed by at most four active pets. It is refilled once
        /// per second in UpdateRemoteMovement, and combatVisuals reads it through a delegate.
        /// </summary>
        private readonly List<Component> localActors = new List<Component>();
        /// <summary>
        /// Last sampled pet positions keyed by Unity instance id, used to derive each pet's moving
        /// flag between 0.1 s frames.
        /// </summary>
        private readonly Dictionary<int, Vector3> lastPetPositions = new Dictionary<int, Vector3>();
        private DungeonDrag dungeonDrag;
        private SharedWorld sharedWorld;
        private CombatVisuals combatVisuals;
        private SharedActors sharedActors;
        private JoinerCombat joinerCombat;
        private RemoteMinimap remoteMinimap;
        private SharedFloors sharedFloors;
        private SharedDeath sharedDeath;
        private DownedState downedState;
        private HostMigrationState migrationState;
        private SpellAudio spellAudio;
        /// <summary>
        /// Signature of the last appearance that was sent. A new signature triggers a fresh
        /// capture; null forces one.
        /// </summary>
        private string lastAppearanceSignature;
        private float nextAppearance;
        private float nextItemTick;
        /// <summary>
        /// Frames and unscaled seconds accumulated toward the next fps sample, which is taken about
        /// once per second.
        /// </summary>
        private float fpsElapsed;
        private int fpsFrames;
        private float fps;
        private float nextPerformanceLog;
        /// <summary>
        /// Guards the log writer and the rate counters, because Log can be reached from Harmony
        /// callbacks as well as from Poll.
        /// </summary>
        private readonly object logLock = new object();
        /// <summary>
        /// Turns false the first time the legacy Input API throws, after which the F8 and Escape
        /// hotkeys are no longer polled.
        /// </summary>
        private bool legacyInputAvailable = true;
        /// <summary>
        /// Built lazily on the first DrawMemberIndicator call, because GUI.skin is only usable
        /// inside OnGUI.
        /// </summary>
        private GUIStyle indicatorStyle;
        private GUIStyle indicatorNameStyle;
        private Font indicatorFont;

        /// <summary>
        /// True while the co-op menu is open and claims input. Static so that other code can ask
        /// without a Plugin reference; false before Awake.
        /// </summary>
        internal static bool PanelOwnsInput => self?.nativeMenu?.BlocksInput == true;

        /// <summary>
        /// Reports whether the menu is currently blocking game input.
        /// </summary>
        bool UpdatePanelInput()
        {
            return nativeMenu?.BlocksInput == true;
        }

        /// <summary>
        /// True only when the pause helper is ready, a player exists, no level is loading, and the
        /// scene is a village or the dungeon. It gates the menu, the HUD and SupportScope.
        /// </summary>
        bool MenuAvailable
        {
            get
            {
                var scene=SceneManager.GetActiveScene().name;
                return sessionPause?.Ready==true && cachedPlayer && !gameplayLoading &&
                    (SessionRules.Village(scene)||scene=="Scene_Dungeon");
            }
        }

        /// <summary>
        /// Bound to F8. It does nothing outside gameplay, and it forces a state refresh so the
        /// panel is filled on the same tick it opens.
        /// </summary>
        void ToggleCoopMenu()
        {
            if(!MenuAvailable)return;
            EnsureNativeMenu();
            nativeMenu.SetOpen(!nativeMenu.IsOpen);
            nextMenuRefresh=0f;
        }

        /// <summary>
        /// Builds the menu once, with callbacks into this class. Each callback that changes a
        /// displayed value zeroes nextMenuRefresh so the next TickNativeMenu shows it.
        /// </summary>
        void EnsureNativeMenu()
        {
            if(nativeMenu!=null)return;
            nativeMenu=new NativeCoopMenu(new CoopMenuActions
            {
                host=()=>StartSession(true),
                join=()=>StartSession(false),
                close=()=>StopSession(),
                classChanged=value=>{selectedClass=PartyClass.Clamp(value);classPreference.Value=selectedClass;nextMenuRefresh=0f;},
                codeChanged=value=>{if(steamMode)joinCode=value;else localAddress=value;},
                paste=()=>{
                    // A null clipboard counts as empty. The trimmed text goes to the Steam lobby
                    // code or to the LAN address, depending on the current transport.
                    var pasted=(GUIUtility.systemCopyBuffer??"").Trim();
                    if(steamMode)joinCode=pasted;else localAddress=pasted;nextMenuRefresh=0f;
                },
                copy=()=>{
                    // Copy picks what the menu is currently showing: in Steam mode the lobby code
                    // once a lobby is open, else the typed code; the selected LAN address when
                    // hosting locally, or the typed address when joining locally.
                    var value=steamMode?(localSession.Busy?localSession.LobbyCode:joinCode):localSession.IsHosting?SelectedHostAddress:localAddress;
                    CopyLobbyCode(value);nextMenuRefresh=0f;
                },
                nextAddress=()=>{hostAddressIndex=(hostAddressIndex+1)%hostAddresses.Length;nextMenuRefresh=0f;},
                toggleTransport=()=>{if(!localSession.Busy)steamMode=!steamMode;nextMenuRefresh=0f;}
            },message=>Log(message,true));
        }

        /// <summary>
        /// Runs every frame. Outside gameplay it tears the menu down and restores the player's
        /// marker. Otherwise it ticks the class marker every frame and rebuilds the panel state at
        /// most every 0.2 s, with row 0 for the local player and one row per peer.
        /// </summary>
        void TickNativeMenu()
        {
            if(!MenuAvailable)
            {
                nativeMenu?.Dispose();nativeMenu=null;
                localClassMarker.Restore();
                return;
            }
            // The cosmetic class is shown only with at least one connected peer; solo play shows
            // class 0 whatever the preference is.
            bool multiplayer=localSession.IsConnected&&localSession.PeerIds.Length!=0;
            int selected=multiplayer?selectedClass:0;
            localClassMarker.Tick(cachedPlayer.transform,selected,
                multiplayer&&supportSpells?.Selected==localSession.MemberId,true,DownedState.Active);
            EnsureNativeMenu();
            if(Time.unscaledTime<nextMenuRefresh)return;
            nextMenuRefresh=Time.unscaledTime+.2f;
            var classes=new List<int>{selected};
            var names=new List<string>{LocalPlayerName()};
            var roles=new List<string>{localSession.IsHosting?"YOU / HOST":"YOU"};
            var locations=new List<string>{LocalLocation()};
            // View(id) creates a RemoteView for a peer that has none yet, so a row can show the
            // default "Teammate" name and class 0 before the peer's first announcement arrives.
            foreach(var id in localSession.PeerIds)
            {
                classes.Add(View(id).partyClass);
                names.Add(View(id).name);
                roles.Add(id==localSession.HostId?"HOST":"ADVENTURER");
                locations.Add(FrameLocation(localSession.Frame(id)));
            }
            bool village=SessionRules.Village(SceneManager.GetActiveScene().name);
            // Status text priority is migration, then connected, then lobby open, then idle.
            // canJoin requires a non-blank code only in Steam mode; LAN joins use localAddress as
            // typed.
            nativeMenu.Tick(true,new CoopMenuState
            {
                multiplayer=multiplayer,inVillage=village,
                classes=classes.ToArray(),selectedClass=selectedClass,
                names=names.ToArray(),roles=roles.ToArray(),locations=locations.ToArray(),
                hosting=localSession.IsHosting,busy=localSession.Busy,steam=steamMode,
                canConnect=village&&!localSession.Busy,
                canJoin=village&&!localSession.Busy&&(!steamMode||!string.IsNullOrWhiteSpace(joinCode)),
                status=localSession.Migrating?"Choosing the next party leader…":
                    localSession.IsConnected?"Your party is ready for adventure."
                    :localSession.Busy?"Your lobby is open. Gather your party."
                    :"An adventure is better with company.",
                code=steamMode?(localSession.Busy?localSession.LobbyCode:joinCode):
                    localSession.IsHosting?SelectedHostAddress:localAddress,
                addressCount=hostAddresses.Length,addressIndex=hostAddressIndex,
                note=!steamMode
                    ?clock.Elapsed.TotalSeconds<codeCopiedUntil?"IP copied.":
                        localSession.IsHosting
                            ?"127.0.0.1: this PC. Next IP: other networks. TCP 28761."
                            :"Enter the host's IPv4; use 127.0.0.1 on this PC. TCP 28761."
                    :clock.Elapsed.TotalSeconds<codeCopiedUntil?"Code copied. Send it to your friends.":
                        !village?"Return to the village to host or join.":
                        localSession.Busy?"Share this code. Friends join from their village."
                        :"Up to four players. Everyone joins from the village.",
                error=connectionError,
                footer="OPEN ALPHA 0.20.6  /  F8 or Escape to close"
            });
        }

        /// <summary>
        /// True while the joiner link is stalled, a recovery is pending, the host is migrating, or
        /// the peer currently in ContextPeer is in the host's stalled set. The teammate HUD is
        /// hidden while it holds.
        /// </summary>
        internal static bool ConnectionBlocked =>
            self != null && (self.connectionStalled || self.recoveryPending||
                self.localSession.Migrating||
                (self.localSession.ContextPeer!=null && self.stalledPeers.Contains(
                    self.localSession.ContextPeer)));
        internal static bool RecoveryPending => self?.recoveryPending==true;
        /// <summary>
        /// The modulo keeps the index in range if hostAddresses is replaced by a shorter array;
        /// StartSession also resets the index to 0.
        /// </summary>
        string SelectedHostAddress => hostAddresses[hostAddressIndex%hostAddresses.Length];

        /// <summary>
        /// A null id resolves to ContextPeer, then to the first peer, then to "pending", so callers
        /// that set ContextPeer get that peer's view. A missing entry is created with its own
        /// minimap.
        /// </summary>
        RemoteView View(String id)
        {
            id=id??localSession.ContextPeer??
                localSession.PeerIds.FirstOrDefault()??"pending";
            if(!remoteViews.TryGetValue(id,out var view))
            {
                view=new RemoteView{minimap=new RemoteMinimap(
                    message=>Log(message,true))};
                remoteViews[id]=view;
            }
            return view;
        }
        /// <summary>
        /// Each of these properties goes through View(null), so they read and write the RemoteView
        /// of the current ContextPeer, or of the first peer when none is set.
        /// </summary>
        VisualAvatar remoteAvatar
        {
            get => View(null).avatar;
            set => View(null).avatar=value;
        }
        VisualBundle remoteAppearance
        {
            get => View(null).appearance;
            set => View(null).appearance=value;
        }
        List<VisualAvatar> remotePets => View(null).pets;
        float nextRemoteAttempt
        {
            get => View(null).nextAttempt;
            set => View(null).nextAttempt=value;
        }
        string remotePlayerName
        {
            get => View(null).name;
            set => View(null).name=value;
        }

        /// <summary>
        /// Queues a native save with a completion callback. It dereferences self and receiptSaves,
        /// so it needs a completed Setup.
        /// </summary>
        internal static void SaveReceipt(Action saved)=>self.receiptSaves.Request(saved);

        /// <summary>
        /// Any exception, including a missing Assembly-CSharp (First throws), a hash mismatch or a
        /// throw from inside Setup, is logged and disables the component.
        /// </summary>
        private void Awake()
        {
            self=this;
            try
            {
                var native = AppDomain.CurrentDomain.GetAssemblies().First(a => a.GetName().Name == "Assembly-CSharp");
                var hash = Hash(native.Location);
                if (hash != PinnedAssemblySha256) throw new InvalidOperationException("Unsupported game build; diagnostics disabled. Do not use this build for copied-save testing.");
                Setup(native, hash);
            }
            catch (Exception ex) { Logger.LogError(ex); enabled = false; }
        }

        /// <summary>
        /// Everything after the build pin: config, save hooks, diagnostics hooks and features.
        /// Throws to Awake's catch on a failure.
        /// </summary>
        internal void Setup(Assembly native, string hash)
        {
            {
                // A non-empty SaveDirectory selects test mode, where saves are redirected into
                // that folder. Empty keeps the game's saves and backs each one up under
                // BepInEx/save-backups.
                var requestedSaveDirectory=Config.Bind("Testing","SaveDirectory","",
                    "Optional dedicated copied-save directory. Empty uses normal game saves with an automatic backup.").Value;
                var testSaveMode=!string.IsNullOrWhiteSpace(requestedSaveDirectory);
                saveDirectory=testSaveMode
                    ?Path.GetFullPath(requestedSaveDirectory)
                    :Path.Combine(Paths.BepInExRootPath,"save-backups");
                // Steam networking defaults to on only outside test mode, since test copies are
                // meant for same-PC or LAN play.
                steamMode=Config.Bind("Networking","UseSteam",!testSaveMode,
                    "Use Steam lobby networking. Disable for same-PC or local network play.").Value;
                localAddress=Config.Bind("Networking","LocalHostAddress","127.0.0.1",
                    "Host IPv4 address for Local play joining. Use the host local network IPv4, or 127.0.0.1 for same-PC tests. TCP port 28761.").Value;
                instanceLabel=Config.Bind("Testing","InstanceLabel","SINGLE TEST",
                    "Visible test-copy role; does not establish a network connection.").Value;
                classPreference=Config.Bind("Appearance","CosmeticClass",0,
                    "Cosmetic role: 0 Unassigned, 1 Wizard, 2 Fighter, 3 Archer, 4 Assassin. Does not affect gameplay.");
                selectedClass=PartyClass.Clamp(classPreference.Value);
                detailedEvents=Config.Bind("Diagnostics","DetailedEvents",false,
                    "Enable frequent combat/inventory hooks for a dedicated trace. Restart required; leave off for normal performance testing.").Value;
                // In test mode the folder and its FateMainSave.save must exist before any
                // redirection is installed; otherwise Setup throws and the plugin is disabled.
                if(testSaveMode && (!Directory.Exists(saveDirectory)||!File.Exists(Path.Combine(saveDirectory,"FateMainSave.save")))) throw new InvalidOperationException("Copied test save is missing: "+saveDirectory);
                var save = native.GetType("Tivola.Framework.SaveManagerStandalone", true);
                // Both hooks target GetFilePath(string), so its signature is checked first: a
                // changed signature aborts Setup rather than patching the wrong method.
                var getPath = save.GetMethod("GetFilePath", Flags, null, new[] { typeof(string) }, null);
                if (getPath == null || getPath.ReturnType != typeof(string)) throw new MissingMethodException("Save path hook missing");
                var manager = native.GetType("Tivola.Framework.SaveManager", true);
                // Redirection has to be in place before the game's first load. If the backend
                // reports an earlier load, Setup refuses to continue.
                var loaded = manager.GetProperty("HasEverLoaded", Flags).GetValue(null, null);
                if ((bool)loaded) throw new InvalidOperationException("Save backend already loaded; copied-save isolation cannot be established.");
                harmony = new Harmony(Id);
                // Test mode replaces the path with a prefix; normal mode keeps the game's path and
                // only observes it in a postfix to make backups.
                if(testSaveMode)harmony.Patch(getPath,prefix:new HarmonyMethod(typeof(Plugin), nameof(SavePathPrefix)));
                else harmony.Patch(getPath,postfix:new HarmonyMethod(typeof(Plugin),nameof(NormalSavePathObserved)));
                var logBase = Path.Combine(Paths.BepInExRootPath, "diagnostics");
                Directory.CreateDirectory(logBase);
                // One log per session, named by UTC time to the second. Passing false to
                // StreamWriter overwrites a file with the same name.
                events = new StreamWriter(Path.Combine(logBase, "session-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + ".log"), false);
                Log("START unity=" + Application.unityVersion + " assembly=" + hash + " copied-save=" + saveDirectory);
                Log("MODE "+(detailedEvents ? "detailed events" : "lightweight: manual snapshots and lifecycle events"));
                Log("INSTANCE " + instanceLabel + " networking=not connected");
                // A throw from the appearance codec self-test aborts Setup through Awake's catch,
                // so no networking starts with a broken codec.
                VisualAppearance.SelfTest();
                Log("APPEARANCE_CODEC_SELFTEST passed",true);
                // Each spec is "Namespace.Type.Method" and is split at its last dot. Every
                // non-abstract, non-generic overload declared on that type is patched. Missing
                // types or methods are logged as MISSING, and a single failed patch is logged
                // without stopping the rest.
                foreach (var spec in detailedEvents ? Hooks : LightweightHooks)
                {
                    int dot = spec.LastIndexOf('.');
                    var type = native.GetType(spec.Substring(0, dot));
                    var name = spec.Substring(dot + 1);
                    var methods = type?.GetMethods(Flags).Where(m => m.DeclaringType == type && m.Name == name && !m.IsAbstract && !m.ContainsGenericParameters).ToArray();
                    if (methods == null || methods.Length == 0) { Log("MISSING " + spec); continue; }
                    foreach (var method in methods)
                    {
                        try
                        {
                            // Static targets get StaticObserved because they have no __instance to
                            // bind; both routes end in Observe.
                            harmony.Patch(method, postfix: new HarmonyMethod(typeof(Plugin), method.IsStatic ? nameof(StaticObserved): nameof(Observed)));
                            Log("HOOK " + spec + " token=" + method.MetadataToken.ToString("X8") + " return=" + method.ReturnType.Name + " args=" + string.Join(",", method.GetParameters().Select(p => p.ParameterType.Name)));
                        }
                        catch (Exception ex) { Log("HOOK_FAILED " + spec + " " + ex.GetType().Name); }
                    }
                }
                SceneManager.sceneLoaded += SceneLoaded;
                // Constructed outside any try, as are RemoteMinimap, ReceiptSaveQueue and
                // HostMigrationState, so a throw from any of these aborts the rest of Setup.
                teammateHud = new TeammateHud(native,localSession,
                    ()=>cachedPlayer,()=>MenuAvailable&&!FloorEntryPending&&!ConnectionBlocked,
                    message=>Log(message,true))
                {
                    CosmeticClass=()=>selectedClass
                };
                // From here on, each optional feature sits in its own try. A failure leaves that
                // field null and disables only that feature, and later wiring checks those fields
                // before using them.
                try{sessionPause=new SessionPause(harmony,native,
                    message=>Log(message,true));}
                catch(Exception exception){base.Logger.LogError("Menu pause feature disabled: "+exception);}
                // Patched only if the method exists. The prefix marks loading and tears down
                // remote visuals before the game generates a level.
                var levelCreate = AccessTools.Method(native.GetType("Tableflip.LevelGenerator"), "Create");
                if (levelCreate != null) harmony.Patch(levelCreate, prefix: new HarmonyMethod(typeof(Plugin), nameof(BeginLevelLoading)));
                try{sharedItems=new SharedItems(harmony,native,localSession,
                    ()=>cachedPlayer,CurrentCampaign,
                    ()=>SceneManager.GetActiveScene().name,
                    ()=>sessionPause!=null&&sessionPause.Ready&&!gameplayLoading,
                    SharedScope,Path.Combine(logBase,"item-transactions.jsonl"),
                    message=>Log(message,true));}
                catch(Exception exception){base.Logger.LogError("Shared item feature unavailable: "+exception);}
                try{sharedPortals=new SharedPortals(harmony,native,localSession,SharedScope,
                    message=>Log(message,true));}
                catch(Exception exception){base.Logger.LogError("Shared portals unavailable: "+exception);}
                // Adds a prefix to the three-argument OnState* callbacks whose first parameter is
                // an Animator on these animation state types. VisualIdleGuard returning false
                // skips the game's handler.
                foreach(var stateName in new[]{"Tableflip.UniqueIdleAnimationState",
                    "Tableflip.AttackAnimationState","Tableflip.DeathAnimationState"})
                {
                    foreach(var method in native.GetType(stateName,true)
                        .GetMethods(BindingFlags.Public|BindingFlags.NonPublic|
                            BindingFlags.Instance|BindingFlags.DeclaredOnly)
                        .Where(method=>method.Name.StartsWith("OnState",StringComparison.Ordinal)&&
                            method.GetParameters().Length==3&&
                            method.GetParameters()[0].ParameterType==typeof(Animator)))
                    {
                        harmony.Patch(method,prefix:new HarmonyMethod(
                            typeof(Plugin),nameof(VisualIdleGuard)));
                    }
                }
                // The instance is not kept; its QuestReady hook is assigned as a static further
                // down.
                new VillageEntryGate(harmony,native,localSession,message=>Log(message,true));
                try{dungeonDrag=new DungeonDrag(harmony,native,localSession,
                    ()=>sessionPause!=null&&sessionPause.Ready&&!gameplayLoading,
                    CurrentCampaign,()=>saveDirectory,
                    message=>Log(message,true));}
                catch(Exception exception){base.Logger.LogError("Dungeon drag unavailable: "+exception);}
                try
                {
                    supportSpells=new SupportSpells(harmony,native,localSession,
                        ()=>cachedPlayer,SupportScope,message=>Log(message,true));
                    // Ray picking for support spells: among remote views that have an avatar, it
                    // returns the id with the smallest hit distance, or null when nothing is hit.
                    supportSpells.PickModel=ray=>remoteViews
                        .Where(pair=>pair.Value.avatar!=null)
                        .Select(pair=>new{id=pair.Key,distance=pair.Value.avatar.PickDistance(ray)})
                        .Where(pair=>pair.distance.HasValue)
                        .OrderBy(pair=>pair.distance.Value).Select(pair=>pair.id).FirstOrDefault();
                    // These HUD hooks are assigned only when SupportSpells was built, so without
                    // it the HUD has no targeting delegates.
                    teammateHud.SelectTarget=id=>supportSpells.Select(id,true);
                    teammateHud.SelectedTarget=()=>supportSpells.Selected;
                    teammateHud.CastTarget=id=>supportSpells.CastSelected(id);
                    teammateHud.SameSpace=id=>supportSpells.IsMemberHere(id);
                }
                catch(Exception exception){base.Logger.LogError("Support spell feature unavailable: "+exception);}
                try{downedState=new DownedState(harmony,native,localSession,
                    ()=>cachedPlayer,SupportScope,message=>Log(message,true));}
                catch(Exception exception){base.Logger.LogError("Downed feature unavailable: "+exception);}
                // Floor synchronization depends on DungeonDrag and is skipped when that feature
                // failed to build.
                try{if(dungeonDrag!=null)sharedFloors=new SharedFloors
                    (harmony,native,localSession,dungeonDrag,
                    ()=>sessionPause!=null&&sessionPause.Ready&&!gameplayLoading,
                    CurrentCampaign,message=>Log(message,true));}
                catch(Exception exception){base.Logger.LogError(
                    "Individual floor synchronization unavailable: "+exception);}
                try{sharedWorld=new SharedWorld(harmony,native,localSession,SharedScope,
                    ()=>cachedPlayer,message=>Log(message,true));}
                catch(Exception exception){base.Logger.LogError("Shared objects unavailable: "+exception);}
                try{combatVisuals=new CombatVisuals(harmony,native,localSession,
                    SharedScope,()=>localActors,message=>Log(message,true));}
                catch(Exception exception){base.Logger.LogError("Combat visuals unavailable: "+exception);}
                // This lambda reads sharedActors when it is called, not when it is created, so it
                // picks up the SharedActors instance built just below.
                try{spellAudio=new SpellAudio(harmony,native,localSession,SharedScope,
                    actor=>combatVisuals!=null&&combatVisuals.IsLocal(actor)||
                        sharedActors?.OwnsAudio(actor)==true,
                    message=>Log(message,true));}
                catch(Exception exception){base.Logger.LogError("Spell audio unavailable: "+exception);}
                try{sharedActors=new SharedActors(harmony,native,localSession,SharedScope,
                    ()=>cachedPlayer,actor=>combatVisuals!=null&&combatVisuals.IsLocal(actor),
                    actor=>combatVisuals.CaptureWorld(actor),message=>Log(message,true));}
                catch(Exception exception){base.Logger.LogError("NPC/enemy synchronization unavailable: "+exception);}
                remoteMinimap=new RemoteMinimap(message=>Log(message,true));
                // JoinerCombat needs SharedActors and is skipped without it.
                try{if(sharedActors!=null)joinerCombat=new JoinerCombat
                    (harmony,native,localSession,SharedScope,()=>cachedPlayer,
                    sharedActors,message=>Log(message,true));}
                catch(Exception exception){base.Logger.LogError("Joiner combat unavailable: "+exception);}
                try{partyQuests=new PartyQuests(harmony,native,localSession,
                    ()=>cachedPlayer,CurrentCampaign,logBase,
                    message=>Log(message,true));}
                catch(Exception exception){base.Logger.LogError("Party quests unavailable: "+exception);}
                // Village entry waits for party quests; with no PartyQuests the lambda returns
                // false.
                VillageEntryGate.QuestReady=()=>partyQuests?.Ready==true;
                // Two-way link: floors wait for quest readiness and ask whether recovery is
                // needed, while quests can ask floors to recover or report a healthy floor.
                if(sharedFloors!=null&&partyQuests!=null)
                {
                    sharedFloors.QuestsReady=()=>partyQuests.Ready;
                    sharedFloors.NeedsQuestRecovery=partyQuests.NeedsFloorRecovery;
                    partyQuests.RecoverFloor=sharedFloors.RequestQuestRecovery;
                    partyQuests.HealthyFloor=sharedFloors.ReportHealthyFloor;
                }
                // Reads the game's static isSaving flag and calls its static RequestSave(callback)
                // through reflection on every use.
                receiptSaves=new ReceiptSaveQueue(
                    ()=>Convert.ToBoolean(AccessTools.Field(NativeTypes.Get("Tableflip.SaveData"),
                        "isSaving").GetValue(null)),
                    done=>AccessTools.Method(NativeTypes.Get("Tableflip.SaveData"),
                        "RequestSave").Invoke(null,new object[]{done}),
                    exception=>Log("RECEIPT_SAVE_FAILED "+exception.GetBaseException(),true));
                // Quest UI and rewards use each member's announced class tint and name; a null
                // member shows as "Teammate".
                if(partyQuests!=null)
                {
                    partyQuests.MemberColor=member=>PartyClass.NameTint(View(member).partyClass,false);
                    partyQuests.MemberName=member=>member==null?"Teammate":View(member).name;
                    partyQuests.PeerFollower=member=>joinerCombat?.TargetFor(member);
                    if(sharedItems!=null)partyQuests.GrantItemReward=
                        (reward,saved)=>sharedItems.GrantQuestReward(reward,saved);
                }
                // sharedFloors only exists when dungeonDrag does, so dungeonDrag is non-null
                // inside this block.
                if(sharedFloors!=null)
                {
                    sharedItems.Expedition=()=>dungeonDrag?.Expedition;
                    sharedItems.QuestItemKey=item=>partyQuests?.ItemObjective(item);
                    sharedItems.QuestItemOwners=item=>partyQuests?.ItemOwners(item);
                    sharedItems.QuestOwnerForMember=member=>partyQuests?.OwnerForMember(member);
                    dungeonDrag.CaptureGold=active=>sharedItems.CaptureDragGold(active);
                    dungeonDrag.ApplyGold=(active,drops)=>sharedItems.ApplySavedGold(active,drops);
                    sharedFloors.ApplyGold=(active,drops)=>sharedItems.ApplySavedGold(active,drops);
                    sharedFloors.FilterGold=drops=>sharedItems.FilterSavedGold(drops);
                    sharedFloors.FilterItems=packet=>sharedItems.FilterFloorSnapshot(packet);
                    // Builds one FloorArrival packet from actors, world objects and item drops.
                    // ApplyArrival below applies the parts in the same order: actors, then
                    // objects, then drops.
                    sharedFloors.CaptureArrival=active=>
                    {
                        var packet=new FloorArrival();
                        sharedActors.CaptureArrival(packet,active);
                        packet.objects=sharedWorld.CaptureArrival(active);
                        packet.drops=sharedItems.CaptureArrival(active);
                        return packet;
                    };
                    sharedFloors.ApplyArrival=(active,packet)=>
                    {
                        sharedActors.ApplyArrival(packet);
                        sharedWorld.ApplyArrival(active,packet.objects);
                        sharedItems.ApplyArrival(active,packet.drops);
                    };
                }
                if(sharedFloors!=null)try{sharedDeath=new SharedDeath(harmony,native,
                    localSession,sharedFloors,message=>Log(message,true));}
                    catch(Exception exception){base.Logger.LogError(
                        "Shared death unavailable: "+exception);}
                // Migration exports the floor authority parts, then adds "items" and "quests"
                // entries. On import, those two keys go to their owners and every other key goes
                // to sharedFloors.
                migrationState=new HostMigrationState(localSession,
                    Path.Combine(logBase,"migration"),()=>
                    {
                        var parts=
                            sharedFloors?.ExportAuthorityParts()??new Dictionary<string,string>();
                        if(sharedItems!=null)parts["items"]=sharedItems.ExportAuthority();
                        if(partyQuests!=null)parts["quests"]=partyQuests.ExportAuthority();
                        return parts;
                    },(key,body)=>
                    {
                        if(key=="items"){sharedItems.ImportAuthority(body);return;}
                        if(key=="quests"){partyQuests.ImportAuthority(body);return;}
                        sharedFloors.ImportAuthority(body);
                    },message=>Log(message,true));
                if(partyQuests!=null)
                    partyQuests.MigrationFence=action=>migrationState.Fence(action);
                // Ensures a driver exists so Poll starts even before the player spawns.
                EnsureDriver();
            }
        }

        /// <summary>
        /// Postfix used in normal save mode. It records the save folder, then copies each existing
        /// save file once per process (paths compared case-insensitively) into a folder stamped to
        /// 100 ns and checks the copy's hash. A throw propagates into the game's save-path call.
        /// </summary>
        static void NormalSavePathObserved(string __result)
        {
            if(string.IsNullOrWhiteSpace(__result)) throw new IOException("Native save path was empty");
            var source=Path.GetFullPath(__result);
            saveDirectory=Path.GetDirectoryName(source);
            // A file that does not exist yet, such as a new save, gets no backup; a path already
            // backed up is skipped.
            if(!File.Exists(source)||backedUpNormalSaves.Contains(source))return;
            var directory=Path.Combine(Paths.BepInExRootPath,"save-backups",DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fffffff"));
            Directory.CreateDirectory(directory);
            var backup=Path.Combine(directory,Path.GetFileName(source));
            // overwrite is false, so File.Copy throws rather than replacing an existing backup.
            File.Copy(source,backup,false);
            if(Hash(source)!=Hash(backup)) throw new IOException("Automatic normal-save backup verification failed");
            backedUpNormalSaves.Add(source);
            self.Log("NORMAL_SAVE_BACKUP source="+source+" backup="+backup,true);
        }

        /// <summary>
        /// Accepts only a bare file name, with no directory parts or "..". For "FateMainSave" the
        /// result is saveDirectory/FateMainSave.save. Returning false skips the game's method, so
        /// this path is the one it uses.
        /// </summary>
        static bool SavePathPrefix(string __0, ref string __result)
        {
            if (string.IsNullOrEmpty(__0) || Path.GetFileName(__0) != __0 || __0.Contains("..")) throw new InvalidOperationException("Unexpected save filename");
            __result = Path.Combine(saveDirectory, __0 + ".save");
            self.Log("SAVE_PATH " + __result);
            return false;
        }

        static void StaticObserved(MethodBase __originalMethod, object[] __args)
        {
            Observe(__originalMethod, null, __args);
        }
        /// <summary>
        /// Lets the game's handler run only for a live Animator on a Tableflip.Character that
        /// SharedActors does not mark as a replica; all other animators skip it.
        /// </summary>
        static bool VisualIdleGuard(Animator __0)
        {
            return __0 && __0.GetComponent(NativeTypes.Get("Tableflip.Character")) &&
                self.sharedActors?.IsReplicaAnimator(__0)!=true;
        }
        static void Observed(MethodBase __originalMethod, object __instance, object[] __args)
        {
            Observe(__originalMethod, __instance, __args);
        }

        /// <summary>
        /// Besides logging, two hooks drive state: a player spawn clears the object cache and
        /// attaches the driver to PlayerManager, and level completion or save load clears
        /// gameplayLoading. These hooks are in both hook lists. Log lines here are non-essential,
        /// so the rate cap applies.
        /// </summary>
        static void Observe(MethodBase method, object instance, object[] args)
        {
            try
            {
                if (method.DeclaringType.FullName == "Tableflip.PlayerManager" && method.Name == "RequestPlayerSpawn") { ObjectCache.Clear(); EnsureDriver(instance as Component); }
                if (method.DeclaringType.FullName == "Tableflip.LevelGenerator" && (method.Name == "OnFinishCreation" || method.Name == "FinishLoadSave")) self.gameplayLoading = false;
                self.Log("CALL " + method.DeclaringType.FullName + "." + method.Name + " object=" + Describe(instance) + " args=[" + string.Join(";", args.Select(Describe)) + "]",false);
            }
            catch (Exception error) { self.Logger.LogWarning("Observation failed: " + error.GetType().Name); }
        }

        /// <summary>
        /// Runs before level generation. It tells peers this player is unavailable, destroys every
        /// remote avatar and minimap, and releases scene-bound items, actors and cached appearance
        /// assets.
        /// </summary>
        static void BeginLevelLoading()
        {
            self.gameplayLoading = true;
            self.localSession.SubmitFrame(PlayerFrame.Unavailable);
            self.RemoveAllRemoteAvatars();
            self.remoteMinimap?.Dispose();
            self.sharedItems?.ReleaseDungeonObjects();
            PartyQuests.ReleaseSceneActors();
            VisualAppearance.ClearAssets();
        }

        /// <summary>
        /// Reaching a village completes a pending recovery, and menu scenes end the session. A
        /// dungeon scene stays marked as loading until a level-finish hook clears it. Every
        /// per-scene cache and every "already sent" marker is reset.
        /// </summary>
        void SceneLoaded(Scene scene, LoadSceneMode mode)
        {
            if(recoveryStarted&&SessionRules.Village(scene.name))
            {
                recoveryPending=recoveryStarted=false;
                recoveryReason=null;
            }
            if(SessionRules.Village(scene.name))
                sharedItems?.ReleaseDungeonObjects();
            if (scene.name.Contains("MainMenu") || scene.name == "Scene_GameSelect" ||
                scene.name == "Scene_Engagement" || scene.name=="Scene_Startup")
                StopSession();
            sessionPause?.ResetScene();
            // Only the dungeon starts in the loading state; other scenes are usable at once.
            gameplayLoading=scene.name=="Scene_Dungeon";
            localSession.SubmitFrame(PlayerFrame.Unavailable);
            ObjectCache.Clear();
            cachedPlayer = null;
            hasPreviousPosition = false;
            lastSentPlayerName=null;
            lastSentClass=-1;
            lastAppearanceSignature=null;
            nextAppearance=0f;
            RemoveVisualAvatar();
            RemoveAllRemoteAvatars();
            EnsureDriver();
            Log("SCENE " + scene.name + " mode=" + mode);
            remoteMinimap?.Dispose();
            VisualAppearance.ClearAssets();
        }

        /// <summary>
        /// Keeps exactly one driver. It prefers the PlayerManager object, so it shares that
        /// object's lifetime; with none found, a new object marked DontDestroyOnLoad is used.
        /// </summary>
        private static void EnsureDriver(Component anchor = null)
        {
            if (FindObjectOfType<DiagnosticsDriver>()) return;
            if (!anchor) anchor = Find("Tableflip.PlayerManager") as Component;
            var owner = anchor ? anchor.gameObject : new GameObject("FateDiagnostics.Driver");
            if (!anchor) UnityEngine.Object.DontDestroyOnLoad(owner);
            owner.AddComponent<DiagnosticsDriver>();
            self.Log("DRIVER attached to " + owner.name);
        }

        internal static void DriverUpdate() => self?.Poll();
        /// <summary>
        /// True while a shared floor is loading or the host is migrating; the HUD and SupportScope
        /// hold off during it.
        /// </summary>
        internal static bool FloorEntryPending => self?.sharedFloors?.Loading==true || self?.localSession.Migrating==true;
        /// <summary>
        /// Draws the off-screen teammate arrows first, then the recovery overlay, then the downed
        /// and pause notices.
        /// </summary>
        internal static void DriverGUI()
        {
            self?.DrawTeammateIndicator();
            self?.DrawConnectionRecovery();
            DownedState.Draw();
            SessionPause.DrawNotice();
        }
        internal static void DriverQuit()
        {
            self?.localSession.Dispose();
            self?.FlushLogs();
        }

        /// <summary>
        /// Order matters: transport tick, then membership change, migration, health and recovery,
        /// queued saves, local events, pruning of departed peers' views, message routing,
        /// half-second feature ticks, applying hosting and connection changes, hotkeys and menu,
        /// per-frame visuals, and finally the two-second status poll.
        /// </summary>
        private void Poll()
        {
            UpdatePanelInput();
            try { localSession.Tick(); }
            catch (Exception exception) { Log("TRANSPORT_TICK_FAILED " + exception.GetBaseException().Message, true); }
            // A join or leave changes this string, and the reset below then re-announces name,
            // class and appearance to everyone.
            var members=string.Join(",",localSession.PeerIds);
            if(members!=lastMemberSet)
            {
                lastMemberSet=members;
                lastAppearanceSignature=null;
                lastSentPlayerName=null;
                lastSentClass=-1;
                nextAppearance=0f;
            }
            try{migrationState?.Tick(clock.Elapsed.TotalSeconds);}
            catch(Exception exception)
            {Log("HOST_MIGRATION_STATE_FAILED "+exception.GetBaseException(),true);}
            CheckConnectionHealth();
            receiptSaves?.Tick();
            // Every local connection event is logged and also forces a re-announce, since a new
            // link may have missed earlier messages.
            while (localSession.Events.TryDequeue(out var localEvent))
            {
                Log("LOCAL_CONNECTION " + localEvent,true);
                lastAppearanceSignature=null;
                lastSentPlayerName=null;
                lastSentClass=-1;
                nextAppearance=0f;
            }
            // Views of peers no longer in the session are disposed and forgotten, along with their
            // combat visuals; "pending" is kept.
            foreach(var id in remoteViews.Keys.Where(
                id=>id!="pending"&&!localSession.PeerIds.Contains(id)).ToArray())
            {
                DisposeView(remoteViews[id]);
                remoteViews.Remove(id);
                combatVisuals?.RemoveMember(id);
            }
            // Messages from senders that are neither the host nor a current peer are dropped.
            // ContextPeer is set to the sender so that View(null) and SharedScope refer to it, and
            // the finally clears it.
            while (localSession.Messages.TryDequeue(out var message))
            {
                if(message.Source!=localSession.HostId&&
                    !localSession.PeerIds.Contains(message.Source))
                {Log("STALE_MEMBER_MESSAGE "+message.Kind,true);continue;}
                localSession.ContextPeer=message.Source;
                try
                {
                    // The host forwards cosmetic and audio messages to the other members before
                    // handling them itself.
                    if(localSession.IsHosting&&
                        (message.Kind=="appearance"||message.Kind=="player-name"||
                         message.Kind=="player-class"||message.Kind.StartsWith("visual-",StringComparison.Ordinal)||
                         message.Kind=="spell-sound"))
                        localSession.Relay(message);
                    // HUD updates are consumed here (and relayed by the host) and never reach the
                    // dispatch chain below.
                    if(message.Kind=="party-hud")
                    {teammateHud.Receive(message);if(localSession.IsHosting)localSession.Relay(message);continue;}
                    // The host routes addressed combat messages meant for another member. Both
                    // sender and recipient frames must be on the packet's floor, and the floor
                    // authority must be the sender for joiner-hit or the recipient otherwise. A
                    // failure throws and is logged below without relaying. A message that passes
                    // is relayed and not handled locally.
                    if(localSession.IsHosting&&
                        !string.IsNullOrEmpty(message.Recipient)&&
                        message.Recipient!=localSession.MemberId&&
                        (message.Kind=="actor-hit"||message.Kind.StartsWith("joiner-",StringComparison.Ordinal)))
                    {
                        var packetScope=message.Kind=="joiner-defense"
                            ?PayloadCodec.Decode<JoinerDefense>(message.Data).scope
                            :PayloadCodec.Decode<ActorHit>(message.Data).scope;var authority=packetScope==null?null:localSession.Authority(packetScope.scene,packetScope.campaign,packetScope.realm,packetScope.depth);
                        var sender=localSession.Frame(message.Source);var target=localSession.Frame(message.Recipient);
                        if(packetScope==null||!sender.Ready||sender.Scene!=packetScope.scene||
                            sender.Realm!=packetScope.realm||sender.Depth!=packetScope.depth||
                            !target.Ready||target.Scene!=packetScope.scene||
                            target.Realm!=packetScope.realm||target.Depth!=packetScope.depth||
                            (message.Kind=="joiner-hit"?message.Source!=authority:message.Recipient!=authority))
                            throw new IOException("Combat routing outside shared floor");
                        localSession.Relay(message);continue;
                    }
                    // World actions must come from a sender standing on the action's floor. Claims
                    // must be addressed to that floor's authority, and approvals or denials must
                    // come from it. After relaying, the host handles the message itself only when
                    // it is broadcast or addressed to the host.
                    if(localSession.IsHosting&&message.Kind.StartsWith("world-",StringComparison.Ordinal))
                    {
                        var action=PayloadCodec.Decode<ObjectAction>(message.Data);
                        var sender=localSession.Frame(message.Source);
                        if(action?.scope==null||!sender.Ready||sender.Scene!=action.scope.scene||
                            sender.Realm!=action.scope.realm||sender.Depth!=action.scope.depth)
                            throw new IOException("World message outside sender floor");
                        var authority=localSession.Authority(action.scope.scene,action.scope.campaign,
                            action.scope.realm,action.scope.depth);
                        if((message.Kind=="world-claim"&&message.Recipient!=authority)||
                            ((message.Kind=="world-approved"||message.Kind=="world-denied")&&
                                message.Source!=authority))
                            throw new IOException("Wrong world authority");
                        localSession.Relay(message);
                        if(!string.IsNullOrEmpty(message.Recipient)&&
                            message.Recipient!=localSession.MemberId)continue;
                    }
                    // Actor catalogs and states are relayed only when their sender is the
                    // authority of the packet's floor; others are logged and dropped. An accepted
                    // packet still falls through to local handling.
                    if(localSession.IsHosting&&
                        (message.Kind=="actor-catalog"||message.Kind=="actor-state"))
                    {
                        var packetScope=message.Kind=="actor-catalog"
                            ?PayloadCodec.Decode<ActorCatalog>(message.Data).scope
                            :ActorCodec.Decode(message.Data).scope;
                        if(packetScope==null||localSession.Authority(
                            packetScope.scene,packetScope.campaign,
                            packetScope.realm,packetScope.depth)!=message.Source)
                        {
                            Log("ACTOR_STALE_AUTHORITY_PACKET "+message.Source,true);
                            continue;
                        }
                        localSession.Relay(message);
                    }
                    if(message.Kind.StartsWith("migration-",StringComparison.Ordinal))
                    {migrationState?.Receive(message);continue;}
                    if(message.Kind.StartsWith("revive-",StringComparison.Ordinal))
                    {downedState?.ReceiveRevive(message);continue;}
                    if(message.Kind.StartsWith("support-",StringComparison.Ordinal))
                    {supportSpells?.Receive(message);continue;}
                    // A new appearance replaces the sender's stored one and destroys its avatar;
                    // zeroing the attempt time lets UpdateMemberMovement rebuild it on the next
                    // frame.
                    if(message.Kind=="appearance")
                    {
                        remoteAppearance=VisualAppearance.Decode(message.Data);
                        RemoveRemoteAvatar();
                        nextRemoteAttempt=0f;
                        Log("REMOTE_APPEARANCE actors="+remoteAppearance.actors.Length,true);
                    }
                    else if(dungeonDrag!=null&&message.Kind.StartsWith("drag-",StringComparison.Ordinal))
                    {
                        // Errors in drag and floor handling go to the feature's own Fail method
                        // instead of the generic NETWORK_MESSAGE_FAILED log.
                        try{dungeonDrag.Receive(message);}
                        catch(Exception exception){dungeonDrag.Fail(exception);}
                    }
                    else if(sharedWorld!=null&&message.Kind.StartsWith("world-",StringComparison.Ordinal))
                        sharedWorld.Receive(message);
                    else if(combatVisuals!=null&&message.Kind.StartsWith("visual-",StringComparison.Ordinal))
                        combatVisuals.Receive(message);
                    else if(sharedActors!=null&&message.Kind.StartsWith("actor-",StringComparison.Ordinal))
                        CoopTiming.Step("receive."+message.Kind,()=>sharedActors.Receive(message));
                    else if(joinerCombat!=null&&message.Kind.StartsWith("joiner-",StringComparison.Ordinal))
                        joinerCombat.Receive(message);
                    else if(sharedFloors!=null&&message.Kind.StartsWith("floor-",StringComparison.Ordinal))
                    {
                        try{sharedFloors.Receive(message);}
                        catch(Exception exception){sharedFloors.Fail(exception);}
                    }
                    else if(spellAudio!=null&&message.Kind=="spell-sound")
                        spellAudio.Receive(message);
                    else if(sharedPortals!=null&&message.Kind.StartsWith("portal-",StringComparison.Ordinal))
                        sharedPortals.Receive(message);
                    else if(message.Kind=="player-name")
                        remotePlayerName=CleanPlayerName(message.Data);
                    else if(message.Kind=="player-class")
                    {
                        // The value must parse and come back from PartyClass.Clamp unchanged;
                        // anything else is rejected as an invalid class.
                        if(!int.TryParse(message.Data,out var requestedClass)||
                            requestedClass!=PartyClass.Clamp(requestedClass))
                            throw new IOException("Invalid cosmetic class");
                        View(null).partyClass=requestedClass;
                    }
                    else if(partyQuests!=null&&message.Kind.StartsWith("quest-",StringComparison.Ordinal))
                        partyQuests.Receive(message);
                    else if(sharedItems==null||!sharedItems.Receive(message))Log("UNHANDLED_MESSAGE "+message.Kind,true);
                }
                catch(Exception exception)
                {
                    Log("NETWORK_MESSAGE_FAILED "+message.Kind+" "+exception.GetBaseException(),true);
                }
                finally{localSession.ContextPeer=null;}
            }
            // Item, portal, quest and drag upkeep runs twice per second, each feature in its own
            // try so one failure does not skip the others.
            if (Time.realtimeSinceStartup >= nextItemTick)
            {
                nextItemTick = Time.realtimeSinceStartup + .5f;
                try { sharedItems?.Tick(localSession.IsConnected); }
                catch (Exception exception) { Log("ITEM_RECOVERY_FAILED " + exception.Message, true); }
                try { sharedPortals?.Tick(); }
                catch (Exception exception) { Log("PORTAL_SYNC_FAILED " + exception.GetBaseException().Message, true); }
                try { partyQuests?.Tick(); }
                catch (Exception exception) { Log("PARTY_QUEST_TICK_FAILED " + exception.GetBaseException(), true); }
                try { dungeonDrag?.Tick(); }
                catch (Exception exception) { dungeonDrag?.Fail(exception); }
            }
            // Once the session is no longer busy, the saved runInBackground value is put back.
            if (!localSession.Busy && backgroundApplied) RestoreBackgroundSetting();
            if(appliedHosting!=localSession.IsHosting)
            {
                RefreshPauseReadiness();
                appliedHosting=localSession.IsHosting;
                sessionPause?.SetHosting(appliedHosting);
            }
            // When the connection drops, the stored appearance of the current view is cleared and
            // all remote avatars are destroyed; either change forces the local appearance to be
            // resent.
            if (appliedConnection != localSession.IsConnected)
            {
                RefreshPauseReadiness();
                appliedConnection = localSession.IsConnected;
                sessionPause?.SetConnected(appliedConnection);
                lastAppearanceSignature=null;nextAppearance=0f;
                if(!appliedConnection)remoteAppearance=null;
                if(!appliedConnection)RemoveAllRemoteAvatars();
            }
            // Unity's legacy Input class throws InvalidOperationException when only the newer
            // input system is active; after the first throw the hotkeys stay off and the menu
            // buttons remain.
            if(legacyInputAvailable)
            try
            {
                if (Input.GetKeyDown(KeyCode.F8)) ToggleCoopMenu();
                if (Input.GetKeyDown(KeyCode.Escape)&&(nativeMenu?.IsOpen==true)) nativeMenu.SetOpen(false);
            }
            catch(InvalidOperationException)
            {
                legacyInputAvailable=false;
                Log("Legacy hotkeys unavailable; use panel buttons",true);
            }
            TickNativeMenu();
            // fps is frames divided by the elapsed time once at least one second has passed: 58
            // frames over 1.02 s gives about 56.9.
            fpsElapsed+=Time.unscaledDeltaTime;fpsFrames++;
            if(fpsElapsed>=1){fps=fpsFrames/fpsElapsed;fpsElapsed=0;fpsFrames=0;}
            // Every 15 s while connected, logs the timing summary and memory figures, with bytes
            // converted to megabytes by dividing by 1048576.
            if (localSession.IsConnected && Time.realtimeSinceStartup >= nextPerformanceLog)
            {
                nextPerformanceLog = Time.realtimeSinceStartup + 15f;
                Log(CoopTiming.Drain(),true);
                using (var process = Process.GetCurrentProcess()) Log("PERFORMANCE fps=" + fps.ToString("F1") + " scene=" + SceneManager.GetActiveScene().name + " managed-mb=" + (GC.GetTotalMemory(false) / 1048576.0).ToString("F1") + " private-mb=" + (process.PrivateMemorySize64 / 1048576.0).ToString("F1") + " working-mb=" + (process.WorkingSet64 / 1048576.0).ToString("F1"),true);
            }
            if (visualAvatar != null)
            {
                if (!visualAvatar.IsAlive) RemoveVisualAvatar();
                else visualAvatar.Tick();
            }
            // Per-frame remote work and feature ticks are wrapped in CoopTiming.Step, whose labels
            // appear in the 15 s timing summary.
            CoopTiming.Step("player",UpdateRemoteMovement);
            try
            {
                downedState?.Tick();
                supportSpells?.Tick();
                CoopTiming.Step("party-hud",()=>teammateHud?.Tick());
            }
            catch(Exception exception){Log("PARTY_HUD_FAILED "+exception.GetBaseException(),true);}
            try
            {
                CoopTiming.Step("floors",()=>sharedFloors?.Tick());
                CoopTiming.Step("objects",()=>sharedWorld?.Tick());
                CoopTiming.Step("visuals",()=>combatVisuals?.Tick());
                CoopTiming.Step("actors",()=>sharedActors?.Tick());
                CoopTiming.Step("target",()=>joinerCombat?.Tick());
            }
            catch(Exception exception){Log("SHARED_VISUAL_TICK_FAILED "+exception.GetBaseException().Message,true);}
            // Everything below runs once every two seconds: it flushes the log, refreshes status
            // and the cached player, updates pause readiness, ends the session if the campaign
            // changed, and logs a STATE line only when scene, timeScale, depth or retained floors
            // differ.
            if (Time.realtimeSinceStartup < nextPoll) return;
            nextPoll = Time.realtimeSinceStartup + 2f;FlushLogs();
            try
            {
                var level = RefreshStatus();
                sessionPause?.Refresh(cachedPlayer,
                    Find("Tableflip.UITabs") as Component,
                    Find("Tableflip.PauseUI") as Component,
                    SceneManager.GetActiveScene().name);
                if(localSession.Busy&&CurrentCampaign()!=sessionCampaign)StopSession();
                var scene = SceneManager.GetActiveScene().name;var state = scene + "|" + Time.timeScale.ToString() + "|" + Read(level, "levelDepth") + "|" + RetainedFloors();
                if (state != previousState) { Log("STATE " + state); previousState = state; }
            }
            catch (Exception exception) { Logger.LogWarning("Poll failed: " + exception.GetType().Name); }
        }

        /// <summary>
        /// Looks up the player again before telling the pause helper the current UI objects and
        /// scene, so that readiness reflects the live scene.
        /// </summary>
        void RefreshPauseReadiness()
        {
            cachedPlayer=Find("Tableflip.Player") as Component;
            sessionPause?.Refresh(cachedPlayer,Find("Tableflip.UITabs") as Component,
                Find("Tableflip.PauseUI") as Component,
                SceneManager.GetActiveScene().name);
        }

        /// <summary>
        /// Reads the game's static CurrentFateVer field as the campaign number.
        /// </summary>
        static int CurrentCampaign()
        {
            return Convert.ToInt32(AccessTools.Field(NativeTypes.Get("Tableflip.Fate"),"CurrentFateVer").GetValue(null));
        }

        static int CurrentDifficulty()
        {
            return Convert.ToInt32(ReadObject(AccessTools.Property(NativeTypes.Get("Tableflip.PlayerStatus"),
                "Instance").GetValue(null,null),"Difficulty"));
        }
        /// <summary>
        /// Scope for support spells and downed state. Villages map to expedition "town" with realm
        /// -1 and depth 0; the dungeon needs a level and an active expedition; every other case is
        /// null. Unlike SharedScope, it does not require a peer on the same floor.
        /// </summary>
        WorldScope SupportScope()
        {
            if(!MenuAvailable||FloorEntryPending)return null;
            var scene=SceneManager.GetActiveScene().name;
            if(SessionRules.Village(scene))return new WorldScope
            {scene=scene,expedition="town",campaign=CurrentCampaign(),realm=-1,depth=0};
            var level=Find("Tableflip.LevelGenerator");
            return scene=="Scene_Dungeon"&&level!=null&&dungeonDrag?.Expedition!=null
                ?new WorldScope
                {scene=scene,expedition=dungeonDrag.Expedition,
                    campaign=CurrentCampaign(),
                    realm=Convert.ToInt32(ReadObject(level,"levelRealm")),
                    depth=Convert.ToInt32(ReadObject(level,"levelDepth"))}
                :null;
        }
        /// <summary>
        /// Scope shared with a peer, or null. With ContextPeer set it uses that peer's frame;
        /// otherwise it uses the first ready peer in the same scene (and, in the dungeon, on the
        /// local realm and depth). For example, local realm 2 depth 3 with a peer on the same known
        /// floor yields the dungeon scope (2,3); a peer at depth 4 yields null.
        /// </summary>
        WorldScope SharedScope()
        {
            if(!localSession.IsConnected||gameplayLoading||
                sharedFloors?.Loading==true||!cachedPlayer||
                sessionPause==null||!sessionPause.Ready)return null;
            string scene=SceneManager.GetActiveScene().name;
            var level=Find("Tableflip.LevelGenerator") as Component;
            var frame=localSession.ContextPeer==null
                ?localSession.PeerIds.Select(localSession.Frame)
                    .FirstOrDefault(f=>f.Ready&&f.Scene==scene&&
                        (scene!="Scene_Dungeon"||(level!=null&&
                            f.Realm==Convert.ToInt32(ReadObject(level,"levelRealm"))&&
                            f.Depth==Convert.ToInt32(ReadObject(level,"levelDepth")))))??
                    PlayerFrame.Unavailable
                :localSession.RemoteFrame;
            // Frames from another campaign or scene never share a scope.
            if(!frame.Ready||frame.Campaign!=sessionCampaign||frame.Scene!=scene)
                return null;
            if(scene.StartsWith("Scene_Town",StringComparison.Ordinal))
                return new WorldScope
                {scene=scene,expedition="town",campaign=sessionCampaign,
                    realm=-1,depth=0};
            // A dungeon scope also needs the floor to be shared by DungeonDrag or known to
            // SharedFloors, and a live local level (Unity bool test) on that same realm and depth.
            if(scene!="Scene_Dungeon"||dungeonDrag==null||
                (!dungeonDrag.SharedFloor(frame.Realm,frame.Depth)&&
                 sharedFloors?.Known(frame.Realm,frame.Depth)!=true)||
                (level==null||!(bool)level||
                    Convert.ToInt32(ReadObject(level,"levelRealm"))!=frame.Realm||
                    Convert.ToInt32(ReadObject(level,"levelDepth"))!=frame.Depth))
                return null;
            return new WorldScope
            {scene=scene,expedition=dungeonDrag.Expedition,campaign=sessionCampaign,
                realm=frame.Realm,depth=frame.Depth};
        }

        /// <summary>
        /// Starts only in a village with pause ready and no level loading. It resets all session,
        /// recovery and remote state, records the campaign and forces runInBackground on. LAN
        /// hosting listens on all interfaces and refreshes the address list. A failure stores the
        /// message for the menu, disposes the session and restores the background setting.
        /// </summary>
        void StartSession(bool hosting)
        {
            RefreshPauseReadiness();
            if(sessionPause==null||!sessionPause.Ready||gameplayLoading||
                !SessionRules.Village(SceneManager.GetActiveScene().name))return;
            joinedAsHost=hosting;peerEstablished=false;
            connectionStalled=false;slowSince=-1;recoveryPending=recoveryStarted=false;recoveryReason=null;lastSentPlayerName=null;lastSentClass=-1;RemoveAllRemoteAvatars(true);RemoveVisualAvatar();remoteAppearance=null;lastAppearanceSignature=null;nextAppearance=0f;
            sessionCampaign=CurrentCampaign();
            if (!backgroundApplied)
            {
                previousRunInBackground = Application.runInBackground; backgroundApplied = true; Application.runInBackground = true;
            }
            try
            {
                if(steamMode)
                {
                    if(hosting)localSession.HostSteam(sessionCampaign);
                    else localSession.JoinSteam(sessionCampaign,joinCode);
                }
                else if(hosting)
                {hostAddresses=LocalTransport.HostAddresses();hostAddressIndex=0;localSession.Host(sessionCampaign,"0.0.0.0");}
                else localSession.Join(sessionCampaign,localAddress);
                connectionError="";
            }
            catch(Exception exception)
            {
                connectionError=exception.GetBaseException().Message;
                localSession.Dispose();RestoreBackgroundSetting();
                Log("CONNECTION_START_REJECTED "+connectionError,true);
                return;
            }
            appliedHosting=localSession.IsHosting;
            sessionPause.SetHosting(appliedHosting);
        }
        /// <summary>
        /// If a link had been made, items are cleaned up first. A joiner leaving from the dungeon
        /// is sent to the village, and one leaving from the village to character selection; an
        /// earlier recoveryReason is kept. A departure snapshot is published only while connected
        /// and not loading, and only if publishDeparture is set.
        /// </summary>
        void StopSession(bool publishDeparture=true)
        {
            var scene=SceneManager.GetActiveScene().name;
            if(peerEstablished||appliedConnection)
            {
                try{sharedItems?.EndSession(joinedAsHost,dungeonDrag?.Expedition);}
                catch(Exception exception){Log("ITEM_DISCONNECT_CLEANUP_FAILED "+
                    exception.GetBaseException(),true);}
                if(!joinedAsHost)
                {
                    if(scene=="Scene_Dungeon" || SessionRules.Village(scene))
                    {
                        recoveryPending=true;
                        recoveryTown=scene=="Scene_Dungeon";
                        recoveryReason=recoveryReason??"Disconnected from host";
                    }
                }
            }
            peerEstablished=false;
            connectionStalled=false;slowSince=-1;
            if(publishDeparture&&localSession.IsConnected&&!gameplayLoading)
            {
                try{sharedFloors?.PublishDeparture();}
                catch(Exception exception){Log("DEPARTURE_SNAPSHOT_FAILED "+
                    exception.Message,true);}
            }
            localSession.Dispose();
            appliedHosting=appliedConnection=false;lastSentPlayerName=null;lastSentClass=-1;
            // The first call disposes and forgets all views, including names and classes; the
            // later call runs over the now-empty dictionary.
            RemoveAllRemoteAvatars(true);RestoreBackgroundSetting();
            sessionPause?.SetHosting(false);
            sessionPause?.SetConnected(false);
            RemoveAllRemoteAvatars();
        }

        /// <summary>
        /// Migration counts as stalled. The host checks each peer: blocking marks it stalled,
        /// dropping disconnects it, and timers of departed peers are pruned. A joiner becomes
        /// established after a ready frame; afterwards a drop or loss stops the session with a
        /// reason that the recovery overlay shows. The rest drives recovery.
        /// </summary>
        void CheckConnectionHealth()
        {
            if(localSession.Migrating){connectionStalled=true;return;}
            if(localSession.IsHosting)
            {
                // On the host the stalled set is rebuilt from scratch every tick, so a peer
                // recovers as soon as its health no longer blocks.
                connectionStalled=false;peerEstablished=false;
                stalledPeers.Clear();
                foreach(var peer in localSession.PeerIds.ToArray())
                {
                    var peerHealth=localSession.Health(peer);var now=clock.Elapsed.TotalSeconds;
                    // Silence is in seconds and RoundTripMs in milliseconds. A round trip of
                    // 1000 ms or more starts the slow timer.
                    if(peerHealth.RoundTripMs>=ConnectionHealth.SlowRoundTripMs)
                    {
                        if(!peerSlowSince.ContainsKey(peer))peerSlowSince[peer]=now;
                    }
                    else peerSlowSince.Remove(peer);
                    var peerSlowSeconds=peerSlowSince.TryGetValue(peer,out var startedSlow)
                        ?now-startedSlow:0;
                    if(ConnectionHealth.Block(peerHealth.Silence,peerHealth.RoundTripMs,peerSlowSeconds))
                        stalledPeers.Add(peer);
                    if(ConnectionHealth.Drop(peerHealth.Silence,peerHealth.RoundTripMs,peerSlowSeconds))
                        localSession.DisconnectPeer(peer,
                            "Connection timed out or remained too slow");
                }
                foreach(var lost in peerSlowSince.Keys.Where(
                    id=>!localSession.PeerIds.Contains(id)).ToArray())
                    peerSlowSince.Remove(lost);
            }
            else if(localSession.IsConnected)
            {
                if(localSession.FramesReceived>0&&localSession.RemoteFrame.Ready)
                    peerEstablished=true;
                var now=clock.Elapsed.TotalSeconds;
                var roundTrip=localSession.RoundTripMs;
                // The slow timer starts at the first slow sample and resets on any fast one, so
                // slowSeconds measures one continuous slow stretch.
                if(roundTrip>=ConnectionHealth.SlowRoundTripMs){if(slowSince<0)slowSince=now;}else slowSince=-1;
                var slowSeconds=slowSince<0?0:now-slowSince;
                connectionStalled=ConnectionHealth.Block(localSession.SilenceSeconds,roundTrip,slowSeconds);
                if(peerEstablished&&ConnectionHealth.Drop(localSession.SilenceSeconds,roundTrip,slowSeconds))
                {
                    recoveryReason="Connection timed out or remained too slow";
                    Log("CONNECTION_EJECT silence="+localSession.SilenceSeconds+
                        " rtt-ms="+roundTrip,true);
                    StopSession();
                }
            }
            else if(peerEstablished)
            {
                recoveryReason="Connection lost";
                Log("CONNECTION_LOST safe recovery",true);
                StopSession();
            }
            // After a recovery load has reached the main menu, pressing Continue once its UI is
            // active opens character selection and ends the recovery. The method returns here
            // while in the main menu, whether or not the UI is ready yet.
            if(recoveryPending&&recoveryStarted&&
                SceneManager.GetActiveScene().name.Contains("MainMenu"))
            {
                var mainMenu=AccessTools.Field(NativeTypes.Get("Tableflip.MainMenuUI"),
                    "Instance").GetValue(null) as Component;
                if(mainMenu&&mainMenu.gameObject.activeInHierarchy)
                {
                    AccessTools.Method(mainMenu.GetType(),"OnContinueButton").Invoke(mainMenu,null);
                    recoveryPending=recoveryStarted=false;
                    recoveryReason=null;
                    Log("CONNECTION_RECOVERY character selection opened",true);
                }
                return;
            }
            // A recovery load starts once, only after loading has finished, a player exists and no
            // queued receipt save is pending, so a requested save completes first.
            if(!recoveryPending||recoveryStarted||gameplayLoading||!cachedPlayer||
                receiptSaves?.Pending==true)
                return;
            try
            {
                recoveryStarted=true;
                var sceneLoad=NativeTypes.Get("Tableflip.SceneLoad");
                // Village route: the town realm for the current dungeon realm is computed, written
                // to TownRealm, and the GetTownScene overload taking that realm type is resolved.
                // The six-argument LoadAsync whose first parameter is an enum then loads it.
                if(recoveryTown)
                {
                    var statusType=NativeTypes.Get("Tableflip.PlayerStatus");
                    var status=AccessTools.Property(statusType,"Instance")
                        .GetValue(null,null);
                    var townMethod=AccessTools.Method(
                        NativeTypes.Get("Tableflip.Fate"),"GetDungeonTownRealm");
                    var townRealm=townMethod.Invoke(null,
                        new object[]{ReadObject(status,"DungeonRealm")});
                    AccessTools.Property(statusType,"TownRealm").SetValue(status,townRealm,null);
                    var townScene=sceneLoad.GetMethods(BindingFlags.Public|BindingFlags.Static)
                        .Single(method=>method.Name=="GetTownScene"&&
                            method.GetParameters()[0].ParameterType==townRealm.GetType())
                        .Invoke(null,new[]{townRealm});
                    sceneLoad.GetMethods(BindingFlags.Public|BindingFlags.Static)
                        .Single(method=>method.Name=="LoadAsync"&&
                            method.GetParameters().Length==6&&
                            method.GetParameters()[0].ParameterType.IsEnum)
                        .Invoke(null,new[]{townScene,true,true,null,true,true});
                }
                else AccessTools.Method(sceneLoad,"LoadMainMenuCurrentGame")
                    .Invoke(null,new object[]{true,null,true});
                Log("CONNECTION_RECOVERY destination="+
                    (recoveryTown?"village":"character-selection")+
                    " reason="+recoveryReason,true);
            }
            catch(Exception exception)
            {
                // Clearing recoveryStarted lets a later Poll try the load again.
                recoveryStarted=false;
                Log("CONNECTION_RECOVERY_FAILED "+exception.GetBaseException(),true);
            }
        }

        /// <summary>
        /// Ignored while a recovery is already pending. StopSession may set recoveryTown itself, so
        /// the destination is fixed to character selection after it, and a save is queued that the
        /// recovery waits for.
        /// </summary>
        internal static void ReturnToCharacterSelection(string reason)
        {
            if(self==null||self.recoveryPending)return;
            self.recoveryReason=reason;
            self.StopSession();
            self.recoveryTown=false;
            self.recoveryPending=true;
            self.recoveryStarted=false;
            SaveReceipt(()=>self.Log("HARDCORE_DEATH_SAVED before character selection",true));
        }
        /// <summary>
        /// Passes false to StopSession so no departure snapshot of the rejected floor is published,
        /// and then sends the player to the village.
        /// </summary>
        internal static void RecoverInvalidFloor()
        {
            if(self==null||self.recoveryPending)return;
            self.recoveryReason="Dungeon seed verification failed";
            self.StopSession(false);
            self.recoveryTown=true;
            self.recoveryPending=true;self.recoveryStarted=false;
            self.Log("FLOOR_INTEGRITY_RECOVERY no invalid floor publication; returning to village",
                true);
        }

        /// <summary>
        /// While recovery is pending, covers the whole screen with a box and the destination and
        /// reason. Its low GUI.depth draws it above other OnGUI output.
        /// </summary>
        void DrawConnectionRecovery()
        {
            if(!recoveryPending)return;
            GUI.depth=-1000;
            GUI.Box(new Rect(0,0,Screen.width,Screen.height),"");
            GUI.Label(new Rect(Screen.width/2-210,Screen.height/2-30,420,80),
                "Connection lost - loading "+
                (recoveryTown?"village":"character selection")+"...\n"+recoveryReason);
        }

        void RestoreBackgroundSetting()
        {
            if (!backgroundApplied) return;
            Application.runInBackground = previousRunInBackground;backgroundApplied = false;
        }

        /// <summary>
        /// Works only while the session is busy. Once per second it announces class, name and
        /// appearance (appearance only when its signature changes). Every 0.1 s it submits the
        /// local frame. Every frame it updates each peer's visuals with ContextPeer set to that
        /// peer.
        /// </summary>
        void UpdateRemoteMovement()
        {
            if(!localSession.Busy)return;
            var scene=SceneManager.GetActiveScene();
            string currentScene=scene.name;
            bool ready=!gameplayLoading&&sharedFloors?.Loading!=true&&cachedPlayer && sessionPause!=null && sessionPause.Ready;
            bool sendStats=ready&&!DownedState.Active && localSession.IsConnected &&
                Time.realtimeSinceStartup>=nextAppearance;
            if(sendStats)
            {
                nextAppearance=Time.realtimeSinceStartup+1f;
                if(selectedClass!=lastSentClass)
                {
                    localSession.Send(new WireMessage("player-class",
                        selectedClass.ToString(CultureInfo.InvariantCulture)));
                    lastSentClass=selectedClass;
                }
                var playerName=LocalPlayerName();
                if(playerName!=lastSentPlayerName)
                {
                    localSession.Send(new WireMessage("player-name",playerName));
                    lastSentPlayerName=playerName;
                }
                try
                {
                    localActors.Clear();
                    localActors.Add(cachedPlayer);
                    // At most four active pets follow the player, capped by localActors.Count<5.
                    if(ReadObject(cachedPlayer,"petCharacters") is IEnumerable pets)
                        foreach(var pet in pets)
                            if(pet is Component petComponent&&petComponent&&
                                petComponent.gameObject.activeInHierarchy&&
                                localActors.Count<5)
                                localActors.Add(petComponent);
                    var signature=VisualAppearance.Signature(localActors);
                    if(signature!=lastAppearanceSignature)
                    {
                        var packet=VisualAppearance.Encode(
                            VisualAppearance.Capture(localActors));
                        // The encoded packet is decoded again locally; if the actor count does not
                        // survive, it throws and nothing is sent.
                        if(VisualAppearance.Decode(packet).actors.Length!=localActors.Count)
                            throw new InvalidOperationException(
                                "Appearance round-trip lost actors");
                        localSession.Send(new WireMessage("appearance",packet));
                        lastAppearanceSignature=signature;
                        Log("APPEARANCE_SENT actors="+localActors.Count+
                            " bytes="+packet.Length,true);
                    }
                }
                catch(Exception exception)
                {Log("APPEARANCE_CAPTURE_FAILED "+exception.Message,true);}
            }
            if (Time.realtimeSinceStartup >= nextFrame)
            {
                nextFrame = Time.realtimeSinceStartup + .1f;
                if (ready)
                {
                    var position = cachedPlayer.transform.position;
                    // The threshold of 0.0004 in squared distance means movement beyond 0.02 units
                    // within one 0.1 s frame counts as moving.
                    bool moving = hasPreviousPosition && (position - previousPosition).sqrMagnitude > .0004f;
                    // The level comes only from ObjectCache. Without one, realm -1 and depth 0 are
                    // sent, the same values the village scope uses.
                    UnityEngine.Object level = ObjectCache.TryGetValue("Tableflip.LevelGenerator", out var levelComponent) ? levelComponent : null;
                    var realm = level ? Convert.ToInt32(ReadObject(level, "levelRealm")) : -1;
                    var depth = level ? Convert.ToInt32(ReadObject(level, "levelDepth")) : 0;
                    var pets=new List<PlayerFrame>();
                    // Pet frames follow localActors order from index 1. A destroyed pet sends an
                    // Unavailable frame, which keeps indices aligned with the appearance actors.
                    for(int index=1;index<localActors.Count;index++)
                    {
                        var pet=localActors[index];
                        if(!pet)
                        {
                            pets.Add(PlayerFrame.Unavailable);
                            continue;
                        }
                        var petPosition=pet.transform.position;
                        bool petMoving=lastPetPositions.TryGetValue(pet.GetInstanceID(),out var previous)&&
                            (petPosition-previous).sqrMagnitude>.0004f;
                        lastPetPositions[pet.GetInstanceID()]=petPosition;
                        pets.Add(new PlayerFrame(true,currentScene,sessionCampaign,realm,depth,
                            petPosition.x,petPosition.y,petPosition.z,pet.transform.eulerAngles.y,petMoving));
                    }
                    localSession.SubmitFrame(new PlayerFrame(true,currentScene,sessionCampaign,realm,depth,
                        position.x,position.y,position.z,cachedPlayer.transform.eulerAngles.y,moving,pets.ToArray(),
                        CurrentDifficulty(),DownedState.Active,
                        DownedState.Standing(cachedPlayer),DownedState.Episode));
                    previousPosition = position;hasPreviousPosition = true;
                }
                else { localSession.SubmitFrame(PlayerFrame.Unavailable); hasPreviousPosition = false; }
            }
            foreach(var id in localSession.PeerIds)
            {
                localSession.ContextPeer=id;
                try{UpdateMemberMovement(ready,currentScene);}
                finally{localSession.ContextPeer=null;}
            }
        }

        /// <summary>
        /// The caller sets ContextPeer. The peer's minimap marker is ticked every call. The avatar
        /// is shown only for the same campaign and scene, and only in a town or on the same shared
        /// dungeon floor as the local level.
        /// </summary>
        void UpdateMemberMovement(bool ready,string scene)
        {
            var frame=localSession.RemoteFrame;
            var level=ObjectCache.TryGetValue("Tableflip.LevelGenerator",out var currentLevel)
                ?currentLevel:null;
            bool localDungeon=level&&dungeonDrag!=null&&
                sharedFloors?.Loading!=true&&
                (dungeonDrag.SharedFloor(frame.Realm,frame.Depth)||
                    sharedFloors?.Known(frame.Realm,frame.Depth)==true)&&
                Convert.ToInt32(ReadObject(level,"levelRealm"))==frame.Realm&&
                Convert.ToInt32(ReadObject(level,"levelDepth"))==frame.Depth;
            bool remoteSceneReady=ready&&localSession.IsConnected&&frame.Ready&&
                frame.Campaign==sessionCampaign&&frame.Scene==scene&&
                (scene.StartsWith("Scene_Town",StringComparison.Ordinal)||localDungeon);
            try
            {
                View(null).minimap.Tick(cachedPlayer,remoteSceneReady,frame,PartyClass.Tint(View(null).partyClass));
            }
            catch(Exception exception)
            {
                Log("TEAMMATE_MINIMAP_FAILED "+exception.GetBaseException().Message,true);
            }
            if (!remoteSceneReady)
            {
                remoteAvatar?.SetVisible(false);
                foreach (var pet in remotePets) pet.SetVisible(false);
                remoteStatus = localSession.IsConnected
                    ? "Peer loading/elsewhere (dungeon visuals await shared floors)" : "Waiting for peer";
                return;
            }
            // A dead avatar is removed. One with missing assets is torn down at the next attempt
            // time so that it is rebuilt once the assets exist.
            if (remoteAvatar != null && !remoteAvatar.IsAlive) RemoveRemoteAvatar();
            if(remoteAvatar!=null&&Time.realtimeSinceStartup>=nextRemoteAttempt&&
                (remoteAvatar.MissingAssets||remotePets.Any(pet=>pet.MissingAssets))) RemoveRemoteAvatar();
            // Rebuilds are tried at most every 3 s. Appearance actor 0 becomes the avatar and the
            // remaining actors become pets; any failure removes the partial build and shows the
            // error.
            if (remoteAvatar == null && Time.realtimeSinceStartup >= nextRemoteAttempt)
            {
                nextRemoteAttempt = Time.realtimeSinceStartup + 3f;
                try
                {
                    // Without a received appearance nothing can be built, and the method returns
                    // early, skipping the per-frame update below.
                    if (remoteAppearance == null)
                    {
                        remoteStatus = "Waiting for equipment/pet appearance";
                        return;
                    }
                    VisualAppearance.RefreshAssets(remoteAppearance);
                    remoteAvatar = VisualAvatar.FromAppearance(
                        remoteAppearance.actors[0],cachedPlayer.gameObject);
                    for(int index=1;index<remoteAppearance.actors.Length;index++)
                        remotePets.Add(VisualAvatar.FromAppearance(
                            remoteAppearance.actors[index],cachedPlayer.gameObject));
                    Log("REMOTE_VISUALS_CREATED actors="+remoteAppearance.actors.Length,true);
                }
                catch (Exception exception)
                {
                    RemoveRemoteAvatar(); Log("REMOTE_AVATAR_FAILED " + exception.Message, true);
                    remoteStatus = "Remote avatar failed: " + exception.Message;
                }
            }
            if (remoteAvatar != null)
            {
                remoteAvatar.SetClass(View(null).partyClass,supportSpells?.Selected==localSession.ContextPeer,frame.Downed);
                remoteAvatar.TickRemote(new Vector3(frame.X, frame.Y, frame.Z), frame.Yaw, frame.Moving);
                // Pet avatar i follows frame pet i; avatars that have no matching ready frame are
                // hidden.
                for(int index=0;index<remotePets.Count;index++)
                {
                    if(index>=frame.Pets.Length||!frame.Pets[index].Ready)
                        remotePets[index].SetVisible(false);
                    else
                    {
                        var pet=frame.Pets[index];
                        remotePets[index].TickRemote(new Vector3(pet.X,pet.Y,pet.Z),pet.Yaw,pet.Moving);
                    }
                }
                remoteStatus = "Remote equipment visible | pets: "+remotePets.Count;
                // The downed state is applied after the animations, so the downed pose is the one
                // left in place for this frame.
                combatVisuals?.ApplyAnimations(localSession.ContextPeer,remoteAvatar,remotePets);
                remoteAvatar.SetDowned(frame.Downed);
            }
        }

        /// <summary>
        /// Releases the Unity objects of a view but keeps its name, class and appearance for reuse.
        /// </summary>
        static void DisposeView(RemoteView view)
        {
            view.avatar?.Dispose();view.avatar=null;
            foreach(var pet in view.pets)pet.Dispose();view.pets.Clear();
            view.minimap?.Dispose();
        }
        /// <summary>
        /// With clearMetadata false the views survive, so names and classes persist across scene
        /// loads; true also forgets them.
        /// </summary>
        void RemoveAllRemoteAvatars(bool clearMetadata=false)
        {
            foreach(var view in remoteViews.Values)DisposeView(view);
            if(clearMetadata)remoteViews.Clear();
        }

        /// <summary>
        /// Affects only the current ContextPeer's view and keeps its appearance, so the avatar can
        /// be rebuilt from it.
        /// </summary>
        void RemoveRemoteAvatar()
        {
            bool had = remoteAvatar != null||remotePets.Count>0; remoteAvatar?.Dispose(); remoteAvatar = null;
            foreach (var pet in remotePets) pet.Dispose(); remotePets.Clear();
            remoteStatus = "No remote avatar";
            if (had)Log("REMOTE_AVATAR_REMOVED", true);
        }

        /// <summary>
        /// Rebuilds the status text from reflected native fields and, as a side effect, refreshes
        /// cachedPlayer; it returns the level object for the STATE line.
        /// </summary>
        object RefreshStatus()
        {
            object level = Find("Tableflip.LevelGenerator");
            object player = Find("Tableflip.Player");
            cachedPlayer=player as Component;
            var transform = (player as Component)?.transform;
            status = "Scene: " + SceneManager.GetActiveScene().name
                + " | timeScale: " + Time.timeScale
                + "\nPlayer: " + Describe(player)
                + " HP=" + Read(player, "hp")
                + " XP=" + Read(player, "experience")
                + " fame=" + Read(player, "fame")
                + " gold=" + Read(Find("Tableflip.PlayerStatus"), "gold")
                + " position=" + (transform ? transform.position.ToString() : "none")
                + "\nDungeon: " + Describe(level)
                + " depth=" + Read(level, "levelDepth")
                + " realm=" + Read(level, "levelRealm")
                + " seed=" + Read(level, "currentSeed")
                + " template=" + Read(level, "activeTemplateIndex")
                + "\nCharacters=" + Count(ReadObject(level, "activeCharacters"))
                + " drops=" + Count(ReadObject(level, "droppedItems"));
            return level;
        }

        /// <summary>
        /// TypeCache is never cleared. ObjectCache is cleared on scene load and on player spawn,
        /// and Find re-searches any entry that is null or destroyed.
        /// </summary>
        private static readonly Dictionary<string, Type> TypeCache = new Dictionary<string, Type>();
        private static readonly Dictionary<string, UnityEngine.Object> ObjectCache = new Dictionary<string, UnityEngine.Object>();
        private static readonly BindingFlags Flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        /// <summary>
        /// Full hook list, used when DetailedEvents is on; LightweightHooks is the default and
        /// covers spawn, level completion, save load, level removal and reward claims.
        /// </summary>
        private static readonly string[] Hooks = new[]
        {
            "Tableflip.PlayerManager.RequestPlayerSpawn", "Tableflip.LevelGenerator.Create",
            "Tableflip.LevelGenerator.OnFinishCreation", "Tableflip.LevelGenerator.FinishLoadSave",
            "Tableflip.LevelGenerator.UpdateSaveData", "Tableflip.LevelGenerator.Remove",
            "Tableflip.Player.AttackFrameReached", "Tableflip.CharacterVitals.ApplyDamage",
            "Tableflip.CharacterVitals.Die", "Tableflip.Monster.Die", "Tableflip.Item.Drop",
            "Tableflip.DroppedItem.Interact", "Tableflip.Character.AddItemToInventory",
            "Tableflip.Character.RemoveItemFromInventory", "Tableflip.Character.ItemMovedInInventory",
            "Tableflip.Player.EquipItem", "Tableflip.Player.UnequipItem",
            "Tableflip.QuestManager.AcceptQuest", "Tableflip.QuestManager.ClaimRewards",
            "Tableflip.Quest.ClaimRewards", "Tableflip.Quest.GenerateObjective",
            "Tableflip.Quest.OnTargetMonsterKilled", "Tableflip.Quest.OnItemLooted",
            "Tableflip.LevelGenerator.ValidateQuestsPostLoad", "Tableflip.Character.AwardExperience",
            "Tableflip.SaveData.RequestSave", "Tableflip.SaveData.ParseSave",
            "Tivola.Framework.SaveManager.SaveAsync", "Tivola.Framework.SaveManager.LoadAsync"
        };
        private static readonly string[] LightweightHooks = new[]
        {
            "Tableflip.PlayerManager.RequestPlayerSpawn", "Tableflip.LevelGenerator.OnFinishCreation",
            "Tableflip.LevelGenerator.FinishLoadSave", "Tableflip.LevelGenerator.Remove",
            "Tableflip.Quest.ClaimRewards"
        };
        /// <summary>
        /// Save paths already backed up during this process, compared case-insensitively.
        /// </summary>
        private static readonly HashSet<string> backedUpNormalSaves = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Returns the cached object while it is alive, otherwise searches with FindObjectOfType
        /// and caches the result. Because a cached null tests false, a missing object is searched
        /// for again on every call.
        /// </summary>
        private static object Find(string name)
        {
            if (ObjectCache.TryGetValue(name, out var cached) && cached) return cached;
            var type = TypeCache.TryGetValue(name, out var cachedType) ? cachedType : TypeCache[name] = NativeTypes.Get(name);
            var result = type == null ? null : FindObjectOfType(type);
            ObjectCache[name] = result;
            return result;
        }

        /// <summary>
        /// Walks from the runtime type to its bases. At each level it tries the declared field
        /// first, then a non-indexed property. It returns null for a null value or when no member
        /// matches.
        /// </summary>
        private static object ReadObject(object value, string member)
        {
            if (value == null) return null;
            for (var type = value.GetType(); type != null; type = type.BaseType)
            {
                var field = type.GetField(member, Flags | BindingFlags.DeclaredOnly);
                if (field != null) return field.GetValue(value);
                var property = type.GetProperty(member, Flags | BindingFlags.DeclaredOnly);
                if (property != null && property.GetIndexParameters().Length == 0) return property.GetValue(value, null);
            }
            return null;
        }

        private static string Read(object value, string member) { return Describe(ReadObject(value, member)); }
        /// <summary>
        /// -1 marks a value that is not a collection, including null.
        /// </summary>
        private static int Count(object value) { return (value as ICollection)?.Count ?? -1; }
        /// <summary>
        /// Strings are flattened and cut to 120 characters; primitives, enums and decimals use
        /// ToString; Unity objects show Type#id or "destroyed"; collections show their count; other
        /// objects list whichever of a fixed set of identifying members hold simple values.
        /// </summary>
        private static string Describe(object value) { if (value == null) return "null"; if (value is string text) return text.Replace("\r", " ").Replace("\n", " ").Substring(0, Math.Min(text.Length, 120)); var type = value.GetType(); if (type.IsPrimitive || type.IsEnum || value is decimal) return value.ToString(); if (value is UnityEngine.Object unityObject) return unityObject ? type.Name + "#" + unityObject.GetInstanceID() : "destroyed"; if (value is ICollection collection) return type.Name + " count=" + collection.Count; var parts = new List<string>(); foreach (var name in new[] { "refId", "itemName", "QuestId", "TargetDepth", "TargetCount", "value", "damageType" }) { var item = ReadObject(value, name); if (item != null && (item.GetType().IsPrimitive || item.GetType().IsEnum || item is string)) parts.Add(name + "=" + item.ToString().Replace("\n", " ").Replace("\r", " ")); } return type.Name + (parts.Count == 0 ? "" : "{" + string.Join(",", parts) + "}"); }

        /// <summary>
        /// Lists the dungeon floors kept in the current save data as path:depth,template entries
        /// joined by semicolons.
        /// </summary>
        private static string RetainedFloors()
        {
            var savedGame = NativeTypes.Get("Tableflip.SaveData")?.GetProperty("CurrentSaveData", Flags)?.GetValue(null, null);
            var dungeonSaves = ReadObject(savedGame, "realmSaveData"); var output = new List<string>(); WalkFloors(dungeonSaves, "realm", 0, output); return string.Join(";", output);
        }

        /// <summary>
        /// Bounded walk: at most five levels deep, 100 entries, and the first 40 items of each
        /// list. It follows only public fields whose names contain "dungeon" or "realm".
        /// </summary>
        private static void WalkFloors(object value, string path, int depth, List<string> output)
        {
            if (value == null || depth > 5 || output.Count >= 100) return;
            if (value.GetType().FullName == "Tableflip.DungeonSaveData") { output.Add(path + ":depth=" + Read(value, "depth") + ",template=" + Read(value, "templateIndex")); return; }
            if (value is System.Collections.IList list) { for (int index = 0; index < Math.Min(list.Count, 40); index++) WalkFloors(list[index], path + "[" + index + "]", depth + 1, output); return; }
            foreach (var field in value.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance)) if (field.Name.IndexOf("dungeon", StringComparison.OrdinalIgnoreCase) >= 0 || field.Name.IndexOf("realm", StringComparison.OrdinalIgnoreCase) >= 0) WalkFloors(field.GetValue(value), path + "." + field.Name, depth + 1, output);
        }
        /// <summary>
        /// Opens the menu if possible, then logs status, network counters, every inventory item and
        /// every quest, flushes, and shows feedback for 5 s. Any failure sets the failure feedback
        /// instead.
        /// </summary>
        void Snapshot() { if(MenuAvailable){EnsureNativeMenu();nativeMenu.SetOpen(true);} try { if (events == null) throw new InvalidOperationException("Session log is unavailable"); RefreshStatus(); Log("SNAPSHOT " + status.Replace("\n", " | ") + " retained=" + RetainedFloors(), true); Log("NETWORK_SNAPSHOT sent=" + localSession.FramesSent + " received=" + localSession.FramesReceived + " status=" + localSession.Status + " avatar=" + remoteStatus, true); var inventory = ReadObject(Find("Tableflip.Player"), "inventory") as System.Collections.IEnumerable; if (inventory != null) foreach (var item in inventory) Log("INVENTORY " + Describe(item) + " slot=" + Read(item, "slotIndex") + " equipped=" + Read(item, "equipped"), true); var questManager = Find("Tableflip.QuestManager"); var allQuests = questManager?.GetType().GetMethod("GetAllQuests", Flags, null, Type.EmptyTypes, null)?.Invoke(questManager, null) as System.Collections.IEnumerable; if (allQuests != null) foreach (var quest in allQuests) Log("QUEST id=" + Read(quest, "QuestId") + " status=" + Read(quest, "Status") + " depth=" + Read(quest, "TargetDepth") + " monster=" + Read(quest, "MonsterId") + " count=" + Read(quest, "TargetCount") + " original=" + Read(quest, "OriginalTargetCount") + " xp=" + Read(quest, "XPReward") + " item=" + Read(quest, "ItemReward"), true); snapshotCount++; FlushLogs(); snapshotFeedback = "Recorded snapshot #" + snapshotCount + " at " + DateTime.Now.ToString("HH:mm:ss"); feedbackUntil = clock.Elapsed.TotalSeconds + 5; } catch (Exception exception) { snapshotFeedback = "Snapshot failed - " + exception.GetType().Name + ". Check the log."; feedbackUntil = clock.Elapsed.TotalSeconds + 5; Logger.LogWarning("Snapshot failed: " + exception.GetType().Name); } }

        /// <summary>
        /// Removes control characters, keeps at most 64 characters and trims; for example "\tBob  "
        /// becomes "Bob". An empty result, or a null input, becomes "Teammate".
        /// </summary>
        static string CleanPlayerName(string name)
        {
            var clean=new string((name??"Teammate").Where(c=>!char.IsControl(c)).Take(64).ToArray()).Trim();
            return clean.Length>0?clean:"Teammate";
        }
        string LocalPlayerName()
        {
            return cachedPlayer?CleanPlayerName(Convert.ToString(ReadObject(cachedPlayer,"CharacterName"))):"Character not loaded";
        }
        /// <summary>
        /// Village names are the scene name after "Scene_Town" with underscores trimmed, so
        /// "Scene_Town_East" shows "Village: East". Dungeon floors read the static current level
        /// instance.
        /// </summary>
        string LocalLocation()
        {
            if(gameplayLoading||sessionPause?.Ready!=true)return "Loading / character selection";
            var scene=SceneManager.GetActiveScene().name;
            if(SessionRules.Village(scene))return "Village: "+scene.Substring("Scene_Town".Length).Trim('_');
            var level=AccessTools.Field(NativeTypes.Get("Tableflip.LevelGenerator"),
                "currentInstance").GetValue(null);
            return scene!="Scene_Dungeon"||level==null?scene:
                DungeonLocation(Convert.ToInt32(ReadObject(level,"levelRealm")),
                    Convert.ToInt32(ReadObject(level,"levelDepth")));
        }
        /// <summary>
        /// Uses the game's GetRealmName with the realm cast to its enum; without that method, realm
        /// 2 depth 5 shows "Dungeon 2 - floor 5".
        /// </summary>
        static string DungeonLocation(int realm,int depth)
        {
            var method=AccessTools.Method(NativeTypes.Get("Tableflip.Fate"),"GetRealmName");
            var realmName=method==null?"Dungeon "+realm:
                Convert.ToString(method.Invoke(null,
                    new[]{Enum.ToObject(method.GetParameters()[0].ParameterType,realm),true}));
            return realmName+" - floor "+depth;
        }
        static string FrameLocation(PlayerFrame frame)
        {
            if(!frame.Ready)return "Loading / elsewhere";
            return SessionRules.Village(frame.Scene)?"Village: "+
                frame.Scene.Substring("Scene_Town".Length).Trim('_'):
                frame.Scene=="Scene_Dungeon"?DungeonLocation(frame.Realm,frame.Depth):frame.Scene;
        }
        /// <summary>
        /// Draws one edge arrow per peer, setting ContextPeer so that View(null) and RemoteFrame
        /// belong to that peer.
        /// </summary>
        private void DrawTeammateIndicator()
        {
            foreach(var id in localSession.PeerIds)
            {
                localSession.ContextPeer=id;
                try{DrawMemberIndicator();}
                finally{localSession.ContextPeer=null;}
            }
        }
        /// <summary>
        /// Eight unit offsets (diagonals use 0.707, about 1/√2) used for the halo and outline
        /// copies.
        /// </summary>
        static readonly Vector2[] haloDirections=new[]{
            new Vector2(-1,0),new Vector2(1,0),new Vector2(0,-1),new Vector2(0,1),
            new Vector2(-.707f,-.707f),new Vector2(.707f,-.707f),new Vector2(-.707f,.707f),
            new Vector2(.707f,.707f)};
        /// <summary>
        /// Draws only for a teammate whose head point (Y+1) is off-screen. The viewport direction
        /// from the centre is flipped when the point is behind the camera, then scaled to touch a
        /// rectangle inset 40 px. At 1920x1080 with direction (0.5,0.1) the scale is min(920/0.5,
        /// 500/0.1)=1840, giving an arrow at (1880,724).
        /// </summary>
        void DrawMemberIndicator()
        {
            if(!localSession.IsConnected||SharedScope()==null||!cachedPlayer)return;
            var camera=Camera.main;if(!camera)return;
            var remote=localSession.RemoteFrame;
            var point=camera.WorldToViewportPoint(new Vector3(remote.X,remote.Y+1f,remote.Z));
            if(point.z>0&&point.x>=0&&point.x<=1&&point.y>=0&&point.y<=1)return;
            // Viewport y grows upward while GUI y grows downward, hence .5 minus point.y.
            var direction=new Vector2(point.x-.5f,.5f-point.y);
            if(point.z<0)direction=-direction;
            if(direction.sqrMagnitude<.00001f)direction=Vector2.up;
            var extent=new Vector2(Math.Max(20,Screen.width*.5f-40),Math.Max(20,Screen.height*.5f-40));
            float scale=Math.Min(Math.Abs(direction.x)<.00001f?float.PositiveInfinity:extent.x/Math.Abs(direction.x),
                Math.Abs(direction.y)<.00001f?float.PositiveInfinity:extent.y/Math.Abs(direction.y));
            var center=new Vector2(Screen.width*.5f,Screen.height*.5f);
            var arrowPosition=center+direction*scale;
            if(indicatorStyle==null)indicatorStyle=new GUIStyle(GUI.skin.label){fontSize=25,fontStyle=FontStyle.Bold,
                alignment=TextAnchor.MiddleCenter};
            if(indicatorNameStyle==null)
            {
                indicatorFont=Resources.FindObjectsOfTypeAll<Font>()
                    .FirstOrDefault(f=>f&&f.name=="Gilland-Regular");
                if(!indicatorFont)indicatorFont=Font.CreateDynamicFontFromOSFont(
                    new[]{"Georgia","Palatino Linotype","Times New Roman"},19);
                indicatorNameStyle=new GUIStyle(GUI.skin.label){font=indicatorFont,fontSize=19,fontStyle=FontStyle.Bold,
                    alignment=TextAnchor.MiddleLeft,clipping=TextClipping.Overflow};
                Log("EDGE_INDICATOR_FONT "+(indicatorFont?indicatorFont.name:"default")+
                    " bold 19 outlined",true);
            }
            var oldMatrix=GUI.matrix;var oldColor=GUI.color;
            try
            {
                var color=PartyClass.NameTint(View(null).partyClass,false);
                bool selected=supportSpells?.Selected==localSession.ContextPeer;
                // Rotates the ">" glyph about its own position to point along the direction,
                // converting radians to degrees by 57.29578.
                GUIUtility.RotateAroundPivot(Mathf.Atan2(direction.y,direction.x)*57.29578f,arrowPosition);
                var arrowRect=new Rect(arrowPosition.x-14,arrowPosition.y-14,28,28);
                DrawIndicatorHalo(arrowRect,">",indicatorStyle,null,selected);
                GUI.color=Color.black;
                // Eight black copies offset by one pixel form an outline before the tinted glyph
                // is drawn on top.
                for(int x=-1;x<=1;x++)for(int y=-1;y<=1;y++)
                    if(x!=0||y!=0)GUI.Label(new Rect(arrowRect.x+x,arrowRect.y+y,28,28),
                        ">",indicatorStyle);
                GUI.color=color;GUI.Label(arrowRect,">",indicatorStyle);
                // The matrix is restored before the name is drawn so the label stays horizontal;
                // the finally restores it again in case of an exception.
                GUI.matrix=oldMatrix;
                // The icon and name sit below the arrow, clamped to stay on screen with about 225
                // px of width and 29 px of height reserved.
                float textX=Mathf.Clamp(arrowPosition.x-75,5,Math.Max(5,Screen.width-225));
                float textY=Mathf.Clamp(arrowPosition.y+15,5,Math.Max(5,Screen.height-29));
                // A downed teammate gets a larger "REVIVE" label with a 2 px outline above the
                // name, and the name moves 25 px lower to make room.
                if(remote.Downed)
                {
                    textY=Mathf.Clamp(textY+25,31,Math.Max(31,Screen.height-29));
                    var reviveStyle=new GUIStyle(indicatorNameStyle){fontSize=24};
                    var reviveRect=new Rect(textX+27,textY-29,190,31);
                    GUI.color=Color.black;
                    for(int x=-2;x<=2;x++)for(int y=-2;y<=2;y++)
                        if(x!=0||y!=0)GUI.Label(new Rect(
                            reviveRect.x+x,reviveRect.y+y,190,31),"REVIVE",reviveStyle);
                    GUI.color=DownedState.ReviveColour;GUI.Label(reviveRect,"REVIVE",reviveStyle);
                }
                var texture=PartyClass.Texture(View(null).partyClass);
                if(texture)
                {
                    DrawIndicatorHalo(new Rect(textX,textY,24,24),null,null,texture,selected);
                    GUI.color=Color.black;
                    for(int x=-1;x<=1;x++)for(int y=-1;y<=1;y++)
                        if(x!=0||y!=0)GUI.DrawTexture(new Rect(
                            textX+x,textY+y,24,24),texture);
                    GUI.color=color;
                    GUI.DrawTexture(new Rect(textX,textY,24,24),texture);
                }
                var nameRect=new Rect(
                    textX+(texture?27:0),textY,190,27);
                DrawIndicatorHalo(nameRect,remotePlayerName,indicatorNameStyle,null,selected);
                GUI.color=Color.black;
                for(int x=-1;x<=1;x++)for(int y=-1;y<=1;y++)
                    if(x!=0||y!=0)GUI.Label(new Rect(nameRect.x+x,nameRect.y+y,
                        nameRect.width,nameRect.height),remotePlayerName,indicatorNameStyle);
                GUI.color=PartyClass.NameTint(View(null).partyClass,false);
                GUI.Label(nameRect,remotePlayerName,indicatorNameStyle);
            }
            finally{GUI.matrix=oldMatrix;GUI.color=oldColor;}
        }
        /// <summary>
        /// Three passes at 9, 6 and 3 px, with alpha rising from .018 to .075, give a soft glow.
        /// When selected, distances grow by 1.8 (pass 0 reaches 16.2 px) and the tint turns yellow
        /// and stronger.
        /// </summary>
        static void DrawIndicatorHalo(Rect rect,string text,GUIStyle style,
            Texture2D texture=null,bool selected=false)
        {
            var original=GUI.color;
            for(int pass=0;pass<3;pass++)
            {
                float distance=pass==0?9f:pass==1?6f:3f;
                GUI.color=new Color(1,1,1,pass==0?.018f:pass==1?.04f:.075f);
                if(selected)
                {
                    distance*=1.8f;
                    GUI.color=new Color(1,1,.05f,pass==0?.08f:pass==1?.16f:.3f);
                }
                foreach(var direction in haloDirections)
                {
                    var offset=new Rect(rect.x+direction.x*distance,
                        rect.y+direction.y*distance,rect.width,rect.height);
                    if(texture)GUI.DrawTexture(offset,texture);else GUI.Label(offset,text,style);
                }
            }
            GUI.color=original;
        }

        /// <summary>
        /// Trims before copying and shows the copied note for 3 s on the session clock.
        /// </summary>
        void CopyLobbyCode(string code)
        {
            GUIUtility.systemCopyBuffer=code.Trim();
            codeCopiedUntil=clock.Elapsed.TotalSeconds+3;
        }

        /// <summary>
        /// Works only in a town scene with a loaded player; otherwise the reason is shown as avatar
        /// feedback and logged.
        /// </summary>
        void SpawnVisualAvatar()
        {
            try
            {
                var player=Find("Tableflip.Player") as Component;
                if(!player || !SceneManager.GetActiveScene().name.StartsWith("Scene_Town",StringComparison.Ordinal))
                    throw new InvalidOperationException("Load the character in town first");
                visualAvatar = VisualAvatar.Create(player.gameObject, message => Log(message, true), false);
                avatarFeedback = "Visual avatar active: walking a short path; no gameplay components";
            }
            catch (Exception exception)
            {
                avatarFeedback = "Avatar spawn failed: " + exception.Message; Logger.LogError(exception);
            }
        }

        void RemoveVisualAvatar()
        {
            if (visualAvatar == null) return;
            visualAvatar.Dispose(); visualAvatar = null; avatarFeedback = "Visual avatar removed"; Log("AVATAR_REMOVED", true);
        }

        /// <summary>
        /// Essential lines bypass both caps and are flushed at once. Other lines are limited to 100
        /// per one-second window and to 50000 per session; only lines that pass the window cap
        /// count toward the total. START, MODE, HOOK_FAILED and MISSING lines are also echoed to
        /// the BepInEx log.
        /// </summary>
        void Log(string message,bool essential=false)
        {
            lock(logLock)
            {
                var now = clock.Elapsed.TotalSeconds;
                if (now >= nextBudgetReset) { nextBudgetReset = now + 1; eventsThisSecond = 0; rateWarning = false; }
                if (!essential && ++eventsThisSecond > 100) { if (!rateWarning) { Logger.LogWarning("Diagnostics event rate capped; some observations omitted."); rateWarning = true; } return; }
                if (!essential && ++eventCount > 50000) return;
                string line = DateTime.UtcNow.ToString("O") + " realtime=" + now.ToString("F3") + " " + message;
                events?.WriteLine(line);
                if (message.StartsWith("START ") || message.StartsWith("MODE ") || message.StartsWith("HOOK_FAILED ") || message.StartsWith("MISSING ")) Logger.LogInfo(message);
                if(essential)events?.Flush();
            }
        }

        void FlushLogs()
        {
            lock(logLock)events?.Flush();
        }

        /// <summary>
        /// SHA-256 of the file as lowercase hex with no separators, the format of
        /// PinnedAssemblySha256.
        /// </summary>
        private static string Hash(string path) { using (var hash = SHA256.Create()) using (var stream = File.OpenRead(path)) return BitConverter.ToString(hash.ComputeHash(stream)).Replace("-", "").ToLowerInvariant(); }

        /// <summary>
        /// Only logs; the Harmony patches and the driver component are left in place.
        /// </summary>
        private void OnDestroy()
        {
            Log("PLUGIN_OBJECT_DESTROYED; observation hooks and driver remain active until process exit");
        }
    }
}
