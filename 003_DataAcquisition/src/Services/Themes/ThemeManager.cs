/*
 * Holds three fixed chart color palettes and a singleton that changes the application's look by
 * swapping one theme ResourceDictionary in Application.Current.Resources and publishing the
 * matching palette. PreloadThemes is meant to run once so the three XAML dictionaries are parsed
 * ahead of time. ApplyTheme then sets the current name and palette, swaps the XAML on the UI
 * thread, copies the dock pane brush to the top level, and only after that raises ThemeChanged.
 * Both the palette lookup and the dictionary cache ignore case, so "dark" and "Dark" reach the
 * same theme.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using DataAcquisition.Helpers;

namespace DataAcquisition.Services.Themes
{
    // ════════════════════════════════════════════════════════════════════
    // ChartTheme : palette de couleurs pour les graphiques
    // ════════════════════════════════════════════════════════════════════
    public class ChartTheme
    {
        public string Name { get; set; }
        public Color BackgroundColor  { get; set; }
        public Color PlotAreaColor    { get; set; }
        public Color AxisColor        { get; set; }
        public Color GridColor        { get; set; }
        public Color TextColor        { get; set; }
        public Color Cursor1Color     { get; set; }
        public Color Cursor2Color     { get; set; }
        public Color CursorLabelTextColor { get; set; }
        /// <summary>
        /// Unlike the other colors this one is kept as a raw uint, so whoever draws the difference
        /// box must convert it.
        /// </summary>
        public uint  CursorDiffBgColor    { get; set; }
        public Color CursorDiffTextColor  { get; set; }

        /// <summary>
        /// Each access builds a new instance, so a caller that edits the returned palette changes
        /// only its own copy, never the shared definition.
        /// </summary>
        public static ChartTheme Light => new ChartTheme
        {
            Name              = "Light",
            BackgroundColor   = Color.FromRgb(245, 245, 245),
            PlotAreaColor     = Colors.White,
            AxisColor         = Color.FromRgb(68,  68,  68),
            GridColor         = Color.FromRgb(221, 221, 221),
            TextColor         = Color.FromRgb(34,  34,  34),
            Cursor1Color      = Color.FromRgb(0,   120, 215),
            Cursor2Color      = Color.FromRgb(220, 50,  47),
            CursorLabelTextColor = Colors.White,
            CursorDiffBgColor = 0xC0FFFFFF,
            CursorDiffTextColor = Color.FromRgb(0, 0, 0)
        };

        public static ChartTheme Dark => new ChartTheme
        {
            Name              = "Dark",
            BackgroundColor   = Color.FromRgb(30,  30,  30),
            PlotAreaColor     = Color.FromRgb(45,  45,  45),
            AxisColor         = Color.FromRgb(136, 136, 136),
            GridColor         = Color.FromRgb(58,  58,  58),
            TextColor         = Color.FromRgb(224, 224, 224),
            Cursor1Color      = Color.FromRgb(79,  195, 247),
            Cursor2Color      = Color.FromRgb(255, 128, 128),
            CursorLabelTextColor = Colors.White,
            CursorDiffBgColor = 0xC0333333,
            CursorDiffTextColor = Color.FromRgb(224, 224, 224)
        };

        public static ChartTheme Blue => new ChartTheme
        {
            Name              = "Blue",
            BackgroundColor   = Color.FromRgb(13,  27,  42),
            PlotAreaColor     = Color.FromRgb(17,  38,  60),
            AxisColor         = Color.FromRgb(74,  144, 217),
            GridColor         = Color.FromRgb(26,  58,  92),
            TextColor         = Color.FromRgb(176, 212, 241),
            Cursor1Color      = Color.FromRgb(0,   255, 204),
            Cursor2Color      = Color.FromRgb(255, 165, 0),
            CursorLabelTextColor = Colors.White,
            CursorDiffBgColor = 0xC0112233,
            CursorDiffTextColor = Color.FromRgb(176, 212, 241)
        };

        /// <summary>
        /// Matching ignores case and null counts as "Light"; any other name, such as "green", also
        /// yields the Light palette.
        /// </summary>
        public static ChartTheme FromName(string name) => (name ?? "Light").ToLower() switch
        {
            "dark" => Dark,
            "blue" => Blue,
            _      => Light
        };
    }

    // ════════════════════════════════════════════════════════════════════
    // ThemeManager : Singleton — pré-chargement des thèmes
    // ════════════════════════════════════════════════════════════════════
    public class ThemeManager
    {
        /// <summary>
        /// Lazy in its default mode creates the instance once even when several threads ask at the
        /// same moment; the private constructor keeps this the only instance.
        /// </summary>
        private static readonly Lazy<ThemeManager> _instance = new(() => new ThemeManager());
        public static ThemeManager Instance => _instance.Value;

        /// <summary>
        /// Starts as Light to agree with CurrentThemeName before any ApplyTheme call.
        /// </summary>
        private ChartTheme _currentChartTheme = ChartTheme.Light;

        /// <summary>Nom du thème courant ("Light", "Dark" ou "Blue").</summary>
        public string CurrentThemeName { get; private set; } = "Light";

        /// <summary>Thèmes XAML pré-chargés en mémoire (un seul chargement au démarrage)</summary>
        private readonly Dictionary<string, ResourceDictionary> _preloadedThemes = new(StringComparer.OrdinalIgnoreCase);

        private ThemeManager() { }

        public ChartTheme CurrentChartTheme => _currentChartTheme;

        public event EventHandler<ChartTheme> ThemeChanged;

        // ────────────────────────────────────────────────────────────────
        // ✅ Pré-charge les 3 fichiers XAML en mémoire (appel unique au démarrage)
        // Switch instantané via Dictionary lookup
        // ────────────────────────────────────────────────────────────────
        private bool _preloaded = false;
        /// <summary>
        /// Setting Source loads and parses the XAML at once, so the disk cost is paid here instead
        /// of at switch time. Each theme is tried on its own, so one missing file does not stop the
        /// others.
        /// </summary>
        public void PreloadThemes()
        {
            if (_preloaded) return;
            foreach (var themeName in new[] { "Light", "Dark", "Blue" })
            {
                try
                {
                    var dict = new ResourceDictionary
                    {
                        Source = new Uri($"Themes/{themeName}Theme.xaml", UriKind.Relative)
                    };
                    _preloadedThemes[themeName] = dict;
                    DebugHelper.Log(DebugLevel.Debug, "ThemeManager", $"✅ Thème pré-chargé: {themeName}", "PreloadThemes");
                }
                catch (Exception ex)
                {
                    DebugHelper.LogException("ThemeManager", ex, $"Erreur pré-chargement thème {themeName}");
                }
            }
            // Set even when some themes failed, so a failed theme is not retried here;
            // ApplyXamlTheme loads it on demand instead.
            _preloaded = true;
            DebugHelper.Log(DebugLevel.Info, "ThemeManager", $"✅ {_preloadedThemes.Count} thèmes pré-chargés", "PreloadThemes");
        }

        /// <summary>
        /// Applique un thème (XAML + palette chart) en remplaçant un seul ResourceDictionary.
        /// </summary>
        public void ApplyTheme(string themeName)
        {
            try
            {
                // The stored name keeps the caller's casing and null becomes "Light". An unknown
                // name gets the Light palette but still looks for its own XAML file.
                CurrentThemeName      = themeName ?? "Light";
                _currentChartTheme    = ChartTheme.FromName(CurrentThemeName);
                ApplyXamlTheme(CurrentThemeName);
                // Raised last so handlers read an already updated CurrentChartTheme and resources.
                // If a handler throws, later handlers are skipped and the catch below only logs,
                // so ApplyTheme never throws to its caller.
                ThemeChanged?.Invoke(this, _currentChartTheme);

                DebugHelper.Log(DebugLevel.Info, "ThemeManager", $"✅ Thème appliqué: {CurrentThemeName}", "ApplyTheme");
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("ThemeManager", ex, $"Erreur ApplyTheme({themeName})");
            }
        }

        /// <summary>
        /// Utilise les dictionnaires pré-chargés → switch instantané (pas de lecture disque).
        /// Fallback sur chargement à la demande si le thème n'a pas été pré-chargé.
        /// </summary>
        private void ApplyXamlTheme(string themeName)
        {
            var app = Application.Current;
            if (app == null) return;

            // WPF resources may only be changed on the UI thread. Invoke blocks until the
            // re-entered call has finished there, so ThemeChanged fires after the swap.
            if (!app.Dispatcher.CheckAccess())
            {
                app.Dispatcher.Invoke(() => ApplyXamlTheme(themeName));
                return;
            }

            try
            {
                // ── Utilise le pré-chargé ; fallback : chargement à la demande ──
                if (!_preloadedThemes.TryGetValue(themeName, out var themeDict))
                {
                    DebugHelper.Log(DebugLevel.Warning, "ThemeManager",
                        $"⚠️ Thème '{themeName}' non pré-chargé — chargement à la demande", "ApplyXamlTheme");
                    // Uses the same relative path form as PreloadThemes, e.g. "Blue" becomes
                    // Themes/BlueTheme.xaml. A load failure lands in the catch below before
                    // MergedDictionaries is touched, so the current XAML stays in place.
                    themeDict = new ResourceDictionary
                    {
                        Source = new Uri($"Themes/{themeName}Theme.xaml", UriKind.Relative)
                    };
                    _preloadedThemes[themeName] = themeDict; // cache pour la prochaine fois
                }

                // ── Recherche le dict de thème **global** ────────────────────────────
                var md = app.Resources.MergedDictionaries;

                // The first merged dictionary whose Source contains "Theme.xaml" or "theme.xaml"
                // is taken as the color theme. For example, with [Themes/Styles.xaml,
                // Themes/DarkTheme.xaml] index 1 is chosen. A dictionary without a Source gives an
                // empty string and never matches. The swapped-in dictionary keeps its
                // Themes/...Theme.xaml source, so the next switch finds the same slot again.
                int targetIdx = -1;
                for (int i = 0; i < md.Count; i++)
                {
                    string src = md[i].Source?.ToString() ?? string.Empty;

                    // Uniquement les fichiers XAML de thème couleurs
                    bool isColorTheme = src.Contains("Theme.xaml") || src.Contains("theme.xaml");

                    if (isColorTheme)
                    {
                        targetIdx = i;
                        break;
                    }
                }

                // ── Remplacement ou ajout ────────────────────────────────────────────
                if (targetIdx >= 0)
                {
                    // Replacing in place keeps the theme at the same merge position, so its
                    // precedence relative to the other merged dictionaries does not change.
                    md[targetIdx] = themeDict;
                }
                else
                {
                    // Aucun dict de thème couleur trouvé dans MergedDictionaries
                    // → ajouter en fin de liste
                    md.Add(themeDict);
                }

                UpdateDockPaneBrush(themeDict, app);
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("ThemeManager", ex, $"Erreur chargement XAML theme {themeName}");
            }
        }

        /// <summary>
        /// Met à jour DockPaneBackgroundBrush dans App.Resources avec la valeur du nouveau thème.
        /// </summary>
        private void UpdateDockPaneBrush(ResourceDictionary themeDict, System.Windows.Application app)
        {
            // A key defined directly in app.Resources is found before any merged dictionary, so a
            // DockPaneBackgroundBrush stored there would hide the new theme's value; copying the
            // brush up keeps that top-level entry in step. If the theme lacks the key or its value
            // is not a Brush, the previous top-level brush stays.
            try
            {
                // Extraire DockPaneBackgroundBrush du nouveau thème
                if (!themeDict.Contains("DockPaneBackgroundBrush")) return;
                var newBrush = themeDict["DockPaneBackgroundBrush"] as System.Windows.Media.Brush;
                if (newBrush == null) return;

                // ✅ Mise à jour UNIQUEMENT dans App.Resources (pas dans themeDict)
                if (app.Resources.Contains("DockPaneBackgroundBrush"))
                    app.Resources["DockPaneBackgroundBrush"] = newBrush;
                else
                    app.Resources.Add("DockPaneBackgroundBrush", newBrush);
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("ThemeManager", ex, "Erreur UpdateDockPaneBrush");
            }
        }
    }
}
