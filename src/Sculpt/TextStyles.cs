/*
 * Loads the app's fonts and builds shared text styles, in static fields, for window UI and for
 * in-room labels. Load must run before any style is read: it clears both caches, loads each font
 * with a symbols fallback, then builds the styles. When a window material is given, window styles
 * share one copy of it per font; room styles always use each font's own material. WindowStyle
 * builds further window styles on demand and caches them.
 */
using StereoKit;

namespace Sculpt;

public static class TextStyles
{
    public const string BodyFontFile = "Fonts/Nunito-Medium.ttf";
    public const string DisplayFontFile = "Fonts/Fredoka-Regular.ttf";
    public const string NumbersFontFile = "Fonts/AtkinsonHyperlegible-Regular.ttf";

    public const string SymbolsFontFile = "Fonts/SymbolsFallback.ttf";
    public const string ShapeFontFile = "Fonts/Shapes7.ttf";

    public static Font Body;
    public static Font Display;
    public static Font Numbers;
    public static Font Shapes;

    public const float Scale = 0.8f;
    public const float WindowSize = 0.01f;
    public const float TitleSize = 0.01f;
    public const float TipSize = 0.0075f;
    public const float CountdownSize = 0.05f;
    public const float CalloutSize = 0.02f;
    public const float CoilNameSize = 0.0075f;
    public static readonly Color CalloutColour = Color.HSV(0.12f, 0.6f, 1f);
    public static readonly Color RecordColour = new Color(0.95f, 0.22f, 0.22f);

    public static TextStyle Window;
    public static TextStyle Title;
    public static TextStyle Tip;
    public static TextStyle Countdown;
    public static TextStyle Callout;
    public static TextStyle CoilName;
    public static TextStyle Record;
    public static TextStyle ShapesForButtons;
    public static TextStyle RoomLabel;
    public static TextStyle RoomTitle;
    public static TextStyle RoomNumber;
    public static TextStyle RoomNote;
    public static Material WindowMaterial;

    public static void Load(Material windowMaterial)
    {
        WindowMaterial = windowMaterial;
        // Both caches hold materials and styles made from the previous WindowMaterial and fonts,
        // so they are emptied before anything is rebuilt.
        fontMaterials.Clear();
        cache.Clear();
        Body = LoadFont(BodyFontFile);
        Display = LoadFont(DisplayFontFile);
        Numbers = LoadFont(NumbersFontFile);
        Shapes = LoadFont(ShapeFontFile);

        Window = InWindow(Body, WindowSize * Scale);
        Title = InWindow(Display, TitleSize * Scale);
        Tip = InWindow(Body, TipSize * Scale);
        // Countdown and Callout skip Scale and keep their full sizes, 0.05 and 0.02, whereas
        // Window is 0.01 × 0.8 = 0.008.
        Countdown = InWindow(Display, CountdownSize);
        Callout = InWindow(Display, CalloutSize, CalloutColour);
        CoilName = InWindow(Body, CoilNameSize * Scale);
        Record = InWindow(Body, WindowSize * Scale, RecordColour);
        // Three times the Window size: 0.01 × 0.8 × 3 = 0.024.
        ShapesForButtons = InWindow(Shapes, WindowSize * Scale * 3f);

        // Every room style takes the default style's character height, so the four differ only by
        // font.
        float roomScale = TextStyle.Default.CharHeight;
        RoomLabel  = InRoom(Body,    roomScale);
        RoomTitle  = InRoom(Display, roomScale);
        RoomNumber = InRoom(Numbers, roomScale);
        RoomNote   = InRoom(Numbers, roomScale);
    }

    private static readonly Dictionary<(float size, float r, float g, float b, float a, Font font), TextStyle> cache = new();

    public static TextStyle WindowStyle(float size, Color colour, Font font = null)
    {
        // A null font is keyed as Body, so a null request and a Body request share one cache
        // entry.
        var key = (size, colour.r, colour.g, colour.b, colour.a, font ?? TextStyles.Body);
        if (!cache.TryGetValue(key, out var style))
            cache[key] = style = InWindow(font ?? Body, size, colour);
        return style;
    }

    private static TextStyle InWindow(Font font, float size, Color? colour = null)
    {
        Font f = font ?? Font.Default;
        Color c = colour ?? Color.White;
        // With no window material, the style gets the font's own material. Otherwise it gets that
        // font's shared copy from MaterialFor.
        return WindowMaterial == null
            ? TextStyle.FromFont(f, size, c)
            : Text.MakeStyle(f, size, MaterialFor(f), c);
    }

    private static readonly Dictionary<string, Material> fontMaterials = new();

    private static Material MaterialFor(Font font)
    {
        if (!fontMaterials.TryGetValue(font.Id, out var material))
        {
            material = WindowMaterial.Copy();
            // The queue offset is set on the copy so it matches the window material's draw order.
            material.QueueOffset = WindowMaterial.QueueOffset;
            fontMaterials[font.Id] = material;
        }
        return material;
    }

    private static TextStyle InRoom(Font font, float size) =>
        TextStyle.FromFont(font ?? Font.Default, size, Color.White);

    private static Font LoadFont(string file)
    {
        // SymbolsFontFile is passed as the fallback for glyphs the main font lacks. A null result
        // is kept, and InWindow and InRoom then use Font.Default.
        Font font = Font.FromFile(file, SymbolsFontFile);
        if (font == null)
            Log.Warn($"TextStyles: {file} missing; using StereoKit's default font.");
        return font;
    }
}
