namespace SelroTra.GTFOCombatPanel;

// One measured size of a rebuilt label table: the pixel extent the text component reports for a
// given font size.
public readonly struct ResultTableSize
{
    public readonly float Width;
    public readonly float Height;

    public ResultTableSize(float width, float height)
    {
        Width = width;
        Height = height;
    }

    // A readback that the game had no finite layout for is unusable; every routine treats that
    // as its own gap in the evidence rather than a drop in size.
    public bool Usable => float.IsFinite(Width) && float.IsFinite(Height) && Width > 0f && Height > 0f;

    /// <summary>
    /// Zero extents make this unusable, so a throwing measurer reads as no evidence.
    /// </summary>
    public static ResultTableSize None => new(0f, 0f);
}

// Grows or shrinks the results rows' font to the size the measured strip certifies. The clear
// height measured for the rows is a capacity, and these routines spend it on glyph height
// instead of empty margin.
//
// The routines are engine-free by construction: the size measurement is a delegate, so the
// monotonic search runs against any measurer shape without constructing an engine value.
public static class ResultsFontGrowth
{
    // The seed times this is as large as a font is allowed to grow.
    public const float MaximumSeedMultiple = 3.5f;

    // Grow past the seed until the measured board fills this share of the strip, but never let
    // it exceed the ceiling share.
    public const float StripFillFloor = 0.92f;
    public const float StripFillCeiling = 0.96f;

    // A board that already fills this share of the width is not a candidate to grow.
    public const float WidthFillRatio = 0.98f;
    public const float MeasurementSlack = 0.5f; // pixels granted to the comparisons' rounding

    // Bounds the binary search.
    public const int MaximumMeasurements = 64;

    public const int MinimumReadablePixels = 6;
    public const float ButtonHeightShare = 0.15f;
    public const int MaximumReadabilityFloor = 32;

    public static int FitResultFontSize(
        int seedPixels,
        int minimumPixels,
        int maximumPixels,
        float stripHeight,
        float boardWidth,
        System.Func<int, ResultTableSize> measure)
    {
        // Seeds below 1 are raised to 1 so the ceiling multiple stays positive.
        int seed = seedPixels < 1 ? 1 : seedPixels;
        if (measure is null) return seed;
        if (!float.IsFinite(stripHeight) || stripHeight <= 0f) return seed;
        if (!float.IsFinite(boardWidth) || boardWidth <= 0f) return seed;

        // For a seed of 10 with no maximum, the ceiling is floor(10 x 3.5) = 35.
        int ceiling = Ceiling(seed, maximumPixels);
        if (ceiling <= seed) return seed;

        // A seed that does not fit, or already fills the strip, is kept as it is.
        var seedMeasurement = Measured(measure, seed);
        if (!seedMeasurement.Usable) return seed;
        // fit tracks the largest size known to fit; the searches below start from it.
        int fit = seed;
        if (!Fits(seedMeasurement, stripHeight, boardWidth)) return seed;

        if (Filled(seedMeasurement, stripHeight, boardWidth)) return seed;

        // Grow past the seed up to the ceiling. The minimum readable size must fit first; a board
        // that cannot hold it keeps the seed.
        if (minimumPixels > seed)
        {
            int readable = System.Math.Min(minimumPixels, ceiling);
            var readableMeasurement = Measured(measure, readable);
            if (!readableMeasurement.Usable || !Fits(readableMeasurement, stripHeight, boardWidth)) return seed;

            fit = readable;
            if (Filled(readableMeasurement, stripHeight, boardWidth)) return readable;
        }

        // A readable size capped at the ceiling leaves nothing to search.
        if (fit >= ceiling) return fit;

        var ceilingMeasurement = Measured(measure, ceiling);
        // Measuring the ceiling first avoids the search when the largest size already fits.
        if (ceilingMeasurement.Usable && Fits(ceilingMeasurement, stripHeight, boardWidth)) return ceiling;

        int low = fit;
        int high = ceiling;
        int measurements = 0;

        // Invariant: low always fits, high is the ceiling or a size that did not fit; the counter
        // bounds the work even with an inconsistent measurer.
        while (high - low > 1 && measurements++ < MaximumMeasurements)
        {
            int middle = low + ((high - low) / 2);
            var measurement = Measured(measure, middle);
            if (!measurement.Usable || !Fits(measurement, stripHeight, boardWidth))
            {
                high = middle;
                continue;
            }

            low = middle;
            // Stopping on a filled board keeps the first size that reaches 92% instead of pressing
            // toward 96%.
            if (Filled(measurement, stripHeight, boardWidth)) break;
        }

        return low;
    }

