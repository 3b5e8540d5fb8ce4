using System;
using TMPro;
using UnityEngine;

namespace SelroTra.GTFOCombatPanel;

internal static partial class HudTable
{
    /// <summary>
    /// OS font families tried, in order, when the game's own CJK font cannot be used; the first
    /// installed one draws, so Chinese labels and names keep their glyphs on either language.
    /// </summary>
    private static readonly string[] FallbackFamilies =
    {
        "Microsoft YaHei", "Microsoft YaHei UI", "SimHei", "SimSun", "Noto Sans CJK SC", "PingFang SC", "Arial",
    };

    /// <summary>
    /// Set once both routes to a font failed, so the skin's font is used from then on without
    /// walking the font assets on every style rebuild.
    /// </summary>
    private static bool _fontUnavailable;

    /// <summary>Set once the plate texture could not be created; the table is then drawn without it.</summary>
    private static bool _backdropUnavailable;

    /// <summary>
    /// The one font the table and the board draw with, resolved once per session: the source
    /// font of the game's own CJK font asset, otherwise a dynamic OS font. Null means the skin's
    /// label font is kept.
    /// </summary>
    private static Font FontFor(int fontSize)
    {
        if (_font != null) return _font;
        if (_fontUnavailable) return null;
        try
        {
            var native = FindNativeCjkFontAsset();
            var source = native != null ? native.sourceFontFile : null;
            if (source != null)
            {
                _font = source;
                LogFont("the game's CJK font asset " + native.name + " (source font " + source.name + ")");
                return _font;
            }

            _font = CreateDynamicFont(FallbackFamilies, fontSize);
            LogFont("a dynamic OS font (" + string.Join(", ", FallbackFamilies) + "), no game font asset holds CJK glyphs with a source font");
            return _font;
        }
        catch (Exception error)
        {
            _font = null;
            _fontUnavailable = true;
            LogFont("the skin's label font, because no font could be created: " + error.Message);
            return null;
        }
    }

    /// <summary>
    /// A 1x1 white texture the plate, bands, dividers and frame are drawn with; each draw tints it
    /// through GUI.color. Null leaves the table without a plate.
    /// </summary>
    private static Texture2D Backdrop()
    {
        if (_backdrop != null) return _backdrop;
        if (_backdropUnavailable) return null;
        try
        {
            var texture = new Texture2D(1, 1);
            texture.SetPixel(0, 0, Color.white);
            texture.Apply();
            // Kept across scene loads, so the plate does not vanish when a level is unloaded.
            texture.hideFlags = HideFlags.HideAndDontSave;
            _backdrop = texture;
        }
        catch (Exception error)
        {
            _backdrop = null;
            _backdropUnavailable = true;
            Plugin.Logger?.LogWarning("[DIAG] table plate texture could not be created, so the table is drawn without its plate: " + error.Message);
        }
        return _backdrop;
    }
}
