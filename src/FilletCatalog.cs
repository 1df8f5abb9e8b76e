/*
 * Holds a validated, ordinally sorted set of at most 256 fillet entries, looked up by canonical
 * prefab name. The constructor canonicalizes and trims fields, then sorts the given list in place.
 * It rejects malformed or duplicate entries and sets over 32768 counted bytes, and builds a
 * length-prefixed signature for Same. Write and Read are a matched pair over ZPackage. Read goes
 * through the constructor, so received data passes the same checks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace FishGrazingAsImGoing {
	internal sealed class FilletEntry {
		internal string Prefabname = "";
		internal string PrefabnameCooked = "";
		internal string Title = "";
		internal string Description = "";
		internal float? WeightPerUnit;
		internal string UseModel = "FishRaw";
	}
	internal sealed class FilletCatalog {
		internal static readonly FilletCatalog Empty = new FilletCatalog(new List<FilletEntry>());
		internal readonly List<FilletEntry> Entries;
		private readonly Dictionary<string, FilletEntry> byName;
		private readonly string signature;

		internal FilletCatalog(List<FilletEntry> entries) {
			byName = new Dictionary<string, FilletEntry>(StringComparer.Ordinal);
			// The count is checked before any entry is modified.
			if (entries.Count > 256) throw new FormatException(
				"At most 256 fillet entries are supported.");
			foreach (var entry in entries) {
				entry.Prefabname = FilletApi.CanonicalPrefabName(entry.Prefabname);
				// A null cooked name stays null and is rejected by the validation below.
				if (entry.PrefabnameCooked != null) entry.PrefabnameCooked = entry.PrefabnameCooked.Trim();
				// A blank model name falls back to "FishRaw", and null is rejected below.
				if (entry.UseModel != null)
					entry.UseModel = string.IsNullOrWhiteSpace(entry.UseModel) ? "FishRaw" : entry.UseModel.Trim();
			}
			// Sorting makes the signature independent of input order, so the same entries in any
			// order compare as Same.
			entries.Sort((a, b) => string.Compare(a.Prefabname, b.Prefabname, StringComparison.Ordinal));
			var text = new StringBuilder(); int bytes = 0;
			foreach (var entry in entries) {
				// Weight may be absent or any finite value of zero or more. Each name must be the
				// prefix plus at least one more character.
				if (entry.Prefabname == null || entry.PrefabnameCooked == null || entry.Title == null ||
						entry.Description == null || entry.UseModel == null ||
						!entry.Prefabname.StartsWith(FilletApi.PrefabPrefix, StringComparison.Ordinal) ||
						entry.Prefabname.Length <= FilletApi.PrefabPrefix.Length ||
						entry.Prefabname.Length > 256 || entry.Title.Length > 512 ||
						entry.Description.Length > 8192 || entry.UseModel.Length > 256 ||
						entry.PrefabnameCooked.Length > 256 ||
						(entry.WeightPerUnit.HasValue && (float.IsNaN(entry.WeightPerUnit.Value) ||
						float.IsInfinity(entry.WeightPerUnit.Value) || entry.WeightPerUnit.Value < 0f)))
					throw new FormatException(
						"Invalid fillet entry or weight: " + entry.Prefabname);
				if (byName.ContainsKey(entry.Prefabname))
					throw new FormatException("Duplicate prefab: " + entry.Prefabname);
				byName.Add(entry.Prefabname, entry);
				foreach (var part in new[] {
					entry.Prefabname, entry.PrefabnameCooked, entry.Title, entry.Description,
					entry.UseModel,
					entry.WeightPerUnit.HasValue
						? entry.WeightPerUnit.Value.ToString("R", CultureInfo.InvariantCulture)
						: "" }) {
					// Each part counts its UTF-8 bytes plus 8. "FishRaw" counts 7 + 8 = 15, and
					// every entry costs at least 6 × 8 = 48.
					bytes += Encoding.UTF8.GetByteCount(part) + 8;
					// Length prefixes keep the signature unambiguous: "ab","c" gives "2:ab1:c",
					// while "a","bc" gives "1:a2:bc".
					text.Append(part.Length).Append(':').Append(part);
				}
			}
			if (bytes > 32768) throw new FormatException(
				"Fillet item data exceeds the 32 KiB synchronization limit.");
			Entries = entries; signature = text.ToString();
		}

		internal FilletEntry Find(string prefab) {
			// The lookup is ordinal on canonical names, so callers must pass the canonical form.
			FilletEntry entry; return byName.TryGetValue(prefab, out entry) ? entry : null;
		}
		internal bool Same(FilletCatalog other) { return other != null && signature == other.signature; }
		internal void Write(ZPackage data) {
			data.Write(Entries.Count);
			foreach (var entry in Entries) { data.Write(entry.Prefabname); data.Write(entry.Title);
				data.Write(entry.Description); data.Write(entry.WeightPerUnit.HasValue);
				if (entry.WeightPerUnit.HasValue) data.Write(entry.WeightPerUnit.Value);
				// The model and cooked names are written only when they differ from their
				// defaults, each behind a bool flag. Read must take fields in exactly this order.
				bool changedUseModel = entry.UseModel != "FishRaw"; data.Write(changedUseModel);
				if (changedUseModel) data.Write(entry.UseModel);
				bool hasCooked = entry.PrefabnameCooked.Length > 0; data.Write(hasCooked);
				if (hasCooked) data.Write(entry.PrefabnameCooked); }
		}

		internal static FilletCatalog Read(ZPackage data) {
			int count = data.ReadInt();
			// Rejects a negative or oversized count before any entries are read.
			if (count < 0 || count > 256) throw new FormatException(
				"Invalid fillet entry count.");
			var entries = new List<FilletEntry>();
			for (int i = 0; i < count; i++) {
				var entry = new FilletEntry {
					Prefabname = data.ReadString(), Title = data.ReadString(),
					Description = data.ReadString(),
					WeightPerUnit = data.ReadBool() ? (float?)data.ReadSingle() : null,
					UseModel = data.ReadBool() ? data.ReadString() : "FishRaw",
					PrefabnameCooked = data.ReadBool() ? data.ReadString() : "" };
				entries.Add(entry);
			}
			// The constructor re-applies canonicalization, size limits and duplicate checks to the
			// received entries.
			return new FilletCatalog(entries);
		}
	}
}
