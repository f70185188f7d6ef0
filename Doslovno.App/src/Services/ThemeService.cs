/*
 * Keeps the app's colour and brush resources in step with a chosen theme. The constructor
 * snapshots the dark palette from the resources already loaded, loads the light palette from a
 * XAML file, and subscribes to Windows preference changes. Apply stores the preference and
 * resolves it to Light or Dark, reading the registry when the preference is System. It then
 * rewrites each token's Color and Brush entry on the root dictionary, and does nothing when the
 * resolved palette is already applied. System change notifications are handled on the dispatcher
 * thread and are ignored unless the preference is System.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Doslovno.Core.Diagnostics;
using Doslovno.Core.Settings;

namespace Doslovno.App.Services;

/// <summary>Применяет сохранённый выбор темы и следует за Windows для варианта «Как в Windows».</summary>
internal sealed class ThemeService : IDisposable
{
    /// <summary>
    /// Each name yields two resource keys, "Color" plus the name and "Brush" plus the name, and
    /// both palettes must define a Color for every name or construction throws.
    /// </summary>
    private static readonly string[] TokenNames =
    [
        "Base", "Surface", "SurfaceAlt", "Line", "LineStrong", "Text", "TextDim",
        "TextMuted", "Accent", "Success", "Danger", "Dim", "LineSoft", "ChromeBar",
        "TextStrong", "TextSecondary", "Divider", "LineInset", "GridLine", "TextFaint",
        "DangerText", "TrackBg", "AccentWash",
    ];

    private readonly ResourceDictionary _resources;
    private readonly Dispatcher _dispatcher;
    private readonly IAppLogger _logger;
    private readonly WindowsSystemThemeSource _systemTheme;
    private readonly IReadOnlyDictionary<string, Color> _darkPalette;
    private readonly IReadOnlyDictionary<string, Color> _lightPalette;
    private AppTheme _preference;
    /// <summary>
    /// Null until the first successful pass, so the first Apply always writes the resources.
    /// </summary>
    private AppTheme? _effectiveTheme;
    private bool _disposed;

    /// <param name="resources">Глобальные ресурсы приложения; текущая загруженная палитра — тёмная.</param>
    public ThemeService(ResourceDictionary resources, Dispatcher dispatcher, IAppLogger logger)
    {
        _resources = resources ?? throw new ArgumentNullException(nameof(resources));
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));

        // Must happen before any Apply: later passes write light colours to the root dictionary,
        // which is searched first, so the original dark colours could no longer be read back.
        _darkPalette = CaptureCurrentPalette(resources);
        _lightPalette = LoadPalette("Light");
        _systemTheme = new WindowsSystemThemeSource();
        _systemTheme.Changed += OnSystemThemeChanged;
    }

    public AppTheme Preference => _preference;

    /// <summary>
    /// Before any Apply this returns the enum's default value rather than a resolved palette.
    /// </summary>
    public AppTheme EffectiveTheme => _effectiveTheme.GetValueOrDefault();

    /// <summary>Применяет явную тёмную или светлую палитру, либо выбирает её по настройке Windows.</summary>
    public void Apply(AppTheme preference)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Stored before resolving so that OnSystemThemeChanged sees whether Windows should be
        // followed.
        _preference = preference;
        ApplyEffectiveTheme(ResolveEffectiveTheme(preference, _systemTheme.UsesLightTheme));
    }

    private void ApplyEffectiveTheme(AppTheme effective)
    {
        // For example, switching from Dark to System while Windows is dark leaves the resources
        // untouched and logs nothing.
        if (_effectiveTheme == effective)
            return;

        IReadOnlyDictionary<string, Color> palette = effective == AppTheme.Light
            ? _lightPalette
            : _darkPalette;
        foreach (string token in TokenNames)
        {
            string colorKey = "Color" + token;
            string brushKey = "Brush" + token;
            // Both keys are checked for existence and type before writing; a failure throws
            // mid-loop, leaving earlier tokens already switched and _effectiveTheme unchanged.
            ResourceDictionary? colorDictionary = FindResourceDictionary(_resources, colorKey);
            ResourceDictionary? brushDictionary = FindResourceDictionary(_resources, brushKey);
            if (colorDictionary is null || colorDictionary[colorKey] is not Color
                || brushDictionary is null || brushDictionary[brushKey] is not SolidColorBrush)
            {
                throw new InvalidOperationException(
                    $"Ресурсы {colorKey}/{brushKey} отсутствуют или имеют неверный тип.");
            }

            // Frozen brushes are immutable and shareable; replacing the dictionary entries, rather
            // than changing existing brushes, is what lets DynamicResource references pick up the
            // new values.
            var brush = new SolidColorBrush(palette[token]);
            brush.Freeze();
            // Written to the root, where they take precedence over the same keys in merged
            // dictionaries.
            _resources[colorKey] = palette[token];
            _resources[brushKey] = brush;
        }

        // Recorded only after every token succeeded, so a failed pass is retried on the next call.
        _effectiveTheme = effective;
        _logger.Info($"Тема применена: выбор {_preference}, палитра {effective}.");
    }

    private void OnSystemThemeChanged(object? sender, EventArgs e)
    {
        if (_disposed || _preference != AppTheme.System)
            return;
        // Changed comes from SystemEvents and may arrive on another thread; resources are touched
        // only on the dispatcher thread, directly if already there, otherwise queued
        // asynchronously.
        if (_dispatcher.CheckAccess())
        {
            Refresh();
            return;
        }

        _dispatcher.BeginInvoke(Refresh);
        return;

        void Refresh()
        {
            // Checked again because Dispose, or Apply with an explicit theme, may run between
            // queuing and execution.
            if (_disposed || _preference != AppTheme.System)
                return;
            ApplyEffectiveTheme(ResolveEffectiveTheme(AppTheme.System, _systemTheme.UsesLightTheme));
        }
    }

    /// <summary>
    /// Explicit choices ignore Windows; System with systemUsesLight true gives Light, and with
    /// false gives Dark.
    /// </summary>
    internal static AppTheme ResolveEffectiveTheme(AppTheme preference, bool systemUsesLight) =>
        preference switch
        {
            AppTheme.Light => AppTheme.Light,
            AppTheme.Dark => AppTheme.Dark,
            AppTheme.System => systemUsesLight ? AppTheme.Light : AppTheme.Dark,
            _ => throw new ArgumentOutOfRangeException(nameof(preference), preference, "Неизвестная тема."),
        };

    /// <summary>
    /// Находит словарь, объявивший токен: палитра загружена через <c>Source</c> внутрь контейнерного
    /// словаря, поэтому корень приложения хранит токены не в себе, а в одном из своих MergedDictionaries.
    /// Поиск прямо по индексатору корня тогда не видит их.
    /// </summary>
    private static ResourceDictionary? FindResourceDictionary(ResourceDictionary resources, object key)
    {
        if (resources.Contains(key))
            return resources;
        // Walks merged dictionaries from last to first, because later merged dictionaries override
        // earlier ones, and recurses into nested merges; null when no dictionary holds the key.
        for (int i = resources.MergedDictionaries.Count - 1; i >= 0; i--)
        {
            ResourceDictionary? hit = FindResourceDictionary(resources.MergedDictionaries[i], key);
            if (hit is not null)
                return hit;
        }

        return null;
    }

    private static IReadOnlyDictionary<string, Color> CaptureCurrentPalette(ResourceDictionary resources)
    {
        var colors = new Dictionary<string, Color>(TokenNames.Length, StringComparer.Ordinal);
        foreach (string token in TokenNames)
        {
            string key = "Color" + token;
            ResourceDictionary? owner = FindResourceDictionary(resources, key);
            if (owner?[key] is Color color)
            {
                colors.Add(token, color);
                continue;
            }

            throw new InvalidOperationException($"Ресурс {key} отсутствует или не является Color.");
        }

        return colors;
    }

    private static IReadOnlyDictionary<string, Color> LoadPalette(string name)
    {
        // Setting Source loads the XAML from the assembly; this dictionary is only read for its
        // colours and never merged into the application resources.
        var palette = new ResourceDictionary
        {
            Source = new Uri($"/Doslovno;component/Themes/Palettes/{name}.xaml", UriKind.Relative),
        };
        var colors = new Dictionary<string, Color>(TokenNames.Length, StringComparer.Ordinal);
        foreach (string token in TokenNames)
        {
            string key = "Color" + token;
            // A missing key or a non-Color value makes construction fail.
            if (palette[key] is Color color)
                colors.Add(token, color);
            else
                throw new InvalidOperationException($"Палитра {name} не содержит цвет {key}.");
        }

        return colors;
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        // SystemEvents is static, so the handlers are removed to stop further notifications to a
        // disposed service.
        _systemTheme.Changed -= OnSystemThemeChanged;
        _systemTheme.Dispose();
    }
}

/// <summary>Проверяет appearance предпочтения Windows прямо перед применением системного варианта.</summary>
internal sealed class WindowsSystemThemeSource : IDisposable
{
    private const string PersonalizeKey = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

    private bool _disposed;

    public WindowsSystemThemeSource() =>
        Microsoft.Win32.SystemEvents.UserPreferenceChanged += OnUserPreferenceChanged;

    public event EventHandler? Changed;

    public bool UsesLightTheme
    {
        get
        {
            using Microsoft.Win32.RegistryKey? key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                PersonalizeKey,
                writable: false);
            // Read fresh on every call; a missing key, a missing value or a non-integer value all
            // count as dark.
            object? value = key?.GetValue("AppsUseLightTheme");
            return value is int appsUseLightTheme && appsUseLightTheme != 0;
        }
    }

    private void OnUserPreferenceChanged(object? sender, Microsoft.Win32.UserPreferenceChangedEventArgs e)
    {
        // Other categories are ignored; Changed fires even if the light setting did not change,
        // and the equality check in ApplyEffectiveTheme absorbs such repeats.
        if (e.Category is Microsoft.Win32.UserPreferenceCategory.General
            or Microsoft.Win32.UserPreferenceCategory.Color
            or Microsoft.Win32.UserPreferenceCategory.VisualStyle)
        {
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        Microsoft.Win32.SystemEvents.UserPreferenceChanged -= OnUserPreferenceChanged;
    }
}
