/*
 * Limits a float setting to 0.01 through 5 and describes that range with two decimals in invariant
 * culture.
 */
using BepInEx.Configuration;
using System;

namespace FishGrazingAsImGoing
{
    internal sealed class YieldMultiplierRange : AcceptableValueRange<float>
    {
        internal YieldMultiplierRange()
            : base(0.01f, 5f) { }

        public override string ToDescriptionString() =>
            FormattableString.Invariant($"# Acceptable value range: From {MinValue:0.00} to {MaxValue:0.00}");
    }
}
