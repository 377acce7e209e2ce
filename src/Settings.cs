/*
 * Declares every option of the add-on as a static ConfigEntry and binds all of them to one BepInEx
 * ConfigFile in Bind. Bind calls the private Add helper once per option. Add stamps each entry
 * with the next lower Order number and an advanced flag, then wraps the description and optional
 * range into a ConfigDescription. Other code, such as TargetCollector, reads the fields' Value
 * directly, so Bind must have run before any of them is touched.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace SolvoTia
{
    /// <summary>
    /// Every value in the Configuration Manager panel. Each one gets a description, a
    /// valid range where that prevents nonsense, and an Order number (bigger = higher up);
    /// that is what makes Configuration Manager sort the entries at all.
    /// </summary>
    internal static class Settings
    {
        /// <summary>
        /// These are the section names. The two-digit prefixes make plain alphabetical order match
        /// the numbering. Each string is also the section header in the config file, so renaming
        /// one makes BepInEx bind its entries afresh at their defaults.
        /// </summary>
        private const string General = "01 - General";
        private const string Targets = "02 - Players";
        private const string Visibility = "03 - Visibility";
        private const string Look = "04 - Arrow";
        private const string Colors = "05 - Colors";
        private const string Edge = "06 - Screen edge";
        private const string Labels = "07 - Labels";
        private const string Highlight = "08 - Highlight";
        private const string Rules = "09 - Highlight rules";
        private const string FillSection = "10 - Highlight fill";
        private const string StrokeSection = "11 - Highlight outline";
        private const string GlowSection = "12 - Highlight glow";
        private const string QualitySection = "13 - Highlight quality";
        private const string Advanced = "14 - Advanced";

        /// <summary>
        /// Every field stays null until Bind assigns it, so reading Value earlier throws a
        /// NullReferenceException.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<KeyboardShortcut> ToggleKey;
        internal static ConfigEntry<KeyboardShortcut> HighlightToggleKey;
        internal static ConfigEntry<bool> ToggleMessage;
        internal static ConfigEntry<bool> HideInMenus;

        /// <summary>
        /// TargetCollector.Collect reads IncludeDistantPlayers and ShowDeadPlayers on every call,
        /// so a change in the panel takes effect at its next call.
        /// </summary>
        internal static ConfigEntry<bool> IncludeDistantPlayers;
        internal static ConfigEntry<bool> ShowDeadPlayers;
        internal static ConfigEntry<float> MinDistance;
        internal static ConfigEntry<float> MaxDistance;

        /// <summary>
        /// OnScreenInset is a percentage that can be negative (-10 to 30). FadeTime is in seconds,
        /// where 0 is allowed.
        /// </summary>
        internal static ConfigEntry<float> OnScreenInset;
        internal static ConfigEntry<float> FadeTime;

        internal static ConfigEntry<ArrowShape> Shape;
        /// <summary>
        /// Size is in HUD units. OutlineThickness, FarScale and PulseAmount are fractions: of half
        /// the size, of Size and of the size, as their descriptions state.
        /// </summary>
        internal static ConfigEntry<float> Size;
        internal static ConfigEntry<float> OutlineThickness;
        internal static ConfigEntry<float> FarScale;
        internal static ConfigEntry<float> PulseAmount;
        internal static ConfigEntry<float> PulseSpeed;

        internal static ConfigEntry<ColorMode> ColorModeSetting;
        /// <summary>
        /// The near and far colors and opacities pair with NearDistance and FarDistance. Both
        /// opacities have a floor of 0.05, so these two entries cannot be set to zero.
        /// </summary>
        internal static ConfigEntry<Color> NearColor;
        internal static ConfigEntry<Color> FarColor;
        internal static ConfigEntry<Color> OutlineColor;
        internal static ConfigEntry<float> NearOpacity;
        internal static ConfigEntry<float> FarOpacity;
        internal static ConfigEntry<float> NearDistance;
        internal static ConfigEntry<float> FarDistance;

        /// <summary>
        /// EdgeMargin is in HUD units, from 0 to 300.
        /// </summary>
        internal static ConfigEntry<EdgeShape> EdgeShapeSetting;
        internal static ConfigEntry<float> EdgeMargin;

        internal static ConfigEntry<bool> ShowDistance;
        internal static ConfigEntry<bool> ShowName;
        /// <summary>
        /// Four label fields are bound under different key names (FontSize, TextColor, TextOutline,
        /// TextGap), so those are the names a user sees in the file and panel.
        /// </summary>
        internal static ConfigEntry<int> LabelFontSize;
        internal static ConfigEntry<Color> LabelColor;
        internal static ConfigEntry<bool> LabelOutline;
        internal static ConfigEntry<float> LabelGap;

        // Body highlight: an outline, a glow and a fill on every player, also through walls.
        internal static ConfigEntry<bool> HlEnabled;
        /// <summary>
        /// The highlight sections reuse keys such as Enabled, ColorMode, FadeTime, MaxDistance and
        /// PulseSpeed from other sections. BepInEx keeps them apart because an entry is identified
        /// by section plus key.
        /// </summary>
        internal static ConfigEntry<HighlightColorMode> HlColorMode;
        /// <summary>
        /// This is an int entry with a range of 1 to 16; its description says the nearest players
        /// are chosen first.
        /// </summary>
        internal static ConfigEntry<int> HlMaxPlayers;
        internal static ConfigEntry<float> HlMaxDistance;
        internal static ConfigEntry<bool> HlDistantPlayers;
        internal static ConfigEntry<float> HlFadeTime;
        internal static ConfigEntry<float> HlPulseAmount;
        internal static ConfigEntry<float> HlPulseSpeed;

        // Distance rule plus visible / hidden behind a wall, each with its own near and
        // far opacity.
        internal static ConfigEntry<float> HlNearDistance;
        /// <summary>
        /// Visible and hidden opacities each form a near/far pair over the same HlNearDistance to
        /// HlFarDistance span. The defaults are 4 m and 16 m, with visible-near at 0 and the other
        /// three at 1.
        /// </summary>
        internal static ConfigEntry<float> HlFarDistance;
        internal static ConfigEntry<float> HlVisibleNearOpacity;
        internal static ConfigEntry<float> HlVisibleFarOpacity;
        internal static ConfigEntry<float> HlHiddenNearOpacity;
        internal static ConfigEntry<float> HlHiddenFarOpacity;
        /// <summary>
        /// HlOcclusionSmoothing is a duration in seconds, from 0 to 1.
        /// </summary>
        internal static ConfigEntry<float> HlOcclusionSmoothing;

        // Fill / outline / glow.
        internal static ConfigEntry<bool> HlFillEnabled;
        /// <summary>
        /// Each layer (fill, outline, glow) has its own enable switch, opacity and color. Its
        /// description applies the color only under HlColorMode Single.
        /// </summary>
        internal static ConfigEntry<float> HlFillOpacity;
        internal static ConfigEntry<Color> HlFillColor;
        internal static ConfigEntry<bool> HlStrokeEnabled;
        /// <summary>
        /// Outline width and glow size are in pixels at 1080p (0 to 12 and 0 to 60).
        /// HlGlowIntensity goes up to 3, unlike the opacities, which stop at 1.
        /// </summary>
        internal static ConfigEntry<float> HlStrokeWidth;
        internal static ConfigEntry<float> HlStrokeOpacity;
        internal static ConfigEntry<Color> HlStrokeColor;
        internal static ConfigEntry<bool> HlGlowEnabled;
        internal static ConfigEntry<float> HlGlowSize;
        internal static ConfigEntry<float> HlGlowIntensity;
        internal static ConfigEntry<float> HlGlowOpacity;
        internal static ConfigEntry<Color> HlGlowColor;

        // Anti-aliasing and detail of the outline + glow.
        internal static ConfigEntry<HighlightQuality> HlQuality;

        /// <summary>
        /// HlResolution is a scale from 0.25 to 1, where 1 is the full-resolution default.
        /// </summary>
        internal static ConfigEntry<float> HlResolution;

        /// <summary>
        /// When TestTarget is on, TargetCollector adds a fake player circling the local one.
        /// </summary>
        internal static ConfigEntry<bool> TestTarget;
        internal static ConfigEntry<bool> HlFlipImage;
        internal static ConfigEntry<bool> DebugLogging;

        /// <summary>
        /// Call this once with the add-on's ConfigFile. The order of the Add calls below is the
        /// display order, because each call takes the next lower Order number.
        /// </summary>
        internal static void Bind(ConfigFile c)
        {
            // Resetting the counter makes a repeated Bind produce the same numbers. The 65 entries
            // run from 1000 for Enabled down to 936 for DebugLogging.
            order = 1000;

            Enabled = Add(c, General, "Enabled", true, "Schaltet den ganzen Mod an oder aus (Pfeile und Markierungen).");
            // KeyboardShortcut takes the main key first and the modifiers after it, so the default
            // is B pressed while LeftAlt is held.
            ToggleKey = Add(c, General, "ToggleKey", new KeyboardShortcut(KeyCode.B, KeyCode.LeftAlt), "Tastenkürzel zum Ein-/Ausschalten im Spiel. Wird ignoriert, solange du im Chat oder in der Konsole tippst.");
            HighlightToggleKey = Add(c, General, "HighlightToggleKey", new KeyboardShortcut(KeyCode.H, KeyCode.LeftAlt), "Tastenkürzel zum Ein-/Ausschalten nur der Körper-Markierung (Umriss, Glow, Füllung).");
            ToggleMessage = Add(c, General, "ToggleMessage", true, "Zeigt beim Umschalten per Tastenkürzel kurz eine Meldung oben links.");
            HideInMenus = Add(c, General, "HideInMenus", true, "Blendet Pfeile und Markierungen aus, solange Karte, Inventar, Händler oder Menü offen sind.");

            IncludeDistantPlayers = Add(c, Targets, "IncludeDistantPlayers", true, "Auch Spieler markieren, die zu weit weg geladen sind. Ihre Position kommt vom Server (wie auf der Karte): wer seine Position auf der Karte versteckt, bleibt auch hier versteckt.");
            ShowDeadPlayers = Add(c, Targets, "ShowDeadPlayers", false, "Auch tote (geladene) Spieler markieren.");
            // MinDistance and MaxDistance are in meters. Their ranges are bound separately.
            MinDistance = Add(c, Targets, "MinDistance", 0f, "Spieler, die näher als so viele Meter sind, bekommen keinen Pfeil.", new AcceptableValueRange<float>(0f, 500f));
            // MaxDistance's range starts at 0, which its description presents to the user as
            // unlimited rather than as a real limit.
            MaxDistance = Add(c, Targets, "MaxDistance", 0f, "Spieler, die weiter als so viele Meter weg sind, bekommen keinen Pfeil. 0 = unbegrenzt.", new AcceptableValueRange<float>(0f, 10000f));

            OnScreenInset = Add(c, Visibility, "OnScreenInset", 0f, "Wie früh der Pfeil erscheint, in % der Bildschirmgröße. 0 = erst wenn der Spieler wirklich aus dem Bild ist. Positiv = schon kurz vor dem Rand, negativ = erst etwas hinter dem Rand. Wände spielen keine Rolle: nur ob der Spieler im Kamerabild ist.", new AcceptableValueRange<float>(-10f, 30f));
            FadeTime = Add(c, Visibility, "FadeTime", 0.15f, "Sekunden zum Ein- und Ausblenden eines Pfeils. 0 = sofort.", new AcceptableValueRange<float>(0f, 2f));

            Shape = Add(c, Look, "Shape", ArrowShape.Pointer, "Form des Pfeils: Pointer, Arrow, Chevron oder Triangle.");
            // Size is limited to 10–128; the default is 34.
            Size = Add(c, Look, "Size", 34f, "Größe des Pfeils inklusive Umriss, in HUD-Einheiten (etwa Pixel bei 1080p).", new AcceptableValueRange<float>(10f, 128f));
            OutlineThickness = Add(c, Look, "OutlineThickness", 0.12f, "Dicke des Umrisses (Anteil der halben Pfeilgröße). 0 = kein Umriss.", new AcceptableValueRange<float>(0f, 0.3f));
            FarScale = Add(c, Look, "FarScale", 0.7f, "Größe bei FarDistance und darüber, als Anteil von Size. 1 = Größe bleibt gleich.", new AcceptableValueRange<float>(0.2f, 1.5f));
            PulseAmount = Add(c, Look, "PulseAmount", 0f, "Wie stark der Pfeil pulsiert (Anteil der Größe). 0 = aus.", new AcceptableValueRange<float>(0f, 0.5f));
            PulseSpeed = Add(c, Look, "PulseSpeed", 1.5f, "Pulse pro Sekunde.", new AcceptableValueRange<float>(0.1f, 6f));

            // The enum default is written to the file by name, so the names in the description
            // must match the enum's members.
            ColorModeSetting = Add(c, Colors, "ColorMode", ColorMode.Distance, "Distance = Verlauf Near→Far. PerPlayer = jeder Spieler hat seine eigene Farbe. Single = immer NearColor.");
            NearColor = Add(c, Colors, "NearColor", new Color(1f, 0.78f, 0.2f, 1f), "Farbe bei NearDistance und darunter (bei ColorMode Single: die einzige Farbe).");
            FarColor = Add(c, Colors, "FarColor", new Color(0.55f, 0.78f, 0.9f, 1f), "Farbe bei FarDistance und darüber.");
            OutlineColor = Add(c, Colors, "OutlineColor", new Color(0.12f, 0.08f, 0.05f, 1f), "Farbe des Umrisses (der Alphawert zählt mit).");
            NearOpacity = Add(c, Colors, "NearOpacity", 1f, "Deckkraft bei NearDistance und darunter.", new AcceptableValueRange<float>(0.05f, 1f));
            FarOpacity = Add(c, Colors, "FarOpacity", 0.75f, "Deckkraft bei FarDistance und darüber.", new AcceptableValueRange<float>(0.05f, 1f));
            // NearDistance may be 0, but FarDistance starts at 1.
            NearDistance = Add(c, Colors, "NearDistance", 20f, "Entfernung in Metern, bis zu der Größe, Farbe und Deckkraft ihren 'Nah'-Wert haben.", new AcceptableValueRange<float>(0f, 1000f));
            FarDistance = Add(c, Colors, "FarDistance", 300f, "Entfernung in Metern, ab der Größe, Farbe und Deckkraft ihren 'Fern'-Wert haben.", new AcceptableValueRange<float>(1f, 5000f));

            EdgeShapeSetting = Add(c, Edge, "EdgeShape", EdgeShape.Rectangle, "Rectangle = Pfeile laufen am Bildschirmrand entlang. Ellipse = auf einem Oval, die Ecken bleiben frei.");
            EdgeMargin = Add(c, Edge, "EdgeMargin", 28f, "Abstand des Pfeils zum Bildschirmrand in HUD-Einheiten.", new AcceptableValueRange<float>(0f, 300f));

            ShowDistance = Add(c, Labels, "ShowDistance", true, "Zeigt die Entfernung (z. B. 120 m oder 1.4 km) neben dem Pfeil.");
            ShowName = Add(c, Labels, "ShowName", false, "Zeigt den Spielernamen neben dem Pfeil.");
            // This is an int entry, so it takes an int range; a float range would not match the
            // entry type.
            LabelFontSize = Add(c, Labels, "FontSize", 15, "Schriftgröße des Textes.", new AcceptableValueRange<int>(8, 40));
            LabelColor = Add(c, Labels, "TextColor", new Color(1f, 0.96f, 0.85f, 1f), "Farbe des Textes.");
            LabelOutline = Add(c, Labels, "TextOutline", true, "Dunkler Rand um den Text, damit er auf jedem Hintergrund lesbar bleibt.");
            LabelGap = Add(c, Labels, "TextGap", 4f, "Abstand zwischen Pfeil und Text.", new AcceptableValueRange<float>(0f, 40f));

            HlEnabled = Add(c, Highlight, "Enabled", true, "Markiert Mitspieler im Bild mit Umriss, Glow und Füllung - auch durch Wände hindurch.");
            HlColorMode = Add(c, Highlight, "ColorMode", HighlightColorMode.Single, "Single = die Farben aus den Abschnitten Fill/Outline/Glow. PerPlayer = jeder Spieler hat seine eigene Farbe (dieselbe wie bei den Pfeilen, bei allen Clients gleich).");
            // This is the only int entry in the highlight sections; the default is 8 and the cap
            // is 16.
            HlMaxPlayers = Add(c, Highlight, "MaxPlayers", 8, "Wie viele Spieler gleichzeitig markiert werden (die nächsten zuerst). Spart Leistung.", new AcceptableValueRange<int>(1, 16));
            HlMaxDistance = Add(c, Highlight, "MaxDistance", 0f, "Spieler, die weiter als so viele Meter weg sind, werden nicht markiert. 0 = unbegrenzt.", new AcceptableValueRange<float>(0f, 2000f));
            HlDistantPlayers = Add(c, Highlight, "DistantPlayers", true, "Auch Spieler markieren, die nicht geladen sind (nur per Serverposition bekannt). Sie haben keinen Körper im Spiel, deshalb wird eine Kapsel in Spielergröße markiert.");
            HlFadeTime = Add(c, Highlight, "FadeTime", 0.2f, "Sekunden zum Ein- und Ausblenden einer Markierung. 0 = sofort.", new AcceptableValueRange<float>(0f, 2f));
            HlPulseAmount = Add(c, Highlight, "PulseAmount", 0f, "Wie stark die Markierung pulsiert (Anteil der Deckkraft). 0 = aus.", new AcceptableValueRange<float>(0f, 1f));
            HlPulseSpeed = Add(c, Highlight, "PulseSpeed", 1f, "Pulse pro Sekunde.", new AcceptableValueRange<float>(0.1f, 6f));

            HlNearDistance = Add(c, Rules, "NearDistance", 4f, "Entfernung in Metern, bis zu der ein SICHTBARER Spieler (keine Wand dazwischen) den 'Nah'-Wert hat.", new AcceptableValueRange<float>(0f, 100f));
            // The default span of 4 m to 16 m is much shorter than the arrows' span of 20 m to 300
            // m.
            HlFarDistance = Add(c, Rules, "FarDistance", 16f, "Entfernung in Metern, ab der ein sichtbarer Spieler den 'Fern'-Wert hat. Dazwischen weicher Übergang.", new AcceptableValueRange<float>(1f, 500f));
            HlVisibleNearOpacity = Add(c, Rules, "VisibleNearOpacity", 0f, "Deckkraft der Markierung für einen sichtbaren Spieler bei NearDistance und darunter. 0 = ganz nah ist keine Markierung nötig.", new AcceptableValueRange<float>(0f, 1f));
            HlVisibleFarOpacity = Add(c, Rules, "VisibleFarOpacity", 1f, "Deckkraft für einen sichtbaren Spieler bei FarDistance und darüber.", new AcceptableValueRange<float>(0f, 1f));
            HlHiddenNearOpacity = Add(c, Rules, "HiddenNearOpacity", 1f, "Deckkraft für einen Spieler HINTER einer Wand bei NearDistance und darunter.", new AcceptableValueRange<float>(0f, 1f));
            HlHiddenFarOpacity = Add(c, Rules, "HiddenFarOpacity", 1f, "Deckkraft für einen Spieler hinter einer Wand bei FarDistance und darüber.", new AcceptableValueRange<float>(0f, 1f));
            HlOcclusionSmoothing = Add(c, Rules, "OcclusionSmoothing", 0.15f, "Sekunden, die der Übergang sichtbar <-> verdeckt dauert. Verhindert Flackern an Ecken und Zäunen. Ist ein Spieler nur teilweise verdeckt, wird die Markierung anteilig gemischt.", new AcceptableValueRange<float>(0f, 1f));

            HlFillEnabled = Add(c, FillSection, "Enabled", true, "Füllt den ganzen Körper ein. Aus = nur Umriss + Glow.");
            HlFillOpacity = Add(c, FillSection, "Opacity", 0.28f, "Deckkraft der Körperfüllung.", new AcceptableValueRange<float>(0f, 1f));
            HlFillColor = Add(c, FillSection, "Color", new Color(1f, 0.78f, 0.2f, 1f), "Farbe der Füllung (bei ColorMode Single).");
            HlStrokeEnabled = Add(c, StrokeSection, "Enabled", true, "Zeichnet einen Umriss um den Körper (nur außen, nicht innen).");
            HlStrokeWidth = Add(c, StrokeSection, "Width", 2f, "Dicke des Umrisses um den Körper, in Pixeln bei 1080p.", new AcceptableValueRange<float>(0f, 12f));
            HlStrokeOpacity = Add(c, StrokeSection, "Opacity", 1f, "Deckkraft des Umrisses.", new AcceptableValueRange<float>(0f, 1f));
            HlStrokeColor = Add(c, StrokeSection, "Color", new Color(1f, 0.95f, 0.7f, 1f), "Farbe des Umrisses (bei ColorMode Single).");
            HlGlowEnabled = Add(c, GlowSection, "Enabled", true, "Leuchten um den Körper. Es liegt nur außen um den Umriss, nie über dem Körper.");
            HlGlowSize = Add(c, GlowSection, "Size", 14f, "Reichweite des Leuchtens um den Körper, in Pixeln bei 1080p.", new AcceptableValueRange<float>(0f, 60f));
            HlGlowIntensity = Add(c, GlowSection, "Intensity", 1f, "Helligkeit des Glows. Höher = kräftigerer, breiterer Kern.", new AcceptableValueRange<float>(0f, 3f));
            HlGlowOpacity = Add(c, GlowSection, "Opacity", 1f, "Gesamtdeckkraft des Glows.", new AcceptableValueRange<float>(0f, 1f));
            HlGlowColor = Add(c, GlowSection, "Color", new Color(1f, 0.72f, 0.15f, 1f), "Farbe des Glows (bei ColorMode Single).");

            // The quality enum defaults to High.
            HlQuality = Add(c, QualitySection, "Quality", HighlightQuality.High, "Glätte von Umriss und Glow (Kantenglättung und Anzahl der Abtastpunkte). Niedriger = weniger Leistung.");

            HlResolution = Add(c, QualitySection, "Resolution", 1f, "Schärfe der Markierung. 1 = pixelgenau, kleiner = sparsamer, aber weicher. Es wird ohnehin nur der kleine Bildbereich um den Spieler berechnet.", new AcceptableValueRange<float>(0.25f, 1f));

            // The last three entries pass null for the range and true for advanced. They are the
            // only entries flagged that way; every other entry gets IsAdvanced false.
            TestTarget = Add(c, Advanced, "TestTarget", false, "Ein künstlicher Spieler kreist um dich, damit du den Mod allein testen kannst.", null, true);
            HlFlipImage = Add(c, Advanced, "FlipHighlightVertical", false, "Notschalter: spiegelt Füllung, Umriss und Glow senkrecht. Nur nötig, falls die Markierung trotz automatischer Erkennung auf dem Kopf steht.", null, true);
            DebugLogging = Add(c, Advanced, "DebugLogging", false, "Schreibt zusätzliche Meldungen ins BepInEx-Log.", null, true);
        }

        /// <summary>
        /// Add is generic over the entry type, so one helper binds bool, int, float, Color, enum
        /// and KeyboardShortcut entries. The range stays null wherever any value of the type is
        /// accepted.
        /// </summary>
        private static ConfigEntry<T> Add<T>(ConfigFile c, string section, string key, T value, string description, AcceptableValueBase range = null, bool advanced = false)
        {
            // The counter is post-decremented: this entry takes the current number and the next
            // entry gets one less. For example, Enabled gets 1000 and ToggleKey gets 999.
            var attrs = new ConfigurationManagerAttributes { Order = order--, IsAdvanced = advanced };
            // Bind loads any value already saved under this section and key. So value only serves
            // as the default for a key not yet in the file, and a range makes BepInEx clamp values
            // outside it.
            return c.Bind(section, key, value, new ConfigDescription(description, range, attrs));
        }

        /// <summary>
        /// The counter starts at 1000 and is reset at the start of Bind. Add is the only code that
        /// decrements it.
        /// </summary>
        private static int order = 1000;
    }

    /// <summary>
    /// The member names are written to the config file, so they match the names that the
    /// descriptions in Bind list.
    /// </summary>
    internal enum ArrowShape { Pointer, Arrow, Chevron, Triangle }

    internal enum ColorMode { Distance, PerPlayer, Single }

    internal enum EdgeShape { Rectangle, Ellipse }

    internal enum HighlightColorMode { Single, PerPlayer }

    internal enum HighlightQuality { Low, Medium, High, Ultra }
}
