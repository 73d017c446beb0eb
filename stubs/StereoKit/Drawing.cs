// A stand-in for StereoKit, not StereoKit itself: a headless replacement so the app's code runs
// here. Real math, idle input, drawing does nothing. This file holds the drawing types: they keep
// what they are given where it is read back, and draw nothing.
namespace StereoKit;

public struct Vertex
{
    public Vec3 pos;
    public Vec3 norm;
    public Vec2 uv;
    public Color32 col;

    public Vertex(Vec3 position, Vec3 normal, Vec2 textureCoordinates, Color32 color)
    {
        pos = position; norm = normal; uv = textureCoordinates; col = color;
    }
}

public struct LinePoint
{
    public Vec3 pt;
    public Color32 color;
    public float thickness;

    public LinePoint(Vec3 point, Color32 color, float thickness) { pt = point; this.color = color; this.thickness = thickness; }
}

public static class Lines
{
    public static void Add(Vec3 start, Vec3 end, Color32 color, float thickness) { }
    public static void Add(in LinePoint[] points) { }
}

public enum TextAlign { Center, CenterLeft, TopCenter }

public static class Text
{
    public static void Add(string text, Matrix transform, TextStyle style, TextAlign position = TextAlign.Center,
        TextAlign align = TextAlign.Center, float offX = 0, float offY = 0, float offZ = 0) { }
    public static void Add(string text, Matrix transform, TextAlign position = TextAlign.Center,
        TextAlign align = TextAlign.Center, float offX = 0, float offY = 0, float offZ = 0) { }

    /// <summary>
    /// Only the character height is kept; the font, material and colour are dropped, whereas
    /// StereoKit builds the style from all of them.
    /// </summary>
    public static TextStyle MakeStyle(Font font, float characterHeightMeters, Material material, Color colorGamma) =>
        new(characterHeightMeters);
}

public struct TextStyle
{
    readonly float charHeight;

    internal TextStyle(float charHeight) { this.charHeight = charHeight; }

    public static TextStyle Default { get; } = new(0.02f);

    public float CharHeight => charHeight;

    public static TextStyle FromFont(Font font, float characterHeightMeters, Color colorGamma) => new(characterHeightMeters);
}

public sealed class Font
{
    Font(string id) { Id = id; }

    public string Id { get; }

    public static Font Default { get; } = new("default");

    /// <summary>Null when the first file (the font itself) isn't in the assets folder; the
    /// files after it are fallbacks.</summary>
    public static Font? FromFile(params string[] fontFiles) =>
        fontFiles.Length > 0 && File.Exists(SK.AssetPath(fontFiles[0])) ? new Font(string.Join(";", fontFiles)) : null;
}

public sealed class Shader
{
    Shader() { }

    /// <summary>Null when the file isn't in the assets folder.</summary>
    public static Shader? FromFile(string file) => File.Exists(SK.AssetPath(file)) ? new Shader() : null;
}

public enum Transparency { Blend, Add }

public enum Cull { None }

public sealed class Material
{
    Material() { }
    public Material(Shader shader) { }

    public static Material Unlit { get; } = new();

    public Transparency Transparency { get; set; }
    public bool DepthWrite { get; set; }
    public Cull FaceCull { get; set; }
    public int QueueOffset { get; set; }

    /// <summary>
    /// Only the four property values are copied into a new object, while StereoKit's Copy makes a
    /// new material asset with the same shader and parameters.
    /// </summary>
    public Material Copy() => (Material)MemberwiseClone();

    public void SetFloat(string name, float value) { }
    public void SetTexture(string name, Tex value) { }
}

public enum RenderLayer { Layer0 }

public sealed class Mesh
{
    public static Mesh Cube { get; } = new();

    public bool KeepData { get; set; }
    public Bounds Bounds { get; set; }

    /// <summary>
    /// calculateBounds is ignored and no vertices are kept, so Bounds stays at whatever was last
    /// assigned, unlike StereoKit, which computes the bounds from the vertices when asked.
    /// </summary>
    public void SetVerts(Vertex[] vertices, bool calculateBounds = true) { }
    public void SetInds(uint[] indices) { }
    public void SetData(Vertex[] vertices, uint[] indices, bool calculateBounds = true) { }

    public void Draw(Material material, Matrix transform) { }
    public void Draw(Material material, Matrix transform, Color colorLinear, RenderLayer layer = RenderLayer.Layer0) { }
}

[Flags]
public enum TexType { ImageNomips = 1, Dynamic = 2 }

public enum TexFormat { RGBA128 }

public enum TexSample { Point }

public enum TexAddress { Clamp }

public sealed class Tex
{
    public Tex(TexType textureType, TexFormat textureFormat) { }

    public TexSample SampleMode { get; set; }
    public TexAddress AddressMode { get; set; }

    public void SetColors(int width, int height, Color[] data) { }
}
