namespace Doslovno.Ocr.Imaging;

/// <summary>
/// Подготовка растра перед распознаванием: перевод в оттенки серого, апскейл мелкого
/// текста, инверсия тёмной темы (светлый текст на тёмном фоне), бинаризация.
/// </summary>
public static class ImagePreprocessor
{
    /// <summary>
    /// Порог высоты строки, ниже которого текст считается мелким и требует апскейла.
    /// </summary>
    public const int SmallTextLineHeightThreshold = 13;

    /// <summary>Порог медианной яркости, ниже которого фон считается тёмным.</summary>
    public const byte DarkBackgroundMedianThreshold = 96;

    /// <summary>
    /// Порог разброса каналов, начиная с которого пиксель считается насыщенным.
    /// Антиалиасинг нейтрального текста даёт серые пиксели с малым разбросом каналов,
    /// цветной текст на плашке — с большим.
    /// </summary>
    public const byte SaturatedTextSpreadThreshold = 100;

    /// <summary>
    /// This is the kernel half-width "a" of Lanczos-3. Sampling reads 2·a = 6 taps per axis.
    /// </summary>
    private const int LanczosRadius = 3;

    /// <summary>
    /// Перевод в оттенки серого. На тёмном фоне для насыщенных пикселей берётся самый
    /// яркий канал, чтобы цветной текст не сливался с фоном.
    /// </summary>
    /// <param name="source">Исходное изображение.</param>
    /// <returns>Эквивалент в формате <see cref="PixelFormatKind.Gray8"/>.</returns>
    public static PixelBuffer ToGrayscale(PixelBuffer source)
    {
        ArgumentNullException.ThrowIfNull(source);

        if (source.Format == PixelFormatKind.Gray8)
        {
            // Gray input is returned as the same instance, not a copy. Callers below rely on this
            // being cheap when they call it repeatedly.
            return source;
        }

        // The dark-background decision is made once per image from its median, not per pixel.
        bool darkBackground = MedianLuminance(source) < DarkBackgroundMedianThreshold;

        byte[] result = new byte[source.Width * source.Height];

        for (int y = 0; y < source.Height; y++)
        {
            for (int x = 0; x < source.Width; x++)
            {
                // On dark backgrounds only, strongly coloured pixels take their brightest channel.
                // Luminance alone can make saturated text as dark as the background, for example
                // pure blue at 255 gives Y = 29.
                bool saturated = darkBackground && source.GetChannelSpread(x, y) >= SaturatedTextSpreadThreshold;
                result[(y * source.Width) + x] = saturated
                    ? source.GetMaxChannel(x, y)
                    : source.GetLuminance(x, y);
            }
        }

        return new PixelBuffer(source.Width, source.Height, PixelFormatKind.Gray8, result);
    }

    /// <summary>Медианная яркость пикселей. Нужна, чтобы решить про тёмный фон.</summary>
    public static byte MedianLuminance(PixelBuffer source)
    {
        ArgumentNullException.ThrowIfNull(source);

        int[] histogram = new int[256];

        for (int y = 0; y < source.Height; y++)
        {
            for (int x = 0; x < source.Width; x++)
            {
                histogram[source.GetLuminance(x, y)]++;
            }
        }

        // The loop returns the first value whose cumulative count exceeds half the pixels. With 4
        // pixels the target is 2, so the value that brings the count to 3 is returned.
        int target = source.Width * source.Height / 2;
        int cumulative = 0;

        for (int value = 0; value < histogram.Length; value++)
        {
            cumulative += histogram[value];
            if (cumulative > target)
            {
                return (byte)value;
            }
        }

        // This is reached only if the histogram sums to half the pixels or fewer, which the loops
        // above do not produce.
        return 255;
    }

    /// <summary>Нужно ли инвертировать изображение — фон признан тёмным.</summary>
    public static bool NeedsInversion(PixelBuffer source) =>
        MedianLuminance(source) < DarkBackgroundMedianThreshold;

