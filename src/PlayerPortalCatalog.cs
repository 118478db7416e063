/*
 * Persists a per-player portal catalog as a Base64 string in the player's custom data, under a key
 * the caller supplies. Save writes a format number, a record count, and then each record's guid,
 * name, position and biome into a ZPackage. Load reads those values back in the same order and
 * merges the records into the dictionary it is given.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Minofen.PortalSelector
{
	internal static class PlayerPortalCatalog
	{
		/// <summary>
		/// Written first by Save; Load ignores any saved data whose first int differs from this
		/// value.
		/// </summary>
		private const int Format = 1;

		internal static void Load(Player player, string key, Dictionary<Guid, PortalRecord> records)
		{
			if (!player.m_customData.TryGetValue(key, out string value) || string.IsNullOrEmpty(value))
			{
				Plugin.DebugLog("Catalog: no saved data for this world.");
				return;
			}
			try
			{
				ZPackage package = new ZPackage(Convert.FromBase64String(value));
				// The format check happens before any records are read, so an unknown layout
				// leaves the dictionary untouched.
				if (package.ReadInt() != Format)
				{
					Plugin.WarningLog("Catalog: unsupported format; ignoring saved data.");
					return;
				}
				// The count is clamped to 0..10000, so a bad count cannot drive the loop: a stored
				// -5 reads nothing, and 50000 stops after 10000 records.
				int size = Mathf.Clamp(package.ReadInt(), 0, 10000);
				for (int i = 0; i < size; i++)
				{
					PortalRecord record = ReadRecord(package);
					// Records with an empty guid are dropped, and a repeated guid overwrites the
					// earlier one.
					if (record.Guid != Guid.Empty)
						records[record.Guid] = record;
				}
				Plugin.DebugLog("Catalog: loaded " + records.Count + " portals.");
			}
			catch (Exception exception)
			{
				// On any read failure the whole dictionary is cleared, including entries it held
				// before Load was called.
				records.Clear();
				Plugin.WarningLog("Catalog: load failed (" + exception.GetType().Name + ").");
			}
		}

		internal static void Save(Player player, string key, Dictionary<Guid, PortalRecord> records)
		{
			try
			{
				ZPackage package = new ZPackage();
				package.Write(Format);
				package.Write(records.Count);
				foreach (PortalRecord record in records.Values)
					WriteRecord(package, record);
				player.m_customData[key] = Convert.ToBase64String(package.GetArray());
			}
			catch (Exception exception)
			{
				Plugin.WarningLog("Catalog: save failed (" + exception.GetType().Name + ").");
			}
		}

		/// <summary>
		/// The field order must match WriteRecord exactly; Guid.Parse throws on malformed text, and
		/// Load's catch handles that.
		/// </summary>
		private static PortalRecord ReadRecord(ZPackage package)
		{
			return new PortalRecord
			{
				Guid = Guid.Parse(package.ReadString()),
				LastKnownName = package.ReadString(),
				Position = package.ReadVector3(),
				Biome = (Heightmap.Biome)package.ReadInt()
			};
		}

		private static void WriteRecord(ZPackage package, PortalRecord record)
		{
			package.Write(record.Guid.ToString("D"));
			package.Write(record.LastKnownName ?? "");
			package.Write(record.Position);
			package.Write((int)record.Biome);
		}
	}
}
