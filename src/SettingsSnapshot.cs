/*
 * Holds the four server-decided settings as one immutable value: Capture reads them from the
 * entries, Apply writes them back through each entry's setter, and Write and Read carry them over
 * a ZPackage in a fixed order. LiveSettings compares and swaps such snapshots to keep local and
 * server values apart.
 */
using System;

namespace FishGrazingAsImGoing
{
    /// <summary>
    /// The four settings a server decides for its clients.
    /// </summary>
    internal sealed class SettingsSnapshot
    {
        internal readonly string FilletingTools;
        internal readonly bool UniqueFillets;
        internal readonly float YieldMultiplier;
        internal readonly bool CancelOnMovement;

        internal SettingsSnapshot(string tools, bool unique, float yield, bool cancel)
        {
            FilletingTools = tools;
            UniqueFillets = unique;
            YieldMultiplier = yield;
            CancelOnMovement = cancel;
        }

        internal static SettingsSnapshot Capture() => new SettingsSnapshot(ModSettings.FilletingTools.Value,
            ModSettings.UniqueFillets.Value, ModSettings.YieldMultiplier.Value, ModSettings.CancelOnMovement.Value);

        /// <summary>
        /// Each assignment goes through the entry's setter, so each value that differs raises its
        /// SettingChanged handlers one entry at a time, in this order.
        /// </summary>
        internal void Apply()
        {
            ModSettings.FilletingTools.Value = FilletingTools;
            ModSettings.UniqueFillets.Value = UniqueFillets;
            ModSettings.YieldMultiplier.Value = YieldMultiplier;
            ModSettings.CancelOnMovement.Value = CancelOnMovement;
        }

        /// <summary>
        /// A null other counts as different; the float is compared exactly.
        /// </summary>
        internal bool Same(SettingsSnapshot other) => other != null &&
            string.Equals(FilletingTools, other.FilletingTools, StringComparison.Ordinal) &&
            UniqueFillets == other.UniqueFillets && YieldMultiplier == other.YieldMultiplier &&
            CancelOnMovement == other.CancelOnMovement;

        /// <summary>
        /// Read takes the fields back in this same order, so the two must change together.
        /// </summary>
        internal void Write(ZPackage data)
        {
            data.Write(FilletingTools);
            data.Write(UniqueFillets);
            data.Write(YieldMultiplier);
            data.Write(CancelOnMovement);
        }

        internal static SettingsSnapshot Read(ZPackage data)
        {
            string tools = data.ReadString();
            bool unique = data.ReadBool();
            float yield = data.ReadSingle();
            bool cancel = data.ReadBool();
            // The same limits the local settings have: a parseable tool list and the yield range.
            if (!ToolCategories.TryParse(tools, out _))
                throw new FormatException("Invalid filleting tools.");
            // Written as a negated range so that a NaN, which fails both comparisons, is rejected
            // too; 5 passes and 5.01 throws.
            if (!(yield >= 0.01f && yield <= 5f))
                throw new FormatException("Invalid yield multiplier.");
            return new SettingsSnapshot(tools, unique, yield, cancel);
        }
    }
}
