/*
 * Defines the contract a party network backend fulfils: identity and hosting state, peer lists and
 * health, the latest player frame per peer, and sending, relaying and disconnecting. Incoming text
 * events and wire messages wait in thread-safe queues for the caller to drain, and Tick advances
 * the backend.
 */
using System;
using System.Collections.Concurrent;

namespace FateDiagnostics
{
    internal abstract class PartyTransport : IDisposable
    {
        /// <summary>
        /// ConcurrentQueue allows enqueueing and dequeueing from different threads without extra
        /// locking.
        /// </summary>
        internal readonly ConcurrentQueue<string> Events = new ConcurrentQueue<string>();
        internal readonly ConcurrentQueue<WireMessage> Messages = new ConcurrentQueue<WireMessage>();
        internal abstract string ContextPeer { get; set; }
        internal abstract string MemberId { get; }
        internal abstract string HostId { get; }
        internal abstract bool Migrating { get; }
        internal abstract string EarliestPeer { get; }
        internal abstract bool IsHosting { get; }
        internal abstract bool Busy { get; }
        internal abstract bool IsConnected { get; }
        internal abstract bool WaitingForVillagePeer { get; }
        internal abstract string Status { get; }
        internal abstract long FramesSent { get; }
        internal abstract long FramesReceived { get; }
        internal abstract string[] PeerIds { get; }
        internal abstract double SilenceSeconds { get; }
        internal abstract double RoundTripMs { get; }
        internal abstract PlayerFrame Frame(string id);
        internal abstract PlayerFrame RecentFrame(string id, double grace);
        internal abstract void SubmitFrame(PlayerFrame frame);
        internal abstract string Authority(string scene, int campaign, int realm, int depth);
        internal abstract void SendTo(string recipient, WireMessage message);
        internal abstract void Relay(WireMessage message);
        internal abstract void DisconnectPeer(string id, string reason);
        /// <summary>
        /// Returns a named pair per peer: seconds since its last reply and its round trip in ms.
        /// </summary>
        internal abstract (double Silence, double RoundTripMs) Health(string id);
        /// <summary>
        /// Tick and Dispose are abstract, so each backend defines its own per-tick work and
        /// cleanup.
        /// </summary>
        internal abstract void Tick();
        public abstract void Dispose();
    }
}
