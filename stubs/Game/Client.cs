// Part of the stand-in game (not the real game): the client's renderer, GUI and input, and the two
// sides' APIs. The renderer draws into one SKBitmap frame that can be saved as PNG.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SkiaSharp;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace StandIn
{
    public class ShaderProgram : IShaderProgram
    {
        readonly RenderApi render;
        public IShader FragmentShader { get; } = new Shader();
        /// <summary>The last values of each uniform, and how many uploads there were.</summary>
        public readonly Dictionary<string, float[]> Uniforms = new();
        public int Uploads, Compiles;
        public ShaderProgram(RenderApi render, string code) { this.render = render; FragmentShader.Code = code; }

        /// <summary>
        /// Compiles nothing and always reports success, only counting the call, where the game
        /// compiles the shader source and can fail.
        /// </summary>
        public bool Compile() { Compiles++; return true; }
        public void Use() => render.CurrentActiveShader = this;
        public void Stop() => render.CurrentActiveShader = null;
        /// <summary>
        /// Uniform values are only recorded, with a count of uploads, and never reach a GPU, so a
        /// value can be read back only from Uniforms.
        /// </summary>
        public void Uniform(string uniformName, float value) { Uniforms[uniformName] = new[] { value }; Uploads++; }
        public void Uniform(string uniformName, float x, float y, float z, float w) { Uniforms[uniformName] = new[] { x, y, z, w }; Uploads++; }

        class Shader : IShader { public string Code { get; set; } }
    }

    public class RenderApi : IRenderAPI
    {
        public readonly SKBitmap Frame;
        public readonly SKCanvas Canvas;
        readonly Dictionary<int, SKBitmap> textures = new();
        int nextTex = 1;
        public readonly ShaderProgram Final;
        public RenderApi(int w, int h)
        {
            Frame = new SKBitmap(w, h, SKColorType.Rgba8888, SKAlphaType.Premul);
            Canvas = new SKCanvas(Frame);
            using var s = typeof(RenderApi).Assembly.GetManifestResourceStream("final.fsh");
            Final = new ShaderProgram(this, new StreamReader(s).ReadToEnd());
        }

        public int FrameWidth => Frame.Width;
        public int FrameHeight => Frame.Height;
        public IShaderProgram CurrentActiveShader { get; set; }
        public DefaultShaderUniforms ShaderUniforms { get; } = new();
        /// <summary>
        /// Gives the same Final program for whatever program is asked for, unlike the game, which
        /// keeps a separate shader for each engine program.
        /// </summary>
        public IShaderProgram GetEngineShader(EnumShaderProgram program) => Final;

        int Store(SKBitmap bmp, LoadedTexture t)
        {
            if (t.TextureId == 0) t.TextureId = nextTex++;
            if (textures.TryGetValue(t.TextureId, out var old)) old.Dispose();
            textures[t.TextureId] = bmp;
            return t.TextureId;
        }

        /// <summary>Pixels packed with red in the low byte, as ColorUtil packs them.</summary>
        public void LoadOrUpdateTextureFromRgba(int[] rgbaPixels, bool linearMag, int clampMode, ref LoadedTexture intoTexture)
        {
            // linearMag and clampMode are ignored here, where the game uses them to set texture
            // filtering and edge clamping.
            var bmp = new SKBitmap(intoTexture.Width, intoTexture.Height, SKColorType.Rgba8888, SKAlphaType.Unpremul);
            for (int i = 0; i < rgbaPixels.Length; i++)
            {
                int c = rgbaPixels[i];
                bmp.SetPixel(i % bmp.Width, i / bmp.Width, new SKColor((byte)c, (byte)(c >> 8), (byte)(c >> 16), (byte)(c >> 24)));
            }
            Store(bmp, intoTexture);
        }

        /// <summary>
        /// The filtering, clamping and mipmap arguments are ignored in this stub.
        /// </summary>
        public void LoadTexture(BitmapExternal bmp, ref LoadedTexture intoTexture, bool linearMag = false, int clampMode = 0, bool generateMipmaps = false)
        {
            if (bmp?.bmp == null) return;
            intoTexture.Width = bmp.bmp.Width;
            intoTexture.Height = bmp.bmp.Height;
            Store(bmp.bmp, intoTexture);
        }

        public void DeleteTexture(int textureId)
        {
            if (textures.Remove(textureId, out var b)) b.Dispose();
        }

        /// <summary>Draws the texture into the rectangle, its colours multiplied by color.</summary>
        public void Render2DTexture(int textureid, float posX, float posY, float width, float height, float z = 50, Vec4f color = null)
        {
            if (!textures.TryGetValue(textureid, out var bmp)) return;
            var c = color ?? new Vec4f(1, 1, 1, 1);
            using var p = new SKPaint
            {
                Color = new SKColor(255, 255, 255, (byte)(Math.Clamp(c.W, 0, 1) * 255)),
                ColorFilter = SKColorFilter.CreateBlendMode(new SKColor((byte)(c.X * 255), (byte)(c.Y * 255), (byte)(c.Z * 255)), SKBlendMode.Modulate),
            };
            // The z argument is ignored, so textures overlap only in the order they are drawn.
            Canvas.DrawBitmap(bmp, SKRect.Create(posX, posY, width, height), p);
        }
    }

    public class GuiApi : IGuiAPI
    {
        readonly Game game;
        public GuiApi(Game game) { this.game = game; }
        public List<GuiDialog> OpenedGuis { get; } = new();
        /// <summary>Where dialogs were last left, by dialog code.</summary>
        public readonly Dictionary<string, Vec2i> SavedPositions = new();
        public GuiComposer CreateCompo(string dialogName, ElementBounds bounds) => new(bounds);
        public Vec2i GetDialogPosition(string key) => key != null && SavedPositions.TryGetValue(key, out var p) ? p : null;
        /// <summary>
        /// Records the sound name and plays nothing; pitch and volume are ignored.
        /// </summary>
        public void PlaySound(string soundname, bool randomizePitch = false, float volume = 1) => game.SoundsStarted.Add(soundname);
    }

    public class InputApi : IInputAPI
    {
        public MouseButtonState InWorldMouseButton { get; } = new();
    }

    /// <summary>What both sides' APIs share.</summary>
    public abstract class CoreApi : ICoreAPI
    {
        public readonly Logger Log;
        public readonly EventApi Events;
        public readonly NetworkApi Net;
        public readonly World TheWorld;
        public readonly ChatCommands Commands = new();
        protected CoreApi(Game game, EnumAppSide side)
        {
            Side = side;
            Log = new Logger(side.ToString());
            Events = new EventApi(game);
            Net = new NetworkApi(game);
            TheWorld = new World(game);
            Assets = new AssetManager(game.AssetRoots);
            ModLoader = new ModLoader(game);
        }
        public EnumAppSide Side { get; }
        public ILogger Logger => Log;
        public IModLoader ModLoader { get; }
        public IAssetManager Assets { get; }
        public IChatCommandApi ChatCommands => Commands;
        public Dictionary<string, object> ObjectCache { get; } = new();
        IEventAPI ICoreAPI.Event => Events;
        INetworkAPI ICoreAPI.Network => Net;
        IWorldAccessor ICoreAPI.World => TheWorld;
    }

    public class ServerApi : CoreApi, ICoreServerAPI
    {
        public ServerApi(Game game) : base(game, EnumAppSide.Server) { }
        IServerEventAPI ICoreServerAPI.Event => Events;
        IServerNetworkAPI ICoreServerAPI.Network => Net;
    }

    public class ClientApi : CoreApi, ICoreClientAPI
    {
        public readonly RenderApi RenderImpl;
        public readonly GuiApi GuiImpl;
        public readonly InputApi InputImpl = new();
        public readonly List<string> IngameErrors = new();
        public ClientApi(Game game, int w, int h) : base(game, EnumAppSide.Client)
        {
            RenderImpl = new RenderApi(w, h);
            GuiImpl = new GuiApi(game);
        }
        IClientEventAPI ICoreClientAPI.Event => Events;
        IClientNetworkAPI ICoreClientAPI.Network => Net;
        IClientWorldAccessor ICoreClientAPI.World => TheWorld;
        public IGuiAPI Gui => GuiImpl;
        public IInputAPI Input => InputImpl;
        public IRenderAPI Render => RenderImpl;
        /// <summary>
        /// Only records the code and text, where the game shows the error on screen.
        /// </summary>
        public void TriggerIngameError(object sender, string errorCode, string text) => IngameErrors.Add(errorCode + ": " + text);
    }

    /// <summary>The game's inventory dialog: composer "maininventory" with the crafting output slot grid "outputslot".</summary>
    public class GuiDialogInventory : GuiDialog
    {
        public GuiDialogInventory(ICoreClientAPI capi) : base(capi)
        {
            Composers["maininventory"] = capi.Gui.CreateCompo("maininventory", ElementBounds.Fixed(440, 160, 400, 260))
                .AddShadedDialogBG(ElementBounds.Fill)
                .AddItemSlotGrid("outputslot", ElementBounds.Fixed(300, 80, 48, 48))
                .Compose();
        }
        public override string ToggleKeyCombinationCode => "inventorydialog";
    }
}
