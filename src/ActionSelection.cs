using System.Collections.Generic;

namespace VABActionGroups
{
    /// <summary>Stable identity of an action member.</summary>
    internal readonly struct ActionKey : System.IEquatable<ActionKey>
    {
        internal ActionKey(string moduleType, string name)
        {
            ModuleType = moduleType;
            Name = name;
        }

        internal string ModuleType { get; }
        internal string Name { get; }
        public bool Equals(ActionKey other) => ModuleType == other.ModuleType && Name == other.Name;
        public override bool Equals(object obj) => obj is ActionKey key && Equals(key);
        /// <summary>
        /// Both ModuleType and Name must be non-null for hashing; equality alone would tolerate
        /// null.
        /// </summary>
        public override int GetHashCode() => (ModuleType.GetHashCode() * 397) ^ Name.GetHashCode();
        public override string ToString() => $"{ModuleType}.{Name}";
    }

    /// <summary>An action's part, owner and internal name.</summary>
    internal readonly struct ActionAddress : System.IEquatable<ActionAddress>
    {
        internal ActionAddress(int partId, int ownerId, string name)
        {
            PartId = partId;
            OwnerId = ownerId;
            Name = name;
        }

        internal int PartId { get; }
        internal int OwnerId { get; }
        internal string Name { get; }
        public bool Equals(ActionAddress other) =>
            PartId == other.PartId && OwnerId == other.OwnerId && Name == other.Name;
        public override bool Equals(object obj) => obj is ActionAddress address && Equals(address);
        /// <summary>
        /// Name must be non-null for hashing.
        /// </summary>
        public override int GetHashCode() => ((PartId * 397) ^ OwnerId) * 397 ^ Name.GetHashCode();
    }

    internal static class SymmetrySelection
    {
        /// <summary>
        /// A counterpart must be in the set, at the same module index, with an equal key. The
        /// source part itself matches only if it is in the set.
        /// </summary>
        internal static bool MatchesCounterpart(
            ISet<int> counterparts,
            int partId,
            int sourceModuleIndex,
            int moduleIndex,
            ActionKey source,
            ActionKey candidate) =>
            counterparts.Contains(partId) && moduleIndex == sourceModuleIndex && source.Equals(candidate);
    }

    internal static class ActionSelection
    {
        /// <summary>A set's mask adds to the default mask; holding Override replaces the default mask.</summary>
        internal static int EffectiveMask(int defaultMask, int setMask, int set, bool overrideDefault)
        {
            // Set 0 means no action set is chosen. Example: default mask 0b0011 with set mask
            // 0b0100 gives 0b0111, or 0b0100 when Override is held.
            if (set == 0)
                return defaultMask;
            return overrideDefault ? setMask : defaultMask | setMask;
        }
    }
}
