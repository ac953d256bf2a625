/*
 * Replicates checkpoint state from the host to the other peers so that a peer that takes over as
 * host can restore it. Tick is meant to be called repeatedly: while hosting, it sends each changed
 * captured part every half second with a fresh revision, and it releases fenced actions once the
 * earliest peer has acknowledged the revisions they need. On the peers, Receive validates each
 * part, keeps the newest one per key, writes it to the directory and acknowledges it to the host.
 * When this peer becomes host, Tick restores the kept parts before it starts sending its own.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace FateDiagnostics
{
    internal sealed class HostMigrationState
    {
        private readonly LoopbackSession network;
        private readonly Func<Dictionary<string, string>> capture;
        private readonly Action<string, string> restore;
        private readonly Action<string> log;
        private readonly string directory;
        /// <summary>
        /// Parts received from the host, keyed by part key; these are what gets restored after a
        /// takeover.
        /// </summary>
        private readonly Dictionary<string, MigrationPart> latest = new Dictionary<string, MigrationPart>();
        /// <summary>
        /// Last body sent for each key, so Tick only resends parts whose body has changed.
        /// </summary>
        private readonly Dictionary<string, string> sent = new Dictionary<string, string>();
        private readonly Dictionary<string, string> sources = new Dictionary<string, string>();
        /// <summary>
        /// For each peer, the highest revision it has acknowledged for each key.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, long>> acknowledged = new Dictionary<string, Dictionary<string, long>>();
        private readonly List<FenceWait> fences = new List<FenceWait>();
        /// <summary>
        /// Sorted, comma-joined peer ids; a change means the peer set changed and every part must
        /// be resent.
        /// </summary>
        private string peerSignature = string.Empty;
        private bool hosting;
        private double next;
        /// <summary>
        /// Shared by Tick and Fence so that revisions keep rising across both paths.
        /// </summary>
        private long revision;

        internal HostMigrationState(LoopbackSession network, string directory, Func<Dictionary<string, string>> capture, Action<string, string> restore, Action<string> log)
        {
            this.network = network;
            this.directory = directory;
            this.capture = capture;
            this.restore = restore;
            this.log = log;
            Directory.CreateDirectory(directory);
        }
        internal void Tick(double now)
        {
            // Once the session is no longer busy, all checkpoint, ack and fence state is dropped,
            // so a later session starts empty.
            if (!network.Busy) { hosting = false; sent.Clear(); latest.Clear(); sources.Clear(); acknowledged.Clear(); fences.Clear(); peerSignature = string.Empty; return; }
            string roster = string.Join(",", network.PeerIds.OrderBy(id => id, StringComparer.Ordinal));
            if (roster != peerSignature)
            {
                peerSignature = roster;
                sent.Clear();
                // Clearing sent and next makes the next hosting tick resend every part at once to
                // the new roster.
                next = 0;
            }
            // This runs only on the first tick as host outside a migration; it replays the parts
            // received from the previous host.
            if (network.IsHosting && !hosting && !network.Migrating)
            {
                if (latest.Count > 0)
                {
                    // Other parts are restored first, then floor-cache parts, then floor-control
                    // last, so floor-control is applied after the caches.
                    foreach (MigrationPart part in latest.Values.OrderBy(part =>
                        part.key == "floor-control" ? 2 : part.key.StartsWith("floor-cache", StringComparison.Ordinal) ? 1 : 0))
                        restore(part.key, part.body);
                    log("HOST_MIGRATION_CHECKPOINT_RESTORED parts=" + latest.Count);
                }
                sent.Clear();
            }
            // During a migration the hosting flag is frozen, so the takeover branch above runs
            // only after the migration settles.
            if (!network.Migrating)
                hosting = network.IsHosting;
            if (hosting && !network.Migrating)
            {
                // The loop iterates over a copy because it removes fences inside it.
                foreach (FenceWait fence in fences.ToArray())
                {
                    if (!network.PeerIds.Contains(fence.member))
                    {
                        // If the awaited peer has left, a new fence is raised, which resends every
                        // part and waits on whichever peer is now earliest.
                        fences.Remove(fence);
                        Fence(fence.action);
                        continue;
                    }
                    if (acknowledged.TryGetValue(fence.member, out Dictionary<string, long> acks) &&
                        fence.required.All(pair => acks.TryGetValue(pair.Key, out long ack) && ack >= pair.Value))
                    {
                        fences.Remove(fence);
                        fence.action();
                    }
                }
            }
            if (!network.IsConnected || !hosting || network.Migrating || now < next) return;
            next = now + 0.5;
            foreach (var item in capture())
            {
                if (sent.TryGetValue(item.Key, out string previous) && previous == item.Value) continue;
                MigrationPart part = new MigrationPart { key = item.Key, body = item.Value, revision = ++revision };
                network.Send(new WireMessage("migration-state", PayloadCodec.Encode(part)));
                sent[item.Key] = item.Value;
            }
        }
        /// <summary>
        /// Defers an action until the earliest peer holds a full current checkpoint. With no
        /// connection or no peer, the action runs immediately.
        /// </summary>
        internal void Fence(Action action)
        {
            string earliest = network.EarliestPeer;
            if (!network.IsConnected || earliest == null) { action(); return; }
            Dictionary<string, long> required = new Dictionary<string, long>();
            // Every part is sent whether or not it changed, so the fence waits on revisions issued
            // at this moment.
            foreach (var item in capture())
            {
                MigrationPart part = new MigrationPart { key = item.Key, body = item.Value, revision = ++revision };
                network.Send(new WireMessage("migration-state", PayloadCodec.Encode(part)));
                sent[item.Key] = item.Value;
                required[item.Key] = part.revision;
            }
            fences.Add(new FenceWait { member = earliest, required = required, action = action });
        }
        internal void Receive(WireMessage message)
        {
            if (message.Kind == "migration-ack" && network.IsHosting)
            {
                MigrationPart accepted = PayloadCodec.Decode<MigrationPart>(message.Data);
                // An ack for a revision this host never issued, or with a missing or overlong key,
                // throws instead of being recorded.
                if (accepted.key == null || accepted.key.Length > 48 || accepted.revision < 1 || accepted.revision > revision)
                    throw new IOException("Invalid checkpoint acknowledgement");
                if (!acknowledged.TryGetValue(message.Source, out Dictionary<string, long> acks))
                    acknowledged[message.Source] = acks = new Dictionary<string, long>();
                // Math.Max keeps acks from going backwards. If revision 7 is acked after 9, the
                // stored value stays 9.
                acks[accepted.key] = Math.Max(acks.TryGetValue(accepted.key, out long stored) ? stored : 0, accepted.revision);
                return;
            }
            // Peers accept state only from the current host, and a host ignores incoming state.
            if (message.Kind != "migration-state" || network.IsHosting || message.Source != network.HostId) return;
            MigrationPart part = PayloadCodec.Decode<MigrationPart>(message.Data);
            // Only the keys items, quests and floor-control, or a floor-cache: key shorter than 48
            // characters, with a body of at most 262144 characters, are accepted.
            if (part == null || part.key == null || part.revision < 1 || part.body == null || part.body.Length > 262144 ||
                (part.key != "items" && part.key != "quests" && part.key != "floor-control" &&
                 (!part.key.StartsWith("floor-cache:", StringComparison.Ordinal) || part.key.Length >= 48))) throw new IOException("Invalid host migration checkpoint");
            // A repeat or older revision from the same host is acknowledged again but not stored,
            // so a resend still counts toward the host's fences.
            if (sources.TryGetValue(part.key, out string owner) && owner == message.Source && latest.TryGetValue(part.key, out MigrationPart current) && current.revision >= part.revision)
            {
                network.SendTo(network.HostId, new WireMessage("migration-ack", PayloadCodec.Encode(new MigrationPart { key = part.key, revision = part.revision })));
                return;
            }
            // A part from a different host replaces the kept one even at a lower revision, because
            // each host numbers its revisions on its own.
            sources[part.key] = message.Source;
            latest[part.key] = part;
            // The key is Base64-encoded with '/' and '+' swapped for '_' and '-', which makes any
            // allowed key a valid file name.
            string file = Convert.ToBase64String(Encoding.UTF8.GetBytes(part.key)).Replace('/', '_').Replace('+', '-') + ".json";
            File.WriteAllText(Path.Combine(directory, file), PayloadCodec.Unpack(PayloadCodec.Encode(part), 2 * 1024 * 1024));
            network.SendTo(network.HostId, new WireMessage("migration-ack", PayloadCodec.Encode(new MigrationPart { key = part.key, revision = part.revision })));
            log("HOST_MIGRATION_CHECKPOINT_RECEIVED part=" + part.key + " revision=" + part.revision);
        }
        private sealed class FenceWait
        {
            internal string member;
            internal Dictionary<string, long> required;
            internal Action action;
        }
    }
}
