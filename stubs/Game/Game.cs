// The stand-in game (not the real game): both sides in one process, as in single player. It loads
// every ModSystem of a mod's assembly on each side where ShouldLoad allows, in ExecuteOrder, starts
// them as the game does and runs frames: time, tick listeners and callbacks, network messages,
// renderers by stage, and the opened dialogs drawn into the client's frame.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using SkiaSharp;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;
using Vintagestory.Client.NoObf;
using Vintagestory.Common;

namespace StandIn
{
    public sealed class Game : IDisposable
    {
        static Game()
        {
            // Mono.Cairo imports "libcairo-2.dll", a name only Mono maps to the system's library.
            NativeLibrary.SetDllImportResolver(typeof(Cairo.Context).Assembly,
                (name, asm, path) => name == "libcairo-2.dll" ? NativeLibrary.Load("libcairo.so.2") : IntPtr.Zero);
        }

        public long ElapsedMilliseconds;
        public readonly List<string> AssetRoots = new();
        public readonly HashSet<string> EnabledMods = new();
        public readonly List<GridRecipe> GridRecipes = new();
        /// <summary>Block definitions; each side makes its own blocks from them at start.</summary>
        public readonly List<(string code, Type type, string attributes)> BlockTypes = new()
        {
            ("game:sand-granite", typeof(Block), null), ("game:gravel-granite", typeof(Block), null), ("game:soil-medium", typeof(Block), null),
        };
        public readonly List<string> SoundsStarted = new();
        public readonly ServerApi Server;
        public readonly ClientApi Client;
        public readonly Player ServerPlayer, ClientPlayer;
        public readonly ChunkRenderer ChunkRenderer = new(5, 4);
        readonly List<int> atlasPages = new() { 1 };
        readonly List<Assembly> mods = new();
        readonly Dictionary<EnumAppSide, List<ModSystem>> systems = new();
        readonly Queue<(string channel, Type type, byte[] data, bool toServer, IServerPlayer to)> mail = new();

        public Game(int frameWidth = 1280, int frameHeight = 720)
        {
            Server = new ServerApi(this);
            Client = new ClientApi(this, frameWidth, frameHeight);
            ServerPlayer = MakePlayer(Server);
            ClientPlayer = MakePlayer(Client);
            Client.TheWorld.Own = ClientPlayer;
        }

        Player MakePlayer(CoreApi api)
        {
            var p = new Player { PlayerUID = "player1" };
            p.Entity.EntityId = 1;
            p.Inventories.Own["craftinggrid"] = new InventoryCraftingGrid(p.PlayerUID, api);
            api.TheWorld.Players.Add(p);
            return p;
        }

        public IReadOnlyList<ModSystem> Systems(EnumAppSide side) => systems.TryGetValue(side, out var l) ? l : new List<ModSystem>();
        public List<string> Log => Server.Log.Lines.Concat(Client.Log.Lines).ToList();

        /// <summary>Tells the game a mod is enabled; the jewelry mod brings its panning block.</summary>
        public void EnableMod(string modid)
        {
            EnabledMods.Add(modid);
            if (modid == "canjewelry")
                BlockTypes.Add(("canjewelry:pan-wooden", typeof(canjewelry.src.blocks.CANBlockPan),
                    "{\"panningDrops\": {\"game:sand-*\": [\"game:nugget-nativegold\"], \"game:gravel-*\": [\"game:nugget-nativecopper\", \"game:clearquartz\"]}}"));
        }

