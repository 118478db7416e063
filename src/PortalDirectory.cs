/*
 * Keeps the local player's catalog of portals for the current world, keyed by a guid stored on
 * each portal's ZDO. Update resets state when the player or world changes, rescans the ZDO portal
 * list every 5 seconds while following portal connections to their partners, refreshes biomes, and
 * saves when anything changed. Removals from destroyed ZDOs or from peers go into RemovedIds, so
 * later scans in the same session do not add those portals back. A startup cleanup, requested on
 * first spawn, checks saved portals one at a time and drops known ones that area syncs never turn
 * up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Minofen.PortalSelector
{
	internal static class PortalDirectory
	{
		/// <summary>
		/// The world UID is appended to this prefix, so each world has its own catalog entry in the
		/// player's custom data.
		/// </summary>
		private const string CatalogPrefix = "Minofen.PortalSelector.CatalogGuidV1.";
		private static readonly Dictionary<Guid, PortalRecord> Records = new Dictionary<Guid, PortalRecord>();
		/// <summary>
		/// Maps ZDO ids to the guids seen for them this session; it is the fallback when a ZDO can
		/// no longer supply its guid.
		/// </summary>
		private static readonly Dictionary<ZDOID, Guid> SeenIds = new Dictionary<ZDOID, Guid>();
		/// <summary>
		/// Guids removed this session; they are cleared only when LoadSession switches sessions.
		/// </summary>
		private static readonly HashSet<Guid> RemovedIds = new HashSet<Guid>();
		private static readonly Queue<StartupEntry> StartupQueue = new Queue<StartupEntry>();
		/// <summary>
		/// Holds every guid queued in the current cleanup run, so no guid is checked twice; peer
		/// candidates are capped at MaxStartupCandidates.
		/// </summary>
		private static readonly HashSet<Guid> StartupScheduled = new HashSet<Guid>();
		private static Player _player;
		private static string _catalogKey;
		private static float _nextScan;
		/// <summary>
		/// Seconds since the first area sync before an unanswered check may expire; at least two
		/// syncs are also required.
		/// </summary>
		private const float StartupTimeout = 5f;
		private const float StartupSpacing = 0.25f;
		private const int MaxStartupCandidates = 2048;
		/// <summary>
		/// The ZNet instance the startup state belongs to; a different instance resets the cleanup.
		/// </summary>
		private static ZNet _startupSession;
		private static StartupEntry _startupCurrent;
		private static bool _startupRequested;
		private static bool _startupStarted;
		private static bool _startupCompleted;
		private static float _nextStartupCheck;
		private static int _startupChecked;
		private static int _startupRemoved;

		/// <summary>
		/// One pending startup check. Known means the guid was already cataloged when it was
		/// queued, and only such entries are removed when they expire. A FirstSync of -1 means no
		/// area sync has been sent yet.
		/// </summary>
		private sealed class StartupEntry
		{
			internal readonly Guid Guid;
			internal readonly Vector3 Position;
			internal readonly bool Known;
			internal int Syncs;
			internal float FirstSync = -1f;

			internal StartupEntry(Guid guid, Vector3 position, bool known)
			{
				Guid = guid;
				Position = position;
				Known = known;
			}
		}

		internal static void Update()
		{
			if (Player.m_localPlayer == null || ZNet.instance == null || ZDOMan.instance == null)
				return;
			LoadSession();
			if (Time.unscaledTime >= _nextScan)
				Scan();
			UpdateStartupCleanup();
		}

		internal static void ScanNow()
		{
			// Zeroing the timer makes the Update call below scan immediately.
			_nextScan = 0f;
			Update();
		}

		private static void Scan()
		{
			_nextScan = Time.unscaledTime + 5f;
			bool changed = false;
			// The list is copied because ScanObjects appends connected partners to it while
			// iterating.
			List<ZDO> portals = new List<ZDO>(ZDOMan.instance.GetPortalList());
			changed |= ScanObjects(portals);
			changed |= RefreshBiomes();
			if (changed) PlayerPortalCatalog.Save(_player, _catalogKey, Records);
		}

		private static bool ScanObjects(List<ZDO> portals)
		{
			bool changed = false;
			HashSet<ZDOID> scanned = new HashSet<ZDOID>();

			for (int i = 0; i < portals.Count; i++)
			{
				ZDO portal = portals[i];
				// The scanned set stops connection loops: for A connected to B and B to A, the
				// scan visits A, then B, then skips A.
				if (!scanned.Add(portal.m_uid)) continue;
				changed |= ScanPortal(portal);
				ZDOID target = portal.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
				if (target == ZDOID.None) continue;
				ZDO partner = PortalConnection.GetTarget(target);
				if (partner != null) portals.Add(partner);
			}

			return changed;
		}

		private static bool ScanPortal(ZDO portal)
		{
			PortalFields.EnsureIdentity(portal.m_uid);
			PortalRecord record = CreateRecord(portal);
			if (record == null) return false;
			// Import and announcement happen only on the first sighting of a guid that is neither
			// cataloged nor removed.
			bool isNew = !Records.ContainsKey(record.Guid) && !RemovedIds.Contains(record.Guid);
			if (isNew) PortalVanillaImport.TryImport(portal, record);
			bool changed = UpdateRecord(portal);
			// The announcement is sent only if UpdateRecord actually stored the record.
			if (isNew && Records.TryGetValue(record.Guid, out PortalRecord discovered))
				PortalPeerSync.AnnouncePortal(portal.m_uid, discovered);
			return changed;
		}

		private static bool RefreshBiomes()
		{
			if (WorldGenerator.instance == null) return false;
			bool changed = false;
			foreach (PortalRecord record in Records.Values)
			{
				Heightmap.Biome biome = ResolveBiome(record.Position);
				if (record.Biome == biome) continue;
				record.Biome = biome;
				changed = true;
			}
			return changed;
		}

		/// <summary>
		/// Returns the squared horizontal (x,z) distance to the nearest catalog portal other than
		/// the record and its partner, or +Infinity if there is none; for example, dx 3 and dz 4
		/// give 25.
		/// </summary>
		internal static float NearestOtherPortalDistanceSquared(PortalRecord record, PortalRecord partner)
		{
			float nearest = float.PositiveInfinity;
			foreach (PortalRecord other in Records.Values)
			{
				if (other.Guid == record.Guid || partner != null && other.Guid == partner.Guid)
					continue;
				float dx = record.Position.x - other.Position.x;
				float dz = record.Position.z - other.Position.z;
				nearest = Math.Min(nearest, dx * dx + dz * dz);
			}
			return nearest;
		}

		internal static PortalRecord Find(Guid guid)
		{
			LoadSession();
			Records.TryGetValue(guid, out PortalRecord record);
			return record;
		}

		internal static PortalRecord Find(ZDOID id)
		{
			LoadSession();
			PortalZdoData data = PortalFields.Read(id);
			if (data != null && data.Guid != Guid.Empty)
				return Find(data.Guid);
			// When the ZDO has no readable guid, the id-to-guid map from earlier sightings is used
			// instead.
			return SeenIds.TryGetValue(id, out Guid guid) ? Find(guid) : null;
		}

		/// <summary>
		/// Same steps as ScanPortal, but saves at once. It returns false only when no session,
		/// portal or record is available; a tombstoned or unchanged portal still returns true.
		/// </summary>
		internal static bool Remember(ZDO portal)
		{
			LoadSession();
			if (_player == null || portal == null) return false;
			PortalFields.EnsureIdentity(portal.m_uid);
			PortalRecord record = CreateRecord(portal);
			if (record == null) return false;
			bool isNew = !Records.ContainsKey(record.Guid) && !RemovedIds.Contains(record.Guid);
			if (isNew) PortalVanillaImport.TryImport(portal, record);
			if (UpdateRecord(portal)) PlayerPortalCatalog.Save(_player, _catalogKey, Records);
			if (isNew && Records.TryGetValue(record.Guid, out PortalRecord discovered))
				PortalPeerSync.AnnouncePortal(portal.m_uid, discovered);
			return true;
		}

		internal static List<PortalRecord> KnownRecords()
		{
			LoadSession();
			return new List<PortalRecord>(Records.Values);
		}

		internal static void CacheName(ZDOID id, string name)
		{
			LoadSession();
			// Blank names are ignored, so they never erase a stored name.
			if (_player == null || string.IsNullOrWhiteSpace(name)) return;
			PortalRecord record = Find(id);
			if (record == null || record.LastKnownName == name) return;
			record.LastKnownName = name;
			PlayerPortalCatalog.Save(_player, _catalogKey, Records);
			// Only the ZDO's owner announces the new name to peers.
			if (PortalConnection.GetTarget(id)?.IsOwner() == true) PortalPeerSync.AnnouncePortal(id, record);
		}

		/// <summary>
		/// The session is identified by the player instance and the world UID. When either changes,
		/// all caches, destinations and connection state are reset and the catalog is reloaded.
		/// </summary>
		private static void LoadSession()
		{
			Player player = Player.m_localPlayer;
			if (ZNet.instance == null || player == null) return;
			string key = CatalogPrefix + ZNet.instance.GetWorldUID();
			if (_player == player && _catalogKey == key) return;
			_player = player;
			_catalogKey = key;
			_nextScan = 0f;
			Records.Clear();
			SeenIds.Clear();
			RemovedIds.Clear();
			PlayerDestinations.Reset();
			PortalConnection.Reset();
			PlayerPortalCatalog.Load(player, key, Records);
			Plugin.DebugLog("Catalog: world session ready, records=" + Records.Count + ".");
		}

		private static bool UpdateRecord(ZDO portal)
		{
			PortalRecord record = CreateRecord(portal);
			if (record == null) return false;
			// A removed guid is neither re-stored nor re-mapped to a ZDO id.
			if (RemovedIds.Contains(record.Guid)) return false;
			SeenIds[portal.m_uid] = record.Guid;
			return StoreRecord(record);
		}

		internal static PortalRecord CreateRecord(ZDO portal)
		{
			if (portal == null) return null;
			if (WorldGenerator.instance == null) return null;
			PortalZdoData data = PortalFields.Read(portal);
			if (data.Guid == Guid.Empty) return null;
			Vector3 position = data.Position;
			return new PortalRecord
			{
				Guid = data.Guid,
				LastKnownName = data.Name,
				Position = position,
				Biome = ResolveBiome(position)
			};
		}

		/// <summary>
		/// A blank incoming name keeps the previous name. The method returns true when the guid is
		/// new or when its name, position or biome differs.
		/// </summary>
		private static bool StoreRecord(PortalRecord record)
		{
			bool existed = Records.TryGetValue(record.Guid, out PortalRecord previous);
			if (existed && string.IsNullOrWhiteSpace(record.LastKnownName))
				record.LastKnownName = previous.LastKnownName;
			bool changed = !existed || previous.LastKnownName != record.LastKnownName ||
				previous.Position != record.Position || previous.Biome != record.Biome;
			Records[record.Guid] = record;
			if (!existed) Plugin.DebugLog("Catalog: discovered guid=" + record.Guid + ".");
			return changed;
		}

		/// <summary>
		/// Uses the biome of the loaded heightmap and falls back to the world generator when that
		/// gives None; callers ensure WorldGenerator.instance exists.
		/// </summary>
		private static Heightmap.Biome ResolveBiome(Vector3 position)
		{
			Heightmap.Biome biome = Heightmap.FindBiome(position);
			if (biome != Heightmap.Biome.None)
				return biome;
			return WorldGenerator.instance.GetBiomeSector(position, false).Biome;
		}

		internal static void OnDestroyedZDO(ZDOMan manager, ZDOID id)
		{
			if (Player.m_localPlayer == null || ZNet.instance == null || manager != ZDOMan.instance)
				return;
			LoadSession();
			// The guid is resolved from the catalog first, then from the ZDO's fields, then from
			// the id map.
			Guid guid = Find(id)?.Guid ?? PortalFields.Read(id)?.Guid ?? Guid.Empty;
			if (guid == Guid.Empty && SeenIds.TryGetValue(id, out Guid seen)) guid = seen;
			SeenIds.Remove(id);
			// A removal is announced only when this call newly removed the guid; a guid that was
			// already removed returns false and is not announced again.
			if (guid == Guid.Empty || !RemovePortal(guid)) return;
			PortalPeerSync.AnnounceRemoval(guid);
			Plugin.DebugLog("Catalog: destroyed portal removed zdo=" + id + ".");
		}

		internal static void OnPeerRemoval(Guid guid)
		{
			LoadSession();
			if (_player != null && RemovePortal(guid))
				Plugin.DebugLog("Catalog: peer removed guid=" + guid + ".");
		}

		private static bool RemovePortal(Guid guid)
		{
			// RemovedIds.Add doubles as the duplicate check, so a second removal of the same guid
			// does nothing.
			if (guid == Guid.Empty || !RemovedIds.Add(guid)) return false;
			PlayerDestinations.ForgetPortal(guid);
			List<ZDOID> seen = new List<ZDOID>();
			foreach (KeyValuePair<ZDOID, Guid> pair in SeenIds) if (pair.Value == guid) seen.Add(pair.Key);
			foreach (ZDOID id in seen) SeenIds.Remove(id);
			if (Records.Remove(guid)) PlayerPortalCatalog.Save(_player, _catalogKey, Records);
			PortalDialog.OnPortalRemoved(guid);
			return true;
		}

		/// <summary>
		/// Tombstoned guids are ignored; saving and the dialog update happen only when StoreRecord
		/// reports a change.
		/// </summary>
		internal static void OnPeerPortal(ZDOID id, Guid guid, string name, Vector3 position)
		{
			LoadSession();
			if (_player == null || WorldGenerator.instance == null || RemovedIds.Contains(guid)) return;
			if (id != ZDOID.None) SeenIds[id] = guid;
			if (!StoreRecord(new PortalRecord { Guid = guid, LastKnownName = name, Position = position, Biome = ResolveBiome(position) })) return;
			PlayerPortalCatalog.Save(_player, _catalogKey, Records);
			PortalDialog.OnPortalUpdated(Records[guid]);
			Plugin.DebugLog("Catalog: peer portal guid=" + guid + ".");
		}

		/// <summary>
		/// Scans first so the origin is current. The origin must be cataloged and named, and the
		/// dialog lists only named records.
		/// </summary>
		internal static void Request(ZDOID origin)
		{
			ScanNow();
			if (Find(origin) == null || !PlayerPortalNames.IsNamed(origin))
			{
				Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "Name this portal before choosing a destination.");
				return;
			}
			PortalDialog.Open(origin, Records.Values.Where(record => !string.IsNullOrWhiteSpace(record.LastKnownName)).ToList());
		}

		/// <summary>
		/// A new ZNet instance resets the cleanup. A request is made only once per session, and the
		/// actual start waits in Update until WorldGenerator exists.
		/// </summary>
		internal static void BeginStartupCleanup()
		{
			if (_startupSession != ZNet.instance)
			{
				ResetStartupCleanup();
				_startupSession = ZNet.instance;
			}
			if (!_startupStarted && !_startupCompleted)
			{
				_startupRequested = true;
				Plugin.DebugLog("Startup: first spawn requested catalog check.");
			}
		}

		internal static void ResetStartupCleanup()
		{
			StartupQueue.Clear();
			StartupScheduled.Clear();
			_startupSession = null;
			_startupCurrent = null;
			_startupRequested = false;
			_startupStarted = false;
			_startupCompleted = false;
			_startupChecked = 0;
			_startupRemoved = 0;
		}

		/// <summary>
		/// Steps from requested to started to completed, with at most one check in progress; it
		/// finishes once there is no current check and the queue is empty.
		/// </summary>
		private static void UpdateStartupCleanup()
		{
			if (!_startupRequested && !_startupStarted) return;
			if (_startupSession != ZNet.instance || _player != Player.m_localPlayer)
			{
				ResetStartupCleanup();
				return;
			}
			if (_startupRequested && WorldGenerator.instance != null)
				StartStartupCleanup();
			if (!_startupStarted) return;
			if (_startupCurrent != null) CheckStartupCurrent();
			else if (Time.unscaledTime >= _nextStartupCheck) DispatchStartupCheck();
			if (_startupCurrent == null && StartupQueue.Count == 0) FinishStartupCleanup();
		}

		/// <summary>
		/// Queues every saved record as known, then asks peers for a snapshot; their portals can
		/// arrive through QueueStartupCandidate.
		/// </summary>
		private static void StartStartupCleanup()
		{
			_startupRequested = false;
			_startupStarted = true;
			_nextStartupCheck = Time.unscaledTime;
			foreach (PortalRecord record in Records.Values)
				ScheduleStartupCheck(record.Guid, record.Position, true);
			Plugin.DebugLog("Startup: checking " + StartupQueue.Count + " saved portals.");
			PortalPeerSync.RequestSnapshot();
		}

		/// <summary>
		/// A loaded portal is confirmed at once. On the server, TryGetStartupInterest requests no
		/// area sync, so an unloaded portal expires immediately; otherwise the entry stays current
		/// for CheckStartupCurrent.
		/// </summary>
		private static void DispatchStartupCheck()
		{
			if (StartupQueue.Count == 0) return;
			_startupCurrent = StartupQueue.Dequeue();
			Plugin.DebugLog("Startup: checking guid=" + _startupCurrent.Guid +
				" known=" + _startupCurrent.Known + " near=" + _startupCurrent.Position + ".");
			if (_startupCurrent.Known && !Records.ContainsKey(_startupCurrent.Guid))
			{
				Plugin.DebugLog("Startup: skipped removed guid=" + _startupCurrent.Guid + ".");
				ReleaseStartupCheck();
				return;
			}
			ZDO live = PortalConnection.FindLoaded(_startupCurrent.Guid);
			if (live != null)
			{
				ConfirmStartupPortal(live);
				ReleaseStartupCheck();
			}
			else if (ZNet.instance.IsServer())
			{
				Plugin.DebugLog("Startup: host has no matching portal guid=" + _startupCurrent.Guid + ".");
				ExpireStartupCheck();
				ReleaseStartupCheck();
			}
		}

		private static void CheckStartupCurrent()
		{
			if (_startupCurrent.Known && !Records.ContainsKey(_startupCurrent.Guid))
			{
				ReleaseStartupCheck();
				return;
			}
			ZDO live = PortalConnection.FindLoaded(_startupCurrent.Guid);
			if (live != null)
			{
				ConfirmStartupPortal(live);
				ReleaseStartupCheck();
				return;
			}
			// While a travel interest exists, the sync counters are reset so the timeout cannot
			// run during travel.
			if (PortalConnection.TryGetInterest(out _))
			{
				if (_startupCurrent.FirstSync >= 0f)
					Plugin.DebugLog("Startup: travel paused check guid=" + _startupCurrent.Guid + ".");
				_startupCurrent.FirstSync = -1f;
				_startupCurrent.Syncs = 0;
				return;
			}
			// For example, with a first sync at t=10 and a second at t=11, the check expires at
			// t=15 or later.
			if (_startupCurrent.FirstSync >= 0f && _startupCurrent.Syncs >= 2 &&
				Time.unscaledTime - _startupCurrent.FirstSync >= StartupTimeout)
			{
				ExpireStartupCheck();
				ReleaseStartupCheck();
			}
		}

		/// <summary>
		/// Gives the position to request an area sync for, preferring the catalog position over the
		/// queued one; it returns false on the server.
		/// </summary>
		internal static bool TryGetStartupInterest(out Vector3 position)
		{
			position = Vector3.zero;
			if (_startupCurrent == null || _startupSession != ZNet.instance ||
				Player.m_localPlayer == null || ZNet.instance == null || ZNet.instance.IsServer())
				return false;
			position = Records.TryGetValue(_startupCurrent.Guid, out PortalRecord record)
				? record.Position
				: _startupCurrent.Position;
			return true;
		}

		internal static void MarkStartupInterestSent()
		{
			if (_startupCurrent == null) return;
			// The start time is set only on the first sync, while every sync is counted.
			if (_startupCurrent.FirstSync < 0f)
			{
				_startupCurrent.FirstSync = Time.unscaledTime;
				Plugin.DebugLog("Startup: requesting guid=" + _startupCurrent.Guid +
					" near=" + _startupCurrent.Position + ".");
			}
			_startupCurrent.Syncs++;
			Plugin.DebugLog("Startup: area sync guid=" + _startupCurrent.Guid +
				" count=" + _startupCurrent.Syncs + ".");
		}

		private static void ConfirmStartupPortal(ZDO portal)
		{
			PortalZdoData live = PortalFields.Read(portal);
			string previousName = Records.TryGetValue(live.Guid, out PortalRecord previous)
				? previous.LastKnownName : null;
			// Remember announces new portals itself; below, a name change is announced only for
			// portals that were known before.
			if (!Remember(portal)) return;
			PortalRecord record = Find(live.Guid);
			Plugin.DebugLog("Startup: live portal guid=" + live.Guid + " zdo=" + portal.m_uid +
				" name='" + record?.LastKnownName + "' position=" + record?.Position + ".");
			if (record != null && previousName != record.LastKnownName)
			{
				PortalDialog.OnPortalUpdated(record);
				Plugin.DebugLog("Startup: refreshed name guid=" + live.Guid + ".");
				if (previous != null) PortalPeerSync.AnnouncePortal(portal.m_uid, record);
			}
			// The portal's route destination is queued as a further check, marked known if it is
			// cataloged.
			Guid route = PlayerDestinations.Get(portal.m_uid);
			if (route != Guid.Empty && route != live.Guid)
				ScheduleStartupCheck(route, live.DestinationPosition, Records.ContainsKey(route));
			Plugin.DebugLog("Startup: confirmed guid=" + live.Guid + " route=" + route + ".");
		}

		private static void ScheduleStartupCheck(Guid guid, Vector3 position, bool known)
		{
			if (guid == Guid.Empty || !StartupScheduled.Add(guid)) return;
			StartupQueue.Enqueue(new StartupEntry(guid, position, known));
			Plugin.DebugLog("Startup: queued guid=" + guid + " known=" + known +
				" near=" + position + " pending=" + StartupQueue.Count + ".");
		}

		internal static void QueueStartupCandidate(Guid guid, Vector3 position)
		{
			// Peer candidates are ignored until the cleanup has started in this session.
			if (_startupSession != ZNet.instance || _player == null ||
				(!_startupStarted && !_startupCompleted))
			{
				Plugin.DebugLog("Startup: ignored peer guid=" + guid + " because catalog check is not ready.");
				return;
			}
			if (Records.ContainsKey(guid) || RemovedIds.Contains(guid) || StartupScheduled.Contains(guid) ||
				StartupScheduled.Count >= MaxStartupCandidates)
			{
				Plugin.DebugLog("Startup: ignored peer guid=" + guid +
					" known=" + Records.ContainsKey(guid) + " removed=" + RemovedIds.Contains(guid) +
					" queued=" + StartupScheduled.Contains(guid) + " limit=" +
					(StartupScheduled.Count >= MaxStartupCandidates) + ".");
				return;
			}
			ScheduleStartupCheck(guid, position, false);
			// If the cleanup had already completed, a new candidate restarts it.
			if (_startupCompleted && StartupQueue.Count > 0)
			{
				Plugin.DebugLog("Startup: resumed check for peer portals.");
				_startupCompleted = false;
				_startupStarted = true;
				_nextStartupCheck = Time.unscaledTime;
			}
		}

		private static void ExpireStartupCheck()
		{
			Guid guid = _startupCurrent.Guid;
			// Only known entries are removed, and they are not tombstoned, so a later scan can add
			// them back.
			bool removed = _startupCurrent.Known && Records.Remove(guid);
			if (removed)
			{
				PlayerPortalCatalog.Save(_player, _catalogKey, Records);
				PortalDialog.OnPortalRemoved(guid);
				_startupRemoved++;
			}
			Plugin.DebugLog("Startup: unanswered guid=" + guid + " known=" + _startupCurrent.Known +
				" syncs=" + _startupCurrent.Syncs + " removed=" + removed + ".");
		}

		private static void ReleaseStartupCheck()
		{
			_startupCurrent = null;
			_startupChecked++;
			_nextStartupCheck = Time.unscaledTime + StartupSpacing;
		}

		private static void FinishStartupCleanup()
		{
			_startupStarted = false;
			_startupCompleted = true;
			Plugin.DebugLog("Startup: complete checked=" + _startupChecked +
				" removed=" + _startupRemoved + ".");
		}

		internal static void OnUnresponsive(Guid destination, ZDOID origin)
		{
			LoadSession();
			PortalZdoData data = PortalFields.Read(origin);
			// Acts only while the origin still routes to this destination.
			if (_player == null || destination == Guid.Empty || data == null ||
				data.DestinationGuid != destination) return;
			PlayerDestinations.ClearUnresponsive(origin, destination);
			// This removal is not added to RemovedIds, so a later sighting can add the portal
			// back.
			bool removed = Records.Remove(destination);
			if (removed)
			{
				PlayerPortalCatalog.Save(_player, _catalogKey, Records);
				PortalDialog.OnPortalRemoved(destination);
			}
			PortalConnection.StopWaiting(destination);
			_player.Message(MessageHud.MessageType.Center, removed ? "Destination portal did not respond and was removed from your list." : "Destination portal did not respond.");
			Plugin.DebugLog("Catalog: unresponsive guid=" + destination + " removed=" + removed + ".");
		}
	}
}
