/*
 * Tints the large and small map with the ground where the pinned trophy's biomes lie and that has
 * been explored. Tick runs the whole process: it attaches one overlay to each map image, fills a
 * 512 × 512 biome grid over several frames, and repaints a shared tint texture on a timer or
 * whenever the trophy or map mode changes. Each overlay's LateUpdate shows that texture only while
 * it was drawn for the trophy still pinned, and copies the map's uvRect so the tint pans and zooms
 * with the map. All grid and texture state is static and shared by both overlays, and Remove tears
 * all of it down.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using JALVATOR.PerfectUI.Windows;

namespace JALVATOR.PerfectUI.Pins
{
    /// <summary>Tints the map with the areas the pinned trophy can be found in, so the marker and the zone read as one thing.</summary>
    internal sealed class TrophyZone : MonoBehaviour
    {
        private const string ObjectName = "JALVATOR_PerfectUI_TrophyZone";
        /// <summary>
        /// Both the grid and the texture use this size; the full grid holds 512 × 512 = 262,144
        /// cells.
        /// </summary>
        private const int Size = 512;                        // cells per side of the biome grid and the tint texture
        /// <summary>
        /// At this rate the grid fills in 262,144 / 12,000 ≈ 21.8, so 22 frames.
        /// </summary>
        private const int CellsPerFrame = 12000;             // biome lookups done per frame while the grid fills
        private const float RedrawEvery = 2f;                // seconds between redraws on the full map

        private static readonly Color32 Tint = new Color32(0xE9, 0xA5, 0x3C, 0x69);
        private static readonly Color32 Clear = new Color32(0, 0, 0, 0);

        /// <summary>
        /// The grid belongs to the world generator named in _biomesOf, and _next is the first cell
        /// not yet filled.
        /// </summary>
        private static Heightmap.Biome[] _biomes;
        private static WorldGenerator _biomesOf;
        private static int _next;
        private static Texture2D _texture;
        private static Color32[] _pixels;
        private static string _trophy;
        private static Heightmap.Biome _mask;
        private static float _redrawAt;
        private static bool _drawn;
        /// <summary>
        /// A change of map mode forces an immediate redraw.
        /// </summary>
        private static Minimap.MapMode _lastMode;

        private RawImage _map;
        private RawImage _zone;

        internal static void Tick()
        {
            Minimap minimap = Minimap.instance;
            // Without a map, a player or a world generator there is nothing to draw on or sample.
            if (minimap == null || minimap.m_mapImageLarge == null || Player.m_localPlayer == null ||
                (object)WorldGenerator.instance == null) { return; }

            // Attach returns early once an overlay exists, so calling it every tick is cheap.
            Attach(minimap.m_mapImageLarge);
            Attach(minimap.m_mapImageSmall);

            string trophy = Pinned.Trophy;
            // Without a pin, or with the map hidden, the grid is not filled and nothing is
            // redrawn.
            if (trophy == null || minimap.m_mode == Minimap.MapMode.None) { return; }
            if (!BiomesReady(minimap)) { return; }

            if (trophy != _trophy)
            {
                _trophy = trophy;
                _mask = BiomesOf(trophy);
                // Zero makes the redraw below happen on this very tick.
                _redrawAt = 0f;
            }
            if (minimap.m_mode != _lastMode)
            {
                _lastMode = minimap.m_mode;
                _redrawAt = 0f;
            }
            if (Time.unscaledTime >= _redrawAt)
            {
                // Every 2 seconds on the large map, and every 10 seconds otherwise.
                _redrawAt = Time.unscaledTime + (minimap.m_mode == Minimap.MapMode.Large ? RedrawEvery : 10f);
                Redraw(minimap);
            }
        }

        internal static void Remove()
        {
            Minimap minimap = Minimap.instance;
            if (minimap != null)
            {
                foreach (RawImage map in new[] { minimap.m_mapImageLarge, minimap.m_mapImageSmall })
                {
                    Transform existing = map != null ? map.transform.Find(ObjectName) : null;
                    if (existing != null) { UnityEngine.Object.Destroy(existing.gameObject); }
                }
            }
            // The next Tick builds new overlays, a new texture and a new grid, and recomputes the
            // mask because _trophy is now null.
            if (_texture != null) { UnityEngine.Object.Destroy(_texture); }
            _texture = null;
            _biomes = null;
            _biomesOf = null;
            _trophy = null;
            _drawn = false;
        }

        private static void Attach(RawImage map)
        {
            if (map == null || map.transform.Find(ObjectName) != null) { return; }
            RectTransform rect = new GameObject(ObjectName, typeof(RectTransform)).GetComponent<RectTransform>();
            rect.SetParent(map.transform, false);
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = rect.offsetMax = Vector2.zero;
            rect.gameObject.layer = map.gameObject.layer;
            RawImage zone = rect.gameObject.AddComponent<RawImage>();
            zone.raycastTarget = false;
            // The overlay stays hidden until LateUpdate sees a finished drawing, and never blocks
            // clicks on the map.
            zone.enabled = false;
            TrophyZone tint = rect.gameObject.AddComponent<TrophyZone>();
            tint._map = map;
            tint._zone = zone;
        }

        private void LateUpdate()
        {
            // Hides the tint once the pin changes, until Redraw has painted for the new trophy.
            bool show = _drawn && _texture != null && Pinned.Trophy != null && Pinned.Trophy == _trophy;
            if (_zone.enabled != show) { _zone.enabled = show; }
            if (!show) { return; }
            if (_zone.texture != _texture) { _zone.texture = _texture; }
            // Copying the map's uvRect shows the same part of the world as the map image
            // underneath.
            _zone.uvRect = _map.uvRect;
        }

        /// <summary>Fills the biome grid a slice per frame. Returns whether all of its cells are known.</summary>
        private static bool BiomesReady(Minimap minimap)
        {
            WorldGenerator world = WorldGenerator.instance;
            // A new world generator discards the old grid and starts filling again from cell 0.
            if (_biomesOf != world || _biomes == null)
            {
                _biomesOf = world;
                _biomes = new Heightmap.Biome[Size * Size];
                _next = 0;
                _drawn = false;
            }
            if (_next >= _biomes.Length) { return true; }

            int end = Math.Min(_biomes.Length, _next + CellsPerFrame);
            while (_next < end)
            {
                // Cell index i maps to column i % 512 and row i / 512.
                _biomes[_next] = world.GetBiome(CellToWorld(minimap, _next % Size, _next / Size));
                _next++;
            }
            return _next >= _biomes.Length;
        }

        private static Vector3 CellToWorld(Minimap minimap, int cx, int cy)
        {
            // With a map texture of 2048, each cell spans 4 map pixels, and cell 0 lands at (0.5 ×
            // 4 - 1024) × m_pixelSize = -1022 × m_pixelSize on both axes.
            float half = minimap.m_textureSize / 2f;
            float cell = minimap.m_textureSize / (float)Size;
            return new Vector3(((cx + 0.5f) * cell - half) * minimap.m_pixelSize, 0f, ((cy + 0.5f) * cell - half) * minimap.m_pixelSize);
        }

        private static void Redraw(Minimap minimap)
        {
            // The texture and pixel buffer are made once and reused by every later redraw.
            if (_texture == null)
            {
                _texture = new Texture2D(Size, Size, TextureFormat.RGBA32, false) { name = ObjectName, wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
                _pixels = new Color32[Size * Size];
            }

            int srcSize = minimap.m_textureSize;
            float scale = srcSize / (float)Size;
            BitArray explored = minimap.m_explored;
            BitArray shared = minimap.m_exploredOthers;

            for (int cy = 0; cy < Size; cy++)
            {
                // Samples the centre of each cell in the map texture; with 2048 pixels, cy = 0
                // reads row 2, and the Min keeps the last row in range.
                int srcRow = Mathf.Min(srcSize - 1, (int)((cy + 0.5f) * scale));
                for (int cx = 0; cx < Size; cx++)
                {
                    int i = cy * Size + cx;
                    // Biomes are flags, so the cell is on when its biome shares any bit with the
                    // trophy's mask; an empty mask tints nothing.
                    bool on = ((int)_biomes[i] & (int)_mask) != 0;
                    if (on)
                    {
                        int srcCol = Mathf.Min(srcSize - 1, (int)((cx + 0.5f) * scale));
                        int srcPixel = srcRow * srcSize + srcCol;
                        // only ground that has been explored, by this player or shared by others
                        on = (explored != null && explored[srcPixel]) || (shared != null && shared[srcPixel]);
                    }
                    _pixels[i] = on ? Tint : Clear;
                }
            }
            _texture.SetPixels32(_pixels);
            // Uploads without building mipmaps, matching the texture created with none.
            _texture.Apply(false);
            // Lets LateUpdate show the overlay from now on.
            _drawn = true;
        }

        /// <summary>
        /// Maps the localisation keys of the trophy screen's sections to biomes, for trophies that
        /// no spawner gives a biome to.
        /// </summary>
        private static readonly Dictionary<string, Heightmap.Biome> SectionBiome =
            new Dictionary<string, Heightmap.Biome>
            {
                ["$biome_meadows"] = Heightmap.Biome.Meadows,
                ["$biome_blackforest"] = Heightmap.Biome.BlackForest,
                ["$biome_ocean"] = Heightmap.Biome.Ocean,
                ["$biome_swamp"] = Heightmap.Biome.Swamp,
                ["$biome_mountain"] = Heightmap.Biome.Mountain,
                ["$biome_plains"] = Heightmap.Biome.Plains,
                ["$biome_mistlands"] = Heightmap.Biome.Mistlands,
                ["$biome_ashlands"] = Heightmap.Biome.AshLands,
                ["$biome_deepnorth"] = Heightmap.Biome.DeepNorth,
            };

        /// <summary>The biomes the trophy's prefabs spawn in, read from the enabled spawners. A trophy
        /// with no enabled spawner falls back to the biome of the section it is listed under.</summary>
        internal static Heightmap.Biome BiomesOf(string trophy)
        {
            // Every spawn list loaded in memory is scanned, and the spawn biomes of all matching
            // prefabs are joined into one mask.
            var prefabs = new HashSet<string>(TrophyOdds.Prefabs(trophy));
            Heightmap.Biome biomes = 0;
            foreach (SpawnSystemList list in Resources.FindObjectsOfTypeAll<SpawnSystemList>())
            {
                if (list?.m_spawners == null) { continue; }
                foreach (SpawnSystem.SpawnData spawn in list.m_spawners)
                {
                    if (spawn == null || !spawn.m_enabled || spawn.m_prefab == null) { continue; }
                    if (prefabs.Contains(spawn.m_prefab.name)) { biomes |= spawn.m_biome; }
                }
            }
            // Spawner data wins; the section only decides when no enabled spawner lists the
            // trophy's prefabs.
            if (biomes != 0) { return biomes; }

            foreach ((string section, string label, string[] trophies) in TrophiesScreen.Biomes)
            {
                if (Array.IndexOf(trophies, trophy) >= 0 && SectionBiome.TryGetValue(section, out Heightmap.Biome biome))
                {
                    return biome;
                }
            }
            // The empty mask: nothing is tinted for this trophy.
            return default;
        }
    }
}