    /// <summary>Инверсия яркости: белый текст на чёрном становится чёрным на белом.</summary>
    public static PixelBuffer Invert(PixelBuffer source)
    {
        ArgumentNullException.ThrowIfNull(source);

        // The output is always Gray8, even for Bgra32 input.
        PixelBuffer gray = ToGrayscale(source);
        ReadOnlySpan<byte> pixels = gray.Pixels;
        byte[] result = new byte[pixels.Length];

        for (int i = 0; i < pixels.Length; i++)
        {
            result[i] = (byte)(255 - pixels[i]);
        }

        return new PixelBuffer(gray.Width, gray.Height, PixelFormatKind.Gray8, result);
    }

    /// <summary>
    /// Условная оценка высоты строки: медиана высот полос, в которых есть пиксели темнее
    /// середины диапазона яркости. Не точна и годится только для выбора коэффициента
    /// апскейла.
    /// </summary>
    public static int EstimateLineHeight(PixelBuffer source)
    {
        ArgumentNullException.ThrowIfNull(source);

        PixelBuffer gray = ToGrayscale(source);
        (byte dark, byte light) = LuminanceRange(gray);

        if (dark == light)
        {
            return 0; // равномерный фон — текста не видно
        }

        // The threshold is the midpoint of the actual range. For a 20–220 image it is 120, so
        // pixels at 120 or darker count as ink.
        byte threshold = (byte)((dark + light) / 2);
        List<int> runHeights = [];
        int run = 0;

        for (int y = 0; y < gray.Height; y++)
        {
            bool hasDark = false;
            for (int x = 0; x < gray.Width; x++)
            {
                if (gray.GetLuminance(x, y) <= threshold)
                {
                    hasDark = true;
                    break;
                }
            }

            // A run is a stretch of consecutive rows that contain ink. Blank rows close the
            // current run.
            if (hasDark)
            {
                run++;
            }
            else if (run > 0)
            {
                runHeights.Add(run);
                run = 0;
            }
        }

        // A run that reaches the bottom edge is still counted.
        if (run > 0)
        {
            runHeights.Add(run);
        }

        if (runHeights.Count == 0)
        {
            return 0;
        }

        runHeights.Sort();
        // This picks the upper median. With runs {8, 10, 30} it returns 10, so a single tall block
        // does not skew the estimate.
        return runHeights[runHeights.Count / 2];
    }

    /// <summary>
    /// Коэффициент апскейла под размер текста: строка ниже половины порога — ×3, ниже
    /// порога — ×2, иначе как есть.
    /// </summary>
    public static int RecommendedUpscale(PixelBuffer source)
    {
        int lineHeight = EstimateLineHeight(source);

        // 0 means no ink rows were found, so the image is left at its size.
        if (lineHeight <= 0)
        {
            return 1;
        }

        if (lineHeight >= SmallTextLineHeightThreshold)
        {
            return 1;
        }

        // Example: height 6 → 12 < 13 → ×3; height 8 → 16 → ×2; height 13 or more → ×1.
        return lineHeight * 2 < SmallTextLineHeightThreshold ? 3 : 2;
    }

    /// <summary>
    /// Апскейл ресэмплингом Ланцоша (окно 3).
    /// </summary>
    public static PixelBuffer Upscale(PixelBuffer source, int factor)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentOutOfRangeException.ThrowIfLessThan(factor, 1);

        // Even at factor 1 the output is converted to gray, so callers always get Gray8.
        if (factor == 1)
        {
            return ToGrayscale(source);
        }

        PixelBuffer gray = ToGrayscale(source);
        // The output dimensions are the input dimensions times the factor, so a ×3 upscale makes 9
        // times as many pixels.
        int width = gray.Width * factor;
        int height = gray.Height * factor;
        byte[] result = new byte[width * height];

        for (int targetY = 0; targetY < height; targetY++)
        {
            // Pixel centres are aligned: with factor 2, target 0 maps to source −0.25 and target 1
            // maps to 0.25.
            double sourceY = ((targetY + 0.5) / factor) - 0.5;
            for (int targetX = 0; targetX < width; targetX++)
            {
                double sourceX = ((targetX + 0.5) / factor) - 0.5;
                result[(targetY * width) + targetX] = SampleLanczos(gray, sourceX, sourceY);
            }
        }

