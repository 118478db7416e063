using System;
using System.Linq;
using UnityEngine;

namespace Minofen.PortalSelector
{
	/// <summary>
	/// Loaded portal objects, and travel along a route. A client whose destination is not loaded waits, with its
	/// reference position at the route's end, until the portal appears or two periodic sends and 5 seconds have
	/// passed, counted as the startup check counts them.
	/// </summary>
	internal static class PortalConnection
	{
		private const float ExitDistance = 2f;
		private const float Timeout = 5f;
		private static bool _waiting;
		private static ZDOID _origin;
		private static Guid _destination;
		private static Vector3 _position;
		private static int _syncs;
		private static float _firstSync;

		internal static ZDO GetTarget(ZDOID id)
		{
			return id == ZDOID.None ? null : ZDOMan.instance?.GetZDO(id);
		}

		internal static void Request(ZDOID id)
		{
			ZDOMan.instance?.RequestZDO(id);
		}

		internal static ZDO FindLoaded(Guid guid)
		{
			return ZDOMan.instance?.GetPortalList().FirstOrDefault(portal => PortalFields.Read(portal).Guid == guid);
		}

		internal static void Travel(Player player, ZDOID origin, Guid destination)
		{
			ZDO target = FindLoaded(destination);
			if (target != null)
			{
				Arrive(player, target);
				return;
			}
			// A server has every portal loaded, so one it lacks is gone.
			if (ZNet.instance.IsServer())
			{
				PortalDirectory.OnUnresponsive(destination, origin);
				return;
			}
			_waiting = true;
			_origin = origin;
			_destination = destination;
			_position = PortalFields.Read(origin).DestinationPosition;
			_syncs = 0;
			_firstSync = -1f;
			Plugin.DebugLog("Travel: waiting for guid=" + destination + " near=" + _position + ".");
		}

		internal static void Update()
		{
			if (!_waiting || Player.m_localPlayer == null) return;
			ZDO target = FindLoaded(_destination);
			if (target != null)
			{
				_waiting = false;
				Arrive(Player.m_localPlayer, target);
			}
			else if (_firstSync >= 0f && _syncs >= 2 && Time.unscaledTime - _firstSync >= Timeout)
			{
				_waiting = false;
				PortalDirectory.OnUnresponsive(_destination, _origin);
			}
		}

		internal static bool TryGetInterest(out Vector3 position)
		{
			position = _position;
			return _waiting;
		}

		internal static void MarkInterestSent()
		{
			if (_firstSync < 0f) _firstSync = Time.unscaledTime;
			_syncs++;
		}

		internal static void StopWaiting(Guid guid)
		{
			if (_destination == guid) _waiting = false;
		}

		internal static void Reset()
		{
			_waiting = false;
		}

		/// <summary>
		/// Out in front of the destination portal, as the game's own teleport places a player.
		/// </summary>
		private static void Arrive(Player player, ZDO target)
		{
			Quaternion rotation = target.GetRotation();
			player.TeleportTo(target.GetPosition() + rotation * Vector3.forward * ExitDistance, rotation, true);
			Plugin.DebugLog("Travel: arrived at zdo=" + target.m_uid + ".");
		}
	}
}
