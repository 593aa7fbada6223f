/*
 * Turns a known flag, an owner id and a server id into an equatable key for colour lookup and
 * material caching. Unknown and unowned keys carry Uid 0, so all such objects share one key. A
 * server id of 0 never yields Server.
 */
namespace BotanicOwnerDebug
{
    // Display categories for owners. Unknown and explicit unowned use fixed
    // colours, not hashes.
    internal enum OwnerKind
    {
        Unknown, Unowned, Server, Player,
        OldOwner, NewOwner, Playback, Correction }
    internal struct OwnerKey : System.IEquatable<OwnerKey>
    {
        internal OwnerKind Kind; internal long Uid;
        internal static OwnerKey Resolve(bool known, long owner, long server)
        {
            if (!known) return new OwnerKey { Kind = OwnerKind.Unknown };
            return owner == 0 ? new OwnerKey { Kind = OwnerKind.Unowned } :
                new OwnerKey { Kind = owner == server && server != 0 ? OwnerKind.Server : OwnerKind.Player, Uid = owner };
        }
        public bool Equals(OwnerKey other) { return Kind == other.Kind && Uid == other.Uid; }
        public override bool Equals(object other) { return other is OwnerKey && Equals((OwnerKey)other); }
        public override int GetHashCode() { return ((int)Kind * 397) ^ Uid.GetHashCode(); }
    }
}
