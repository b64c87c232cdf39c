/*
 * Carries the mod's named network messages over Netcode's custom messaging, plus a component that
 * frees a hat's own meshes when the hat is destroyed. Payloads are byte arrays written with a
 * BinaryWriter through Build, framed as a 4-byte little-endian length followed by the bytes, and
 * sent reliable, fragmented and in order. The Handlers table maps each message name to a handler;
 * EnsureRegistered installs every entry on the current CustomMessagingManager and installs them
 * again whenever the manager changes. A message the host addresses to itself skips the network:
 * Dispatch calls the same handler table directly. On receipt, names in FromHost are dropped unless
 * the server sent them, and nothing runs while HatManager.Instance is null.
 */
using BepInEx;
using BepInEx.Configuration;
using Unity.Netcode;
using UnityEngine;

namespace HatHunt
{
    // ---------------------------------------------------------------------------
    //  Network plumbing: custom named messages, registered on both the host and
    //  the clients.
    // ---------------------------------------------------------------------------

    /// <summary>Attached to every generated hat so the shared mesh asset gets cleaned up.</summary>
    public class HatMeshOwner : MonoBehaviour
    {
        /// <summary>
        /// Meshes under inactive children are included. Meshes in HatVisuals' shared set are left
        /// alone, because other hats still use them.
        /// </summary>
        void OnDestroy()
        {
            foreach (var mf in GetComponentsInChildren<MeshFilter>(true))
            {
                var m = mf.sharedMesh;
                if (m != null && !HatVisuals.IsSharedMesh(m))
                    Destroy(m);
            }
        }
    }

    public static class HatNet
    {
        public const string MsgWear = "HatHunt.Wear";        // client -> host
        public const string MsgHello = "HatHunt.Hello";       // client -> host (first join)
        public const string MsgDebug = "HatHunt.Debug";       // client -> host
        public const string MsgWearSync = "HatHunt.WearSync"; // host -> all
        public const string MsgFound = "HatHunt.Found";       // host -> client
        public const string MsgMarked = "HatHunt.Marked";     // host -> client
        public const string MsgTrade = "HatHunt.Trade";       // client -> host
        public const string MsgOpen = "HatHunt.Open";         // client -> host
        public const string MsgBuy = "HatHunt.Buy";           // client -> host
        public const string MsgStoreReq = "HatHunt.StoreReq"; // client -> host
        public const string MsgStock = "HatHunt.Stock";       // host -> client
        public const string MsgGrant = "HatHunt.Grant";       // host -> client
        public const string MsgNotice = "HatHunt.Notice";     // host -> client
        public const string MsgItemData = "HatHunt.ItemData";  // host -> client (floor hat data)
        public const string MsgClaimHat = "HatHunt.ClaimHat";  // client -> host
        public const string MsgDropHat = "HatHunt.DropHat";    // client -> host
        public const string MsgOpenCrate = "HatHunt.OpenCrate"; // client -> host
        public const string MsgChat = "HatHunt.Chat";          // host -> all
        public const string MsgEncounter = "HatHunt.Encounter"; // host -> all
        public const string MsgSell = "HatHunt.Sell";           // client -> host
        public const string MsgSellOk = "HatHunt.SellOk";       // host -> client

        /// <summary>
        /// The manager the handlers were last installed on; it is cleared while offline so the next
        /// connection installs them again.
        /// </summary>
        static CustomMessagingManager registeredOn;

        public static NetworkManager NM => NetworkManager.Singleton;
        public static bool IsHost => NM != null && NM.IsServer;
        public static bool Online => NM != null && (NM.IsServer || NM.IsConnectedClient);

        // Handlers are re-registered whenever a (new) messaging manager appears, so
        // a lobby switch re-wires everything onto the new manager.

        public static bool EnsureRegistered()
        {
            var nm = NM;
            // With no manager, or one that is neither server nor client, there is nothing to
            // register on.
            if (nm == null || nm.CustomMessagingManager == null || (!nm.IsServer && !nm.IsClient))
            {
                registeredOn = null;
                return false;
            }
            if (registeredOn == nm.CustomMessagingManager) return true;

            var cmm = nm.CustomMessagingManager;
            foreach (var kv in Handlers) Reg(cmm, kv.Key, kv.Value);
            registeredOn = cmm;
            Plugin.Log.LogInfo($"HatHunt network handlers registered (host={nm.IsServer})");
            return true;
        }

