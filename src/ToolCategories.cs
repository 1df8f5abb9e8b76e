/*
 * Turns the comma-separated FilletingTools setting into a set of Skills.SkillType values, and
 * Matches checks a skill against that set. Names compare case-insensitively and ignore spaces,
 * underscores and hyphens, and "daggers" is accepted for Knives. Matches parses again only when
 * the setting string changes, and it keeps the last valid set when a new value fails. Normalize
 * rewrites a valid value into one ordered spelling.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SkillType = Skills.SkillType;

namespace FishGrazingAsImGoing
{
    internal static class ToolCategories
    {
        internal const string Default = "daggers";
        private static readonly Dictionary<string, SkillType> names = BuildNames();
        private static string cached;
        private static HashSet<SkillType> active = new HashSet<SkillType> { SkillType.Knives };

        private static Dictionary<string, SkillType> BuildNames()
        {
            var result = new Dictionary<string, SkillType>(StringComparer.OrdinalIgnoreCase);
            foreach (var name in Enum.GetNames(typeof(SkillType)))
            {
                // None and All are left out, so neither can be chosen as a tool category.
                if (name != "None" && name != "All")
                    result[Key(name)] = (SkillType)Enum.Parse(typeof(SkillType), name);
            }
            // This alias is added after the enum names and also stands for Knives, the category in
            // effect before any setting is read.
            result[Default] = SkillType.Knives;
            return result;
        }

        private static string Key(string value)
        {
            // Casing is left as is because the dictionary comparer ignores it: " blood_magic" and
            // "Blood-Magic" both reduce to keys that compare equal.
            return value.Trim().Replace(" ", "").Replace("_", "").Replace("-", "");
        }

        internal static bool TryParse(string value, out HashSet<SkillType> skills)
        {
            skills = new HashSet<SkillType>();
            // Null or longer than 2048 characters fails; a blank value succeeds with an empty set,
            // so no skill matches.
            if (value == null || value.Length > 2048)
                return false;
            if (string.IsNullOrWhiteSpace(value))
                return true;
            foreach (var item in value.Split(','))
            {
                SkillType skill;
                // One unknown entry fails the whole list. An empty entry, as in "a,,b" or a
                // trailing comma, also fails, because "" is never a key.
                if (!names.TryGetValue(Key(item), out skill))
                    return false;
                skills.Add(skill);
            }
            return true;
        }

        internal static string Normalize(string value)
        {
            HashSet<SkillType> skills;
            if (!TryParse(value, out skills))
                return value;
            // Duplicates collapse in the set, entries are ordered by enum value, Knives is written
            // as "daggers" and the rest as lowercase enum names. An invalid value is returned
            // untouched.
            return string.Join(", ", skills.OrderBy(s => (int)s)
                .Select(skill => skill == SkillType.Knives ? Default : skill.ToString().ToLowerInvariant()));
        }

        internal static bool Matches(SkillType skill)
        {
            var value = ModSettings.FilletingTools?.Value ?? Default;
            // An invalid value is still cached, so it is not parsed again on every call while
            // active keeps the previous valid set.
            if (!string.Equals(value, cached, StringComparison.Ordinal))
            {
                HashSet<SkillType> parsed;
                if (TryParse(value, out parsed))
                    active = parsed;
                cached = value;
            }
            return active.Contains(skill);
        }
    }
}
