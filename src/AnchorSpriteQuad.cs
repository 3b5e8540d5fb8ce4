using System;

namespace SelroTra.GTFOCombatPanel;

// Geometry owner for the sprite anchor authority. The quad spans (-pivot * size,
// (1 - pivot) * size) per axis, and a quad flipped on an axis mirrors about that
// axis's local origin.
public readonly struct AnchorQuad
{
    public readonly float MinX;
    public readonly float MinY;
    public readonly float MaxX;
    public readonly float MaxY;

    public AnchorQuad(float minX, float minY, float maxX, float maxY)
    {
        MinX = minX; MinY = minY; MaxX = maxX; MaxY = maxY;
    }

    public bool Valid => float.IsFinite(MinX) && float.IsFinite(MinY)
        && float.IsFinite(MaxX) && float.IsFinite(MaxY) && MaxX > MinX && MaxY > MinY;

    public float Width => MaxX - MinX;
    public float Height => MaxY - MinY;
}

public static class AnchorSpriteQuad
{
    // The quad is measured about its local origin; a non-finite pivot falls back to the center.
    public static AnchorQuad FromSprite(float width, float height, float pivotX, float pivotY,
        bool flipX = false, bool flipY = false)
    {
        var measuredWidth = Math.Abs(width);
        var measuredHeight = Math.Abs(height);
        if (!float.IsFinite(measuredWidth) || !float.IsFinite(measuredHeight)
            || measuredWidth <= 0 || measuredHeight <= 0) return default;
        // Only a non-finite pivot is replaced. A pivot outside 0..1 still yields a valid quad that
        // lies off the origin.
        if (!float.IsFinite(pivotX)) pivotX = 0.5f;
        if (!float.IsFinite(pivotY)) pivotY = 0.5f;
        var minX = -pivotX * measuredWidth;
        var maxX = (1 - pivotX) * measuredWidth;
        var minY = -pivotY * measuredHeight;
        var maxY = (1 - pivotY) * measuredHeight;
        if (flipX)
        {
            // Mirroring about 0: pivot 0.25 and width 100 give -25..75, which flips to -75..25.
            // The width is unchanged.
            var low = minX; minX = -maxX; maxX = -low;
        }

        if (flipY)
        {
            var low = minY; minY = -maxY; maxY = -low;
        }

        return new AnchorQuad(minX, minY, maxX, maxY);
    }
}
