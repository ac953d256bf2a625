/*
 * Tracks each item id through a small state machine of "available", "reserved" and "claimed" so
 * one claimant at a time can hold it. Reserve moves an available entry to reserved under a claim
 * string, and Resolve, given the same claim, ends it as claimed or returns it to available.
 * Restore loads saved entries directly, and State reports "unknown" for ids never seen.
 */
using System.Collections.Generic;

namespace FateDiagnostics
{
    internal sealed class DropLedger
    {
        internal sealed class Entry
        {
            internal string State = "available";
            internal string Claim;
        }

        readonly Dictionary<string, Entry> entries = new Dictionary<string, Entry>();

        /// <summary>
        /// Returns false and keeps the existing entry when the id is already registered.
        /// </summary>
        internal bool Register(string id)
        {
            if (entries.ContainsKey(id)) return false;
            entries.Add(id, new Entry());
            return true;
        }

        internal bool Reserve(string id, string claim)
        {
            Entry entry;
            if (!entries.TryGetValue(id, out entry) || entry.State != "available") return false;
            entry.State = "reserved";
            entry.Claim = claim;
            return true;
        }

        internal bool Resolve(string id, string claim, bool success)
        {
            Entry entry;
            // Only the claimant that reserved the entry can resolve it; a mismatched claim or a
            // non-reserved state leaves the entry untouched.
            if (!entries.TryGetValue(id, out entry) || entry.State != "reserved" || entry.Claim != claim) return false;
            entry.State = success ? "claimed" : "available";
            entry.Claim = null;
            return true;
        }

        internal void Restore(string id, string state, string claim)
        {
            if (state != "available" && state != "reserved" && state != "claimed") throw new System.IO.IOException("Invalid migrated ledger state");
            // Overwrites any existing entry, and keeps the claim only for reserved entries.
            entries[id] = new Entry { State = state, Claim = state == "reserved" ? claim : null };
        }

        internal string State(string id)
        {
            Entry entry;
            return entries.TryGetValue(id, out entry) ? entry.State : "unknown";
        }
    }
}
