/*
 * Repaints a player agent's overwatch indicator. Paint finds the indicator through a non-public
 * SpatialUI lookup. For core overwatch it swaps in an amber-tinted copy of the icon and gives the
 * indicator's line an amber material and wider width; otherwise it reloads the stock icon, clears
 * the override and restores the game width. The tinted texture and line material are built on the
 * first core paint and then shared by every indicator. A missing reflection member or any
 * exception sets a flag that makes every later call a no-op.
 */
using System;
using System.Reflection;
using Godot;
using Ascent.Entities;
using Ascent.Worlds;
using Ascent.UI;

namespace AshCombatCore
{
    // Overwatch markers: the core's own overwatch shows an amber icon (tinted at runtime, shading
    // preserved) with an amber, wider line, while any other overwatch keeps the game's default marker.
    internal static class OverwatchMarker
    {
        internal static readonly Color CoreTint = new Color(1.00f, 0.78f, 0.15f, 1f);

        internal const float CoreLineWidth = 0.50f; // twice the game line's width
        internal const float GameLineWidth = 0.25f;

        private const string IconPath = "res://UI/Combat/OverwatchIcon.png";
        private const string LinePath = "res://UI/Combat/LineIndicator.png";

        private static Texture2D _coreIcon;
        private static StandardMaterial3D _lineMat;
        private static StandardMaterial3D CoreLineMaterial(Texture2D tex)
        {
            // The material is created once, with the texture of the first line passed in; later
            // calls return that same instance and ignore their tex argument.
            return _lineMat ??= new StandardMaterial3D
            {
                AlbedoTexture = tex,
                AlbedoColor = CoreTint,
                VertexColorUseAsAlbedo = true,
                ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                CullMode = BaseMaterial3D.CullModeEnum.Disabled,
                NoDepthTest = false
            };
        }

        // TryGetSpatialControlFor<OverwatchIndicator>(Agent, out) and OverwatchIndicator.line are both
        // non-public; all reflection is resolved once and repaint bails out quietly if either moves.
        private static readonly MethodInfo Find = typeof(SpatialUI)
            .GetMethod("TryGetSpatialControlFor",
                BindingFlags.NonPublic | BindingFlags.Static)?.MakeGenericMethod(typeof(OverwatchIndicator), typeof(Agent));
        private static readonly FieldInfo LineField = typeof(OverwatchIndicator)
            .GetField("line", BindingFlags.NonPublic | BindingFlags.Instance);
        /// <summary>
        /// Once set, Paint returns at once for the rest of the session.
        /// </summary>
        private static bool _broken;

        /// <summary>
        /// Counters of core repaints and stock restores.
        /// </summary>
        internal static long Painted, Restored;

        internal static bool Paint(Agent a, bool core)
        {
            // Null agents and non-player factions count as handled, so true is returned without
            // touching anything.
            if (_broken || a == null || a.Faction != FactionDecOf.Player) return true;
            try
            {
                // The warning is logged only once, because _broken stops every later call before
                // this check.
                if (Find == null || LineField == null) { _broken = true; CombatCoreMod.Log("⚠ overwatch marker: the game's indicator internals moved — core overwatch shows in the game's colour"); return true; }
                // The lookup writes the found indicator into the out slot, args[1].
                object[] args = new object[] { a, null };
                // False means the indicator was not found or has no texture yet; true means the
                // paint was applied or given up.
                if (!(bool)Find.Invoke(null, args) || !(args[1] is OverwatchIndicator w)) return false;
                if (w.Texture == null) return false;
                var line = LineField.GetValue(w) as Sprite3D;
                if (core)
                {
                    // The tinted icon is built on first use and reused for every later core
                    // indicator.
                    if (_coreIcon == null) _coreIcon = Tinted(IconPath);
                    w.Texture = _coreIcon;
                    if (line != null)
                    {
                        line.MaterialOverride = CoreLineMaterial(line.Texture);
                        // The width is set only when the line is a Line3D.
                        if (line is Line3D l3) l3.Width = CoreLineWidth;
                    }
                    Painted++;
                }
                else
                {
                    // Restoring loads the icon from its path rather than caching the game texture.
                    w.Texture = GD.Load<Texture2D>(IconPath);
                    if (line != null)
                    {
                        line.MaterialOverride = null;
                        if (line is Line3D l3) l3.Width = GameLineWidth;
                    }
                    Restored++;
                }
                return true;
            }
            catch (Exception e) { _broken = true; CombatCoreMod.Log("overwatch marker failed (core overwatch keeps the game's colour): " + e.Message); return true; }
        }

        private static Texture2D Tinted(string path)
        {
            // Decompress before converting, so the pixels can be read and rewritten.
            Image img = GD.Load<Texture2D>(path).GetImage();
            if (img.IsCompressed()) img.Decompress();
            img.Convert(Image.Format.Rgba8);
            for (int y = 0; y < img.GetHeight(); y++)
                for (int x = 0; x < img.GetWidth(); x++)
                {
                    Color px = img.GetPixel(x, y);
                    // Brightness is mapped into 0.3–1.0, so dark shading stays visible. A white
                    // pixel gives luma 1.0 and exactly CoreTint. A black pixel gives 0.3, or (0.3,
                    // 0.234, 0.045). A mid grey of 0.5 gives 0.65.
                    float lum = 0.3f + 0.7f * Math.Min(1f, px.R * 0.299f + px.G * 0.587f + px.B * 0.114f);
                    // The source alpha is kept, so the icon's shape and transparency are
                    // unchanged.
                    img.SetPixel(x, y, new Color(CoreTint.R * lum, CoreTint.G * lum, CoreTint.B * lum, px.A));
                }
            return ImageTexture.CreateFromImage(img);
        }
    }
}
