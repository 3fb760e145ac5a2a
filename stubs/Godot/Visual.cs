// Stand-in for Godot's 3D display nodes and materials (GodotSharp GeometryInstance3D, Sprite3D,
// Material, BaseMaterial3D, StandardMaterial3D): plain holders of the settings the mod writes; there
// is no renderer to read them.
namespace Godot
{
    public class GeometryInstance3D : Node3D
    {
        public Material MaterialOverride { get; set; }
    }

    public class Sprite3D : GeometryInstance3D
    {
        public Texture2D Texture { get; set; }
    }

    public class Material : Resource { }

    public class BaseMaterial3D : Material
    {
        public enum ShadingModeEnum { Unshaded = 0, PerPixel = 1 }
        public enum TransparencyEnum { Disabled = 0, Alpha = 1 }
        public enum CullModeEnum { Back = 0, Disabled = 2 }

        public Texture2D AlbedoTexture { get; set; }
        public Color AlbedoColor { get; set; } = new Color(1, 1, 1, 1);
        public bool VertexColorUseAsAlbedo { get; set; }
        public ShadingModeEnum ShadingMode { get; set; } = ShadingModeEnum.PerPixel;
        public TransparencyEnum Transparency { get; set; } = TransparencyEnum.Disabled;
        public CullModeEnum CullMode { get; set; } = CullModeEnum.Back;
        public bool NoDepthTest { get; set; }
    }

    public class StandardMaterial3D : BaseMaterial3D { }
}
