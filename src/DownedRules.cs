/*
 * Holds the downed-state rules: when damage downs a player, what health is kept, how much revive
 * restores, and who may revive when.
 */
using System;

namespace FateDiagnostics
{
    internal static class DownedRules
    {
        internal const float Duration = 15f;
        /// <summary>
        /// Only damage taking positive hp to 5% of maximum or less counts: hp 30, delta -28,
        /// maximum 100 gives 2 ≤ 5.
        /// </summary>
        internal static bool CrossesThreshold(float hp, float delta, float maximum) => hp > 0 && delta < 0 && hp + delta <= maximum * 0.05f;
        /// <summary>
        /// Clamps between max(1, 1% of maximum) and 5%: maximum 100 with hp plus delta at -10 keeps
        /// 1.
        /// </summary>
        internal static float HeldHealth(float hp, float delta, float maximum) => Math.Max(Math.Max(1f, maximum * 0.01f), Math.Min(maximum * 0.05f, hp + delta));
        /// <summary>
        /// Adds 10% of maximum, capped at maximum.
        /// </summary>
        internal static float RevivedHealth(float current, float maximum) => Math.Min(maximum, current + maximum * 0.10f);
        internal static bool CanClickRevive(PlayerFrame caster, PlayerFrame target, WorldScope scope, string episode)
        {
            if (!SameSpace(caster, scope) || !SameSpace(target, scope)
                || !caster.Standing || caster.Downed || !target.Downed 
                || string.IsNullOrEmpty(episode) || target.DownedId != episode) return false;
            float dx = caster.X - target.X, dy = caster.Y - target.Y, dz = caster.Z - target.Z;
            // Compares squared distance with 9, a 3-unit radius without a square root.
            return dx * dx + dy * dy + dz * dz <= 3f * 3f;
        }
        internal static bool Expired(float remaining,bool sameSpace,bool standingTeammate)=>remaining<=0 || !sameSpace || !standingTeammate;
        internal static bool CanEnter(bool connected,bool hardcore,bool standingTeammate)=>connected && !hardcore && standingTeammate;
        internal static bool CanRevive(string spell,bool group,bool otherPlayer,float remaining)=>otherPlayer && !group && spell=="Spell_MinorHeal" && remaining>0;
        internal static bool SameSpace(PlayerFrame peer, WorldScope scope)
            => scope!=null && peer!=null && peer.Ready && peer.Scene==scope.scene && peer.Campaign==scope.campaign
            && (scope.depth==0 || (peer.Realm==scope.realm && peer.Depth==scope.depth));
    }
}
