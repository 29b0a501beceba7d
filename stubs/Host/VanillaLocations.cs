// The host's part of the game's start: the game's locations the mod reads beyond the start, as the zone system's
// location list holds them (a name and a prefab reference): the Meadows runestone, a stone (a blank box mesh, no art)
// carrying the RuneStone its words are read from.
using UnityEngine;

namespace Host
{
    public static class VanillaLocations
    {
        /// <summary>Adds the locations to the loaded world's zone system.</summary>
        public static void AddTo(ZoneSystem zones)
        {
            if (zones == null) return;
            var place = new GameObject("Runestone_Meadows");
            place.SetActive(false);
            Object.DontDestroyOnLoad(place);
            var stone = new GameObject("runestone");
            stone.transform.SetParent(place.transform, false);
            stone.AddComponent<RuneStone>().m_name = "$piece_lore_meadows";
            var size = new Vector3(1f, 3f, 0.5f);
            var corners = new Vector3[8];
            for (var k = 0; k < 8; k++)
                corners[k] = new Vector3(((k & 1) - 0.5f) * size.x, ((k >> 1) & 1) * size.y - 0.4f, (((k >> 2) & 1) - 0.5f) * size.z);
            stone.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "runestone", vertices = corners };
            stone.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Custom/Piece")) { name = "runestone_mat" };
            zones.m_locations.Add(new ZoneSystem.ZoneLocation
            {
                m_prefabName = place.name,
                m_prefab = new SoftReferenceableAssets.SoftReference<GameObject>(place),
                m_biome = Heightmap.Biome.Meadows,
                m_quantity = 50,
            });
        }
    }
}