    // The readability floor the shrinking must never cross: 15% of the painted button height,
    // at least 6 and at most 32 pixels. An unusable button height yields the 6px minimum.
    public static int ReadabilityFloor(float buttonHeight)
    {
        if (!float.IsFinite(buttonHeight) || buttonHeight <= 0f) return MinimumReadablePixels;
        // A 100px button gives round(15) = 15px; 300px would give 45, capped at 32.
        int floor = (int)System.Math.Round(buttonHeight * ButtonHeightShare);
        if (floor < MinimumReadablePixels) floor = MinimumReadablePixels;
        if (floor > MaximumReadabilityFloor) floor = MaximumReadabilityFloor;
        return floor;
    }

    // The smallest board height the squeeze may accept, per row:
    //
    //     max(6 x 1.45 x density row, 6 x max(1, row em))
    //
    // with a row em of 1.5 and the compact density row as fallbacks for unusable inputs.
    public static float MinimumBoardHeight(int rows, float rowEm, PanelDensity density)
    {
        if (rows < 1) rows = 1;
        float floor = 6f;
        float em = float.IsFinite(rowEm) && rowEm > 1f ? rowEm : 1.5f;
        float row = float.IsFinite(density.Row) && density.Row > 0f ? density.Row : PanelDensity.Compact.Row;
        // With the defaults and one row, the floor is max(6 x 1.45 x row, 6 x 1.5 = 9).
        return System.Math.Max(floor * 1.45f * row, floor * System.Math.Max(1f, em)) * rows;
    }

    // Final assertion of the strip squeeze: the ceiling is taken when it fits; otherwise shrink
    // only while the measured board extent is valid and still outside the strip, never below the
    // caller-supplied floor. Returns the size to command: the seed when nothing was measured or
    // nothing at the floor fits, the largest fitting size otherwise.
    public static int FitIntoStrip(
        int seedPixels,
        int floorPixels,
        int maximumPixels,
        float stripHeight,
        float boardWidth,
        System.Func<int, ResultTableSize> measure)
    {
        int seed = seedPixels < 1 ? 1 : seedPixels;
        if (measure is null) return seed;
        if (!float.IsFinite(stripHeight) || stripHeight <= 0f) return seed;
        if (!float.IsFinite(boardWidth) || boardWidth <= 0f) return seed;

        int ceiling = Ceiling(seed, maximumPixels);
        // The floor never drops below 6px, but it yields to a ceiling smaller than it.
        int floor = floorPixels < MinimumReadablePixels ? MinimumReadablePixels : floorPixels;
        if (floor > ceiling) floor = ceiling;

        var seedMeasurement = Measured(measure, seed);
        if (!seedMeasurement.Usable) return seed;

        if (ceiling > seed)
        {
            var ceilingMeasurement = Measured(measure, ceiling);
            // When the ceiling is above the seed, only the ceiling is tried here; a seed that fits
            // but does not fill the strip still goes to the search.
            if (ceilingMeasurement.Usable && Fits(ceilingMeasurement, stripHeight, boardWidth)) return ceiling;
        }
        else if (Fits(seedMeasurement, stripHeight, boardWidth))
        {
            return seed;
        }

        int low = floor;
        // The high bound is never measured again; the search only tests sizes strictly between the
        // floor and it.
        int high = ceiling; // measured not to fit above the floor
        var lowMeasurement = low == seed ? seedMeasurement : Measured(measure, low);
        // If even the floor does not fit, the seed is returned unchanged rather than a size known
        // to overflow.
        if (!lowMeasurement.Usable || !Fits(lowMeasurement, stripHeight, boardWidth)) return seed;

        int measurements = 0;
        while (high - low > 1 && measurements++ < MaximumMeasurements)
        {
            int middle = low + ((high - low) / 2);
            var measurement = Measured(measure, middle);
            if (!measurement.Usable || !Fits(measurement, stripHeight, boardWidth))
            {
                high = middle;
                continue;
            }

            low = middle;
        }

        return low;
    }