        static void Reg(CustomMessagingManager cmm, string name, System.Action<ulong, byte[]> handler)
        {
            // Any earlier handler under the same name is removed first so registering again does
            // not collide; errors from that removal are ignored.
            try { cmm.UnregisterNamedMessageHandler(name); } catch { }
            cmm.RegisterNamedMessageHandler(name, (sender, reader) =>
            {
                try
                {
                    // Host-to-client messages count only when the server sent them, so a client
                    // can't make the host run client-side logic such as a grant.
                    if (FromHost.Contains(name) && sender != NetworkManager.ServerClientId) return;
                    var data = ReadPayload(reader);
                    // Ignore messages that raced plugin/lobby initialisation.
                    if (HatManager.Instance == null) return;
                    // An exception in a handler is logged and goes no further, so one bad message
                    // does not stop later ones.
                    handler(sender, data);
                }
                catch (System.Exception e) { Plugin.Log.LogError($"HatHunt message {name} failed: {e}"); }
            });
        }

        // --- framing: 4-byte little-endian length + payload (FastBufferWriter has no array Serialize) ---

        static byte[] ReadPayload(FastBufferReader reader)
        {
            int len = 0;
            // Assembles the length low byte first: bytes 10 00 00 00 (hex) give 16. A top byte of
            // 0x80 or more yields a negative length, which is rejected, and anything over 65536 is
            // refused before any allocation.
            for (int i = 0; i < 4; i++) { reader.ReadByteSafe(out byte b); len |= b << (8 * i); }
            if (len < 0 || len > 65536) throw new System.IO.InvalidDataException($"bad length {len}");
            byte[] data = new byte[len];
            for (int i = 0; i < len; i++) { reader.ReadByteSafe(out byte b); data[i] = b; }
            return data;
        }

        static void WritePayload(ref FastBufferWriter w, byte[] data)
        {
            int len = data.Length;
            // Mirror of ReadPayload: the length goes low byte first, then the raw bytes.
            for (int i = 0; i < 4; i++) w.WriteByteSafe((byte)((len >> (8 * i)) & 0xFF));
            for (int i = 0; i < data.Length; i++) w.WriteByteSafe(data[i]);
        }

        // --- send helpers ---

        public static void ToHost(string msg, byte[] data)
        {
            var nm = NM;
            if (nm == null) return;
            // On the host, a message to the host runs its handler at once with the host's own
            // client id; a client sends it to id 0, the server.
            if (nm.IsServer) Dispatch(msg, nm.LocalClientId, data);
            else Send(msg, 0UL, data);
        }

        public static void ToAll(string msg, byte[] data)
        {
            var nm = NM;
            if (nm == null || !nm.IsServer) return;
            // Only the host broadcasts. It iterates a copy of the id list, sends to every remote
            // client, and then runs the handler locally.
            foreach (var id in new System.Collections.Generic.List<ulong>(nm.ConnectedClientsIds))
                if (id != nm.LocalClientId) Send(msg, id, data);
            Dispatch(msg, nm.LocalClientId, data);
        }

        public static void ToClient(string msg, ulong clientId, byte[] data)
        {
            var nm = NM;
            if (nm == null || !nm.IsServer) return;
            if (clientId == nm.LocalClientId) Dispatch(msg, clientId, data);
            else Send(msg, clientId, data);
        }

        static void Send(string msg, ulong clientId, byte[] data)
        {
            var nm = NM;
            if (nm == null || nm.CustomMessagingManager == null) return;
            // Allocated with room for the payload plus the 4-byte length, and may grow to the
            // payload plus 64; the finally block disposes it even when sending fails.
            var w = new FastBufferWriter(data.Length + 8, Unity.Collections.Allocator.Temp, data.Length + 64);
            try
            {
                WritePayload(ref w, data);
                // Fragmented, sequenced delivery splits payloads larger than one packet and
                // delivers them in order.
                nm.CustomMessagingManager.SendNamedMessage(msg, clientId, w, NetworkDelivery.ReliableFragmentedSequenced);
            }
            catch (System.Exception e) { Plugin.Log.LogError($"HatHunt send {msg} failed: {e.Message}"); }
            finally { w.Dispose(); }
        }