        /// <summary>Loads a mod's folder: modinfo.json, its DLL (or the one already loaded) and assets/.</summary>
        public void LoadMod(string folder)
        {
            var info = JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, "modinfo.json"))).RootElement;
            string modid = info.GetProperty("modid").GetString();
            Assembly asm;
            try { asm = Assembly.Load(new AssemblyName(modid)); }   // already referenced by the host
            catch (FileNotFoundException) { asm = Assembly.LoadFrom(Path.Combine(folder, modid + ".dll")); }
            mods.Add(asm);
            EnableMod(modid);
            string assets = Path.Combine(folder, "assets");
            if (Directory.Exists(assets)) { AssetRoots.Add(assets); Lang.Load(assets); }
        }

        public void Start()
        {
            StartSide(Server, EnumAppSide.Server);
            Server.Events.FireSaveGameLoaded();
            StartSide(Client, EnumAppSide.Client);
            Client.Events.FireLevelFinalize();
        }

        void StartSide(CoreApi api, EnumAppSide side)
        {
            var list = mods.SelectMany(a => a.GetTypes())
                .Where(t => typeof(ModSystem).IsAssignableFrom(t) && !t.IsAbstract)
                .Select(t => (ModSystem)Activator.CreateInstance(t))
                .Where(s => s.ShouldLoad(side))
                .OrderBy(s => s.ExecuteOrder()).ToList();
            systems[side] = list;
            foreach (var s in list) s.StartPre(api);
            foreach (var s in list) s.Start(api);
            foreach (var s in list)
                if (api is ICoreServerAPI sapi) s.StartServerSide(sapi); else s.StartClientSide((ICoreClientAPI)api);
            // Blocks are made only from BlockTypes, not from block assets, and only after every
            // system's side start has run.
            foreach (var (code, type, attributes) in BlockTypes)
            {
                var b = (Block)Activator.CreateInstance(type);
                b.Code = new AssetLocation(code);
                if (attributes != null) b.Attributes = JsonObject.Parse(attributes);
                api.TheWorld.BlockList.Add(b);
            }
            foreach (var b in api.TheWorld.BlockList) b.OnLoaded(api);
        }

        /// <summary>
        /// Messages wait in a queue until the next Step delivers them, rather than going out at
        /// once.
        /// </summary>
        internal void Post(string channel, Type type, byte[] data, bool toServer, IServerPlayer to) => mail.Enqueue((channel, type, data, toServer, to));

        void Deliver()
        {
            while (mail.TryDequeue(out var m))
            {
                var net = m.toServer ? Server.Net : Client.Net;
                if (!net.Channels.TryGetValue(m.channel, out var ch) || !ch.Handlers.TryGetValue(m.type, out var handler)) continue;
                // With one client player, a message meant for any other player is dropped.
                if (!m.toServer && m.to?.PlayerUID != ClientPlayer.PlayerUID) continue;
                object packet = ProtoBuf.Serializer.NonGeneric.Deserialize(m.type, new MemoryStream(m.data));
                if (m.toServer) handler.DynamicInvoke(ServerPlayer, packet); else handler.DynamicInvoke(packet);
            }
        }

        /// <summary>One frame: time moves on, due timers run, messages arrive, renderers and dialogs draw.</summary>
        public void Step(float dt = 1 / 60f)
        {
            // Time moves by dt rounded to whole milliseconds, not by a real clock: a dt of 1/60
            // adds 17 ms each step.
            ElapsedMilliseconds += (long)Math.Round(dt * 1000);
            Server.Events.RunDue(ElapsedMilliseconds);
            Client.Events.RunDue(ElapsedMilliseconds);
            Deliver();

            var cv = Client.RenderImpl.Canvas;
            int w = Client.RenderImpl.FrameWidth, h = Client.RenderImpl.FrameHeight;
            using (var p = new SKPaint())
            {
                // A fixed sky, ground and crosshair are drawn where the game would draw the world.
                p.Color = new SKColor(0x86, 0xa8, 0xc4); cv.DrawRect(0, 0, w, h * 0.55f, p);
                p.Color = new SKColor(0x5a, 0x68, 0x3c); cv.DrawRect(0, h * 0.55f, w, h, p);
                p.Color = SKColors.White; cv.DrawRect(w / 2f - 8, h / 2f - 1, 16, 2, p); cv.DrawRect(w / 2f - 1, h / 2f - 8, 2, 16, p);
            }
            foreach (EnumRenderStage stage in Enum.GetValues<EnumRenderStage>())
                foreach (var (r, _) in Client.Events.Renderers.Where(x => x.stage == stage).OrderBy(x => x.r.RenderOrder).ToList())
                    r.OnRenderFrame(dt, stage);
            foreach (var d in Client.GuiImpl.OpenedGuis.OrderBy(d => d.DrawOrder).ToList())
                if (d.ShouldReceiveRenderEvents()) d.OnRenderGUI(dt);
        }

        /// <summary>Runs frames for that long, paced to real time as the game's frames are.</summary>
        public void Run(double seconds, float dt = 1 / 60f)
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            for (int i = 0; i < (int)Math.Round(seconds / dt); i++)
            {
                var wait = TimeSpan.FromSeconds(i * dt) - clock.Elapsed;
                if (wait > TimeSpan.Zero) System.Threading.Thread.Sleep(wait);
                Step(dt);
            }
        }

        public void SavePng(string path)
        {
            using var f = File.Create(path);
            Client.RenderImpl.Frame.Encode(f, SKEncodedImageFormat.Png, 100);
        }

        /// <summary>Every text the open widget dialogs show, bottom dialog first.</summary>
        public List<string> ScreenTexts() => Client.GuiImpl.OpenedGuis.OrderBy(d => d.DrawOrder).OfType<Gui.GuiBase>().SelectMany(d => d.Texts()).ToList();

        /// <summary>Adds block atlas pages; the chunk renderer then makes room for them.</summary>
        public void AddAtlasPages(int count)
        {
            for (int i = 0; i < count; i++) atlasPages.Add(atlasPages.Count + 1);
            ChunkRenderer.RuntimeAddBlockTextureAtlas(atlasPages.ToArray());
        }

        /// <summary>Runs a typed command ("lhperf start") on one side and returns its answer.</summary>
        public string Command(EnumAppSide side, string line)
        {
            var api = side == EnumAppSide.Server ? (CoreApi)Server : Client;
            var words = line.Split(' ', 2);
            if (!api.Commands.All.TryGetValue(words[0], out var c)) return "unknown command " + words[0];
            // Only the first word picks the command; the rest is passed as raw arguments, with no
            // subcommand or argument parsing.
            return c.Handler(new TextCommandCallingArgs { RawArgs = new CmdArgs(words.Length > 1 ? words[1] : "") }).StatusMessage;
        }

        void Mouse(Action<GuiDialog, MouseEvent> send, MouseEvent e)
        {
            foreach (var d in Client.GuiImpl.OpenedGuis.OrderByDescending(d => d.DrawOrder).ToList())
            {
                if (!d.ShouldReceiveMouseEvents()) continue;
                send(d, e);
                if (e.Handled) return;
            }
        }
        public void MouseMove(int x, int y) => Mouse((d, e) => d.OnMouseMove(e), new MouseEvent { X = x, Y = y });
        public void MouseDown(int x, int y) => Mouse((d, e) => d.OnMouseDown(e), new MouseEvent { X = x, Y = y });
        public void MouseUp(int x, int y) => Mouse((d, e) => d.OnMouseUp(e), new MouseEvent { X = x, Y = y });
        public void MouseWheel(int x, int y, float delta) => Mouse((d, e) => d.OnMouseWheel(e), new MouseEvent { X = x, Y = y, Delta = delta });

        /// <summary>Shuts down: every system of both sides is disposed, the client's first, then the renderers left.</summary>
        public void Dispose()
        {
            foreach (var side in new[] { EnumAppSide.Client, EnumAppSide.Server })
                foreach (var s in Systems(side)) s.Dispose();
            systems.Clear();
            foreach (var r in Client.Events.Renderers.Select(x => x.r).Distinct().ToList()) r.Dispose();
            Client.Events.Renderers.Clear();
        }
    }
}
