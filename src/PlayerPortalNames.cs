using System;

namespace Minofen.PortalSelector
{
	internal static class PlayerPortalNames
	{
		internal static string Get(Guid guid)
		{
			return PortalDirectory.Find(guid)?.LastKnownName ?? "";
		}

		internal static bool IsNamed(ZDOID id)
		{
			return !string.IsNullOrWhiteSpace(PortalDirectory.Find(id)?.LastKnownName);
		}

		/// <summary>
		/// The vanilla tag becomes the name of the portal, and with a target of its linked partner, where that
		/// portal has no name of its own.
		/// </summary>
		internal static bool ImportFromShared(ZDO portal, PortalRecord source, PortalRecord target)
		{
			if (!ImportTag(portal, source)) return false;
			if (target == null) return true;
			ZDO partner = PortalConnection.GetTarget(portal.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal));
			return partner == null || ImportTag(partner, target);
		}

		private static bool ImportTag(ZDO portal, PortalRecord record)
		{
			string tag = portal.GetString(ZDOVars.s_tag, "");
			if (string.IsNullOrWhiteSpace(tag) || !string.IsNullOrWhiteSpace(PortalFields.Read(portal).Name)) return true;
			if (!PortalFields.SetName(portal.m_uid, tag)) return false;
			record.LastKnownName = tag;
			Plugin.DebugLog("Vanilla import: named zdo=" + portal.m_uid + " from its tag.");
			return true;
		}
	}
}
