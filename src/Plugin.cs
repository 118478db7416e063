/*
 * Loads Harmony patches that give each portal its own name, a generated identity and an optional
 * destination, all stored on its networked object, and lets Shift+E open a destination chooser
 * while E keeps the game's naming dialog. Plugin.Update calls PortalPeerSync, PortalDirectory and
 * PortalConnection in that order every frame. Portal notices and catalog snapshots travel between
 * peers as routed RPCs; notices that arrive before the local player, network and world generator
 * exist are queued and applied once they do. Session patches start the startup cleanup when the
 * local player spawns, clear state when the network object is destroyed, and replace the reported
 * reference position with a travel destination or a startup-check portal.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Minofen.PortalSelector
{
    [BepInPlugin(Id, "Portal Selector", "1.0.0")]
    public sealed class Plugin : BaseUnityPlugin
    {
        private const string Id = "Minofen.PortalSelector";
        /// <summary>
        /// Set in Awake; the log helpers use it with a null-conditional, so logging before Awake
        /// silently does nothing.
        /// </summary>
        private static Plugin _instance;

        private void Awake()
        {
            _instance = this;
            // PatchAll over the whole assembly applies every [HarmonyPatch] class in it, including
            // all the patch classes below; Id also serves as the Harmony instance id.
            new Harmony(Id).PatchAll(typeof(Plugin).Assembly);
            DebugLog("Plugin: loaded, patches applied.");
        }
        private void Update()
        {
            // Peer sync runs first, so notices queued while the world was not ready reach
            // PortalDirectory before its own update in the same frame.
            PortalPeerSync.Update();
            PortalDirectory.Update();
            PortalConnection.Update();
        }
        internal static void DebugLog(string message) { _instance?.Logger.LogDebug(message); }
        internal static void WarningLog(string message) { _instance?.Logger.LogWarning(message); }
    }

    /// <summary>
    /// Sends and receives single-portal notices (upsert or removal) and bounded catalog snapshots,
    /// validating every field before anything reaches PortalDirectory.
    /// </summary>
    internal static class PortalPeerSync
    {
        /// <summary>
        /// One notice that has passed Read's checks, held until Apply can run.
        /// </summary>
        private sealed class PortalNotice
        {
            internal readonly long World;
            internal readonly int Kind;
            internal readonly ZDOID Id;
            internal readonly Guid Guid;
            internal readonly string Name;
            internal readonly Vector3 Position;
            internal PortalNotice(long world, int kind, ZDOID id, Guid guid, string name, Vector3 position)
            { World = world; Kind = kind; Id = id; Guid = guid; Name = name; Position = position; }
        }
        private const string RpcName = "Minofen.PortalSelector.PortalNoticeV2";
        /// <summary>
        /// Format is the first int of each notice and must match exactly; MaxPending caps the
        /// queue, so notices arriving beyond 256 while not ready are dropped.
        /// </summary>
        private const int Format = 2, Upsert = 1, Remove = 2, MaxPending = 256;
        private static readonly Queue<PortalNotice> Pending = new Queue<PortalNotice>();
        /// <summary>
        /// The ZRoutedRpc instance the three handlers were registered on; a different instance, as
        /// in a new session, triggers registration again.
        /// </summary>
        private static ZRoutedRpc _registered;
        /// <summary>
        /// True while this peer is invoking its own RPCs; every receive handler returns at once
        /// while it is set, so calls made by this peer are not processed as received ones.
        /// </summary>
        private static bool _sending;

        // Fixed-size join exchange: every peer sends its whole local catalog in bounded packages.
        private const string SnapshotRequestRpc = "Minofen.PortalSelector.SnapshotRequestV1";
        private const string SnapshotReplyRpc = "Minofen.PortalSelector.SnapshotReplyV1";
        private const int SnapshotFormat = 1, SnapshotBatchSize = 48;

        internal static void Update()
        {
            EnsureRegistered();
            // The queue is only drained when all three game objects exist; otherwise it keeps
            // waiting.
            if (Player.m_localPlayer == null || ZNet.instance == null || WorldGenerator.instance == null) return;
            while (Pending.Count > 0) Apply(Pending.Dequeue());
        }
        internal static void Reset() { Pending.Clear(); }
        /// <summary>
        /// The checks mirror Read's, so an upsert is only sent when receivers would accept it: a
        /// non-empty guid and a real ZDOID.
        /// </summary>
        internal static void AnnouncePortal(ZDOID id, PortalRecord record)
        { if (record != null && record.Guid != Guid.Empty && id != ZDOID.None) Publish(Upsert, id, record.Guid, record.LastKnownName, record.Position); }
        /// <summary>
        /// A removal carries no id, an empty name and a zero position; Apply only uses its guid.
        /// </summary>
        internal static void AnnounceRemoval(Guid guid) { if (guid != Guid.Empty) Publish(Remove, ZDOID.None, guid, "", Vector3.zero); }

        private static void EnsureRegistered()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null || ReferenceEquals(rpc, _registered)) return;
            rpc.Register<ZPackage>(RpcName, Receive);
            rpc.Register<ZPackage>(SnapshotRequestRpc, ReceiveSnapshotRequest);
            rpc.Register<ZPackage>(SnapshotReplyRpc, ReceiveSnapshotReply);
            // Clearing the queue on a new registration drops notices left over from the previous
            // instance.
            _registered = rpc; Pending.Clear();
        }
        private static void Publish(int kind, ZDOID id, Guid guid, string name, Vector3 position)
        {
            EnsureRegistered();
            if (ZNet.instance == null || Player.m_localPlayer == null || !ReferenceEquals(_registered, ZRoutedRpc.instance)) return;
            ZPackage package = new ZPackage();
            package.Write(Format); package.Write(ZNet.instance.GetWorldUID()); package.Write(kind);
            package.Write(id); package.Write(guid.ToString("D")); package.Write(name ?? ""); package.Write(position);
            // The finally block clears _sending even if the invoke throws.
            _sending = true; try { _registered.InvokeRoutedRPC(0L, RpcName, new object[] { package }); } finally { _sending = false; }
            Plugin.DebugLog("Peer: announced " + kind + " guid=" + guid + ".");
        }
        private static void Receive(long sender, ZPackage data)
        {
            // Packages over 512 bytes are rejected before parsing; a truncated package throws
            // inside the try and is logged by exception type only.
            if (_sending || data == null || data.GetArray().Length > 512) return;
            try
            {
                PortalNotice notice = Read(data); if (notice == null) return;
                if (Player.m_localPlayer == null || ZNet.instance == null || WorldGenerator.instance == null)
                { if (Pending.Count < MaxPending) Pending.Enqueue(notice); return; }
                Apply(notice);
            }
            catch (Exception exception) { Plugin.WarningLog("Peer: invalid portal notice (" + exception.GetType().Name + ")."); }
        }
        private static PortalNotice Read(ZPackage data)
        {
            if (data.ReadInt() != Format) return null;
            long world = data.ReadLong();
            int kind = data.ReadInt();
            ZDOID id = data.ReadZDOID();
            string text = data.ReadString();
            string name = data.ReadString();
            Vector3 position = data.ReadVector3();
            // A notice is rejected if its kind is unknown, an upsert has no id, the guid does not
            // parse or is empty, the name exceeds 50 characters, or any coordinate is NaN or
            // infinite.
            if ((kind != Upsert && kind != Remove) || (kind == Upsert && id == ZDOID.None) || !Guid.TryParse(text, out Guid guid) || guid == Guid.Empty
                || name.Length > 50 || !Finite(position.x) || !Finite(position.y) || !Finite(position.z)) return null;
            return new PortalNotice(world, kind, id, guid, name, position);
        }
        private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
        private static void Apply(PortalNotice notice)
        {
            // The world uid is checked here, when the notice is applied, so queued notices from
            // another world are discarded as well.
            if (ZNet.instance == null || Player.m_localPlayer == null || ZNet.instance.GetWorldUID() != notice.World) return;
            if (notice.Kind == Remove) PortalDirectory.OnPeerRemoval(notice.Guid);
            else PortalDirectory.OnPeerPortal(notice.Id, notice.Guid, notice.Name, notice.Position);
        }
        /// <summary>
        /// Broadcasts a request for everyone's catalog, then sends this peer's own catalog with
        /// recipient 0L, all while _sending is set.
        /// </summary>
        internal static void RequestSnapshot()
        {
            EnsureRegistered();
            if (ZNet.instance == null || Player.m_localPlayer == null || !ReferenceEquals(_registered, ZRoutedRpc.instance)) return;
            ZPackage request = new ZPackage();
            request.Write(SnapshotFormat);
            request.Write(ZNet.instance.GetWorldUID());
            Plugin.DebugLog("Peer: join snapshot exchange started.");
            _sending = true;
            try
            {
                _registered.InvokeRoutedRPC(0L, SnapshotRequestRpc, new object[] { request });
                SendSnapshot(0L);
            }
            finally { _sending = false; }
            Plugin.DebugLog("Peer: exchanged portal snapshots.");
        }
        private static void ReceiveSnapshotRequest(long sender, ZPackage data)
        {
            // A request holds one int and one long, 12 bytes, so anything over 32 bytes is
            // refused; requests from sender 0 or for another world are ignored.
            if (_sending || sender == 0L || data == null || data.GetArray().Length > 32 || ZNet.instance == null || Player.m_localPlayer == null) return;
            try { if (data.ReadInt() == SnapshotFormat && data.ReadLong() == ZNet.instance.GetWorldUID()) { Plugin.DebugLog("Peer: snapshot requested by peer=" + sender + "."); SendSnapshot(sender); } }
            catch (Exception exception) { Plugin.WarningLog("Peer: invalid snapshot request (" + exception.GetType().Name + ")."); }
        }
        private static void SendSnapshot(long recipient)
        {
            List<PortalRecord> records = PortalDirectory.KnownRecords();
            // Records go out in batches of at most 48; for example, 100 records give offsets 0, 48
            // and 96 with counts 48, 48 and 4.
            for (int offset = 0; offset < records.Count; offset += SnapshotBatchSize)
            {
                int count = Math.Min(SnapshotBatchSize, records.Count - offset);
                ZPackage package = new ZPackage();
                package.Write(SnapshotFormat);
                package.Write(ZNet.instance.GetWorldUID());
                package.Write(count);
                for (int index = offset; index < offset + count; index++)
                { package.Write(records[index].Guid.ToString("D")); package.Write(records[index].Position); }
                // Each batch carries format, world uid and count, then a guid string and a
                // position for each record.
                _registered.InvokeRoutedRPC(recipient, SnapshotReplyRpc, new object[] { package });
                Plugin.DebugLog("Peer: sent snapshot batch peer=" + recipient + " offset=" + offset + " count=" + count + ".");
            }
            Plugin.DebugLog("Peer: shared catalog peer=" + recipient + " total=" + records.Count + ".");
        }
        private static void ReceiveSnapshotReply(long sender, ZPackage data)
        {
            if (_sending || sender == 0L || data == null || data.GetArray().Length > 8192 || ZNet.instance == null || Player.m_localPlayer == null) return;
            try
            {
                if (data.ReadInt() != SnapshotFormat || data.ReadLong() != ZNet.instance.GetWorldUID()) return;
                int count = data.ReadInt();
                // A count outside 0 to 48 rejects the whole batch before any entry is read.
                if (count < 0 || count > SnapshotBatchSize) return;
                Plugin.DebugLog("Peer: received snapshot batch peer=" + sender + " count=" + count + ".");
                QueueSnapshotEntries(data, count);
            }
            catch (Exception exception) { Plugin.WarningLog("Peer: invalid snapshot reply (" + exception.GetType().Name + ")."); }
        }
        /// <summary>
        /// Every entry's two fields are read before it is validated, so a bad entry is skipped
        /// without losing track of the entries after it. Valid entries only become startup
        /// candidates, not applied portals.
        /// </summary>
        private static void QueueSnapshotEntries(ZPackage data, int count)
        {
            for (int index = 0; index < count; index++)
            {
                string text = data.ReadString();
                Vector3 position = data.ReadVector3();
                if (Guid.TryParse(text, out Guid guid) && guid != Guid.Empty && Finite(position.x) && Finite(position.y) && Finite(position.z)) PortalDirectory.QueueStartupCandidate(guid, position);
                else Plugin.DebugLog("Peer: ignored invalid snapshot entry=" + index + ".");
            }
        }
    }

    #region Portal data
    /// <summary>
    /// Values read from one portal object; Guid.Empty means it has no identity yet, and
    /// CreatedAtUtc is null when no creation time is stored.
    /// </summary>
    internal sealed class PortalZdoData
    {
        internal string Name;
        internal Guid Guid;
        internal Vector3 Position;
        internal Guid DestinationGuid;
        internal Vector3 DestinationPosition;
        internal DateTime? CreatedAtUtc;
    }

    /// <summary>
    /// PortalZdoData kept on the portal's ZDO under the plugin's own keys. Position is the ZDO's own.
    /// </summary>
    internal static class PortalFields
    {
        /// <summary>
        /// All keys share this prefix, keeping them apart from other keys on the same object.
        /// </summary>
        private const string Prefix = "Minofen.PortalSelector.";
        private const string NameKey = Prefix + "Name", GuidKey = Prefix + "Guid", CreatedKey = Prefix + "CreatedAtUtc";
        private const string DestinationKey = Prefix + "DestinationGuid", DestinationPositionKey = Prefix + "DestinationPosition";

        /// <summary>
        /// Returns null when the ZDOID resolves to no object.
        /// </summary>
        internal static PortalZdoData Read(ZDOID id)
        {
            ZDO zdo = PortalConnection.GetTarget(id);
            return zdo == null ? null : Read(zdo);
        }
        internal static PortalZdoData Read(ZDO zdo)
        {
            // The creation time is stored as UTC ticks; the default 0 means it was never set.
            long created = zdo.GetLong(CreatedKey, 0L);
            return new PortalZdoData
            {
                Name = zdo.GetString(NameKey, ""),
                Guid = ReadGuid(zdo, GuidKey),
                Position = zdo.GetPosition(),
                DestinationGuid = ReadGuid(zdo, DestinationKey),
                DestinationPosition = zdo.GetVec3(DestinationPositionKey, Vector3.zero),
                CreatedAtUtc = created == 0L ? (DateTime?)null : new DateTime(created, DateTimeKind.Utc)
            };
        }
        /// <summary>
        /// A missing or unparseable string becomes Guid.Empty, so callers treat it as no identity.
        /// </summary>
        private static Guid ReadGuid(ZDO zdo, string key) { return Guid.TryParse(zdo.GetString(key, ""), out Guid guid) ? guid : Guid.Empty; }

        // Only this peer's own objects, or ones nobody owns, are given an identity.
        internal static void EnsureIdentity(ZDOID id)
        {
            ZDO zdo = PortalConnection.GetTarget(id);
            // The guid and creation time are written only once, and only after Claim has made this
            // session the owner.
            if (zdo == null || Read(zdo).Guid != Guid.Empty || (zdo.HasOwner() && !zdo.IsOwner()) || !Claim(id)) return;
            zdo.Set(GuidKey, Guid.NewGuid().ToString("D"));
            zdo.Set(CreatedKey, DateTime.UtcNow.Ticks);
        }
        internal static bool Claim(ZDOID id)
        {
            ZDO zdo = PortalConnection.GetTarget(id);
            if (zdo == null) return false;
            // Returns false only when the object is missing; otherwise this session becomes its
            // owner.
            if (!zdo.IsOwner()) zdo.SetOwner(ZDOMan.GetSessionID());
            return true;
        }
        internal static bool SetName(ZDOID id, string name)
        {
            if (!Claim(id)) return false;
            // A null name is stored as the empty string.
            PortalConnection.GetTarget(id).Set(NameKey, name ?? "");
            return true;
        }
        internal static bool SetDestination(ZDOID id, Guid destination, Vector3 position)
        {
            ZDO zdo = PortalConnection.GetTarget(id);
            // Unlike SetName this does not claim ownership; it fails unless this session already
            // owns the object.
            if (zdo == null || !zdo.IsOwner()) return false;
            // An empty destination is written as "", which ReadGuid turns back into Guid.Empty.
            zdo.Set(DestinationKey, destination == Guid.Empty ? "" : destination.ToString("D"));
            zdo.Set(DestinationPositionKey, position);
            return true;
        }
    }
    #endregion

    #region Portal
    [HarmonyPatch]
    internal static class PortalPatches
    {
        // E keeps the game's naming dialog; the alternate interact (Shift+E) chooses a destination.
        [HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.Interact))]
        [HarmonyPrefix]
        private static bool Interact(TeleportWorld __instance, bool hold, bool alt, ref bool __result)
        {
            // Held presses and plain E return true so the game's own Interact runs.
            if (hold || !alt) return true;
            PortalDirectory.Request(__instance.m_nview.GetZDO().m_uid);
            // Setting the result and returning false reports the interaction as handled and skips
            // the original.
            __result = true;
            return false;
        }

        [HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.GetText))]
        [HarmonyPrefix]
        private static bool GetText(TeleportWorld __instance, ref string __result)
        {
            // The portal shows the plugin's stored name, empty if it was never named, instead of
            // the game's tag.
            __result = PortalFields.Read(__instance.m_nview.GetZDO()).Name;
            return false;
        }

        // The typed text becomes the portal's own name; the vanilla tag, and so the game's link, stays as it is.
        [HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.SetText))]
        [HarmonyPrefix]
        private static bool SetText(TeleportWorld __instance, string text)
        {
            ZDOID id = __instance.m_nview.GetZDO().m_uid;
            // The directory cache is updated only when the name was actually written.
            if (PortalFields.SetName(id, text)) PortalDirectory.CacheName(id, text);
            // Returning false always skips the game's SetText, so the tag is never changed here.
            return false;
        }

        // Without a route the game's own link applies.
        [HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.Teleport))]
        [HarmonyPrefix]
        private static bool Teleport(TeleportWorld __instance, Player player)
        {
            ZDOID id = __instance.m_nview.GetZDO().m_uid;
            Guid destination = PlayerDestinations.Get(id);
            // An empty destination falls back to the game's teleport.
            if (destination == Guid.Empty) return true;
            PortalConnection.Travel(player, id, destination);
            return false;
        }

        // A prefix, so the destroyed object's fields can still be read.
        [HarmonyPatch(typeof(ZDOMan), "HandleDestroyedZDO")]
        [HarmonyPrefix]
        private static void Destroyed(ZDOMan __instance, ZDOID uid) { PortalDirectory.OnDestroyedZDO(__instance, uid); }
    }
    #endregion

    #region Session
    [HarmonyPatch]
    internal static class SessionPatches
    {
        [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
        [HarmonyPostfix]
        private static void Spawned(Player __instance)
        {
            // Only the local player's spawn starts the cleanup; other players spawning are
            // ignored.
            if (__instance == Player.m_localPlayer) PortalDirectory.BeginStartupCleanup();
        }

        [HarmonyPatch(typeof(ZNet), "OnDestroy")]
        [HarmonyPostfix]
        private static void SessionEnded()
        {
            // _registered is kept, but a later ZRoutedRpc instance is registered afresh by
            // EnsureRegistered.
            PortalDirectory.ResetStartupCleanup();
            PortalPeerSync.Reset();
        }

        // A client asks for the area of a travel destination first, then of the portal that the startup check is on.
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.GetReferencePosition))]
        [HarmonyPostfix]
        private static void ReferencePosition(ref Vector3 __result)
        {
            // Because of the short-circuit, a travel destination wins and the startup interest is
            // consulted only when there is none.
            if (PortalConnection.TryGetInterest(out Vector3 position) || PortalDirectory.TryGetStartupInterest(out position))
                __result = position;
        }

        [HarmonyPatch(typeof(ZNet), "SendPeriodicData")]
        [HarmonyPostfix]
        private static void PeriodicDataSent()
        {
            // Follows the same priority, so only the source whose position was actually reported
            // is marked as sent.
            if (PortalConnection.TryGetInterest(out _)) PortalConnection.MarkInterestSent();
            else if (PortalDirectory.TryGetStartupInterest(out _)) PortalDirectory.MarkStartupInterestSent();
        }
    }
    #endregion

    #region Camera
    [HarmonyPatch]
    internal static class PortalCameraScrollPatch
    {
        /// <summary>
        /// True only inside UpdateCamera, and only while the portal dialog is open.
        /// </summary>
        private static bool _readingCameraScroll;

        [HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
        [HarmonyPrefix]
        private static void BeforeCamera()
        {
            _readingCameraScroll = PortalDialog.IsOpen;
        }

        [HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
        [HarmonyPostfix]
        private static void AfterCamera()
        {
            _readingCameraScroll = false;
        }

        [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetMouseScrollWheel))]
        [HarmonyPrefix]
        private static bool CameraWheel(ref float __result)
        {
            // Calls made outside UpdateCamera, or while the dialog is closed, still get the real
            // wheel value.
            if (!_readingCameraScroll) return true;
            __result = 0f;
            return false;
        }
    }
    #endregion
}
