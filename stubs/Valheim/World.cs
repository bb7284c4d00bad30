// Stand-in for the game's world: World (its name, id and save state, the objects as last saved) and WorldGenerator (the biome at a point).
using UnityEngine;

public class World
{
    public string m_name = "World";
    public long m_uid = 1L;
    public int m_savedZDOs;
    public byte[] m_savedData;
}

public class WorldGenerator
{
    public static WorldGenerator instance;
    public World m_world;

    public WorldGenerator(World world) { m_world = world; instance = this; }

    public Heightmap.Biome GetBiome(Vector3 point) => GetBiome(point.x, point.z);

    public Heightmap.Biome GetBiome(float wx, float wy)
    {
        float distance = new Vector2(wx, wy).magnitude;
        if (distance > 10000f) return Heightmap.Biome.Ocean;
        if (distance < 1000f) return Heightmap.Biome.Meadows;
        if (distance < 3000f) return Heightmap.Biome.BlackForest;
        if (distance < 5000f) return Heightmap.Biome.Swamp;
        if (distance < 7000f) return Heightmap.Biome.Mountain;
        if (distance < 8500f) return Heightmap.Biome.Plains;
        return Heightmap.Biome.Mistlands;
    }
}
