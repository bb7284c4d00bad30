/*
 * Provides the UI's fonts as TextMeshPro font assets made from TTF files embedded in the assembly.
 * On first access, a face is extracted to the BepInEx cache folder, turned into a dynamic SDF
 * asset, given the vanilla font as its fallback, and stored through Carry so a reloaded assembly
 * reuses it. Any failure on the way logs the error and hands out the vanilla font instead. Shadow
 * gives each font one shared material copy with an underlay, which is also kept through Carry and
 * tuned once per loaded assembly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.TextCore.LowLevel;

namespace JALVATOR.PerfectUI.Look
{
    /// <summary>
    /// The UI's own font stack: Fira Sans, embedded in the assembly and turned into dynamic SDF font
    /// assets at first use. Every font falls back to the vanilla font, so glyphs the embedded faces
    /// lack still resolve through it.
    /// </summary>
    internal static class Fonts
    {
        /// <summary>
        /// Unity's boolean test on these fields treats a destroyed asset as missing, so the getters
        /// rebuild it or fetch it again.
        /// </summary>
        private static TMP_FontAsset _heading;
        private static TMP_FontAsset _body;
        private static TMP_FontAsset _bodyMedium;
        private static TMP_FontAsset _vanilla;

        /// <summary>
        /// Per assembly generation: materials taken over from an earlier generation get their
        /// underlay settings set once more here.
        /// </summary>
        private static readonly HashSet<Material> Tuned = new HashSet<Material>();

        // Characters added to every atlas up front.
        private const string Charset =
            " !\"#$%&'()*+,-./0123456789:;<=>?@ABCDEFGHIJKLMNOPQRSTUVWXYZ[\\]^_`abcdefghijklmnopqrstuvwxyz{|}~" +
            "АБВГДЕЁЖЗИЙКЛМНОПРСТУФХЦЧШЩЪЫЬЭЮЯабвгдеёжзийклмнопрстуфхцчшщъыьэюя" +
            "«»—–…№·‹›°×’‘“”•";

        internal static TMP_FontAsset Heading
        {
            get { return _heading ? _heading : (_heading = Load("FiraSansCondensed-SemiBold.ttf")); }
        }

        internal static TMP_FontAsset Body
        {
            get { return _body ? _body : (_body = Load("FiraSans-Regular.ttf")); }
        }

        internal static TMP_FontAsset BodyMedium
        {
            get { return _bodyMedium ? _bodyMedium : (_bodyMedium = Load("FiraSans-Medium.ttf")); }
        }

        internal static TMP_FontAsset Vanilla
        {
            get
            {
                if (_vanilla) { return _vanilla; }
                // Searches every loaded font asset for the game's own font by name, falling back
                // to TextMeshPro's default font asset.
                foreach (TMP_FontAsset found in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
                {
                    if (found.name == "Valheim-AveriaSerifLibre") { return _vanilla = found; }
                }
                return _vanilla = TMP_Settings.defaultFontAsset;
            }
        }

        // One shadow material per font, kept on the AppDomain so a reloaded assembly reuses it.
        private static Dictionary<TMP_FontAsset, Material> Shadowed
        {
            get { return Carry.Shared<Dictionary<TMP_FontAsset, Material>>("shadows"); }
        }

        /// <summary>A copy of the font's material with an underlay shadow, shared by every text that
        /// uses the font.</summary>
        internal static Material Shadow(TMP_FontAsset font)
        {
            if (font == null || font.material == null) { return null; }
            // A missing entry or a destroyed material gets a fresh copy of the font's material.
            if (!Shadowed.TryGetValue(font, out Material cached) || cached == null)
            {
                Shadowed[font] = cached = new Material(font.material) { name = font.name + " Shadow" };
            }
            // HashSet.Add returns false when this material was already tuned, so the settings are
            // written only once.
            if (!Tuned.Add(cached)) { return cached; }
            cached.EnableKeyword("UNDERLAY_ON");
            cached.SetColor("_UnderlayColor", new Color(0f, 0f, 0f, 0.85f));
            cached.SetFloat("_UnderlayOffsetX", 0.35f);
            cached.SetFloat("_UnderlayOffsetY", -0.35f);
            cached.SetFloat("_UnderlayDilate", 0.35f);
            cached.SetFloat("_UnderlaySoftness", 0.55f);
            return cached;
        }

        // Kept on the AppDomain, so a reloaded assembly reuses the font assets already built.
        private static TMP_FontAsset Load(string file)
        {
            // A font built by an earlier assembly generation is returned as it is, skipping
            // extraction and atlas setup.
            TMP_FontAsset cached = Carry.Get<TMP_FontAsset>("font." + file);
            if (cached != null) { return cached; }
            try
            {
                string path = Extract(file);
                // Face 0 sampled at 90 points with 9 padding, into a 1024 × 1024 atlas that grows
                // dynamically.
                TMP_FontAsset font = TMP_FontAsset.CreateFontAsset(path, 0, 90, 9,
                    GlyphRenderMode.SDFAA, 1024, 1024);
                // Thrown so the catch below logs it and falls back to the vanilla font.
                if (font == null) { throw new Exception("CreateFontAsset returned null"); }
                font.name = "JALVATOR.PerfectUI " + Path.GetFileNameWithoutExtension(file);

                TMP_FontAsset vanilla = Vanilla;
                Material material = font.material;
                if (vanilla != null && vanilla.material != null)
                {
                    // Without a usable shader the text would render nothing, so borrow the vanilla one.
                    if (material == null || material.shader == null || !material.shader.isSupported)
                    {
                        if (material == null) { font.material = material = new Material(vanilla.material.shader); }
                        else { material.shader = vanilla.material.shader; }
                        // After a shader swap or on a new material, the atlas has to be bound
                        // again, or the glyphs would sample no texture.
                        material.SetTexture(ShaderUtilities.ID_MainTex, font.atlasTexture);
                    }
                }
                if (vanilla != null)
                {
                    // Glyphs missing from the Fira face are looked up in the vanilla font.
                    font.fallbackFontAssetTable = new List<TMP_FontAsset> { vanilla };
                }
                // Renders the listed characters into the atlas up front, so they are ready before
                // any text asks for them.
                font.TryAddCharacters(Charset, out _, false);

                // Stored only after success, so a failed load is tried again by the next assembly
                // generation, though this one keeps the vanilla font it returned.
                Carry.Set("font." + file, font);
                return font;
            }
            catch (Exception e)
            {
                PerfectUIPlugin.Log.LogError($"Font {file} could not be loaded, using the vanilla font: {e}");
                return Vanilla;
            }
        }

        private static string Extract(string file)
        {
            Assembly own = typeof(Fonts).Assembly;
            string resource = null;
            // Resource names carry a namespace prefix, so the first name ending in "." plus the
            // file name is taken.
            foreach (string name in own.GetManifestResourceNames())
            {
                if (name.EndsWith("." + file, StringComparison.OrdinalIgnoreCase)) { resource = name; break; }
            }
            if (resource == null) { throw new FileNotFoundException("embedded font not found: " + file); }

            string dir = Path.Combine(BepInEx.Paths.CachePath, "JALVATOR.PerfectUI");
            Directory.CreateDirectory(dir);
            string disk = Path.Combine(dir, file);
            using (Stream reader = own.GetManifestResourceStream(resource))
            {
                // An existing file of the same length is reused; otherwise the resource is written
                // out again.
                if (!File.Exists(disk) || new FileInfo(disk).Length != reader.Length)
                {
                    using (FileStream writer = File.Create(disk)) { reader.CopyTo(writer); }
                }
            }
            return disk;
        }
    }
}
