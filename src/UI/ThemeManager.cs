using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using System;
using Windows.UI;

namespace DraneRen.MouseOps.UI
{
    /// <summary>
    /// Переключение тем GhostUI↔PersistentUI. Цвета берутся из словарей GhostTheme.xaml и PersistentTheme.xaml
    /// и переносятся в кисти из App.Resources — мгновенно или через ColorAnimation на каждой кисти для плавного перехода.
    /// </summary>
    public static class ThemeManager
    {
        private const int TransitionMs = 300;
        public static bool IsGhost { get; private set; }
        private static ResourceDictionary? _ghostSource;
        private static ResourceDictionary? _persistentSource;
        // The last fade; a finished storyboard keeps holding its colours over the brushes' own.
        private static Storyboard? _fade;
        private static ResourceDictionary GhostSource
        {
            // The dictionary is loaded on first use and then cached for the lifetime of the
            // process.
            get => _ghostSource ??= new ResourceDictionary { Source = new System.Uri("ms-appx:///UI/GhostTheme.xaml") };
        }
        private static ResourceDictionary PersistentSource
        {
            get => _persistentSource ??= new ResourceDictionary { Source = new System.Uri("ms-appx:///UI/PersistentTheme.xaml") };
        }
        // Color key in the theme file; resource key in App.Resources where the brush is stored.
        private static readonly (string ColorKey, string BrushKey)[] ThemePairs =
        {
            ("AppBackgroundColor", "AppBackgroundBrush"),
            ("AppSurfaceColor", "AppSurfaceBrush"),
            ("AppBorderColor", "AppBorderBrush"),
            ("AppTextPrimaryColor", "AppTextPrimaryBrush"),
            ("AppTextSecondaryColor", "AppTextSecondaryBrush"),
            ("AppAccentColor", "AppAccentBrush"),
            ("AppAccentHoverColor", "AppAccentHoverBrush"),
            ("AppAccentPressedColor", "AppAccentPressedBrush"),
            ("AppControlBackgroundColor", "AppControlBackgroundBrush"),
            ("AppInputBackgroundColor", "AppInputBackgroundBrush"),
            ("AppWarningColor", "AppWarningBrush"),
            ("AppTargetHighlightColor", "AppTargetHighlightBrush"),
        };
        /// <summary>
        /// Applies the theme instantly, without animation.
        /// </summary>
        public static void SnapTo(bool ghostMode)
        {
            var app = Application.Current;
            // With no current Application there are no brushes to update, so IsGhost stays
            // unchanged as well.
            if (app is null) return;
            // The last fade is stopped so the colours set below are not hidden under its held ones.
            _fade?.Stop();
            var source = ghostMode ? GhostSource : PersistentSource;
            foreach (var (colorKey, brushKey) in ThemePairs)
            {
                // Keys missing from the theme file, or values that are not a Color, are skipped,
                // and that brush keeps its current colour.
                if (!source.TryGetValue(colorKey, out var color) || color is not Color newColor)
                    continue;
                if (!app.Resources.TryGetValue(brushKey, out var brush))
                    continue;
                // Only SolidColorBrush resources are updated; brushes of any other type under
                // these keys stay unchanged.
                if (brush is SolidColorBrush solid)
                    solid.Color = newColor;
            }
            IsGhost = ghostMode;
        }
        /// <summary>
        /// Применяет тему анимированно: каждый Brush в App.Resources получает ColorAnimation из текущего Color в целевой.
        /// </summary>
        public static void ApplyTheme(bool ghostMode)
        {
            var app = Application.Current;
            if (app is null) return;

            var source = ghostMode ? GhostSource : PersistentSource;
            var storyboard = new Storyboard();

            foreach (var (colorKey, brushKey) in ThemePairs)
            {
                if (!source.TryGetValue(colorKey, out var colorObj) || colorObj is not Color targetColor)
                    continue;
                if (!app.Resources.TryGetValue(brushKey, out var brushObj))
                    continue;
                if (brushObj is not SolidColorBrush brush)
                    continue;

                // No From is set, so each animation starts from the brush's current colour; a
                // switch made mid-fade continues smoothly from wherever the previous fade left
                // off.
                var anim = new ColorAnimation
                {
                    To = targetColor,
                    Duration = TimeSpan.FromMilliseconds(TransitionMs),
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                };
                // The animation targets the shared brush object from App.Resources, so every
                // element bound to that brush fades together.
                Storyboard.SetTarget(anim, brush);
                Storyboard.SetTargetProperty(anim, nameof(SolidColorBrush.Color));
                storyboard.Children.Add(anim);
            }

            // An empty storyboard is not started; this happens when the theme file has none of the
            // listed colour keys or no brush is found.
            if (storyboard.Children.Count > 0)
            {
                storyboard.Begin();
                _fade = storyboard;
            }

            // IsGhost changes as soon as the fade begins, not when it finishes.
            IsGhost = ghostMode;
        }
    }
}
