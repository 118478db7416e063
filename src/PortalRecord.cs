/*
 * One catalog entry: a portal's guid, last known name, position and biome.
 */
using System;
using UnityEngine;

namespace Minofen.PortalSelector
{
	internal sealed class PortalRecord
	{
		internal Guid Guid;
		internal string LastKnownName;
		internal Vector3 Position;
		internal Heightmap.Biome Biome;
	}
}
