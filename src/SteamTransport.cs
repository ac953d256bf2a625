/*
 * Runs a small Steam friends-only lobby and moves party packets over Steam networking messages for
 * a SteamPartyCore. Host or Join starts an asynchronous lobby request, and the matching callback
 * checks the result and lobby metadata before it creates the core. Until that core exists, most
 * properties return fallback values. Tick must be called regularly: it drains received packets
 * into the core, moves the host role when the recorded host has left the lobby, pumps the core,
 * copies its queues outward, and updates whether the lobby can be joined. Support-cast records and
 * spell-shape rules follow the transport.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using Steamworks;

namespace FateDiagnostics
{
    /// <summary>
    /// The core stays null until a lobby is created or entered and is set back to null by Dispose,
    /// so each member checks for it.
    /// </summary>
    internal sealed class SteamTransport : PartyTransport, ISteamDatagrams
    {
        private readonly int campaign;
        internal const int Channel = 37;
        private readonly Stopwatch clock=Stopwatch.StartNew();
        private SteamPartyCore core; private CSteamID lobby=CSteamID.Nil;
        /// <summary>
        /// local caches the last submitted frame so that it can be passed to a core that is created
        /// later.
        /// </summary>
        private PlayerFrame local=PlayerFrame.Unavailable; private ulong hostSteam;
        private bool busy; private bool hosting; private string status="Not connected"; private string context;
        private readonly CallResult<LobbyCreated_t> created; private readonly CallResult<LobbyEnter_t> entered;
        private readonly Callback<SteamNetworkingMessagesSessionRequest_t> requests; private readonly Callback<SteamNetworkingMessagesSessionFailed_t> failures;
        private double nextLobbyUpdate;
        private readonly IntPtr[] incoming=new IntPtr[32];
        internal SteamTransport(int campaign)
        {
            this.campaign=campaign;
            // Throws IOException unless the game's SteamManager reports Initialized, the app ID
            // equals the fixed value, and the signed-in user has a valid ID; First also throws if
            // that game assembly is not loaded.
            if(!(bool)AppDomain.CurrentDomain.GetAssemblies().First(a=>a.GetName().Name=="Assembly-CSharp").GetType("SteamManager",true).GetProperty("Initialized",System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.Static).GetValue(null,null)||SteamUtils.GetAppID().m_AppId!=3030720||!SteamUser.GetSteamID().IsValid())throw new System.IO.IOException("Steam must be running with FATE signed in");
            created=CallResult<LobbyCreated_t>.Create(OnCreated);entered=CallResult<LobbyEnter_t>.Create(OnEntered);
            requests=Callback<SteamNetworkingMessagesSessionRequest_t>.Create(OnRequest);failures=Callback<SteamNetworkingMessagesSessionFailed_t>.Create(OnFailed);
        }
        internal void Host()
        {
            // Both flags are set together because OnCreated ignores its result unless busy and
            // hosting are both true.
            busy=hosting=true;status="Creating Steam friends lobby…";
            created.Set(SteamMatchmaking.CreateLobby(ELobbyType.k_ELobbyTypeFriendsOnly,4));
        }
        internal void Join(string code)
        {
            // Decode turns the shared code back into the lobby's 64-bit ID, the reverse of Code.
            ulong value=SteamLobbyCode.Decode(code);
            busy=true;status="Joining Steam lobby…";
            entered.Set(SteamMatchmaking.JoinLobby(new CSteamID(value)));
        }
        private void OnCreated(LobbyCreated_t value,bool failed)
        {
            // Drops a late result if Dispose has already run or this instance is joining.
            if(!busy||!hosting)return;
            if(failed||value.m_eResult!=EResult.k_EResultOK){Fail("Steam lobby creation failed: "+value.m_eResult);return;}
            lobby=new CSteamID(value.m_ulSteamIDLobby);hostSteam=SteamUser.GetSteamID().m_SteamID;
            // A fresh epoch is generated for each lobby and published so that joiners pass the
            // same value to their cores.
            string epoch=Guid.NewGuid().ToString("N");
            if(!SteamMatchmaking.SetLobbyData(lobby,"fate_mod","fate.local.diagnostics")||
               !SteamMatchmaking.SetLobbyData(lobby,"fate_version","0.20.2")||
               !SteamMatchmaking.SetLobbyData(lobby,"fate_protocol",SteamPartyCore.Protocol.ToString())||
               !SteamMatchmaking.SetLobbyData(lobby,"fate_campaign",campaign.ToString())||
               !SteamMatchmaking.SetLobbyData(lobby,"fate_epoch",epoch)||
               !SteamMatchmaking.SetLobbyData(lobby,"fate_origin",hostSteam.ToString())){Fail("Steam lobby metadata could not be set");return;}
            // The host passes its own ID as both member and host and passes 0 as the last
            // argument, where joiners pass the parsed fate_origin value.
            core=new SteamPartyCore(this,hostSteam,hostSteam,campaign,epoch,()=>clock.Elapsed.TotalSeconds,0);
            // The cached frame is resubmitted so that a frame given before the lobby existed still
            // reaches the core.
            core.SubmitFrame(local);status=core.Status;Events.Enqueue("STEAM_LOBBY_CREATED code="+Code);
        }
        private void OnEntered(LobbyEnter_t value,bool failed)
        {
            if(!busy||hosting)return;
            if(failed||value.m_EChatRoomEnterResponse!=(uint)EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess){Fail("Steam lobby joining rejected: "+value.m_EChatRoomEnterResponse);return;}
            lobby=new CSteamID(value.m_ulSteamIDLobby);
            // The mod, version, protocol and campaign keys must all match exactly; fate_epoch is
            // not compared here but is handed to the core.
            if(SteamMatchmaking.GetLobbyData(lobby,"fate_mod")!="fate.local.diagnostics"||SteamMatchmaking.GetLobbyData(lobby,"fate_version")!="0.20.2"||SteamMatchmaking.GetLobbyData(lobby,"fate_protocol")!=SteamPartyCore.Protocol.ToString()||
               SteamMatchmaking.GetLobbyData(lobby,"fate_campaign")!=campaign.ToString()){Fail("Lobby mod version or campaign differs");return;}
            hostSteam=SteamMatchmaking.GetLobbyOwner(lobby).m_SteamID;
            // Entering a lobby that this same account owns is treated as a failure.
            if(hostSteam==SteamUser.GetSteamID().m_SteamID){Fail("Use a different Steam account to join another player");return;}
            core=new SteamPartyCore(this,SteamUser.GetSteamID().m_SteamID,hostSteam,campaign,SteamMatchmaking.GetLobbyData(lobby,"fate_epoch"),()=>clock.Elapsed.TotalSeconds,
                ulong.Parse(SteamMatchmaking.GetLobbyData(lobby,"fate_origin")));
            core.SubmitFrame(local);Events.Enqueue("STEAM_LOBBY_ENTERED");
        }
        private void OnRequest(SteamNetworkingMessagesSessionRequest_t value)
        {
            // Requests from anyone who is not in the current lobby, or that arrive while idle, are
            // left unaccepted.
            if(busy&&LobbyMember(value.m_identityRemote.GetSteamID64())){var id=value.m_identityRemote;SteamNetworkingMessages.AcceptSessionWithUser(ref id);}
        }
        private void OnFailed(SteamNetworkingMessagesSessionFailed_t value)
        {
            if(!busy)return;
            ulong peer=value.m_info.m_identityRemote.GetSteamID64();
            // The core names the current host by its HostId; other peers are named by 16 hex
            // digits padded to 32 characters, so Steam ID 255 becomes 30 zeros followed by "ff".
            if(core!=null)core.SessionFailed(peer==hostSteam?core.HostId:peer.ToString("x16").PadLeft(32,'0'));
            Events.Enqueue("STEAM_SESSION_FAILED "+value.m_info.m_eEndReason);
        }
        internal string Code=>lobby.IsValid()?SteamLobbyCode.Encode(lobby.m_SteamID):"";
        /// <summary>
        /// The value is stored locally as well, so the getter can still answer before a core
        /// exists.
        /// </summary>
        internal override string ContextPeer{get=>core?.ContextPeer??context;set{context=value;if(core!=null)core.ContextPeer=value;}}
        internal override string HostId=>core?.HostId??"host";
        internal override bool Migrating=>core?.Migrating??false;
        internal override string EarliestPeer=>core?.EarliestPeer;
        internal override string MemberId=>core?.MemberId??(hosting?"host":"");
        internal override bool IsHosting=>core?.IsHosting??(busy&&hosting);
        /// <summary>
        /// Stays true while a lobby request is still pending (no core yet) and then follows the
        /// core's Busy.
        /// </summary>
        internal override bool Busy=>busy&&(core==null||core.Busy);
        internal override bool IsConnected=>core?.IsConnected??false;
        internal override bool WaitingForVillagePeer=>IsHosting&&!IsConnected;
        internal override string Status=>core?.Status??status;
        internal override long FramesSent=>core?.FramesSent??0;
        internal override long FramesReceived=>core?.FramesReceived??0;
        internal override string[] PeerIds=>core?.PeerIds??Array.Empty<string>();
        internal override double SilenceSeconds=>core?.SilenceSeconds??0;
        internal override double RoundTripMs=>core?.RoundTripMs??0;
        internal override PlayerFrame Frame(string id)=>core?.Frame(id)??PlayerFrame.Unavailable;
        internal override PlayerFrame RecentFrame(string id,double grace)=>core?.RecentFrame(id,grace)??PlayerFrame.Unavailable;
        internal override void SubmitFrame(PlayerFrame frame)
        {
            local=frame;
            core?.SubmitFrame(frame);
        }
        internal override string Authority(string scene,int campaign,int realm,int depth)=>core?.Authority(scene,campaign,realm,depth);
        internal override void SendTo(string recipient,WireMessage message)
        {
            if(core==null)throw new System.IO.IOException("Steam lobby is not ready");
            core.SendTo(recipient,message);
        }
        internal override void Relay(WireMessage message)=>core?.Relay(message);
        internal override void DisconnectPeer(string id,string reason)=>core?.DisconnectPeer(id,reason);
        /// <summary>
        /// With no core, silence is infinite so a peer reads as unresponsive.
        /// </summary>
        internal override (double Silence,double RoundTripMs) Health(string id)=>core?.Health(id)??(double.PositiveInfinity,0);
        internal override void Tick()
        {
            if(!busy)return;
            // The 20 seconds are measured from construction, not from the Host or Join call.
            if(core==null&&clock.Elapsed.TotalSeconds>20){Fail("Steam lobby operation timed out");return;}
            // At most 32 messages are taken each tick; any others stay queued for the next tick.
            int count=SteamNetworkingMessages.ReceiveMessagesOnChannel(Channel,incoming,incoming.Length);
            for(int index=0;index<count;index++)
            {
                IntPtr pointer=incoming[index];
                try
                {
                    var message=SteamNetworkingMessage_t.FromIntPtr(pointer);
                    // Skips packets shorter than 12 bytes, longer than MaxPacket, or on another
                    // channel; the finally block still releases them.
                    if(message.m_cbSize<12||message.m_cbSize>SteamPartyCore.MaxPacket||message.m_nChannel!=Channel)continue;
                    // The payload is copied into managed memory before the finally block releases
                    // the native message.
                    byte[] packet=new byte[message.m_cbSize];Marshal.Copy(message.m_pData,packet,0,packet.Length);
                    core?.Receive(message.m_identityPeer.GetSteamID64(),packet);
                }catch(Exception e){Events.Enqueue("STEAM_PACKET_REJECTED "+e.GetType().Name+": "+e.Message);}
                finally{SteamNetworkingMessage_t.Release(pointer);incoming[index]=IntPtr.Zero;}
            }
            if(core!=null&&lobby.IsValid())
            {
                ulong owner=SteamMatchmaking.GetLobbyOwner(lobby).m_SteamID;
                // Migration starts only when the lobby owner has changed and the recorded host is
                // no longer a member.
                if(owner!=hostSteam&&!LobbyMember(hostSteam))
                {
                    string earliest=core.EarliestSurvivor;
                    if(earliest!=null)
                    {
                        ulong next=core.SteamFor(earliest);
                        // Only the current owner can hand ownership over, so if this client owns
                        // the lobby but is not the chosen survivor, it passes ownership on; on a
                        // later tick the owner matches and the next line adopts it.
                        if(owner==SteamUser.GetSteamID().m_SteamID&&owner!=next)SteamMatchmaking.SetLobbyOwner(lobby,new CSteamID(next));
                        if(owner==next){hostSteam=next;core.MigrateTo(next);hosting=core.IsHosting;}
                    }
                }
            }
            core?.Tick();
            if(core!=null)
            {
                while(core.Events.TryDequeue(out string message))Events.Enqueue(message);
                while(core.Messages.TryDequeue(out WireMessage message))Messages.Enqueue(message);
            }
            // Only the host updates joinability, and at most every 0.5 seconds.
            if(hosting&&lobby.IsValid()&&clock.Elapsed.TotalSeconds>=nextLobbyUpdate)
            {
                nextLobbyUpdate=clock.Elapsed.TotalSeconds+0.5;
                // Joinable only while the local player is ready and in a village scene and fewer
                // than 3 peers are connected, which together with the host fills the 4-slot lobby.
                SteamMatchmaking.SetLobbyJoinable(lobby,local.Ready&&SessionRules.Village(local.Scene)&&PeerIds.Length<3);
            }
        }
        /// <summary>
        /// A linear scan over the lobby's members; returns false when there is no lobby.
        /// </summary>
        public bool LobbyMember(ulong peer)
        {
            if(!lobby.IsValid())return false;
            int count=SteamMatchmaking.GetNumLobbyMembers(lobby);
            for(int index=0;index<count;index++)if(SteamMatchmaking.GetLobbyMemberByIndex(lobby,index).m_SteamID==peer)return true;
            return false;
        }
        public bool Send(ulong peer,byte[] data,bool reliable)
        {
            // Sends to self or to non-members are refused and return false without touching the
            // network.
            if(peer==SteamUser.GetSteamID().m_SteamID||!LobbyMember(peer))return false;
            SteamNetworkingIdentity identity=new SteamNetworkingIdentity();identity.SetSteamID64(peer);
            IntPtr pointer=Marshal.AllocHGlobal(data.Length);
            try
            {
                Marshal.Copy(data,0,pointer,data.Length);
                // Flag 8 asks for reliable delivery; 0 sends unreliably.
                int flags=reliable?8:0;
                return SteamNetworkingMessages.SendMessageToUser(ref identity,pointer,(uint)data.Length,flags,Channel)==EResult.k_EResultOK;
            }finally{Marshal.FreeHGlobal(pointer);}
        }
        public void Close(ulong peer){SteamNetworkingIdentity identity=new SteamNetworkingIdentity();identity.SetSteamID64(peer);SteamNetworkingMessages.CloseChannelWithUser(ref identity,Channel);}
        /// <summary>
        /// Dispose runs first because it resets status to "Not connected"; the reason is written
        /// afterward so it stays visible.
        /// </summary>
        private void Fail(string reason){Dispose();status=reason;Events.Enqueue(reason);}
        public override void Dispose()
        {
            // Before a host leaves, lobby ownership goes to the core's earliest peer so that the
            // lobby can outlive it.
            if(hosting&&lobby.IsValid())
            {
                string earliest=core?.EarliestPeer;
                if(earliest!=null)SteamMatchmaking.SetLobbyOwner(lobby,new CSteamID(core.SteamFor(earliest)));
            }
            busy=false;
            core?.Dispose();core=null;
            // The session callbacks are disposed here and never created again, so this instance
            // gets no further session requests or failures.
            created.Cancel();entered.Cancel();requests.Dispose();failures.Dispose();
            if(lobby.IsValid()){if(hosting)SteamMatchmaking.SetLobbyJoinable(lobby,false);SteamMatchmaking.LeaveLobby(lobby);}
            lobby=CSteamID.Nil;hosting=false;status="Not connected";
        }
    }
    /// <summary>
    /// A support-spell cast record with public fields; Validate must be called before its values
    /// are trusted.
    /// </summary>
    [Serializable]internal sealed class SupportCast
    { public string id,caster,target,spell; public WorldScope scope; public bool group; public int skill;
      /// <summary>
      /// Requires id to be a 32-digit hyphenless GUID, caster and spell to be 1 to 128 characters,
      /// skill to be within 0..100000 and scope to be non-null; target may be empty only for group
      /// casts but may never exceed 128 characters.
      /// </summary>
      internal void Validate(){if(!Guid.TryParseExact(id,"N",out _)||string.IsNullOrEmpty(caster)||caster.Length>128||string.IsNullOrEmpty(spell)||spell.Length>128||skill<0||skill>100000||scope==null||(!group&&string.IsNullOrEmpty(target)||target?.Length>128))throw new System.IO.IOException("Invalid support cast");}
    }
    internal static class SupportSpellRules
    {
        /// <summary>
        /// Group and Targeted both require sphere 2 and alignment 4; they differ only in target (15
        /// against 0 or 1), so no single input satisfies both.
        /// </summary>
        internal static bool Group(int sphere,int alignment,int target)=>sphere==2&&alignment==4&&target==15;
        internal static bool Targeted(int sphere,int alignment,int target,bool portal)=>!portal&&sphere==2&&alignment==4&&(target==0||target==1);
    }
}
