/*
 * Pure predicates over item and quest transfer states. Each one decides a single question: whether
 * a claim is allowed, whether a grant counts as delivered, or which copy wins during a migration.
 */
using System;

namespace FateDiagnostics
{
    internal static class ItemTransferRules
    {
        internal static bool CanClaimQuest(DropPacket item, string owner)
        {
            // A non-quest or released quest item is open to everyone. Otherwise the owner must be
            // non-empty and listed in questOwners.
            return !item.questItem || item.questReleased || (!string.IsNullOrEmpty(owner) && item.questOwners != null &&
                Array.IndexOf(item.questOwners, owner) >= 0);
        }
        internal static bool Delivered(string state)
        {
            return state == "grant-started" || state == "grant-pending-save" || state == "received" || state == "claimed";
        }
        internal static bool ResolveReceipt(string state, bool success)
        {
            // True when the reported outcome matches the recorded state: success for received,
            // failure for grant-failed.
            return (state == "received" && success) || (state == "grant-failed" && !success);
        }
        internal static bool CanRestore(string state, string claim, string incoming)
        {
            // A restore needs a non-empty incoming claim that equals the local claim, and an item
            // that has not been delivered.
            return !string.IsNullOrEmpty(incoming) && claim == incoming && !Delivered(state);
        }
        internal static bool KeepLocalOnMigration(string state, string claim, string incomingState, string incomingClaim)
        {
            // A local reservation wins unless the incoming copy carries the same claim or is
            // already claimed or received.
            return Delivered(state) || (state == "reserved" && !string.IsNullOrEmpty(claim) &&
                incomingClaim != claim && incomingState != "claimed" && incomingState != "received");
        }
        internal static bool DuplicateQuest(DropPacket candidate, DropPacket existing, string state)
        {
            return !candidate.playerDropped && !string.IsNullOrEmpty(candidate.questKey) && candidate.questKey == existing.questKey &&
                candidate.scope?.expedition == existing.scope?.expedition && state != "replica-removed" &&
                state != "arrival-replaced" && state != "returned-to-owner";
        }
    }
}
