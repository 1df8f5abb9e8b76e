/*
 * Reads, writes and migrates the fillet entry file in a small YAML subset. Parse normalizes the
 * text into lines and, for each line, measures indentation with Indent and strips comments with
 * Uncomment. It treats column-0 lines as entry starts and indented lines as fields named through
 * Key, with values read by Scalar or, for multi-line values, by Block. Serialize writes the Header
 * and then one flat mapping per entry, with text values passed through Quote. WithCurrentSchema
 * parses first, keeps the text unchanged when IsCurrentSchema accepts it, and otherwise
 * reserializes and checks that the result parses back to an equal catalog.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace FishGrazingAsImGoing
{
    // Small YAML subset for fillet.yaml.
    internal static class FilletYaml
    {
        /// <summary>
        /// Serialize prepends this text, and every line starts with '#', so Uncomment reduces each
        /// one to an empty line and Parse skips it.
        /// </summary>
        internal const string Header =
            "# GalviRia - unique fillet item data\n" +
            "# Live file: BepInEx/config/FieldFilleting/fillet.yaml\n" +
            "# Multiplayer uses the server's values; single-player uses your local file.\n" +
            "# Save valid changes to update crafting previews, inventory items and tooltips live.\n" +
            "# Top-level keys select existing dbff_ fillets; fields use two-space indentation.\n" +
            "# Blank displayName, description or weightPerUnit inherits the native default.\n" +
            "# Blank PrefabnameCooked uses Raw Fish's cooked output, normally FishCooked.\n" +
            "# useModel controls appearance only; blank defaults to FishRaw.\n" +
            "# Text supports localization tokens. Weight is per item; zero is allowed.\n\n";

        /// <summary>
        /// Field names are matched loosely: the name goes through Scalar, then loses spaces,
        /// underscores and hyphens and is lowercased. For example, "Weight_Per-Unit" becomes
        /// "weightperunit" and maps to "weight". A name that matches no alias, including one that
        /// Scalar reduces to "", throws.
        /// </summary>
        static string Key(string value)
        {
            string key = Scalar(value).Replace(" ", "").Replace("_", "").Replace("-", "").ToLowerInvariant();
            if (key == "prefab" || key == "prefabname") return "prefab";
            if (key == "prefabnamecooked") return "cooked";
            if (key == "title" || key == "commonname" || key == "displayname") return "title";
            if (key == "description" || key == "desc") return "description";
            if (key == "weight" || key == "weightperunit") return "weight";
            if (key == "usemodel") return "model";
            throw new FormatException("Unknown field: " + value);
        }

        /// <summary>
        /// Cuts a line at the first '#' that begins a comment, while skipping quoted text. A quote
        /// opens a string only where a scalar can start: at the beginning of the line, after a
        /// "key:" separator, or after a "- " marker. For example, `title: "a # b" # note` becomes
        /// `title: "a # b" `.
        /// </summary>
        static string Uncomment(string line)
        {
            char quote = '\0';
            bool start = true;
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (quote != '\0')
                {
                    // Inside double quotes a backslash skips the next character, so \" does not
                    // close the string. Inside single quotes, a doubled '' is an escaped quote.
                    if (quote == '"' && c == '\\') i++;
                    else if (quote == '\'' && c == '\'' && i + 1 < line.Length && line[i + 1] == '\'') i++;
                    else if (c == quote) quote = '\0';
                    continue;
                }
                // A '#' counts as a comment only at the start of a line or after whitespace, so a
                // value like "a#b" is kept whole.
                if (c == '#' && (i == 0 || char.IsWhiteSpace(line[i - 1]))) return line.Substring(0, i);
                if (start && (c == '\'' || c == '"')) { quote = c; start = false; continue; }
                // A colon ends a key only when whitespace or the end of the line follows, so in
                // "a:b" a later quote is still mid-scalar and does not open a string.
                if (c == ':' && (i + 1 == line.Length || char.IsWhiteSpace(line[i + 1]))) { start = true; continue; }
                if (start && c == '-' && i + 1 < line.Length && char.IsWhiteSpace(line[i + 1])) continue;
                if (!char.IsWhiteSpace(c)) start = false;
            }
            if (quote != '\0') throw new FormatException("Unclosed quote.");
            return line;
        }

        /// <summary>
        /// Turns one value into its text. Empty, "~" and any casing of "null" all become "". A
        /// plain value is returned trimmed but otherwise as written. A quoted value must end with
        /// the same quote character it opens with, and its escapes are decoded, so 'it''s' yields
        /// it's.
        /// </summary>
        static string Scalar(string value)
        {
            value = value.Trim();
            if (value.Length == 0 || value == "~" || value.Equals("null", StringComparison.OrdinalIgnoreCase)) return "";
            char q = value[0];
            if (q != '\'' && q != '"')
            {
                // Leading characters that would start a YAML flow collection, anchor, alias or tag
                // are rejected rather than kept as literal text.
                if ("[{&*!".IndexOf(q) >= 0) throw new FormatException("Use a scalar value, not a YAML collection, anchor or tag.");
                return value;
            }
            if (value.Length < 2 || value[value.Length - 1] != q) throw new FormatException("Invalid quoted value.");
            StringBuilder result = new StringBuilder();
            for (int i = 1; i < value.Length - 1; i++)
            {
                char c = value[i];
                if (c == q)
                {
                    // An inner quote is allowed only as a doubled '' inside single quotes. Any
                    // other unescaped quote before the end throws.
                    if (q == '\'' && i + 1 < value.Length - 1 && value[i + 1] == '\'') { result.Append('\''); i++; continue; }
                    throw new FormatException("Escape a quote inside a quoted value.");
                }
                if (q == '"' && c == '\\')
                {
                    if (++i >= value.Length - 1) throw new FormatException("Incomplete escape.");
                    c = value[i];
                    switch (c)
                    {
                    case '"': case '/': case '\\': break;
                    case 'n': c = '\n'; break;
                    case 'r': c = '\r'; break;
                    case 't': c = '\t'; break;
                    case 'b': c = '\b'; break;
                    case 'f': c = '\f'; break;
                    case '0': c = '\0'; break;
                    case 'u': case 'x':
                        int digits = c == 'u' ? 4 : 2;
                        int code;
                        if (i + digits >= value.Length - 1 || !int.TryParse(value.Substring(i + 1, digits), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out code)) throw new FormatException("Invalid Unicode escape.");
                        result.Append((char)code);
                        i += digits;
                        continue;
                    default: throw new FormatException("Unsupported escape. Use quoted \\n or a Description: | block for line breaks.");
                    }
                }
                result.Append(c);
            }
            return result.ToString();
        }

        /// <summary>
        /// Counts leading spaces. A tab met right after them throws, so indentation that mixes in
        /// tabs is refused.
        /// </summary>
        static int Indent(string line)
        {
            int i = 0;
            while (i < line.Length && line[i] == ' ') i++;
            if (i < line.Length && line[i] == '\t') throw new FormatException("Use spaces for indentation, not tabs.");
            return i;
        }

        /// <summary>
        /// Reads the body of a |, &gt; block value from the lines after the field line. It advances
        /// index by ref, so Parse's loop resumes after the block. The body ends at the first
        /// non-blank line indented at or below the field. The first non-blank body line sets the
        /// strip width, and a later line with less indentation throws. Blank lines are kept as
        /// empty parts.
        /// </summary>
        static string Block(string[] lines, ref int index, int fieldIndent, string style)
        {
            List<string> parts = new List<string>();
            int blockIndent = -1;
            while (index + 1 < lines.Length)
            {
                string next = lines[index + 1];
                int nextIndent = Indent(next);
                if (next.Trim().Length != 0 && nextIndent <= fieldIndent) break;
                if (next.Trim().Length != 0)
                {
                    if (blockIndent < 0) blockIndent = nextIndent;
                    if (nextIndent < blockIndent) throw new FormatException("Inconsistent block-scalar indentation.");
                }
                parts.Add(next.Trim().Length == 0 ? "" : next.Substring(blockIndent));
                index++;
            }
            StringBuilder result = new StringBuilder();
            for (int i = 0; i < parts.Count; i++)
            {
                if (i > 0)
                {
                    // Literal style joins every part with a newline. Folded style joins adjacent
                    // non-empty lines with a space, or with a newline if either line starts with
                    // extra indentation. An empty part adds one newline. For example, folded parts
                    // "a","b","","c" give "a b\nc", while literal gives "a\nb\n\nc".
                    if (style[0] == '|') result.Append('\n');
                    else if (parts[i].Length == 0) result.Append('\n');
                    else if (parts[i - 1].Length != 0) result.Append(parts[i].StartsWith(" ") || parts[i - 1].StartsWith(" ") ? '\n' : ' ');
                }
                result.Append(parts[i]);
            }
            string text = result.ToString();
            // The "-" suffix strips trailing newlines and "+" keeps them and adds one more. Plain
            // | or > clips them to a single final newline, so a literal block of "a","b" yields
            // "a\nb\n".
            if (style.EndsWith("-")) return text.TrimEnd('\n');
            if (style.EndsWith("+")) return text + (parts.Count > 0 ? "\n" : "");
            return text.TrimEnd('\n') + (text.Length > 0 ? "\n" : "");
        }

        internal static FilletCatalog Parse(string yaml)
        {
            // The limit is 262144 UTF-8 bytes, which is 256 KiB. A null input fails with the same
            // message.
            if (yaml == null || Encoding.UTF8.GetByteCount(yaml) > 262144) throw new FormatException("YAML file is missing or exceeds 256 KiB.");
            // The BOM is removed and CRLF and lone CR are turned into LF, so line splitting and
            // column counts do not depend on the platform.
            string[] lines = yaml.TrimStart('\uFEFF').Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            // A final newline would leave an empty last element, so it is dropped.
            if (lines.Length > 0 && lines[lines.Length - 1].Length == 0) Array.Resize(ref lines, lines.Length - 1);

            List<FilletEntry> entries = new List<FilletEntry>();
            FilletEntry current = null;
            HashSet<string> seen = new HashSet<string>();
            // Stays null until the first entry. After that it is true for "- " list entries and
            // false for "name:" mappings, and every later entry must use the same style.
            bool? sequenceStyle = null;
            // Set by a legacy "basics:" line under a mapping entry. Its fields then sit at indent
            // 4 and may carry "- " markers.
            bool grouped = false;
            for (int lineIndex = 0; lineIndex < lines.Length; lineIndex++)
            {
                try
                {
                    int indent = Indent(lines[lineIndex]);
                    string line = Uncomment(lines[lineIndex]).Trim();
                    if (line.Length == 0 || line == "---" || line == "...") continue;
                    if (line == "[]" || line == "{}")
                    {
                        // An empty "[]" or "{}" is skipped only before the first entry, which is
                        // how an empty catalog written by Serialize reads back. Later it goes
                        // through the normal line handling.
                        if (current == null && entries.Count == 0) continue;
                    }
                    if (indent == 0)
                    {
                        // A column-0 line closes the previous entry, which must have a Prefabname,
                        // before a new entry starts. seen and grouped are reset for the new entry.
                        if (current != null)
                        {
                            if (current.Prefabname.Length == 0) throw new FormatException("Every entry needs a Prefabname.");
                            entries.Add(current);
                        }
                        bool sequence = line == "-" || line.StartsWith("- ", StringComparison.Ordinal);
                        if (sequenceStyle.HasValue && sequenceStyle.Value != sequence) throw new FormatException("Do not mix list entries and prefab mappings.");
                        sequenceStyle = sequence;
                        grouped = false;
                        current = new FilletEntry();
                        seen.Clear();
                        if (sequence)
                        {
                            // In list style, the text after "- " is handled as a field at indent
                            // 2, such as "- prefab: X". A bare "-" only opens the entry.
                            line = line.Substring(1).Trim();
                            indent = 2;
                            if (line.Length == 0) continue;
                        }
                        else
                        {
                            // The last colon is used, so a quoted key that contains ':' still
                            // splits correctly. Nothing may follow that colon, because fields
                            // belong on the indented lines below.
                            int separator = line.LastIndexOf(':');
                            if (separator <= 0 || line.Substring(separator + 1).Trim().Length != 0) throw new FormatException("Use a prefab name followed by ':' and fields indented by two spaces.");
                            current.Prefabname = Scalar(line.Substring(0, separator));
                            // The key counts as the prefab field, so a later prefab field in the
                            // same entry is rejected as a duplicate.
                            seen.Add("prefab");
                            continue;
                        }
                    }
                    else if (current == null) throw new FormatException("Every field needs a prefab entry.");
                    if (sequenceStyle == false && indent == 2 && line == "basics:")
                    {
                        // seen.Count of 1 holds only the key, so basics: must come directly after
                        // the key and only once.
                        if (grouped || seen.Count != 1) throw new FormatException("Do not mix grouped and flat fields.");
                        grouped = true;
                        continue;
                    }
                    if (indent != (grouped ? 4 : 2)) throw new FormatException("Use two spaces for flat fields, or four inside legacy basics.");
                    if (grouped && line.StartsWith("- ", StringComparison.Ordinal)) line = line.Substring(2).TrimStart();
                    int colon = line.IndexOf(':');
                    if (colon <= 0) throw new FormatException("Expected a field followed by ':'.");
                    string field = Key(line.Substring(0, colon));
                    // Duplicates are found after alias mapping, so title and displayName in one
                    // entry collide.
                    if (!seen.Add(field)) throw new FormatException("Duplicate field: " + field);
                    string style = line.Substring(colon + 1).Trim();
                    string value;
                    if (style == "|" || style == "|-" || style == "|+" || style == ">" || style == ">-" || style == ">+") value = Block(lines, ref lineIndex, indent, style);
                    else value = Scalar(style);
                    if (field == "prefab") current.Prefabname = value;
                    else if (field == "cooked") current.PrefabnameCooked = value;
                    else if (field == "title") current.Title = value;
                    else if (field == "description") current.Description = value;
                    else if (field == "model") current.UseModel = value;
                    else if (value.Length > 0)
                    {
                        float weight;
                        // Invariant culture is used, so "1.5" parses and "1,5" throws. Exponent
                        // forms such as "1e2" are accepted.
                        if (!float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out weight) || float.IsNaN(weight) || float.IsInfinity(weight) || weight < 0f) throw new FormatException("weightPerUnit must be a finite non-negative number; use a decimal point.");
                        current.WeightPerUnit = weight;
                    }
                }
                catch (FormatException ex) { throw new FormatException("YAML line " + (lineIndex + 1) + ": " + ex.Message, ex); }
            }
            // The last entry has no following column-0 line to close it, so it is checked and
            // added here.
            if (current != null)
            {
                if (current.Prefabname.Length == 0) throw new FormatException("Every entry needs a Prefabname.");
                entries.Add(current);
            }
            return new FilletCatalog(entries);
        }

        static string Quote(string value)
        {
            StringBuilder result = new StringBuilder("\"");
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                switch (c)
                {
                case '"': result.Append("\\\""); break;
                case '\\': result.Append("\\\\"); break;
                case '\n': result.Append("\\n"); break;
                case '\r': result.Append("\\r"); break;
                case '\t': result.Append("\\t"); break;
                case '\x0b': case '\f': case '\x85': case '\u2028': case '\u2029':
                    if (char.IsControl(c) || c == '\x85' || c == '\u2028' || c == '\u2029') result.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                    else result.Append(c);
                    break;
                default:
                    if (char.IsControl(c)) result.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                    else result.Append(c);
                    break;
                }
            }
            return result.Append('"').ToString();
        }

        /// <summary>
        /// An empty catalog is written as "{}", which Parse skips.
        /// </summary>
        internal static string Serialize(FilletCatalog catalog)
        {
            StringBuilder result = new StringBuilder(Header);
            if (catalog.Entries.Count == 0) return result.Append("{}\n").ToString();
            foreach (FilletEntry entry in catalog.Entries)
            {
                bool bareKey = true;
                foreach (char c in entry.Prefabname)
                    if (!char.IsLetterOrDigit(c) && c != '_') { bareKey = false; break; }
                // Each entry is written flat with the live field names. useModel is left bare only
                // when it equals FishRaw. The weight uses the round-trip "R" format, so Parse
                // restores the same float, and a missing weight is written blank. An empty cooked
                // name leaves nothing after the colon, and a blank line separates entries.
                result.Append(bareKey ? entry.Prefabname : Quote(entry.Prefabname)).Append(":\n")
                    .Append("  displayName: ").Append(Quote(entry.Title)).Append('\n')
                    .Append("  description: ").Append(Quote(entry.Description)).Append('\n')
                    .Append("  useModel: ").Append(entry.UseModel == "FishRaw" ? "FishRaw" : Quote(entry.UseModel)).Append('\n')
                    .Append("  weightPerUnit: ").Append(entry.WeightPerUnit.HasValue ? entry.WeightPerUnit.Value.ToString("R", CultureInfo.InvariantCulture) : "").Append('\n')
                    .Append("  PrefabnameCooked:").Append(entry.PrefabnameCooked.Length == 0 ? "" : " " + Quote(entry.PrefabnameCooked)).Append("\n\n");
            }
            return result.ToString();
        }

        // Checks whether the file already follows the live schema, so that
        // only an actual schema mismatch rebuilds the file.
        static bool IsCurrentSchema(string yaml)
        {
            // Only the layout Serialize writes passes: column-0 keys, exact-case live field names
            // at indent 2, and block bodies stepped over with Block. List entries, basics: groups
            // and alias names such as title all return false.
            string[] lines = yaml.TrimStart('\uFEFF').Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            for (int index = 0; index < lines.Length; index++)
            {
                int indent = Indent(lines[index]);
                string line = Uncomment(lines[index]).Trim();
                if (line.Length == 0 || line == "---" || line == "..." || line == "{}") continue;
                if (indent == 0)
                {
                    int separator = line.LastIndexOf(':');
                    if (separator <= 0 || line.Substring(separator + 1).Trim().Length != 0) return false;
                    string key = Scalar(line.Substring(0, separator));
                    // The key must already equal the form that FilletApi.CanonicalPrefabName
                    // returns for it.
                    if (FilletApi.CanonicalPrefabName(key) != key) return false;
                    continue;
                }
                if (indent != 2) return false;
                int colon = line.IndexOf(':');
                if (colon <= 0) return false;
                string field = line.Substring(0, colon).Trim();
                if (field != "displayName" && field != "description" && field != "useModel" && field != "weightPerUnit" && field != "PrefabnameCooked") return false;
                string style = line.Substring(colon + 1).Trim();
                if (style == "|" || style == "|-" || style == "|+" || style == ">" || style == ">-" || style == ">+") Block(lines, ref index, indent, style);
            }
            return true;
        }

        internal static string WithCurrentSchema(string yaml)
        {
            // Parsing first means invalid text throws before any rewrite is attempted.
            FilletCatalog catalog = Parse(yaml);
            // A file already in the live schema is returned untouched, so its comments and
            // formatting survive.
            if (IsCurrentSchema(yaml)) return yaml;
            string migrated = Serialize(catalog);
            // The migrated text is parsed again and compared with Same. If any value would differ,
            // the migration throws instead of returning the rewrite, which has only the Header as
            // comments.
            if (!catalog.Same(Parse(migrated))) throw new FormatException("YAML migration would change existing item values.");
            return migrated;
        }
    }
}
