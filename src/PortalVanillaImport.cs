/*
 * Carries a newly seen portal's shared game data into this mod's model. Names are imported through
 * PlayerPortalNames. When the portal has a vanilla connection but no destination guid yet, a route
 * to the connected partner may also be set. It returns false if the name import fails, or if
 * claiming the portal or setting its destination fails.
 */
using System;

namespace Minofen.PortalSelector
{
	internal static class PortalVanillaImport
	{
		internal static bool TryImport(ZDO portal, PortalRecord source)
		{
			if (portal == null || source == null) return false;
			ZDOID targetId = portal.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
			PortalRecord target = null;
			ZDO partner = null;
			// The partner is looked up only when no destination is set; if it cannot be turned
			// into a record, it is requested.
			if (targetId != ZDOID.None && PortalFields.Read(portal).DestinationGuid == Guid.Empty)
			{
				partner = PortalConnection.GetTarget(targetId);
				if (partner != null) PortalFields.EnsureIdentity(targetId);
				target = PortalDirectory.CreateRecord(partner);
				if (target == null) PortalConnection.Request(targetId);
			}
			if (!PlayerPortalNames.ImportFromShared(portal, source, target))
				return false;

			bool routeImported = false;
			// A route is imported only when the partner has a record with a different guid and
			// both ends are named.
			if (target != null && source.Guid != target.Guid && Named(portal) && Named(partner))
			{
				if (!PortalFields.Claim(portal.m_uid) || !PortalFields.SetDestination(portal.m_uid, target.Guid, target.Position))
					return false;
				routeImported = true;
			}
			Plugin.DebugLog("Vanilla import: zdo=" + portal.m_uid + " partner=" +
				(partner == null ? "none" : partner.m_uid.ToString()) + " routeImported=" + routeImported + ".");
			return true;
		}

		/// <summary>
		/// A portal counts as named by the mod's name field or by the vanilla tag.
		/// </summary>
		private static bool Named(ZDO portal)
		{
			return portal != null && (!string.IsNullOrWhiteSpace(PortalFields.Read(portal).Name) ||
				!string.IsNullOrWhiteSpace(portal.GetString(ZDOVars.s_tag, "")));
		}
	}
}
