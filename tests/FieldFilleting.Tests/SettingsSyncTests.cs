/*
 * These tests check settings sync over a pair of linked ZRpc ends. One end goes to the plugin's
 * ZNet peer, and the other end records every hello, settings packet and re-request the plugin
 * sends. Each packet holds a protocol int, then a parts mask, then a settings snapshot and/or the
 * fillet catalogue in that order; Packet and Parts build and read that layout. The tests run the
 * plugin both as host, which sends, and as client, which applies, refuses or asks again and later
 * restores its own values.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FishGrazingAsImGoing;
using UnityEngine;
using Xunit;

namespace FieldFilleting.Tests
{
    public class SettingsSyncTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so these recorders always start empty.
        /// </summary>
        private readonly List<string> hellos = new List<string>();
        private readonly List<ZPackage> packets = new List<ZPackage>();
        private readonly List<int> requests = new List<int>();
        private static readonly SettingsSnapshot Server = new SettingsSnapshot("daggers, axes", false, 3f, false);

        /// <summary>
        /// A session of the given role with one connection; the returned end is the other side's.
        /// </summary>
        private ZRpc Connect(bool server, out ZNet znet)
        {
            znet = new GameObject("ZNet").AddComponent<ZNet>();
            // The role must be set before the peer connects, because the connection is where the
            // plugin starts its side of the exchange.
            znet.m_isServer = server;
            ZRpc.Connect(out ZRpc plugin, out ZRpc other);
            // Handlers on the far end record what the plugin sends, so tests assert on the lists
            // instead of on the plugin's state.
            other.Register<string>(SettingsNetwork.HelloRpc, (_, version) => hellos.Add(version));
            other.Register<ZPackage>(SettingsNetwork.SettingsRpc, (_, data) => packets.Add(data));
            other.Register<int>(SettingsNetwork.RequestRpc, (_, protocol) => requests.Add(protocol));
            znet.OnNewConnection(new ZNetPeer(plugin, !server));
            return other;
        }

        /// <summary>
        /// Writes fields in the same order Parts reads them. The parts bits choose the sections: 1
        /// is settings only, 2 is the catalogue only and 3 is both, as the asserts at 475, 483 and
        /// 490 show.
        /// </summary>
        private static ZPackage Packet(int parts, SettingsSnapshot settings, FilletCatalog items, int protocol = SettingsNetwork.Protocol)
        {
            var data = new ZPackage();
            data.Write(protocol);
            data.Write(parts);
            if ((parts & SettingsNetwork.SettingsPart) != 0) settings.Write(data);
            if ((parts & SettingsNetwork.FilletsPart) != 0) items.Write(data);
            return data;
        }

        private static FilletCatalog Catalog(string title) => new FilletCatalog(new List<FilletEntry> {
            new FilletEntry { Prefabname = "dbff_RawFish_Fish1", Title = title } });

        /// <summary>
        /// Reads the localized display name of the Fish1 fillet item, to prove that a received
        /// Title reached the item itself.
        /// </summary>
        private static string FilletName() => Localization.instance.Localize(ObjectDB.instance
            .GetItemPrefab("dbff_RawFish_Fish1").GetComponent<ItemDrop>().m_itemData.m_shared.m_name);

        /// <summary>
        /// Counts the four server-controlled entries flagged ReadOnly for the configuration
        /// manager: all 4 while locked and 0 after leaving. Single throws if an entry lacks exactly
        /// one such tag.
        /// </summary>
        private static int ReadOnly => new BepInEx.Configuration.ConfigEntryBase[] { ModSettings.FilletingTools,
            ModSettings.UniqueFillets, ModSettings.YieldMultiplier, ModSettings.CancelOnMovement }
            .Count(entry => entry.Description.Tags.OfType<ConfigurationManagerAttributes>().Single().ReadOnly == true);

        /// <summary>
        /// Reads a packet the host sent: its parts mask, then the parts it holds.
        /// </summary>
        private static int Parts(ZPackage data, out SettingsSnapshot settings, out FilletCatalog items)
        {
            Assert.Equal(SettingsNetwork.Protocol, data.ReadInt());
            int parts = data.ReadInt();
            settings = (parts & SettingsNetwork.SettingsPart) != 0 ? SettingsSnapshot.Read(data) : null;
            items = (parts & SettingsNetwork.FilletsPart) != 0 ? FilletCatalog.Read(data) : null;
            return parts;
        }

        [Fact]
        public void HostSendsItsSettingsAndCatalogueAfterHelloThenWhatChanges()
        {
            using var host = new Host();
            ZRpc client = Connect(true, out _);
            // The hello goes out on connect, but the host sends no data until the other side's
            // hello arrives.
            Assert.Equal(new[] { "1.0.3" }, hellos);
            Assert.Empty(packets);

            client.Invoke(SettingsNetwork.HelloRpc, "1.0.3");
            Assert.Equal(3, Parts(Assert.Single(packets), out SettingsSnapshot settings, out FilletCatalog items));
            Assert.True(settings.Same(SettingsSnapshot.Capture()));
            Assert.True(items.Same(FilletData.Instance.Local));
            // The first packet has both parts and a catalogue entry for every fish the world
            // defines.
            Assert.Equal(World.Fish.Length, items.Entries.Count);

            ModSettings.YieldMultiplier.Value = 2f;
            host.Frames(3);
            Assert.Equal(2, packets.Count);
            // A single setting change produces, within three frames, a packet with only the
            // settings part.
            Assert.Equal(1, Parts(packets[1], out settings, out _));
            Assert.Equal(2f, settings.YieldMultiplier);

            string yaml = File.ReadAllText(host.YamlPath);
            int first = yaml.IndexOf("displayName: \"\"");
            // The length 15 is that of `displayName: ""`, so the first empty name, Fish1's,
            // becomes Trout.
            File.WriteAllText(host.YamlPath, yaml.Remove(first, 15).Insert(first, "displayName: Trout"));
            // The file watcher debounces in real time, so frames are driven by the clock until the
            // catalogue-only packet arrives.
            Assert.True(host.Until(() => packets.Count == 3));
            Assert.Equal(2, Parts(packets[2], out _, out items));
            Assert.Equal("Trout", items.Find("dbff_RawFish_Fish1").Title);
        }

        [Fact]
        public void ClientTakesTheServersSettingsAndCatalogueAndMayFillet()
        {
            using var host = new Host();
            ZRpc server = Connect(false, out _);
            host.Player("KnifeFlint", "Fish1");
            Assert.Equal(new[] { "1.0.3" }, hellos);
            // Until the server's data arrives, the client offers no hand recipe.
            Assert.Null(host.HandRecipe());

            server.Invoke(SettingsNetwork.HelloRpc, "1.0.3");
            server.Invoke(SettingsNetwork.SettingsRpc, Packet(3, Server, Catalog("Salmon fillet")));
            host.Frames(2);
            Assert.True(SettingsSnapshot.Capture().Same(Server));
            // When the packet is applied, all four server entries become read-only and the
            // catalogue title renames the fillet.
            Assert.Equal(4, ReadOnly);
            Assert.NotNull(host.HandRecipe());
            Assert.Equal("Salmon fillet", FilletName());
            Assert.Empty(host.Warnings);
        }

        [Fact]
        public void ClientOfAnotherVersionCannotFillet()
        {
            using var host = new Host();
            ZRpc server = Connect(false, out _);
            host.Player("KnifeFlint", "Fish1");
            // "1.0.2" differs from the plugin's own "1.0.3", so the following packet is not
            // applied and a warning is logged.
            server.Invoke(SettingsNetwork.HelloRpc, "1.0.2");
            server.Invoke(SettingsNetwork.SettingsRpc, Packet(3, Server, Catalog("Salmon fillet")));
            host.Frames(2);
            Assert.Null(host.HandRecipe());
            Assert.False(SettingsSnapshot.Capture().Same(Server));
            Assert.Contains(host.Warnings, warning => warning.Contains("versions differ"));
        }

        /// <summary>
        /// Bad data is refused whole: filleting stays off and the client asks the server again; a
        /// good packet then lets the player fillet.
        /// </summary>
        [Theory]
        [InlineData(13, 3, "spoons", 1f)]
        [InlineData(13, 3, "daggers", float.NaN)]
        [InlineData(12, 3, "daggers", 1f)]
        [InlineData(13, 4, "daggers", 1f)]
        [InlineData(13, 1, "daggers", 1f)]
        public void ClientRefusesABadPacketAndAsksAgain(int protocol, int parts, string tools, float yield)
        {
            using var host = new Host();
            ZRpc server = Connect(false, out _);
            host.Player("KnifeFlint", "Fish1");
            server.Invoke(SettingsNetwork.HelloRpc, "1.0.3");
            // Each row breaks one thing: an unknown tool, a NaN yield, protocol 12, an unknown
            // parts bit 4, or a settings-only packet with no catalogue.
            server.Invoke(SettingsNetwork.SettingsRpc, Packet(parts, new SettingsSnapshot(tools, false, yield, true), Catalog(""), protocol));
            host.Frames(20);
            Assert.Null(host.HandRecipe());
            // Twenty frames bring exactly one re-request, and it carries the plugin's own
            // protocol.
            Assert.Equal(new[] { SettingsNetwork.Protocol }, requests);
            Assert.Contains(host.Warnings, warning => warning.Contains("could not be applied"));

            server.Invoke(SettingsNetwork.SettingsRpc, Packet(3, Server, Catalog("")));
            host.Frames(25);
            Assert.NotNull(host.HandRecipe());
            // Once a good packet is applied, the client stops asking.
            Assert.Single(requests);
        }

        /// <summary>
        /// While locked, a reload of an edited cfg keeps the server's values in force and the edit as
        /// the local value; saves write only local values; leaving puts them back, by Shutdown or by
        /// the session's ZNet going away after a disconnect.
        /// </summary>
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void LockedClientKeepsLocalValuesInItsFileAndGetsThemBackOnLeaving(bool shutdown)
        {
            using var host = new Host();
            ZRpc server = Connect(false, out ZNet znet);
            server.Invoke(SettingsNetwork.HelloRpc, "1.0.3");
            server.Invoke(SettingsNetwork.SettingsRpc, Packet(3, Server, Catalog("")));
            // The file still holds the local yield of 1 after the server's 3 is in force.
            Assert.Contains("Yield multiplier = 1\n", File.ReadAllText(host.CfgPath));

            File.WriteAllText(host.CfgPath, File.ReadAllText(host.CfgPath).Replace("Yield multiplier = 1\n", "Yield multiplier = 4\n"));
            // Reloading while locked stores the edited 4 only as the local value; the server's
            // values stay live.
            host.Plugin.Config.Reload();
            Assert.True(SettingsSnapshot.Capture().Same(Server));
            Assert.Equal(4f, LiveSettings.Instance.Local.YieldMultiplier);

            // Saving writes the local values, yield 4 and tools "daggers", never the server's 3
            // and "daggers, axes".
            host.Plugin.Config.Save();
            string saved = File.ReadAllText(host.CfgPath);
            Assert.Contains("Yield multiplier = 4\n", saved);
            Assert.Contains("Filleting tools = daggers\n", saved);
            Assert.True(SettingsSnapshot.Capture().Same(Server));

            // Both ways of leaving are expected to restore the local values after two frames and
            // to clear the lock and the read-only flags.
            if (shutdown) znet.Shutdown();
            else Object.Destroy(znet.gameObject);
            host.Frames(2);
            Assert.True(SettingsSnapshot.Capture().Same(LiveSettings.Instance.Local));
            Assert.Equal(4f, ModSettings.YieldMultiplier.Value);
            Assert.Equal(0, ReadOnly);
            Assert.False(LiveSettings.Instance.Locked);
            Assert.Contains("Yield multiplier = 4\n", File.ReadAllText(host.CfgPath));
        }
    }
}
