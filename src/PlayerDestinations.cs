using System;
using System.Collections.Generic;
using UnityEngine;

namespace Minofen.PortalSelector
{
	/// <summary>
	/// Routes live on the origin portal's fields. Forgotten holds destinations removed this session, so routes to
	/// them read as none until the session ends.
	/// </summary>
	internal static class PlayerDestinations
	{
		private static readonly HashSet<Guid> Forgotten = new HashSet<Guid>();

		internal static Guid Get(ZDOID origin)
		{
			PortalZdoData data = PortalFields.Read(origin);
			return data == null || Forgotten.Contains(data.DestinationGuid) ? Guid.Empty : data.DestinationGuid;
		}

		internal static bool Set(ZDOID origin, Guid destination)
		{
			PortalRecord record = PortalDirectory.Find(destination);
			if (record == null || !PortalFields.Claim(origin) || !PortalFields.SetDestination(origin, destination, record.Position))
				return false;
			Plugin.DebugLog("Destinations: zdo=" + origin + " routes to guid=" + destination + ".");
			return true;
		}

		internal static void ForgetPortal(Guid guid)
		{
			Forgotten.Add(guid);
		}

		internal static void ClearUnresponsive(ZDOID origin, Guid destination)
		{
			if (PortalFields.Read(origin)?.DestinationGuid == destination && PortalFields.Claim(origin))
				PortalFields.SetDestination(origin, Guid.Empty, Vector3.zero);
		}

		internal static void Reset()
		{
			Forgotten.Clear();
		}
	}
}
