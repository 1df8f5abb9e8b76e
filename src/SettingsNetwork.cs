/*
 * Synchronizes settings and fillet data from a server to clients over custom RPCs. A Harmony hook
 * registers each new connection, the two sides trade version hellos, and only peers whose versions
 * match exactly exchange data. The server pushes only the sections that changed for each peer, no
 * more often than every 0.25 s. Clients apply what arrives and, after a bad packet, request a full
 * resend. Tick drives requests, publishing and peer cleanup, and Begin resets all state whenever
 * the active ZNet changes.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;
namespace FishGrazingAsImGoing;
internal sealed class SettingsNetwork:IDisposable {
 /// <summary>
 /// Part values are bit flags (1 settings, 2 fillets, 3 both) and also index the packet cache.
 /// </summary>
 internal const int Protocol=13,SettingsPart=1,FilletsPart=2,Full=3; const float PublishInterval=.25f;
 internal const string HelloRpc="lanvara.fieldfilleting.ConfigHello",SettingsRpc="lanvara.fieldfilleting.ConfigSettings",RequestRpc="lanvara.fieldfilleting.ConfigRequest";
 internal static SettingsNetwork Instance;
 /// <summary>
 /// The encoded fields record which snapshots the cached packets were built from.
 /// </summary>
 readonly LiveSettings live; readonly FilletData fillets; ZNet network; ZRpc server; bool dirty,requestPending; float nextCleanup,nextPublish,nextRequest; SettingsSnapshot encodedSettings; FilletCatalog encodedFillets;
 readonly Dictionary<ZRpc,Peer> peers=new Dictionary<ZRpc,Peer>(); readonly List<ZRpc> stale=new List<ZRpc>(); readonly byte[][] packets=new byte[4][];
 internal SettingsNetwork(LiveSettings settings) { live=settings; fillets=FilletData.Instance; Instance=this; live.AuthorityChanged+=Changed; if(fillets!=null)fillets.AuthorityChanged+=Changed; }
 void Changed() { dirty=true; }
 /// <summary>
 /// Filleting is allowed with no network or on the server; a client needs locked, ready settings
 /// and a connected server on the current network.
 /// </summary>
 internal static bool CanFillet { get { ZNet net=ZNet.instance; return net==null||net.IsServer()||(Instance!=null&&Instance.network==net&&Instance.live.Locked&&Instance.live.Ready&&Instance.server!=null&&Instance.server.IsConnected()); } }
 /// <summary>
 /// Passing the same ZNet returns at once, so Tick can call this every frame; otherwise both stores
 /// go through SetClient(false) before getting the new mode.
 /// </summary>
 internal void Begin(ZNet value) { if((object)network==value)return; ActionHooks.SetNetwork(value); live.SetClient(false); peers.Clear(); network=value; dirty=false; server=null; requestPending=false; nextCleanup=nextPublish=nextRequest=0; encodedSettings=null; encodedFillets=null; Array.Clear(packets,0,packets.Length); fillets?.SetClient(false); live.SetClient(value!=null&&!value.IsServer()); fillets?.SetClient(value!=null&&!value.IsServer()); }
 /// <summary>
 /// A client tracks only the server peer and waits for its settings. Handlers are registered before
 /// the hello goes out, and only the server accepts resend requests.
 /// </summary>
 internal void Register(ZNet net,ZNetPeer peer) { if(net==null||peer==null||peer.m_rpc==null)return; Begin(net); if(!net.IsServer()&&!peer.m_server)return; if(peers.ContainsKey(peer.m_rpc))return; if(!net.IsServer()){server=null;live.WaitForServer();fillets?.WaitForServer();} peers.Add(peer.m_rpc,new Peer{Value=peer,Started=Time.realtimeSinceStartup}); peer.m_rpc.Register<string>(HelloRpc,ReceiveHello); peer.m_rpc.Register<ZPackage>(SettingsRpc,ReceiveSettings); if(net.IsServer())peer.m_rpc.Register<int>(RequestRpc,ReceiveRequest); peer.m_rpc.Invoke(HelloRpc,new object[] { Plugin.Version }); }
 /// <summary>
 /// Only the first hello counts. A match makes the server send its state, or lets a client record
 /// the sender as its server.
 /// </summary>
 internal void ReceiveHello(ZRpc rpc,string version) { if(network==null||!peers.TryGetValue(rpc,out Peer peer)||peer.SaidHello)return; peer.SaidHello=true; peer.Compatible=string.Equals(version,Plugin.Version,StringComparison.Ordinal); if(!peer.Compatible){Plugin.Warn("GalviRia versions differ. Install 1.0.3 on server and clients for config sync.");return;} if(network.IsServer())Send(rpc,peer);else server=rpc; }

 /// <summary>
 /// A new settings snapshot clears slots 1 and 3, and new fillets clear 2 and 3. The layout is the
 /// protocol, the parts, then the settings before the fillets.
 /// </summary>
 byte[] Packet(int parts,SettingsSnapshot settings,FilletCatalog items) { if(!settings.Same(encodedSettings)){encodedSettings=settings;packets[SettingsPart]=packets[Full]=null;} if(!items.Same(encodedFillets)){encodedFillets=items;packets[FilletsPart]=packets[Full]=null;} if(packets[parts]==null){ZPackage data=new ZPackage();data.Write(Protocol);data.Write(parts);if((parts&SettingsPart)!=0)settings.Write(data);if((parts&FilletsPart)!=0)items.Write(data);packets[parts]=data.GetArray();} return packets[parts]; }
 /// <summary>
 /// Example: if only the fillets differ from what this peer last received, parts is 2; full forces
 /// 3.
 /// </summary>
 void Send(ZRpc rpc,Peer peer,bool full=false) { SettingsSnapshot settings=live.Local; FilletCatalog items=fillets?.Local??FilletCatalog.Empty; int parts=(full?Full:0)|(settings.Same(peer.LastSettings)?0:SettingsPart)|(items.Same(peer.LastFillets)?0:FilletsPart); if(parts==0||!rpc.IsConnected())return; rpc.Invoke(SettingsRpc,new object[] { new ZPackage(Packet(parts,settings,items)) }); peer.LastSettings=settings; peer.LastFillets=items; }
 /// <summary>
 /// One request per peer every two seconds at most, answered with both sections.
 /// </summary>
 internal void ReceiveRequest(ZRpc rpc,int protocol) { float now=Time.realtimeSinceStartup; if(network==null||!network.IsServer()||protocol!=Protocol||!peers.TryGetValue(rpc,out Peer peer)||!peer.Compatible||now<peer.NextRequest)return; peer.NextRequest=now+2; Send(rpc,peer,full:true); }
 /// <summary>
 /// A missing section falls back to the last remote snapshot, so the first packet must carry both.
 /// A failure sets both stores to waiting and lets Tick request a full resend.
 /// </summary>
 internal void ReceiveSettings(ZRpc rpc,ZPackage data) { if(network==null||network.IsServer()||!live.Locked||rpc!=server||!peers.TryGetValue(rpc,out Peer peer)||!peer.Compatible||!rpc.IsConnected())return; try { if(data==null||data.Size()>65536||data.ReadInt()!=Protocol)throw new FormatException("Settings protocol mismatch or oversized packet."); int parts=data.ReadInt();if(parts<SettingsPart||parts>Full)throw new FormatException("Invalid settings sections.");SettingsSnapshot settings=(parts&SettingsPart)!=0?SettingsSnapshot.Read(data):live.Remote;FilletCatalog items=(parts&FilletsPart)!=0?FilletCatalog.Read(data):fillets==null?FilletCatalog.Empty:fillets.Remote;if(settings==null||items==null)throw new FormatException("A complete initial snapshot is required.");if(!settings.Same(live.Remote))live.Receive(settings);if(fillets!=null&&!items.Same(fillets.Remote))fillets.Receive(items);requestPending=false; } catch(Exception exception) { live.WaitForServer();fillets?.WaitForServer();requestPending=true;Plugin.Warn("Server settings could not be applied. Hand filleting is disabled until settings arrive. "+exception.Message); } }
 /// <summary>
 /// Disconnected peers are collected first and removed after the loop, because the dictionary can't
 /// change while it is enumerated. A client that has had no settings 10 s after connecting warns
 /// once.
 /// </summary>
 internal void Tick(float now) { Begin(ZNet.instance);if(network==null)return; if(!network.IsServer()&&requestPending&&server!=null&&server.IsConnected()&&now>=nextRequest){nextRequest=now+2;server.Invoke(RequestRpc,new object[] { Protocol });} if(dirty&&network.IsServer()&&now>=nextPublish){dirty=false;nextPublish=now+PublishInterval;foreach(KeyValuePair<ZRpc,Peer> entry in peers)if(entry.Value.Compatible)Send(entry.Key,entry.Value);} if(now<nextCleanup)return;nextCleanup=now+1;stale.Clear();foreach(KeyValuePair<ZRpc,Peer> entry in peers){if(!entry.Key.IsConnected())stale.Add(entry.Key);else if(!network.IsServer()&&(entry.Value.Value.m_server)&&!live.Ready&&!entry.Value.Warned&&now-entry.Value.Started>10){entry.Value.Warned=true;Plugin.Warn("No synchronized settings received. Install GalviRia 1.0.3 on the server. Hand filleting remains unavailable.");}}foreach(ZRpc rpc in stale){if(rpc==server){server=null;requestPending=false;live.WaitForServer();fillets?.WaitForServer();}peers.Remove(rpc);}}
 internal void End(ZNet value) { if(network==value)Begin(null); }
 /// <summary>
 /// The static instance is cleared only if it still refers to this object.
 /// </summary>
 public void Dispose() { live.AuthorityChanged-=Changed; Begin(null); if(fillets!=null)fillets.AuthorityChanged-=Changed; if(Instance==this)Instance=null; }
 sealed class Peer { internal ZNetPeer Value;internal bool Compatible,SaidHello,Warned;internal float Started;internal SettingsSnapshot LastSettings;internal FilletCatalog LastFillets;internal float NextRequest; }
}
[HarmonyPatch(typeof(ZNet),"OnNewConnection")] internal static class SettingsConnectionPatch { static void Prefix(ZNet __instance,ZNetPeer __0) { SettingsNetwork.Instance?.Register(__instance,__0); } }
/// <summary>
/// Local effects stop before the shutdown runs, and sync is torn down after it.
/// </summary>
[HarmonyPatch(typeof(ZNet),nameof(ZNet.Shutdown))] internal static class SettingsShutdownPatch { static void Prefix() { HandCraftAnimation.Stop(); HandBloodEffect.Dispose(); FilletDiscovery.Reset(); MovementGuard.Reset(); } static void Postfix(ZNet __instance) { SettingsNetwork.Instance?.End(__instance); UniqueFilletItems.ResetRegistrationCache(); UniqueFilletCooking.Reset(); } }
internal sealed class ConfigurationManagerAttributes { public bool? ReadOnly=false; }
