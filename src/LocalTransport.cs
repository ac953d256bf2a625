/*
 * Runs a small IPv4 TCP party session for up to four players. One member hosts and accepts guests,
 * and each guest keeps a single connection to the coordinator. Guests send a heartbeat about every
 * 100 ms carrying their frame and queued messages. The host answers each heartbeat with the roster
 * and its own queued messages, so guest-to-guest traffic passes through the host. All shared state
 * sits behind one lock, while each connection runs on its own background task. When a verified
 * guest loses the coordinator, the member with the earliest join number takes over. It either
 * listens itself or reconnects to the new coordinator under the same session epoch.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace FateDiagnostics;

internal sealed class LocalTransport : PartyTransport {
    /// <summary>
    /// Written first in each handshake and checked by the other side; a wrong value ends the
    /// connection with a version/protocol mismatch.
    /// </summary>
    private const int Magic = 0x46415445;
    private const int Protocol = 30;
    /// <summary>
    /// Caps each link's outgoing queue and the shared incoming Messages queue; reaching it throws
    /// an IOException instead of dropping a message.
    /// </summary>
    private const int QueueLimit = 128;
    /// <summary>
    /// Upper bound on messages per heartbeat in each direction. WriteMessages drains at most this
    /// many, and ReadMessages rejects a larger count.
    /// </summary>
    private const int BatchLimit = 8;
    /// <summary>
    /// Guards every dictionary and flag below; the Link objects' fields are also changed under it.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// On the host, one entry per guest; on a guest, only the link to the coordinator. Keys are
    /// member ids.
    /// </summary>
    private readonly Dictionary<string,Link> links = new();
    /// <summary>
    /// Latest frame from every other member; the local member's frame is kept in localFrame
    /// instead.
    /// </summary>
    private readonly Dictionary<string,PlayerFrame> roster = new();
    private PlayerFrame localFrame = PlayerFrame.Unavailable;
    /// <summary>
    /// Starts as "host"; after a migration it becomes the 32-hex-digit id of the member that took
    /// over.
    /// </summary>
    private string coordinator = "host";
    /// <summary>
    /// Join numbers per member id (host is 0, guests 1, 2, …); the lowest surviving number chooses
    /// the migration successor.
    /// </summary>
    private readonly Dictionary<string,long> joined = new();
    /// <summary>
    /// Last known IPv4 address per member, learned from the roster, so a guest can reach whichever
    /// member becomes coordinator.
    /// </summary>
    private readonly Dictionary<string,string> addresses = new();
    /// <summary>
    /// Address a guest would listen on if it becomes coordinator: loopback when it joined over
    /// loopback, otherwise all interfaces.
    /// </summary>
    private IPAddress bindAddress = IPAddress.Loopback;
    private CancellationTokenSource? cancellation;
    private TcpListener? listener;
    /// <summary>
    /// everVerified marks a guest that passed the village check; only such a guest starts a
    /// migration when its host link drops.
    /// </summary>
    private bool hosting; private bool migrating; private bool everVerified;
    private int currentCampaign;
    /// <summary>
    /// Random per hosted session and copied by guests; a migration reconnect must present the same
    /// value.
    /// </summary>
    private string? sessionEpoch;
    private long migrationStarted;
    internal override string? ContextPeer { get; set; }
    private string joinAddress = "127.0.0.1";
    internal override string MemberId { get { lock(gate) return member; } }
    internal string Role => MemberId;
    internal override string HostId { get { lock(gate) return coordinator; } }
    internal override bool Migrating { get { lock(gate) return migrating; } }
    /// <summary>
    /// Live, verified link with the smallest join number, or null when there is none.
    /// </summary>
    internal override string EarliestPeer { get { lock(gate) return links.Values.Where(p=>p.Live&&p.Verified).OrderBy(p=>p.Joined).Select(p=>p.Id).FirstOrDefault(); } }
    internal const int Port = 28761; internal const int MaxPlayers = 4;
    internal override bool IsHosting { get { lock(gate) return hosting; } }
    internal override bool Busy { get { lock(gate) return cancellation != null; } }
    /// <summary>
    /// Stays true during a migration even though no link is live then.
    /// </summary>
    internal override bool IsConnected { get { lock(gate) return migrating || links.Values.Any(p=>p.Live); } }
    /// <summary>
    /// True while hosting if no verified guest is live yet or any guest has still to pass the
    /// village check.
    /// </summary>
    internal override bool WaitingForVillagePeer { get { lock(gate) return hosting && (!links.Values.Any(p=>p.Live&&p.Verified) || links.Values.Any(p=>!p.Verified)); } }
    private string member = ""; private string status = "Not connected";
    internal override string Status { get { lock(gate) return status; } }
    internal static string[] HostAddresses() {
        HashSet<string> addresses = new(StringComparer.Ordinal){"127.0.0.1"};
        try { foreach(NetworkInterface network in NetworkInterface.GetAllNetworkInterfaces()) if(network.OperationalStatus==OperationalStatus.Up) foreach(UnicastIPAddressInformation address in network.GetIPProperties().UnicastAddresses) if(address.Address.AddressFamily==AddressFamily.InterNetwork&&!address.Address.ToString().StartsWith("169.254.",StringComparison.Ordinal)) addresses.Add(ParseAddress(address.Address.ToString()).ToString()); }
        catch(NetworkInformationException) {}
        return addresses.OrderBy(ip=>ip=="127.0.0.1"?"":ip,StringComparer.Ordinal).ToArray();
    }
    internal static IPAddress ParseAddress(string? value,bool binding=false) {
        if(!IPAddress.TryParse((value??"").Trim(),out IPAddress? address)||address.AddressFamily!=AddressFamily.InterNetwork||(!binding&&address.Equals(IPAddress.Any))||address.Equals(IPAddress.Broadcast)||address.GetAddressBytes()[0]>=224) throw new ArgumentException("Enter an IPv4 address (host local network IP, or 127.0.0.1 for this PC).");
        return address;
    }
    internal override long FramesSent => Interlocked.Read(ref framesSent);
    internal override long FramesReceived => Interlocked.Read(ref framesReceived);
    private long framesSent, framesReceived;
    /// <summary>
    /// Incremented for each accepted connection; after a migration it is reset to the highest known
    /// join number so new guests sort after existing members.
    /// </summary>
    private long joinSequence;
    /// <summary>
    /// Coordinator first (keyed as the empty string), then the remaining ids in ordinal order.
    /// </summary>
    internal override string[] PeerIds { get { lock(gate) return roster.Keys.OrderBy(id=>id==coordinator?"":id,StringComparer.Ordinal).ToArray(); } }
    internal override PlayerFrame Frame(string id) { lock(gate) return id==member?localFrame:roster.TryGetValue(id??"",out PlayerFrame frame)?frame:PlayerFrame.Unavailable; }
    /// <summary>
    /// With no ContextPeer and no peers, null reaches Frame, which maps it to the empty id and
    /// returns Unavailable.
    /// </summary>
    internal PlayerFrame RemoteFrame => Frame(ContextPeer ?? PeerIds.FirstOrDefault()!);
    internal PlayerFrame LastReadyFrame { get { lock(gate) return SelectedLink()?.LastReady ?? PlayerFrame.Unavailable; } }
    internal double LastReadyAge { get { lock(gate) return Age(SelectedLink()?.LastReadyAt ?? 0L); } }
    /// <summary>
    /// Largest time since a reply over live links, 0 when none are live.
    /// </summary>
    internal override double SilenceSeconds { get { lock(gate) return links.Values.Where(p=>p.Live).Select(p=>Age(p.LastReply)).DefaultIfEmpty(0).Max(); } }
    /// <summary>
    /// Rtt is stored in microseconds, so dividing by 1000 gives milliseconds. The host calls Reply
    /// with a zero start, so only guests measure a value.
    /// </summary>
    internal override double RoundTripMs { get { lock(gate) return links.Values.Where(p=>p.Live).Select(p=>p.Rtt/1000.0).DefaultIfEmpty(0).Max(); } }
    /// <summary>
    /// Candidates are ready members, including the local one, in the same scene and campaign; in
    /// Scene_Dungeon, realm and depth must match as well. The coordinator wins if it qualifies,
    /// otherwise the smallest id in ordinal order. The result is null when nobody matches.
    /// </summary>
    internal override string Authority(string scene,int campaign,int realm,int depth) { lock(gate) { List<string> match=roster.Where(p=>p.Value.Ready&&p.Value.Scene==scene&&p.Value.Campaign==campaign&&(scene!="Scene_Dungeon"||(p.Value.Realm==realm&&p.Value.Depth==depth))).Select(p=>p.Key).ToList(); if(localFrame.Ready&&localFrame.Scene==scene&&localFrame.Campaign==campaign&&(scene!="Scene_Dungeon"||(localFrame.Realm==realm&&localFrame.Depth==depth)))match.Add(member); return match.OrderBy(id=>id==coordinator?"":id,StringComparer.Ordinal).FirstOrDefault(); } }
    /// <summary>
    /// Prefers the member's current ready frame; otherwise the last ready frame if it is younger
    /// than grace seconds, else Unavailable.
    /// </summary>
    internal override PlayerFrame RecentFrame(string id,double grace) { lock(gate) { if(roster.TryGetValue(id??"",out PlayerFrame current)&&current.Ready) return current; return links.TryGetValue(id??"",out Link? link)&&Age(link.LastReadyAt)<grace?link.LastReady:PlayerFrame.Unavailable; } }
    /// <summary>
    /// ContextPeer wins. Otherwise a host takes the first link in dictionary order and a guest
    /// takes its coordinator link.
    /// </summary>
    private Link? SelectedLink() { string selected=ContextPeer ?? (hosting?(links.Keys.FirstOrDefault()??""):coordinator); return links.TryGetValue(selected,out Link? link)?link:null; }
    /// <summary>
    /// Converts a Stopwatch timestamp to elapsed seconds; 0 means "never" and yields infinity.
    /// </summary>
    private static double Age(long timestamp)=>timestamp==0?double.PositiveInfinity:Math.Max(0,(Stopwatch.GetTimestamp()-timestamp)/(double)Stopwatch.Frequency);
    internal override void SubmitFrame(PlayerFrame frame) { lock(gate) localFrame=frame; }
    internal void Send(WireMessage message)=>SendTo(message.Recipient,message);
    internal override void SendTo(string recipient,WireMessage message)
    {
        lock(gate)
        {
            // A host sends to the named guest, or to all guests when the recipient is empty. A
            // guest queues on its only link and leaves delivery to the host's Relay.
            Link[] targets = hosting ? links.Values.Where(p=>p.Live&&(string.IsNullOrEmpty(recipient)||p.Id==recipient)).ToArray() : links.Values.Where(p=>p.Live).ToArray();
            if(targets.Length==0) throw new InvalidOperationException("Recipient is not connected");
            // Checked before any enqueue, so either all targets get the message or none does.
            if(targets.Any(p=>p.Outgoing.Count>=QueueLimit)) throw new IOException("Outgoing member queue is full");
            // Restamps the source as the local member id, whatever the caller set.
            WireMessage copy = new(message.Kind,message.Data,member,recipient??"");
            foreach(Link link in targets) link.Outgoing.Enqueue(copy);
        }
    }
    /// <summary>
    /// Host only. It forwards a guest's message to every other live guest, or just the named
    /// recipient. The original source is kept, and it is never echoed back to the sender.
    /// </summary>
    internal override void Relay(WireMessage message) { lock(gate) { if(!hosting||!links.TryGetValue(message.Source,out Link? source)||!source.Live) return; foreach(Link link in links.Values.Where(p=>p.Live&&p.Id!=message.Source&&(string.IsNullOrEmpty(message.Recipient)||p.Id==message.Recipient))) { if(link.Outgoing.Count>=QueueLimit) throw new IOException("Relay member queue is full"); link.Outgoing.Enqueue(message); } } }
    /// <summary>
    /// Begin disposes any earlier session first. The listener backlog is MaxPlayers, and accepting
    /// runs on a background task. If setup fails, the whole transport is disposed again.
    /// </summary>
    internal void Host(int campaign,string bind="127.0.0.1")
    {
        IPAddress address=ParseAddress(bind,true);
        Begin(true,"Hosting local network on "+address+":"+Port+" — waiting for players");
        bindAddress=address;
        currentCampaign=campaign;
        CancellationToken token=cancellation!.Token;
        try { listener=new TcpListener(bindAddress,Port); listener.Start(MaxPlayers); TcpListener socket=listener; Task.Run(()=>Accept(socket,campaign,token)); }
        catch(Exception exception) { Events.Enqueue("Host failed: "+exception.Message); Dispose(); }
    }
    /// <summary>
    /// The connection itself is made by RunJoin on a background task; this only validates the
    /// address and resets state.
    /// </summary>
    internal void Join(int campaign,string address="127.0.0.1")
    {
        IPAddress target=ParseAddress(address);
        Begin(false,"Connecting to "+target+":"+Port);
        joinAddress=target.ToString();
        bindAddress=IPAddress.IsLoopback(target)?IPAddress.Loopback:IPAddress.Any;
        currentCampaign=campaign;
        CancellationToken token=cancellation!.Token;
        Task.Run(()=>RunJoin(campaign,token));
    }
    private void Begin(bool host,string text)
    {
        Dispose();
        // The host takes the fixed id "host" with join number 0. The epoch is a 32-hex-digit GUID,
        // matching the 32-character text limit in the handshake.
        lock(gate) { cancellation=new CancellationTokenSource(); hosting=host; member=host?"host":""; coordinator="host"; sessionEpoch=host?Guid.NewGuid().ToString("N"):null; joined.Clear(); if(host) joined[member]=0; status=text; }
        Interlocked.Exchange(ref framesSent,0); Interlocked.Exchange(ref framesReceived,0);
        Events.Enqueue(text);
    }
    /// <summary>
    /// Stopping the listener makes AcceptTcpClient throw; the token is already cancelled then, so
    /// no event is raised.
    /// </summary>
    private void Accept(TcpListener socket,int campaign,CancellationToken token)
    {
        try
        {
            while(!token.IsCancellationRequested)
            {
                TcpClient peer=socket.AcceptTcpClient(); Configure(peer); Link link;
                // Capacity counts links, so with three guests linked a fourth connection is closed
                // at once. Each new guest gets a fresh GUID id and the next join number.
                lock(gate) { if(token.IsCancellationRequested) { peer.Close(); break; } if(links.Count>=MaxPlayers-1) { peer.Close(); Events.Enqueue("Join rejected: lobby is full (4 players)"); continue; } link=new Link{Id=Guid.NewGuid().ToString("N"),Socket=peer,Joined=++joinSequence}; links.Add(link.Id,link); }
                Task.Run(()=>RunHostPeer(link,campaign,token));
            }
        }
        catch(Exception exception) { if(!token.IsCancellationRequested) Events.Enqueue("Listener failed: "+exception.Message); }
    }
    /// <summary>
    /// Host side of one guest connection. It handshakes, optionally resumes a migrated member, then
    /// answers each guest heartbeat until an error, an eject or cancellation.
    /// </summary>
    private void RunHostPeer(Link link,int campaign,CancellationToken token)
    {
        try
        {
            using TcpClient _=link.Socket;
            using NetworkStream stream=link.Socket.GetStream();
            using BinaryReader reader=new(stream);
            using BinaryWriter writer=new(stream);
            // The host speaks first: magic, protocol, campaign, epoch and its own id. RunJoin
            // reads these in the same order.
            writer.Write(Magic); writer.Write(Protocol); writer.Write(campaign); WireMessage.WriteText(writer,sessionEpoch!,32); WireMessage.WriteText(writer,member,32); writer.Flush();
            if(reader.ReadInt32()!=Magic||reader.ReadInt32()!=Protocol) throw new IOException("Mod version/protocol mismatch");
            int joinCampaign=reader.ReadInt32(); string requested=WireMessage.ReadText(reader,32), requestedEpoch=WireMessage.ReadText(reader,32);
            if(joinCampaign!=campaign) { writer.Write(false); WireMessage.WriteText(writer,"Join rejected: campaigns differ",128); writer.Flush(); throw new IOException("Join rejected: campaigns differ"); }
            // A non-empty requested id means a migration reconnect. The epoch must match, the id
            // must be a known member, not the host itself and not already linked. The link then
            // takes over the old id and join number and skips the village check.
            if(requested!="") lock(gate) { if(requestedEpoch!=sessionEpoch||!joined.TryGetValue(requested,out long old)||requested==member||links.ContainsKey(requested)) throw new IOException("Unrecognized migration reconnect"); links.Remove(link.Id); link.Id=requested; link.Joined=old; link.Verified=true; links[requested]=link; }
            lock(gate) { joined[link.Id]=link.Joined; addresses[link.Id]=((IPEndPoint)link.Socket.Client.RemoteEndPoint!).Address.ToString(); }
            // Acceptance reply: true, the assigned id and the join number; a rejection instead
            // sends false plus a reason.
            writer.Write(true); WireMessage.WriteText(writer,link.Id,32); writer.Write(link.Joined); writer.Flush();
            Connected(link,token);
            // The host never sleeps here; it waits on the guest's heartbeat, and the 5 s receive
            // timeout ends a silent link.
            while(!token.IsCancellationRequested)
            {
                if(reader.ReadByte()!=1) throw new IOException("Unexpected heartbeat");
                PlayerFrame frame=PlayerFrame.Read(reader); ReceiveFrame(link,frame,campaign); ReadMessages(reader,link,true); Reply(link,0);
                // An eject requested by DisconnectPeer is delivered as reply kind 3 with the
                // reason. The send side is then shut down and the loop ends.
                if(link.EjectReason is not null) { writer.Write((byte)3); WireMessage.WriteText(writer,link.EjectReason,128); writer.Flush(); link.Socket.Client.Shutdown(SocketShutdown.Send); throw new IOException(link.EjectReason); }
                writer.Write((byte)2); WriteRoster(writer,link.Id); WriteMessages(writer,link); writer.Flush(); Interlocked.Increment(ref framesSent);
            }
        }
        catch(Exception exception) { if(!token.IsCancellationRequested) { lock(gate) link.Error=exception.GetBaseException().Message; Events.Enqueue("Member disconnected "+link.Id+": "+link.Error); } }
        finally { Remove(link,token); }
    }

    /// <summary>
    /// Guest side, also used for migration reconnects. continuing is captured from migrating at the
    /// start and decides between a fresh join and a resume.
    /// </summary>
    private void RunJoin(int campaign,CancellationToken token)
    {
        // The link is keyed by the expected coordinator until the handshake reports the real host
        // id.
        string target=HostId; bool continuing=migrating; Link current=new(){Id=target,Socket=new TcpClient(),Verified=continuing};
        lock(gate) { if(token.IsCancellationRequested) { current.Socket.Close(); return; } links[target]=current; }
        try
        {
            using TcpClient client=current.Socket;
            string connectAddress;
            // A fresh join uses the typed address; a resume uses the address learned for the new
            // coordinator from the roster.
            lock(gate) connectAddress = continuing && addresses.TryGetValue(target,out string? stored) ? stored : joinAddress;
            if(!current.Socket.ConnectAsync(ParseAddress(connectAddress),Port).Wait(4000)) throw new IOException("Connection timed out to "+connectAddress+":"+Port+"; check Host, local network and firewall access");
            Configure(current.Socket);
            using NetworkStream stream=current.Socket.GetStream();
            using BinaryReader reader=new(stream);
            using BinaryWriter writer=new(stream);
            if(reader.ReadInt32()!=Magic||reader.ReadInt32()!=Protocol) throw new IOException("Mod version/protocol mismatch");
            int hostCampaign=reader.ReadInt32(); string epoch=WireMessage.ReadText(reader,32), actualHost=WireMessage.ReadText(reader,32);
            // During migration the listener must be the chosen coordinator with the same epoch.
            // Otherwise this throws, and Migrate retries after 150 ms.
            if(continuing && (actualHost!=target||epoch!=sessionEpoch)) throw new IOException("Migration coordinator is not listening yet");
            lock(gate) { coordinator=actualHost; if(current.Id!=actualHost) { links.Remove(current.Id); current.Id=actualHost; links[actualHost]=current; } if(!continuing) sessionEpoch=epoch; }
            // Sending the member id only when continuing is what makes the host treat this as a
            // reconnect rather than a new guest.
            writer.Write(Magic); writer.Write(Protocol); writer.Write(campaign); WireMessage.WriteText(writer,continuing?member:"",32); WireMessage.WriteText(writer,epoch,32); writer.Flush();
            if(!reader.ReadBoolean()) throw new IOException(WireMessage.ReadText(reader,128));
            if(hostCampaign!=campaign) throw new IOException("Join rejected: select the same campaign as the host");
            string id=WireMessage.ReadText(reader,32); if(!Guid.TryParseExact(id,"N",out _)) throw new IOException("Invalid member identity"); long joinedAt=reader.ReadInt64();
            // A fresh guest is not eligible to trigger migration until ReceiveFrame verifies the
            // village; a resumed one already is.
            lock(gate) { member=id; joined[id]=joinedAt; everVerified=continuing; migrating=false; }
            lock(gate) { addresses[member]=((IPEndPoint)current.Socket.Client.LocalEndPoint!).Address.ToString(); addresses[coordinator]=((IPEndPoint)current.Socket.Client.RemoteEndPoint!).Address.ToString(); }
            Connected(current,token);
            while(!token.IsCancellationRequested)
            {
                // started is used by Reply to time the round trip of this heartbeat.
                long started=Stopwatch.GetTimestamp(); writer.Write((byte)1); Frame(member).Write(writer); WriteMessages(writer,current); writer.Flush(); Interlocked.Increment(ref framesSent);
                // An eject clears everVerified and migrating so Remove ends the session instead of
                // starting a migration.
                byte kind=reader.ReadByte(); if(kind==3) { string reason=WireMessage.ReadText(reader,128); lock(gate) { everVerified=false; migrating=false; } throw new IOException("Host removed this player: "+reason); }
                if(kind!=2) throw new IOException("Unexpected heartbeat reply");
                ReadRoster(reader,current,campaign); ReadMessages(reader,current,false); Reply(current,started);
                // Paces heartbeats about 100 ms apart and exits promptly on cancellation.
                if(token.WaitHandle.WaitOne(100)) break;
            }
        }
        catch(Exception exception) { if(!token.IsCancellationRequested) { current.Error="Join failed/disconnected: "+exception.GetBaseException().Message; Events.Enqueue(current.Error); } }
        finally { Remove(current,token); }
    }

    private void Connected(Link link,CancellationToken token)
    {
        // On a host that took over, migration ends once every roster member has a live link again.
        // Tick handles members that never return.
        lock(gate) { if(token.IsCancellationRequested) throw new OperationCanceledException(); link.Live=true; link.LastReply=Stopwatch.GetTimestamp(); if(!roster.ContainsKey(link.Id)) roster[link.Id]=PlayerFrame.Unavailable; if(hosting&&migrating&&roster.Keys.All(id=>links.TryGetValue(id,out Link? p)&&p.Live)) migrating=false; status=hosting?"Hosting — "+(links.Values.Count(p=>p.Live)+1)+"/"+MaxPlayers+" players":"Connected — 4-player local prototype"; }
        Events.Enqueue("Connected "+link.Id);
    }
    /// <summary>
    /// The first time both sides are ready, the scenes must pass SessionRules.JoinAllowed; the link
    /// then counts as verified. A ready frame with another campaign ends the connection.
    /// </summary>
    private void ReceiveFrame(Link link,PlayerFrame frame,int campaign) { if(frame.Ready&&frame.Campaign!=campaign) throw new IOException("Campaign changed during session"); lock(gate) { if(!link.Verified&&localFrame.Ready&&frame.Ready) { if(!SessionRules.JoinAllowed(localFrame.Scene,frame.Scene)) throw new IOException("Joining requires the same village"); link.Verified=true; everVerified=true; } roster[link.Id]=frame; if(frame.Ready) { link.LastReady=frame; link.LastReadyAt=Stopwatch.GetTimestamp(); } } Interlocked.Increment(ref framesReceived); }
    /// <summary>
    /// Sends every roster entry except the recipient, plus the host's own frame, so with four
    /// players each guest gets three. For the host entry, the address is this socket's local
    /// endpoint, the address the recipient already reaches.
    /// </summary>
    private void WriteRoster(BinaryWriter writer,string recipient) { KeyValuePair<string,PlayerFrame>[] snapshot; lock(gate) snapshot=roster.Where(p=>p.Key!=recipient).Concat(new[]{new KeyValuePair<string,PlayerFrame>(member,localFrame)}).ToArray(); writer.Write(snapshot.Length); foreach(var item in snapshot) { WireMessage.WriteText(writer,item.Key,32); lock(gate) { writer.Write(joined.TryGetValue(item.Key,out long at)?at:0L); WireMessage.WriteText(writer,item.Key==member?((IPEndPoint)links[recipient].Socket.Client.LocalEndPoint!).Address.ToString():addresses[item.Key],45); } item.Value.Write(writer); } }
    /// <summary>
    /// Count must be 1 to 3, join numbers 0 to 1,000,000, and ids "host" or GUIDs, never the
    /// reader's own and never duplicated. The coordinator's frame must be present and goes through
    /// ReceiveFrame for the village check. Members missing from the list are dropped from the
    /// roster.
    /// </summary>
    private void ReadRoster(BinaryReader reader,Link host,int campaign) { int count=reader.ReadInt32(); if(count<1||count>MaxPlayers-1) throw new IOException("Invalid lobby size"); Dictionary<string,PlayerFrame> frames=new(); for(int i=0;i<count;i++) { string id=WireMessage.ReadText(reader,32); long joinedAt=reader.ReadInt64(); string address=ParseAddress(WireMessage.ReadText(reader,45)).ToString(); if(joinedAt<0||joinedAt>1_000_000) throw new IOException("Invalid migration join order"); lock(gate) { joined[id]=joinedAt; addresses[id]=address; } if(id==MemberId||(id!="host"&&!Guid.TryParseExact(id,"N",out _))||frames.ContainsKey(id)) throw new IOException("Invalid roster identity"); frames.Add(id,PlayerFrame.Read(reader)); } if(!frames.TryGetValue(coordinator,out PlayerFrame hostFrame)) throw new IOException("Roster omits host"); ReceiveFrame(host,hostFrame,campaign); lock(gate) { foreach(string stale in roster.Keys.Where(id=>!frames.ContainsKey(id)).ToArray()) roster.Remove(stale); foreach(KeyValuePair<string,PlayerFrame> item in frames) { if(item.Value.Ready&&item.Value.Campaign!=campaign) throw new IOException("Roster campaign mismatch"); roster[item.Key]=item.Value; } status="Connected — "+(count+1)+"/"+MaxPlayers+" players"; } }
    /// <summary>
    /// From a guest, each message's source must equal that link's id. From the host, the source
    /// must be "host" or a GUID, and any recipient must be this member. The shared incoming queue
    /// is capped at QueueLimit.
    /// </summary>
    private void ReadMessages(BinaryReader reader,Link link,bool fromGuest) { int count=reader.ReadInt32();if(count<0||count>BatchLimit) throw new IOException("Invalid message batch size"); for(int i=0;i<count;i++){WireMessage message=WireMessage.Read(reader);if(fromGuest&&message.Source!=link.Id) throw new IOException("Forged message source");if(!fromGuest&&message.Source!="host"&&!Guid.TryParseExact(message.Source,"N",out _)) throw new IOException("Invalid message source");if(!string.IsNullOrEmpty(message.Recipient)&&message.Recipient!="host"&&!Guid.TryParseExact(message.Recipient,"N",out _)) throw new IOException("Invalid recipient");if(!fromGuest&&!string.IsNullOrEmpty(message.Recipient)&&message.Recipient!=MemberId) throw new IOException("Wrong recipient");if(Messages.Count>=QueueLimit) throw new IOException("Incoming message queue is full");Messages.Enqueue(message);}}
    /// <summary>
    /// Messages beyond BatchLimit stay queued for the next heartbeat.
    /// </summary>
    private static void WriteMessages(BinaryWriter writer,Link link) { List<WireMessage> queued=new();while(queued.Count<BatchLimit&&link.Outgoing.TryDequeue(out WireMessage message))queued.Add(message);writer.Write(queued.Count);foreach(WireMessage message in queued)message.Write(writer);}
    /// <summary>
    /// RTT in microseconds, smoothed as (old×3+sample)/4; the first sample is taken as is. Example:
    /// old 2000, sample 6000 gives (6000+6000)/4 = 3000.
    /// </summary>
    private void Reply(Link link,long started){lock(gate){long now=Stopwatch.GetTimestamp();link.LastReply=now;if(started>0){long sample=(long)((now-started)*1_000_000.0/Stopwatch.Frequency);link.Rtt=link.Rtt==0?sample:(link.Rtt*3+sample)/4;}}}
    private static void Configure(TcpClient peer) { peer.NoDelay=true; peer.ReceiveTimeout=5000; peer.SendTimeout=2000; }
    private void Remove(Link link,CancellationToken token)
    {
        bool retry=false;
        lock(gate)
        {
            // Skips cancelled sessions and links already replaced under the same id, such as a
            // guest's old coordinator link after RunJoin stored a new one.
            if(token.IsCancellationRequested||!links.TryGetValue(link.Id,out Link? current)||!ReferenceEquals(link,current))return;
            links.Remove(link.Id);roster.Remove(link.Id);
            if(hosting)status="Hosting — "+(links.Values.Count(p=>p.Live)+1)+"/"+MaxPlayers+" players"+(link.Error is null?"":" | "+link.Error);
            else if(everVerified&&member!="")
            {
                // A migration is already running, so only the link is dropped here.
                if(migrating)return;
                // The lost coordinator's join entry is dropped, and the lowest remaining join
                // number among self and roster members wins. Example: joined {host:0, A:1, B:2}
                // with B local and A still in the roster makes A the coordinator.
                joined.Remove(coordinator);coordinator=joined.Where(p=>p.Key==member||roster.ContainsKey(p.Key)).OrderBy(p=>p.Value).Select(p=>p.Key).FirstOrDefault();migrating=true;migrationStarted=Stopwatch.GetTimestamp();status="Migrating to earliest joined player…";retry=true;
            }
            else{status=link.Error??"Disconnected";cancellation=null;}
        }
        if(retry)
        {
            Events.Enqueue("HOST_MIGRATION new="+coordinator);
            Task.Run(()=>Migrate(token));
        }
    }
    /// <summary>
    /// Retries for up to 20 seconds from migrationStarted. The chosen member opens a listener, and
    /// every other member reconnects through RunJoin.
    /// </summary>
    private void Migrate(CancellationToken token)
    {
        long started=migrationStarted;
        while(!token.IsCancellationRequested&&Age(migrationStarted)<20)
        {
            try
            {
                if(coordinator==member)
                {
                    TcpListener next=new(bindAddress,Port);
                    next.Start(MaxPlayers);
                    lock(gate)
                    {
                        if(token.IsCancellationRequested){next.Stop();return;}
                        listener=next;
                        hosting=true;
                        // New guests get join numbers after the highest existing one.
                        joinSequence=joined.Values.DefaultIfEmpty(0).Max();
                        // With no other members left, the migration is complete at once.
                        if(roster.Count==0) migrating=false;
                    }
                    Task.Run(()=>Accept(next,currentCampaign,token));
                    return;
                }
                RunJoin(currentCampaign,token);
                // A joined link that failed later started its own migration in Remove.
                if(!Migrating||migrationStarted!=started) return;
            }
            catch(Exception exception)
            {
                if(!token.IsCancellationRequested) Events.Enqueue("MIGRATION_RETRY "+exception.GetBaseException().Message);
            }
            // Waits 150 ms between attempts, ending early on cancellation.
            if(token.WaitHandle.WaitOne(150)) return;
        }
        if(!token.IsCancellationRequested)
        {
            lock(gate)
            {
                // Gives up on the session; Busy becomes false and all links and roster entries are
                // cleared.
                migrating=false; everVerified=false; status="Host migration timed out"; cancellation=null; links.Clear(); roster.Clear();
            }
            Events.Enqueue("HOST_MIGRATION_TIMEOUT");
        }
    }

    internal override void DisconnectPeer(string id,string reason)
    {
        lock(gate) if(links.TryGetValue(id,out Link? link))
        {
            Events.Enqueue("Eject "+id+": "+reason);
            // A host does not close the socket itself; the reason goes out with the next heartbeat
            // reply.
            if(hosting) { link.EjectReason=reason; return; }
            // Stops the guest's Remove from treating this closed link as a lost host and
            // migrating.
            everVerified=false;
            link.Socket.Close();
        }
    }
    internal override (double Silence,double RoundTripMs) Health(string id) { lock(gate) return links.TryGetValue(id,out Link? link)?(Age(link.LastReply),link.Rtt/1000.0):(double.PositiveInfinity,0); }
    /// <summary>
    /// On a host that took over, members still missing after 2 seconds are dropped from the roster
    /// and the migration ends.
    /// </summary>
    internal override void Tick() { lock(gate) { if(migrating&&hosting&&Age(migrationStarted)>=2) { foreach(string id in roster.Keys.Where(id=>!links.TryGetValue(id,out Link? p)||!p.Live).ToArray()) roster.Remove(id); migrating=false; Events.Enqueue("HOST_MIGRATION remaining members resumed"); } } }
    public override void Dispose()
    {
        lock(gate)
        {
            // Cancelling first makes the loops' catch and Remove paths see cancellation, so they
            // stay quiet and leave state alone.
            cancellation?.Cancel();
            listener?.Stop();
            foreach(Link link in links.Values) link.Socket.Close();
            links.Clear(); roster.Clear(); cancellation=null; listener=null; hosting=false;
            migrating=everVerified=false; joined.Clear(); addresses.Clear(); member=""; localFrame=PlayerFrame.Unavailable; ContextPeer=null; status="Not connected";
            while(Messages.TryDequeue(out _)) {}
        }
    }
    /// <summary>
    /// Per-connection state. Outgoing is a concurrent queue because SendTo and Relay enqueue under
    /// the gate, while WriteMessages dequeues without it.
    /// </summary>
    private sealed class Link{public string Id="";public TcpClient Socket=null!;public bool Live;public bool Verified;public long Joined;public string? Error;public string? EjectReason;public long LastReply;public long Rtt;public PlayerFrame LastReady=PlayerFrame.Unavailable;public long LastReadyAt;public readonly ConcurrentQueue<WireMessage> Outgoing=new();}
}