    // When the caller's floor yields a measured board outside the strip, the search is retried
    // with the 6px minimum as the floor, and usedFloor reports which floor produced the result.
    public static int FitBoardIntoStrip(
        int seedPixels,
        int floorPixels,
        int maximumPixels,
        float stripHeight,
        float boardWidth,
        System.Func<int, ResultTableSize> measure,
        out int usedFloor)
    {
        int floor = floorPixels < MinimumReadablePixels ? MinimumReadablePixels : floorPixels;
        usedFloor = floor;
        int size = FitIntoStrip(seedPixels, floor, maximumPixels, stripHeight, boardWidth, measure);
        // A null measurer has already returned the seed, and re-measuring would fail.
        if (measure is null) return size;

        var measurement = Measured(measure, size);
        // Inside uses the whole strip height, looser than Fits' 96% share, so only a real overflow
        // triggers the retry.
        if (!measurement.Usable || Inside(measurement, stripHeight, boardWidth)) return size;
        // The retry needs a floor above 6, otherwise it would repeat the same search.
        if (floor <= MinimumReadablePixels) return size;

        usedFloor = MinimumReadablePixels;
        return FitIntoStrip(seedPixels, MinimumReadablePixels, maximumPixels, stripHeight, boardWidth, measure);
    }

    static bool Inside(ResultTableSize size, float stripHeight, float boardWidth)
    {
        return size.Height <= stripHeight + MeasurementSlack && size.Width <= boardWidth + MeasurementSlack;
    }

    static bool Fits(ResultTableSize size, float stripHeight, float boardWidth)
    {
        // Height is held to 96% of the strip plus half a pixel; width may use the whole board plus
        // the slack.
        return size.Height <= (stripHeight * StripFillCeiling) + MeasurementSlack
            && size.Width <= boardWidth + MeasurementSlack;
    }

    static bool Filled(ResultTableSize size, float stripHeight, float boardWidth)
    {
        // Either axis reaching its share counts as filled, so a wide board can stop growth before
        // the height fills.
        return size.Height >= stripHeight * StripFillFloor || size.Width >= boardWidth * WidthFillRatio;
    }

    static ResultTableSize Measured(System.Func<int, ResultTableSize> measure, int fontSize)
    {
        try
        {
            return measure(fontSize);
        }
        catch
        {
            return ResultTableSize.None;
        }
    }

    static int Ceiling(int seed, int maximumPixels)
    {
        double scaled = System.Math.Floor(seed * (double)MaximumSeedMultiple);
        // Very large seeds saturate at int.MaxValue instead of overflowing the cast.
        int scaledCeiling = scaled >= int.MaxValue ? int.MaxValue : (int)scaled;
        // A maximum below 1 means no explicit cap; the seed multiple alone bounds growth.
        int cap = maximumPixels < 1 ? scaledCeiling : maximumPixels;
        int ceiling = System.Math.Min(scaledCeiling, cap);
        // A maximum below the seed never shrinks the ceiling beneath the seed.
        return ceiling < seed ? seed : ceiling;
    }
}
