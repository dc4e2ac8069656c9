// Stand-in for the game's API, namespaces Vintagestory.API.Client and Vintagestory.API.Server: the
// client and server APIs, dialogs, composers, renderers and shaders, with the members the mod calls.
using System;
using System.Collections.Generic;
using System.Linq;
using SkiaSharp;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace Vintagestory.API.Client
{
    public enum EnumCameraMode { FirstPerson, ThirdPerson }
    public enum EnumDialogArea { None }
    public enum EnumDialogType { Dialog, HUD }
    public enum EnumTextOrientation { Left, Center, Right }
    public enum EnumButtonStyle { Normal, Small }
    public enum EnumRenderStage { Before, Opaque, Ortho, After }
    public enum EnumShaderProgram { Final }
    public delegate bool ActionConsumable();

    public interface ICoreClientAPI : ICoreAPI
    {
        new IClientEventAPI Event { get; }
        new IClientNetworkAPI Network { get; }
        new IClientWorldAccessor World { get; }
        IGuiAPI Gui { get; }
        IInputAPI Input { get; }
        IRenderAPI Render { get; }
        void TriggerIngameError(object sender, string errorCode, string text);
    }

    public interface IClientEventAPI : IEventAPI
    {
        event Action LevelFinalize;
        void RegisterRenderer(IRenderer renderer, EnumRenderStage renderStage, string profilingName = null);
        void UnregisterRenderer(IRenderer renderer, EnumRenderStage renderStage);
    }

    public interface IClientNetworkAPI : INetworkAPI { IClientNetworkChannel GetChannel(string channelName); }

    public interface IClientNetworkChannel : INetworkChannel
    {
        void SendPacket<T>(T message);
        void SetMessageHandler<T>(NetworkServerMessageHandler<T> handler);
    }

    public interface IClientWorldAccessor : IWorldAccessor
    {
        IClientPlayer Player { get; }
        ILoadedSound LoadSound(SoundParams param);
    }

    public interface IClientPlayer : IPlayer
    {
        EnumCameraMode CameraMode { get; }
        bool ImmersiveFpMode { get; }
    }

    public interface IGuiAPI
    {
        List<GuiDialog> OpenedGuis { get; }
        GuiComposer CreateCompo(string dialogName, ElementBounds bounds);
        Vec2i GetDialogPosition(string key);
        void PlaySound(string soundname, bool randomizePitch = false, float volume = 1);
    }

    public class MouseButtonState { public bool Left, Right; }

    public interface IInputAPI { MouseButtonState InWorldMouseButton { get; } }

    public interface IRenderAPI
    {
        int FrameWidth { get; }
        int FrameHeight { get; }
        IShaderProgram CurrentActiveShader { get; }
        DefaultShaderUniforms ShaderUniforms { get; }
        IShaderProgram GetEngineShader(EnumShaderProgram program);
        void LoadOrUpdateTextureFromRgba(int[] rgbaPixels, bool linearMag, int clampMode, ref LoadedTexture intoTexture);
        void LoadTexture(BitmapExternal bmp, ref LoadedTexture intoTexture, bool linearMag = false, int clampMode = 0, bool generateMipmaps = false);
        void Render2DTexture(int textureid, float posX, float posY, float width, float height, float z = 50, Vec4f color = null);
        void DeleteTexture(int textureId);
    }

    public class DefaultShaderUniforms { public float NightVisionStrength; }

    public interface IShader { string Code { get; set; } }

    public interface IShaderProgram
    {
        IShader FragmentShader { get; }
        bool Compile();
        void Use();
        void Stop();
        void Uniform(string uniformName, float value);
        void Uniform(string uniformName, float x, float y, float z, float w);
    }

    public interface IRenderer : IDisposable
    {
        double RenderOrder { get; }
        int RenderRange { get; }
        void OnRenderFrame(float deltaTime, EnumRenderStage stage);
    }

    public class LoadedTexture : IDisposable
    {
        readonly ICoreClientAPI capi;
        public int TextureId, Width, Height;
        public LoadedTexture(ICoreClientAPI capi) { this.capi = capi; }
        public void Dispose()
        {
            if (TextureId != 0) capi.Render.DeleteTexture(TextureId);
            TextureId = 0;
        }
    }

    public class MeshDataPoolManager { }

    public enum EnumMouseButton { Left, Right }

    public class WorldInteraction
    {
        public string ActionLangCode;
        public EnumMouseButton MouseButton;
        public ItemStack[] Itemstacks;
    }

    public class MouseEvent
    {
        public int X, Y;
        public float Delta;
        public EnumMouseButton Button;
        public bool Handled;
    }

    public class CairoFont
    {
        public EnumTextOrientation Orientation;
        /// <summary>
        /// Returns a font with no size or colour set. The game returns a preset white small-text
        /// font instead.
        /// </summary>
        public static CairoFont WhiteSmallText() => new();
        public CairoFont WithOrientation(EnumTextOrientation orientation) { Orientation = orientation; return this; }
    }

    /// <summary>Fixed bounds in unscaled units; absolute positions scale by GUIScale.</summary>
    public class ElementBounds
    {
        public double fixedX, fixedY, fixedWidth, fixedHeight;
        public ElementBounds ParentBounds;
        /// <summary>
        /// Absolute positions are worked out on every read from the parent chain and GUIScale. In
        /// the game they are set when the bounds are calculated.
        /// </summary>
        public double absX => (ParentBounds?.absX ?? 0) + fixedX * RuntimeEnv.GUIScale;
        public double absY => (ParentBounds?.absY ?? 0) + fixedY * RuntimeEnv.GUIScale;
        public double OuterWidth => fixedWidth * RuntimeEnv.GUIScale;
        public double OuterHeight => fixedHeight * RuntimeEnv.GUIScale;
        /// <summary>
        /// Fill here is only a NaN-width marker, which GuiComposer.Add swaps for the composer's
        /// full size. The game's Fill sizes the bounds as a percentage of the parent.
        /// </summary>
        public static ElementBounds Fill => new() { fixedWidth = double.NaN };
        public static ElementBounds Fixed(double fixedX, double fixedY, double fixedWidth, double fixedHeight)
            => new() { fixedX = fixedX, fixedY = fixedY, fixedWidth = fixedWidth, fixedHeight = fixedHeight };
        /// <summary>
        /// The dialog area is ignored here. The game aligns the bounds by it.
        /// </summary>
        public static ElementBounds Fixed(EnumDialogArea dialogArea, double fixedX, double fixedY, double fixedWidth, double fixedHeight)
            => Fixed(fixedX, fixedY, fixedWidth, fixedHeight);
    }

    public class GuiElementItemSlotGrid
    {
        public ElementBounds Bounds;
    }

    /// <summary>
    /// Records the elements a dialog composes: buttons can be pressed by key and dynamic texts read;
    /// Render draws them plainly into the frame.
    /// </summary>
    public class GuiComposer : IDisposable
    {
        record Part(string Kind, string Text, ElementBounds Bounds, string Key, ActionConsumable OnClick);
        readonly List<Part> parts = new();
        readonly Dictionary<string, GuiElementItemSlotGrid> grids = new();
        public readonly ElementBounds Bounds;
        public bool Composed, Disposed;
        public GuiComposer(ElementBounds bounds) { Bounds = bounds; }

        GuiComposer Add(string kind, string text, ElementBounds b, string key, ActionConsumable a = null)
        {
            if (b.fixedWidth is double.NaN) b = ElementBounds.Fixed(0, 0, Bounds.fixedWidth, Bounds.fixedHeight);
            b.ParentBounds = Bounds;
            parts.Add(new Part(kind, text, b, key, a));
            return this;
        }
        /// <summary>
        /// Only the bounds are kept. The title bar, stroke width and alpha are ignored, and Render
        /// fills the area with one fixed dark colour.
        /// </summary>
        public GuiComposer AddShadedDialogBG(ElementBounds bounds, bool withTitleBar = true, double strokeWidth = 5, float alpha = 0.75f) => Add("bg", null, bounds, null);
        public GuiComposer AddSmallButton(string text, ActionConsumable onClick, ElementBounds bounds, EnumButtonStyle style = EnumButtonStyle.Small, string key = null) => Add("button", text, bounds, key, onClick);
        public GuiComposer AddDynamicText(string text, CairoFont font, ElementBounds bounds, string key = null) => Add("text", text, bounds, key);
        /// <summary>
        /// Hover texts are recorded, but Render never draws them.
        /// </summary>
        public GuiComposer AddHoverText(string text, CairoFont font, int width, ElementBounds bounds, string key = null) => Add("hover", text, bounds, key);
        public GuiComposer AddItemSlotGrid(string key, ElementBounds bounds) { bounds.ParentBounds = Bounds; grids[key] = new GuiElementItemSlotGrid { Bounds = bounds }; return this; }
        /// <summary>
        /// Only sets Composed. The game builds and lays out the elements at this point.
        /// </summary>
        public GuiComposer Compose(bool focusFirstElement = true) { Composed = true; return this; }
        public GuiElementItemSlotGrid GetSlotGrid(string key) => grids.TryGetValue(key, out var g) ? g : null;
        public void Dispose() => Disposed = true;

        /// <summary>
        /// Returns the text as a string, whereas the game's GetDynamicText returns the element
        /// itself. PressButton is a stub helper that calls the click handler directly and gives
        /// false when no button has that key.
        /// </summary>
        public string GetDynamicText(string key) => parts.FirstOrDefault(p => p.Kind == "text" && p.Key == key)?.Text;
        public bool PressButton(string key) => parts.FirstOrDefault(p => p.Kind == "button" && p.Key == key)?.OnClick() ?? false;

        /// <summary>
        /// Draws with SkiaSharp rather than Cairo. Backgrounds and buttons become filled
        /// rectangles, button and text captions are centred, and slot grids become empty rectangles
        /// with no slots.
        /// </summary>
        public void Render(SKCanvas cv)
        {
            using var paint = new SKPaint { IsAntialias = true };
            using var font = new SKFont(SKTypeface.Default, 14 * RuntimeEnv.GUIScale);
            foreach (var p in parts)
            {
                var r = SKRect.Create((float)p.Bounds.absX, (float)p.Bounds.absY, (float)p.Bounds.OuterWidth, (float)p.Bounds.OuterHeight);
                if (p.Kind == "bg") { paint.Color = new SKColor(20, 16, 12, 190); cv.DrawRect(r, paint); }
                if (p.Kind == "button") { paint.Color = new SKColor(90, 70, 50); cv.DrawRect(r, paint); }
                if (p.Kind is "button" or "text")
                {
                    paint.Color = SKColors.White;
                    cv.DrawText(p.Text, r.MidX, r.MidY + font.Size / 3, SKTextAlign.Center, font, paint);
                }
            }
            foreach (var g in grids.Values)
            {
                paint.Color = new SKColor(60, 50, 40);
                cv.DrawRect(SKRect.Create((float)g.Bounds.absX, (float)g.Bounds.absY, (float)g.Bounds.OuterWidth, (float)g.Bounds.OuterHeight), paint);
            }
        }
    }

    public class DlgComposers : Dictionary<string, GuiComposer> { }

    public abstract class GuiDialog
    {
        protected ICoreClientAPI capi;
        bool opened;
        public DlgComposers Composers = new();
        public GuiDialog(ICoreClientAPI capi) { this.capi = capi; }

        public GuiComposer SingleComposer
        {
            get => Composers.TryGetValue("single", out var c) ? c : null;
            set => Composers["single"] = value;
        }
        public abstract string ToggleKeyCombinationCode { get; }
        public virtual EnumDialogType DialogType => EnumDialogType.Dialog;
        public virtual double DrawOrder => 0.1;
        public virtual bool Focusable => true;
        public virtual bool PrefersUngrabbedMouse => true;
        public virtual bool CaptureAllInputs() => false;
        public virtual bool ShouldReceiveKeyboardEvents() => true;
        public virtual bool ShouldReceiveMouseEvents() => true;
        public virtual bool ShouldReceiveRenderEvents() => true;
        public virtual bool IsOpened() => opened;
        public virtual bool TryOpen() => TryOpen(true);
        public virtual bool TryOpen(bool withFocus)
        {
            if (opened) return true;
            opened = true;
            capi.Gui.OpenedGuis.Add(this);
            OnGuiOpened();
            return true;
        }
        public virtual bool TryClose()
        {
            if (!opened) return false;
            opened = false;
            capi.Gui.OpenedGuis.Remove(this);
            OnGuiClosed();
            return true;
        }
        public virtual void OnGuiOpened() { }
        public virtual void OnGuiClosed() { }
        /// <summary>Draws the composers into the client's frame.</summary>
        public virtual void OnRenderGUI(float deltaTime)
        {
            if (capi.Render is StandIn.RenderApi r)
                foreach (var c in Composers.Values.Where(c => !c.Disposed)) c.Render(r.Canvas);
        }
        public virtual void OnMouseDown(MouseEvent args) { }
        public virtual void OnMouseUp(MouseEvent args) { }
        public virtual void OnMouseMove(MouseEvent args) { }
        public virtual void OnMouseWheel(MouseEvent args) { }
    }

    public abstract class HudElement : GuiDialog
    {
        public HudElement(ICoreClientAPI capi) : base(capi) { }
        public override string ToggleKeyCombinationCode => null;
        public override EnumDialogType DialogType => EnumDialogType.HUD;
    }
}

namespace Vintagestory.API.Server
{
    public interface ICoreServerAPI : ICoreAPI
    {
        new IServerEventAPI Event { get; }
        new IServerNetworkAPI Network { get; }
    }

    public interface IServerEventAPI : IEventAPI { event Action SaveGameLoaded; }

    public interface IServerNetworkAPI : INetworkAPI { IServerNetworkChannel GetChannel(string channelName); }

    public interface IServerNetworkChannel : INetworkChannel
    {
        void SendPacket<T>(T message, params IServerPlayer[] players);
        void SetMessageHandler<T>(NetworkClientMessageHandler<T> handler);
    }

    public interface IServerPlayer : IPlayer
    {
        string LanguageCode { get; }
        void SendIngameError(string code, string message = null, params object[] langparams);
    }
}