        static void Dispatch(string msg, ulong sender, byte[] data)
        {
            // The same two guards as the network path: no manager yet, or an unknown name, and the
            // message is dropped.
            if (HatManager.Instance == null) return;
            if (!Handlers.TryGetValue(msg, out var h)) return;
            try { h(sender, data); }
            catch (System.Exception e) { Plugin.Log.LogError($"HatHunt local dispatch {msg} failed: {e}"); }
        }

        // --- payload helpers ---

        public static void WriteKey(System.IO.BinaryWriter w, HatKey? k)
        {
            // A presence flag, then seed (int), rarity (byte) and serial (int): ten bytes for a
            // key, one byte for none.
            w.Write(k != null);
            if (k == null) return;
            w.Write(k.Value.Seed); w.Write((byte)k.Value.Rarity); w.Write(k.Value.Serial);
        }

        public static HatKey? ReadKey(System.IO.BinaryReader r)
        {
            if (!r.ReadBoolean()) return null;
            int seed = r.ReadInt32(); byte rar = r.ReadByte(); int serial = r.ReadInt32();
            // A rarity byte above 4 is read as 0.
            if (rar > 4) rar = 0;
            return new HatKey(seed, (Rarity)rar, serial);
        }

        public static byte[] Build(System.Action<System.IO.BinaryWriter> write)
        {
            using (var ms = new System.IO.MemoryStream())
            {
                using (var bw = new System.IO.BinaryWriter(ms))
                { write(bw); bw.Flush(); return ms.ToArray(); }
            }
        }

        public static System.IO.BinaryReader Reader(byte[] data)
        {
            return new System.IO.BinaryReader(new System.IO.MemoryStream(data));
        }

        /// <summary>
        /// Names accepted only when the server sent them; see the check in Reg.
        /// </summary>
        static readonly System.Collections.Generic.HashSet<string> FromHost = new System.Collections.Generic.HashSet<string>
            { MsgWearSync, MsgFound, MsgMarked, MsgStock, MsgGrant, MsgNotice, MsgItemData, MsgChat, MsgEncounter, MsgSellOk };

        static readonly System.Collections.Generic.Dictionary<string, System.Action<ulong, byte[]>> Handlers =
            new System.Collections.Generic.Dictionary<string, System.Action<ulong, byte[]>>
            {
                { MsgWear, (s, d) => HatManager.Instance.Host_OnWear(s, d, false) },
                { MsgHello, (s, d) => HatManager.Instance.Host_OnWear(s, d, true) },
                { MsgDebug, (s, d) => HatManager.Instance.Host_OnDebug(s) },
                { MsgWearSync, (s, d) => HatManager.Instance.Client_OnWearSync(d) },
                { MsgFound, (s, d) => HatManager.Instance.Client_OnFound(d) },
                { MsgMarked, (s, d) => HatManager.Instance.Client_OnMarked(d) },
                { MsgTrade, (s, d) => Economy.Host_OnTrade(s, d) },
                { MsgOpen, (s, d) => Economy.Host_OnOpen(s, d) },
                { MsgBuy, (s, d) => Economy.Host_OnBuy(s, d) },
                { MsgStoreReq, (s, d) => Economy.Host_SendStock(s) },
                { MsgStock, (s, d) => Economy.Client_OnStock(d) },
                { MsgGrant, (s, d) => Economy.Client_OnGrant(d) },
                { MsgNotice, (s, d) => Economy.Client_OnNotice(d) },
                { MsgItemData, (s, d) => WorldLoot.Client_OnItemData(d) },
                { MsgClaimHat, (s, d) => WorldLoot.Host_OnClaim(s, d) },
                { MsgDropHat, (s, d) => WorldLoot.Host_OnDrop(s, d) },
                { MsgOpenCrate, (s, d) => WorldLoot.Host_OnOpenCrate(s, d) },
                { MsgChat, (s, d) => WorldLoot.Client_OnChat(d) },
                { MsgEncounter, (s, d) => Encounters.Client_OnEncounter(d) },
                { MsgSell, (s, d) => Economy.Host_OnSell(s, d) },
                { MsgSellOk, (s, d) => Economy.Client_OnSellOk(d) }
            };
    }
}
