/*
 * Runs a party session over Steam datagrams in which one lobby member hosts and at most three
 * others join. Every packet starts with a magic number, the protocol number, the session epoch and
 * a kind byte. Receive handles kinds 1–6: join hello, join reply, member frame, host roster,
 * queued message and leave. Tick sends hellos while joining, enforces timeouts, sends frames or
 * rosters every 0.1 s and drains each peer's outgoing queue. The peers, roster and joined
 * dictionaries share member ids. When the host is lost, AwaitMigration holds the session until
 * MigrateTo rebuilds it around a new coordinator.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace FateDiagnostics
{
    internal sealed class SteamPartyCore : PartyTransport
    {
        /// <summary>
        /// Magic and Protocol are the first two Int32 of every packet, and a mismatch on receive
        /// throws. MaxPacket caps both built and received packets, in bytes.
        /// </summary>
        internal const int Protocol = 30, Magic = 0x46415445, MaxPacket = 300000;
        /// <summary>
        /// The host compares this against the version text in each hello, and any difference
        /// rejects the join.
        /// </summary>
        internal const string Version = "0.20.2";
        private readonly ISteamDatagrams wire;
        private readonly Func<double> clock;
        /// <summary>
        /// originSteam is the account whose member id is the literal "host". It defaults to the
        /// first host and is not reassigned on migration, so ids stay stable when hostSteam
        /// changes.
        /// </summary>
        private readonly ulong localSteam, originSteam;
        private ulong hostSteam;
        private readonly int campaign;
        private readonly string epoch;
        /// <summary>
        /// admitted means a client has received an accepting reply. awaitingHostLoss means a client
        /// lost its host and is waiting for MigrateTo.
        /// </summary>
        private bool host, migrating, admitted, awaitingHostLoss;
        /// <summary>
        /// Highest join order handed out so far; each new peer takes the next value.
        /// </summary>
        private long joinedCounter;
        /// <summary>
        /// Only Stop clears this, and once it is false Receive and Tick return at once.
        /// </summary>
        private bool busy = true;
        private string status;
        /// <summary>
        /// Tick measures its 20 s timeouts from start, which is reset by the constructor,
        /// AwaitMigration and MigrateTo. lastHostPing holds the host's timestamp from its newest
        /// roster and is echoed back in frames.
        /// </summary>
        private double nextFrame, nextHello, start, lastHostPing;
        /// <summary>
        /// Frames and rosters both draw order numbers from sequence. Receivers drop any packet
        /// whose order is not above the last one seen from that peer.
        /// </summary>
        private long sent, received, sequence;
        /// <summary>
        /// Taken from the first ready submitted frame and sent in hellos; it stays -1 until then.
        /// </summary>
        private int sessionDifficulty = -1;
        private PlayerFrame local = PlayerFrame.Unavailable;
        /// <summary>
        /// On a host this holds every connected client; on a client it holds only the host.
        /// </summary>
        private readonly Dictionary<string, Peer> peers = new Dictionary<string, Peer>();
        /// <summary>
        /// Last known frame of every other member; this side's own frame lives in local.
        /// </summary>
        private readonly Dictionary<string, PlayerFrame> roster = new Dictionary<string, PlayerFrame>();
        /// <summary>
        /// Join order per member id, with the origin host at 0; EarliestPeer and EarliestSurvivor
        /// pick the lowest value.
        /// </summary>
        private readonly Dictionary<string, long> joined = new Dictionary<string, long>();
        /// <summary>
        /// Per-connection state: reply is when the last accepted packet arrived, readyAt when the
        /// last ready frame arrived, and rtt is in milliseconds. MigrateTo sets resumed to false.
        /// </summary>
        private sealed class Peer
        {
            internal ulong steam;
            internal double reply, readyAt, rtt;
            internal long sequence;
            internal PlayerFrame last = PlayerFrame.Unavailable;
            internal bool resumed = true;
            internal readonly Queue<WireMessage> outgoing = new Queue<WireMessage>();
        }

        /// <summary>
        /// Throws for zero accounts or for an epoch that is empty or longer than 64 characters, the
        /// text limit Packet writes it with.
        /// </summary>
        internal SteamPartyCore(ISteamDatagrams wire, ulong localSteam, ulong hostSteam, int campaign, string epoch, Func<double> clock, ulong originSteam = 0) {
            if (localSteam == 0 || hostSteam == 0 || string.IsNullOrEmpty(epoch) || epoch.Length > 64)
                throw new IOException("Invalid Steam session identity");
            this.wire = wire;
            this.localSteam = localSteam;
            this.hostSteam = hostSteam;
            this.originSteam = originSteam == 0 ? hostSteam : originSteam;
            joined[Member(this.originSteam)] = 0;
            this.campaign = campaign;
            this.epoch = epoch;
            this.clock = clock;
            host = localSteam == hostSteam;
            start = clock();
            status = host ? "Steam lobby ready — waiting for friends" : "Joining Steam host…";
        }
        /// <summary>
        /// Any account other than the origin becomes 16 hex digits left-padded with zeros to 32
        /// characters, for example 0x1 gives 31 zeros then "1". That is the 32-character form the
        /// Guid "N" checks accept, and SteamFor parses the last 16 characters back.
        /// </summary>
        private string Member(ulong steam) => steam == originSteam ? "host" : steam.ToString("x16").PadLeft(32, '0');

        internal override string ContextPeer { get; set; }
        internal override string MemberId => Member(localSteam);
        internal override string HostId => Member(hostSteam);
        internal override bool Migrating => migrating;
        /// <summary>
        /// Picks the lowest join order among non-host members still in the lobby that are this side
        /// or in the roster. EarliestSurvivor drops the roster requirement.
        /// </summary>
        internal override string EarliestPeer => joined.Where(p => p.Key != HostId && (p.Key == MemberId || roster.ContainsKey(p.Key)) && wire.LobbyMember(SteamFor(p.Key))).OrderBy(p => p.Value).Select(p => p.Key).FirstOrDefault();
        internal ulong SteamFor(string id) => id == "host" ? originSteam : ulong.Parse(id.Substring(16), NumberStyles.HexNumber);
        internal string EarliestSurvivor => joined.Where(p => p.Key != HostId && wire.LobbyMember(SteamFor(p.Key))).OrderBy(p => p.Value).Select(p => p.Key).FirstOrDefault();
        internal override bool IsHosting => host && busy;
        internal override bool Busy => busy;
        /// <summary>
        /// Migration counts as connected. Otherwise a host needs at least one peer, and a client
        /// needs admission and a host peer.
        /// </summary>
        internal override bool IsConnected => busy && (migrating || (host ? peers.Count > 0 : admitted && peers.ContainsKey(HostId)));
        internal override bool WaitingForVillagePeer => IsHosting && peers.Count == 0;
        internal override string Status => status;
        internal override long FramesSent => sent;
        internal override long FramesReceived => received;
        /// <summary>
        /// The host id maps to the empty string, so under ordinal order it sorts first and the
        /// others follow ascending; Authority uses the same order.
        /// </summary>
        internal override string[] PeerIds => roster.Keys.OrderBy(id => id == HostId ? "" : id, StringComparer.Ordinal).ToArray();
        internal override double SilenceSeconds => peers.Values.Select(p => clock() - p.reply).DefaultIfEmpty(0).Max();
        internal override double RoundTripMs => peers.Values.Select(p => p.rtt).DefaultIfEmpty(0).Max();

        /// <summary>
        /// The own id returns the local submission; a null or unknown id returns Unavailable.
        /// </summary>
        internal override PlayerFrame Frame(string id) => id == MemberId ? local : roster.TryGetValue(id ?? "", out PlayerFrame frame) ? frame : PlayerFrame.Unavailable;

        /// <summary>
        /// When the current frame is not ready, the peer's last ready frame is returned if it
        /// arrived less than grace seconds ago, which bridges short not-ready gaps.
        /// </summary>
        internal override PlayerFrame RecentFrame(string id, double grace) {
            PlayerFrame current = Frame(id);
            if (current.Ready) return current;
            return peers.TryGetValue(id ?? "", out Peer peer) && clock() - peer.readyAt < grace ? peer.last : PlayerFrame.Unavailable;
        }
        internal override void SubmitFrame(PlayerFrame frame) {
            local = frame;
            if (frame.Ready && sessionDifficulty < 0) sessionDifficulty = frame.Difficulty;
        }

        /// <summary>
        /// Among members with a ready frame in the same campaign and scene, plus the same realm and
        /// depth in Scene_Dungeon, the host wins and otherwise the lowest id. Returns null when
        /// nobody matches.
        /// </summary>
        internal override string Authority(string scene, int campaign, int realm, int depth) {
            bool Match(PlayerFrame frame) => frame.Ready && frame.Campaign == campaign && frame.Scene == scene &&
                (scene != "Scene_Dungeon" || (frame.Realm == realm && frame.Depth == depth));
            var eligible = roster.Where(p => Match(p.Value)).Select(p => p.Key).ToList();
            if (Match(local)) eligible.Add(MemberId);
            return eligible.OrderBy(id => id == HostId ? "" : id, StringComparer.Ordinal).FirstOrDefault();
        }
        internal override (double Silence, double RoundTripMs) Health(string id) => peers.TryGetValue(id, out Peer peer) ? (clock() - peer.reply, peer.rtt) : (double.PositiveInfinity, 0);

        /// <summary>
        /// The epoch in every header lets Receive drop packets from other sessions.
        /// </summary>
        private byte[] Packet(byte kind, Action<BinaryWriter> body) {
            using (var m = new MemoryStream())
            using (var w = new BinaryWriter(m)) {
                w.Write(Magic);
                w.Write(Protocol);
                WireMessage.WriteText(w, epoch, 64);
                w.Write(kind);
                body(w);
                w.Flush();
                if (m.Length > MaxPacket) throw new IOException("Steam packet too large");
                return m.ToArray();
            }
        }
        /// <summary>
        /// Returns the wire's result, which Tick uses to stop draining a queue.
        /// </summary>
        private bool Send(ulong peer, byte kind, Action<BinaryWriter> body, bool reliable = true) => wire.Send(peer, Packet(kind, body), reliable);

        /// <summary>
        /// The roster entry is replaced on every frame, but last and readyAt change only on ready
        /// frames and so feed RecentFrame. A ready frame from another campaign throws.
        /// </summary>
        private void ReadyFrame(string id, Peer peer, PlayerFrame frame) {
            if (frame.Ready && frame.Campaign != campaign) throw new IOException("Campaign changed during session");
            roster[id] = frame;
            if (frame.Ready) {
                peer.last = frame;
                peer.readyAt = clock();
            }
        }
        internal void Receive(ulong sender, byte[] bytes) {
            // Drops packets without error when stopped, when sent by self or a non-lobby account,
            // or, on a client, when sent by anyone but the current host.
            if (!busy || sender == localSteam || !wire.LobbyMember(sender) || (!host && sender != hostSteam)) return;
            if (bytes == null || bytes.Length > MaxPacket || bytes.Length < 12) throw new IOException("Invalid Steam packet size");
            using (var input = new MemoryStream(bytes))
            using (var r = new BinaryReader(input)) {
                if (r.ReadInt32() != Magic || r.ReadInt32() != Protocol) throw new IOException("Steam mod protocol mismatch");
                // A foreign epoch is dropped quietly, whereas a protocol mismatch throws.
                if (WireMessage.ReadText(r, 64) != epoch) return;
                byte kind = r.ReadByte();
                string id = Member(sender);
                if (kind == 1 && host) {
                    string version = WireMessage.ReadText(r, 32);
                    int peerCampaign = r.ReadInt32();
                    // The difficulty field is read and discarded.
                    r.ReadInt32();
                    PlayerFrame frame = PlayerFrame.Read(r);
                    bool existing = peers.ContainsKey(id);
                    // Takes the first failing check: version, campaign, then for new peers both
                    // frames ready with JoinAllowed on their scenes, then a cap of three peers. An
                    // empty string means accepted. Known peers skip the village and capacity
                    // checks, so a hello after migration is accepted again.
                    string reason = version != Version ? "Mod versions differ" : peerCampaign != campaign ? "Select the same campaign" : (!existing && (!frame.Ready || !local.Ready || !SessionRules.JoinAllowed(local.Scene, frame.Scene))) ? "Both characters must be in the same village" : (peers.Count >= 3 && !peers.ContainsKey(id)) ? "Lobby is full" : "";
                    Send(sender, 2, w => { WireMessage.WriteText(w, reason, 128); WireMessage.WriteText(w, id, 32); w.Write(joined.TryGetValue(id, out long order) ? order : joinedCounter + 1); });
                    if (reason != "") { Events.Enqueue("Steam join rejected: " + reason); return; }
                    if (!peers.TryGetValue(id, out Peer peer)) {
                        peer = new Peer { steam = sender, reply = clock() };
                        peers[id] = peer;
                        joined[id] = ++joinedCounter;
                        Events.Enqueue("Steam member connected " + id);
                    }
                    peer.resumed = true;
                    ReadyFrame(id, peer, frame);
                    // The peer was just marked resumed, so any accepted hello on a migrating host
                    // ends the migration.
                    if (host && migrating && peers.Values.Any(p => p.resumed)) migrating = false;
                    // A returning peer gets only its own roster, but a newcomer makes the host
                    // send a roster to everyone so all members learn of it.
                    if (existing) SendRoster(peer, true); else foreach (Peer current in peers.Values) SendRoster(current, true);
                    status = "Steam host — " + (peers.Count + 1) + "/4 players";
                } else if (kind == 2 && !host) {
                    string reason = WireMessage.ReadText(r, 128), assigned = WireMessage.ReadText(r, 32);
                    long order = r.ReadInt64();
                    joined[MemberId] = order;
                    if (reason != "") { Stop("Steam join rejected: " + reason); return; }
                    if (assigned != MemberId) throw new IOException("Wrong Steam member assignment");
                    // The first admission creates the host peer and an Unavailable roster entry
                    // until the first roster arrives.
                    if (!admitted) {
                        admitted = true;
                        peers[HostId] = new Peer { steam = hostSteam, reply = clock() };
                        roster[HostId] = PlayerFrame.Unavailable;
                        Events.Enqueue("Steam host connected");
                    }
                    migrating = false;
                    status = "Steam connected";
                } else if (kind == 3 && host && peers.TryGetValue(id, out Peer framed)) {
                    long order = r.ReadInt64();
                    double ping = r.ReadDouble();
                    PlayerFrame frame = PlayerFrame.Read(r);
                    // Stale or duplicate unreliable frames fail the order check and change
                    // nothing.
                    if (order > framed.sequence) {
                        framed.sequence = order;
                        ReadyFrame(id, framed, frame);
                        framed.reply = clock();
                        // ping is the host's own roster timestamp echoed back. For example, ping
                        // 10.00 and now 10.08 give 80 ms. A zero ping, before any roster, is
                        // skipped.
                        if (ping > 0 && ping <= clock()) framed.rtt = (clock() - ping) * 1000;
                        received++;
                    }
                } else if (kind == 4 && !host && admitted) {
                    long order = r.ReadInt64();
                    double ping = r.ReadDouble();
                    int n = r.ReadInt32();
                    // A roster lists every member except the receiver, so it holds 1 to 3 entries.
                    if (n < 1 || n > 3) throw new IOException("Invalid Steam roster size");
                    var frames = new Dictionary<string, PlayerFrame>();
                    for (int i = 0; i < n; i++) {
                        string other = WireMessage.ReadText(r, 32);
                        long memberOrder = r.ReadInt64();
                        if (memberOrder < 0 || memberOrder > 1000000) throw new IOException("Invalid join order");
                        joined[other] = memberOrder;
                        // Rejects this side's own id, duplicates, and ids that are neither "host"
                        // nor 32 hex characters.
                        if (other == MemberId || frames.ContainsKey(other) || (other != "host" && !Guid.TryParseExact(other, "N", out _))) throw new IOException("Invalid Steam roster identity");
                        var frame = PlayerFrame.Read(r);
                        if (frame.Ready && frame.Campaign != campaign) throw new IOException("Roster campaign changed");
                        frames.Add(other, frame);
                    }
                    if (!frames.ContainsKey(HostId)) throw new IOException("Roster omits host");
                    Peer server = peers[HostId];
                    if (order > server.sequence) {
                        server.sequence = order;
                        server.reply = clock();
                        lastHostPing = ping;
                        // Members missing from the new roster are dropped and all listed ones are
                        // overwritten.
                        foreach (string old in roster.Keys.Where(k => !frames.ContainsKey(k)).ToArray()) roster.Remove(old);
                        foreach (var pair in frames) roster[pair.Key] = pair.Value;
                        if (frames[HostId].Ready) { server.last = frames[HostId]; server.readyAt = clock(); }
                        received++;
                        // n counts the other members, so adding one counts this side.
                        status = "Steam connected — " + (n + 1) + "/4 players";
                    }
                } else if (kind == 5 && (host ? peers.ContainsKey(id) : admitted)) {
                    WireMessage incoming = WireMessage.Read(r);
                    // A client can only send messages in its own name.
                    if (host && incoming.Source != id) throw new IOException("Forged Steam message source");
                    // A client drops messages from sources it does not know.
                    if (!host && incoming.Source != HostId && !roster.ContainsKey(incoming.Source)) return;
                    if (!string.IsNullOrEmpty(incoming.Recipient) && incoming.Recipient != HostId && !Guid.TryParseExact(incoming.Recipient, "N", out _))
                        throw new IOException("Invalid Steam recipient");
                    if (!host && !string.IsNullOrEmpty(incoming.Recipient) && incoming.Recipient != MemberId) throw new IOException("Wrong Steam recipient");
                    if (Messages.Count >= 128) throw new IOException("Steam receive queue full");
                    Messages.Enqueue(incoming);
                } else if (kind == 6) {
                    bool peerHost = r.ReadBoolean();
                    string reason = WireMessage.ReadText(r, 128);
                    if (host) Remove(id, reason);
                    else if (peerHost) AwaitMigration(reason);
                    else Stop("Steam host removed this player: " + reason);
                } else {
                    // Unknown kinds, or kinds not valid for this role, are ignored before the
                    // trailing-byte check.
                    return;
                }
                if (r.BaseStream.Position != r.BaseStream.Length) throw new IOException("Trailing Steam packet bytes");
            }
        }
        internal override void Tick() {
            if (!busy) return;
            double now = clock();
            // While waiting for a new host nothing is sent, and the session stops 20 s after
            // AwaitMigration.
            if (awaitingHostLoss) { if (now - start > 20) Stop("Steam host migration timed out"); return; }
            if (!host && (!admitted || migrating)) {
                if (now - start > 20) { Stop("Steam joining timed out"); return; }
                // A joining client needs a ready local frame before its first hello, but a
                // migrating client sends one anyway; hellos repeat every 0.5 s.
                if ((local.Ready || migrating) && now >= nextHello) {
                    nextHello = now + 0.5;
                    Send(hostSteam, 1, w => {
                        WireMessage.WriteText(w, Version, 32);
                        w.Write(campaign);
                        w.Write(sessionDifficulty);
                        local.Write(w);
                    });
                }
                return;
            }
            // A peer that left the lobby or was silent for 5 s is disconnected by a host. On a
            // client it means host loss, so Tick returns.
            foreach (string id in peers.Keys.ToArray()) if (!wire.LobbyMember(peers[id].steam) || now - peers[id].reply >= 5) {
                if (host) DisconnectPeer(id, "Connection lost or timed out");
                else { AwaitMigration("Steam host connection lost"); return; }
            }
            // Sends go every 0.1 s and are unreliable: rosters from a host, or the client's frame
            // with the host's last timestamp echoed.
            if (now >= nextFrame) {
                nextFrame = now + 0.1;
                long order = ++sequence;
                if (host) foreach (Peer peer in peers.Values) SendRoster(peer, false);
                else if (admitted) {
                    Send(hostSteam, 3, w => { w.Write(order); w.Write(lastHostPing); local.Write(w); }, false);
                    sent++;
                }
            }
            // Queued messages wait until migration finishes.
            if (migrating) return;
            // Each tick sends at most 8 messages per peer. A failed send leaves the message at the
            // front for the next tick, since Dequeue only follows success.
            foreach (Peer peer in peers.Values) for (int i = 0; i < 8 && peer.outgoing.Count > 0; i++) {
                WireMessage outgoing = peer.outgoing.Peek();
                if (!Send(peer.steam, 5, w => outgoing.Write(w), true)) break;
                peer.outgoing.Dequeue();
            }
        }
        private void SendRoster(Peer peer, bool reliable) {
            // The roster minus the recipient's own entry, plus this side's local frame.
            var frames = roster.Where(p => p.Key != Member(peer.steam)).Concat(new[] { new KeyValuePair<string, PlayerFrame>(MemberId, local) }).ToArray();
            long order = ++sequence;
            Send(peer.steam, 4, w => {
                w.Write(order);
                w.Write(clock());
                w.Write(frames.Length);
                // Each entry carries its join order, or 0 when none is known.
                foreach (var p in frames) { WireMessage.WriteText(w, p.Key, 32); w.Write(joined.TryGetValue(p.Key, out long joinedOrder) ? joinedOrder : 0L); p.Value.Write(w); }
            }, reliable);
            sent++;
        }

        internal void MigrateTo(ulong coordinator) {
            // Ignored for zero, the current host, accounts outside the lobby, and accounts that
            // never joined.
            if (coordinator == 0 || coordinator == hostSteam || !wire.LobbyMember(coordinator) || !joined.ContainsKey(Member(coordinator))) return;
            string oldHost = HostId;
            // Snapshot, including the own frame, taken before peers and roster are cleared.
            var frames = new Dictionary<string, PlayerFrame>(roster);
            frames[MemberId] = local;
            hostSteam = coordinator;
            host = localSteam == coordinator;
            migrating = true;
            awaitingHostLoss = false;
            busy = true;
            admitted = host;
            start = clock();
            nextHello = nextFrame = 0;
            peers.Clear();
            roster.Clear();
            // Only members still in the lobby survive; the old host and this side are left out.
            foreach (var p in frames.Where(p => p.Key != oldHost && p.Key != MemberId && wire.LobbyMember(SteamFor(p.Key)))) roster[p.Key] = p.Value;
            // A new host expects a hello from every surviving member, which clears resumed and
            // migrating. A client is no longer admitted and must hello again.
            if (host) foreach (var p in roster) peers[p.Key] = new Peer { steam = SteamFor(p.Key), reply = clock(), last = p.Value, readyAt = clock(), resumed = false };
            else peers[HostId] = new Peer { steam = hostSteam, reply = clock(), resumed = false };
            joined.Remove(oldHost);
            // New joiners get orders after every survivor.
            joinedCounter = joined.Values.DefaultIfEmpty(0).Max();
            status = "Migrating to earliest joined player…";
            Events.Enqueue("HOST_MIGRATION old=" + oldHost + " new=" + HostId);
            // A new host with nobody left ends migration at once.
            if (host && peers.Count == 0) migrating = false;
        }

        internal override void SendTo(string recipient, WireMessage message) {
            // A host targets all peers or only the named one. A client always queues to its host
            // whatever the recipient.
            Peer[] targets = host ? peers.Where(p => string.IsNullOrEmpty(recipient) || p.Key == recipient).Select(p => p.Value).ToArray()
                : peers.Values.ToArray();
            if (!IsConnected || targets.Length == 0) throw new IOException("Steam recipient is not connected");
            // The queue limit is checked for every target before any enqueue, so a message is
            // queued to all targets or to none.
            if (targets.Any(p => p.outgoing.Count >= 128)) throw new IOException("Steam outgoing queue full");
            // The copy is stamped with this side as source; a null recipient becomes empty, which
            // addresses everyone.
            WireMessage copy = new WireMessage(message.Kind, message.Data, MemberId, recipient ?? "");
            foreach (Peer peer in targets) peer.outgoing.Enqueue(copy);
        }
        internal override void Relay(WireMessage message) {
            // Host only: the message goes to every peer except its source, or only to its named
            // recipient, with the original source kept.
            if (!host || !peers.ContainsKey(message.Source)) return;
            foreach (Peer peer in peers.Where(p => p.Key != message.Source && (string.IsNullOrEmpty(message.Recipient) || p.Key == message.Recipient)).Select(p => p.Value)) {
                if (peer.outgoing.Count >= 128) throw new IOException("Steam relay queue full");
                peer.outgoing.Enqueue(message);
            }
        }
        internal override void DisconnectPeer(string id, string reason) {
            if (peers.TryGetValue(id, out Peer peer)) {
                // The finally removes the peer locally even if sending the leave packet throws.
                try { Send(peer.steam, 6, w => { w.Write(false); WireMessage.WriteText(w, reason, 128); }); }
                finally { if (host) Remove(id, reason); else Stop(reason); }
            }
        }
        internal void SessionFailed(string id) {
            // A client treats a failed session with its host as host loss.
            if (!host && id == HostId && admitted) AwaitMigration("Steam host session failed");
            else if (host) DisconnectPeer(id, "Steam peer session failed");
        }
        /// <summary>
        /// The joined entry is kept, so the member's join order survives.
        /// </summary>
        private void Remove(string id, string reason) {
            if (peers.TryGetValue(id, out Peer peer)) wire.Close(peer.steam);
            peers.Remove(id);
            roster.Remove(id);
            status = "Steam host — " + (peers.Count + 1) + "/4 players";
            Events.Enqueue("Steam member disconnected " + id + ": " + reason);
        }
        private void AwaitMigration(string reason) {
            // Repeat calls do nothing, so the 20 s timeout is not restarted.
            if (awaitingHostLoss) return;
            awaitingHostLoss = true;
            migrating = true;
            start = clock();
            status = "Waiting for Steam host migration…";
            Events.Enqueue("HOST_MIGRATION_WAIT " + reason);
        }
        private void Stop(string reason) {
            busy = false;
            admitted = false;
            status = reason;
            // The joined map is left intact, while peers and roster are emptied.
            foreach (Peer peer in peers.Values) wire.Close(peer.steam);
            peers.Clear();
            roster.Clear();
            Events.Enqueue(reason);
        }
        public override void Dispose() {
            // Leave packets carry the own host flag so clients know whether to await migration;
            // send errors are ignored so Stop still runs.
            foreach (Peer peer in peers.Values.ToArray()) try { Send(peer.steam, 6, w => { w.Write(host); WireMessage.WriteText(w, "Player left the session", 128); }); } catch { }
            Stop("Not connected");
            while (Messages.TryDequeue(out _)) { }
        }
    }
}