        return new PixelBuffer(width, height, PixelFormatKind.Gray8, result);
    }

    /// <summary>
    /// Бинаризация Оцу: оптимальный порог по гистограмме. Превращает антиалиасинг
    /// мелкого текста в чистые чёрно-белые пиксели.
    /// </summary>
    public static PixelBuffer BinarizeOtsu(PixelBuffer source)
    {
        ArgumentNullException.ThrowIfNull(source);

        PixelBuffer gray = ToGrayscale(source);
        byte threshold = OtsuThreshold(gray);
        ReadOnlySpan<byte> pixels = gray.Pixels;
        byte[] result = new byte[pixels.Length];

        for (int i = 0; i < pixels.Length; i++)
        {
            // Pixels at or below the threshold become 0 and all others become 255, so the output
            // holds only these two values.
            result[i] = pixels[i] <= threshold ? (byte)0 : (byte)255;
        }

        return new PixelBuffer(gray.Width, gray.Height, PixelFormatKind.Gray8, result);
    }

    /// <summary>Порог Оцу — яркость, наилучшим образом разделяющая тёмные и светлые пиксели.</summary>
    public static byte OtsuThreshold(PixelBuffer gray)
    {
        ArgumentNullException.ThrowIfNull(gray);

        int[] histogram = new int[256];

        for (int y = 0; y < gray.Height; y++)
        {
            for (int x = 0; x < gray.Width; x++)
            {
                histogram[gray.GetLuminance(x, y)]++;
            }
        }

        int total = gray.Width * gray.Height;
        double totalSum = 0;

        for (int value = 0; value < 256; value++)
        {
            totalSum += (double)value * histogram[value];
        }

        double backgroundSum = 0;
        int backgroundWeight = 0;
        // Starting below zero means the first valid split is always accepted, even when its
        // variance is 0.
        double bestVariance = -1;
        byte bestThreshold = 0;

        for (int value = 0; value < 256; value++)
        {
            backgroundWeight += histogram[value];
            // Empty leading bins are skipped because the background class would have no mean.
            if (backgroundWeight == 0)
            {
                continue;
            }

            int foregroundWeight = total - backgroundWeight;
            // Once every pixel is in the background there is nothing left to separate. A
            // single-colour image therefore returns 0.
            if (foregroundWeight == 0)
            {
                break;
            }

            backgroundSum += (double)value * histogram[value];
            double backgroundMean = backgroundSum / backgroundWeight;
            double foregroundMean = (totalSum - backgroundSum) / foregroundWeight;

            // This is the between-class variance w_b·w_f·(μ_b − μ_f)², kept in double so large
            // images do not overflow.
            double variance = (double)backgroundWeight * foregroundWeight
                              * Math.Pow(backgroundMean - foregroundMean, 2);

            // A strict comparison keeps the lowest threshold among equal variances.
            if (variance > bestVariance)
            {
                bestVariance = variance;
                bestThreshold = (byte)value;
            }
        }

        return bestThreshold;
    }

    /// <summary>
    /// Паддинг фоновым краем, чтобы текст не шёл вплотную к краю кадра. Цвет берётся
    /// из левого верхнего угла.
    /// </summary>
    public static PixelBuffer Pad(PixelBuffer source, int padding)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentOutOfRangeException.ThrowIfNegative(padding);

        if (padding == 0)
        {
            return ToGrayscale(source);
        }

        PixelBuffer gray = ToGrayscale(source);
        // The fill colour is the top-left pixel after gray conversion, whatever the rest of the
        // border holds.
        byte background = gray.GetLuminance(0, 0);
        int width = gray.Width + (padding * 2);
        int height = gray.Height + (padding * 2);
        byte[] result = new byte[width * height];
        Array.Fill(result, background);

        ReadOnlySpan<byte> pixels = gray.Pixels;
        for (int y = 0; y < gray.Height; y++)
        {
            ReadOnlySpan<byte> row = pixels.Slice(y * gray.Width, gray.Width);
            // Each row is copied into the same row shifted down by padding, at an offset of
            // padding columns.
            row.CopyTo(result.AsSpan(((y + padding) * width) + padding, gray.Width));
        }

        return new PixelBuffer(width, height, PixelFormatKind.Gray8, result);
    }

    /// <summary>
    /// Полный препроцессинг перед распознаванием: серый → апскейл мелкого текста →
    /// инверсия тёмной темы → бинаризация.
    /// <para>
    /// Апскейл и бинаризация выполняются только при <paramref name="enhanceSmallText"/>;
    /// вызывающий сам решает, нужны ли они.
    /// </para>
    /// </summary>
    public static PixelBuffer Prepare(PixelBuffer source, bool enhanceSmallText, bool autoInvert)
    {
        ArgumentNullException.ThrowIfNull(source);

        PixelBuffer result = ToGrayscale(source);

        if (enhanceSmallText)
        {
            // The scale is estimated on the picture as it will be read: a dark theme that is to be
            // inverted is judged as dark text on light, so its background does not count as ink.
            result = Upscale(result, RecommendedUpscale(autoInvert && NeedsInversion(result) ? Invert(result) : result));
        }

        // Inversion comes after upscaling and before binarization, so the median is taken from the
        // resampled pixels and Otsu sees dark text on light.
        if (autoInvert && NeedsInversion(result))
        {
            result = Invert(result);
        }

        if (enhanceSmallText)
        {
            result = BinarizeOtsu(result);
        }

        return result;
    }

    private static (byte darkest, byte lightest) LuminanceRange(PixelBuffer gray)
    {
        byte darkest = 255;
        byte lightest = 0;

        for (int y = 0; y < gray.Height; y++)
        {
            for (int x = 0; x < gray.Width; x++)
            {
                byte luminance = gray.GetLuminance(x, y);
                if (luminance < darkest)
                {
                    darkest = luminance;
                }

                if (luminance > lightest)
                {
                    lightest = luminance;
                }
            }
        }

        return (darkest, lightest);
    }

    private static byte SampleLanczos(PixelBuffer gray, double sourceX, double sourceY)
    {
        int left = (int)Math.Floor(sourceX);
        int top = (int)Math.Floor(sourceY);

        double weightedSum = 0;
        double weightTotal = 0;

        for (int dy = -LanczosRadius + 1; dy <= LanczosRadius; dy++)
        {
            // Edge pixels are repeated via clamping, so samples near the border stay inside the
            // image.
            int py = Math.Clamp(top + dy, 0, gray.Height - 1);
            double weightY = Lanczos(sourceY - (top + dy));

            // Offsets −2..3 cover the 6 neighbours around the floor position.
            for (int dx = -LanczosRadius + 1; dx <= LanczosRadius; dx++)
            {
                int px = Math.Clamp(left + dx, 0, gray.Width - 1);
                double weight = weightY * Lanczos(sourceX - (left + dx));

                weightedSum += gray.GetLuminance(px, py) * weight;
                weightTotal += weight;
            }
        }

        // The weights are divided by their total so the result does not drift in brightness. A
        // zero total returns black rather than divide by zero.
        if (weightTotal == 0)
        {
            return 0;
        }

        // Lanczos lobes can overshoot past 0–255 near sharp edges, so the value is rounded and
        // clamped.
        return (byte)Math.Clamp(Math.Round(weightedSum / weightTotal), 0, 255);
    }

    private static double Lanczos(double x)
    {
        if (x == 0)
        {
            return 1;
        }

        // Outside ±radius the kernel is zero. This also covers the point |x| = 3, where the
        // formula would give 0 anyway.
        if (Math.Abs(x) >= LanczosRadius)
        {
            return 0;
        }

        double piX = Math.PI * x;
        return LanczosRadius
               * Math.Sin(piX)
               * Math.Sin(piX / LanczosRadius)
               / (piX * piX);
    }
}
