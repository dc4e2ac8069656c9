// Part of the stand-in game (not the real game): logger, events, network, assets, players, world
// and commands of one side, each doing the plain work the mod's calls need.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;

namespace StandIn
{
    /// <summary>Prints "[side] level: message" lines and keeps them for reading.</summary>
    public class Logger : ILogger
    {
        readonly string side;
        public readonly List<string> Lines = new();
        public Logger(string side) { this.side = side; }

        void Log(string level, string format, object[] args)
        {
            string msg = args == null || args.Length == 0 ? format : string.Format(CultureInfo.InvariantCulture, format, args);
            string line = "[" + side + "] " + level + ": " + msg;
            lock (Lines) Lines.Add(line);
            Console.WriteLine(line);
        }
        public void Debug(string format, params object[] args) => Log("Debug", format, args);
        public void Notification(string format, params object[] args) => Log("Notification", format, args);
        public void Warning(string format, params object[] args) => Log("Warning", format, args);
        public void Error(string format, params object[] args) => Log("Error", format, args);
    }

    /// <summary>Tick listeners, one-shot callbacks, renderers and the two start events of a side.</summary>
    public class EventApi : IClientEventAPI, IServerEventAPI
    {
        class Timer { public long Id, Next, Last; public int Interval; public Action<float> Fn; }
        readonly Game game;
        readonly List<Timer> timers = new();
        long nextId = 1;
        public readonly List<(IRenderer r, EnumRenderStage stage)> Renderers = new();
        public event Action LevelFinalize, SaveGameLoaded;
        public EventApi(Game game) { this.game = game; }

        public long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval, int initialDelayOffsetMs = 0)
        {
            var t = new Timer { Id = nextId++, Fn = onGameTick, Interval = Math.Max(1, millisecondInterval), Last = game.ElapsedMilliseconds };
            t.Next = t.Last + t.Interval + initialDelayOffsetMs;
            timers.Add(t);
            return t.Id;
        }
        public void UnregisterGameTickListener(long listenerId) => timers.RemoveAll(t => t.Id == listenerId);
        public long RegisterCallback(Action<float> OnTimePassed, int millisecondDelay)
        {
            var t = new Timer { Id = nextId++, Fn = OnTimePassed, Last = game.ElapsedMilliseconds, Next = game.ElapsedMilliseconds + millisecondDelay };
            timers.Add(t);
            return t.Id;
        }
        public void RegisterRenderer(IRenderer renderer, EnumRenderStage renderStage, string profilingName = null) => Renderers.Add((renderer, renderStage));
        public void UnregisterRenderer(IRenderer renderer, EnumRenderStage renderStage) => Renderers.RemoveAll(x => x.r == renderer && x.stage == renderStage);

        internal void FireLevelFinalize() => LevelFinalize?.Invoke();
        internal void FireSaveGameLoaded() => SaveGameLoaded?.Invoke();

        /// <summary>Runs what is due; a throwing listener ends the run, as it would crash the game's thread.</summary>
        internal void RunDue(long now)
        {
            foreach (var t in timers.ToList())
            {
                if (t.Next > now || !timers.Contains(t)) continue;
                float dt = (now - t.Last) / 1000f;
                t.Last = now;
                if (t.Interval == 0) timers.Remove(t);
                else t.Next = Math.Max(t.Next + t.Interval, now + 1);
                t.Fn(dt);
            }
        }
    }

    /// <summary>Channels by name; every message goes through protobuf-net and is delivered on the next frame step.</summary>
    public class Channel : IClientNetworkChannel, IServerNetworkChannel
    {
        readonly Game game;
        readonly string name;
        readonly HashSet<Type> types = new();
        internal readonly Dictionary<Type, Delegate> Handlers = new();
        public Channel(Game game, string name) { this.game = game; this.name = name; }

        public INetworkChannel RegisterMessageType<T>() { types.Add(typeof(T)); return this; }

        byte[] Pack<T>(T message)
        {
            if (!types.Contains(typeof(T))) throw new InvalidOperationException("message type " + typeof(T).Name + " not registered on channel " + name);
            using var ms = new MemoryStream();
            ProtoBuf.Serializer.Serialize(ms, message);
            return ms.ToArray();
        }
        public void SendPacket<T>(T message) => game.Post(name, typeof(T), Pack(message), toServer: true, null);
        public void SendPacket<T>(T message, params IServerPlayer[] players)
        {
            var bytes = Pack(message);
            foreach (var p in players) game.Post(name, typeof(T), bytes, toServer: false, p);
        }
        public void SetMessageHandler<T>(NetworkServerMessageHandler<T> handler) => Handlers[typeof(T)] = handler;
        public void SetMessageHandler<T>(NetworkClientMessageHandler<T> handler) => Handlers[typeof(T)] = handler;
    }

    public class NetworkApi : IClientNetworkAPI, IServerNetworkAPI
    {
        readonly Game game;
        internal readonly Dictionary<string, Channel> Channels = new();
        public NetworkApi(Game game) { this.game = game; }
        public INetworkChannel RegisterChannel(string channelName)
        {
            if (!Channels.TryGetValue(channelName, out var c)) Channels[channelName] = c = new Channel(game, channelName);
            return c;
        }
        IClientNetworkChannel IClientNetworkAPI.GetChannel(string channelName) => Channels[channelName];
        IServerNetworkChannel IServerNetworkAPI.GetChannel(string channelName) => Channels[channelName];
    }

    /// <summary>Assets read from the mods' assets folders on disk: assets/&lt;domain&gt;/&lt;path&gt;.</summary>
    public class AssetManager : IAssetManager
    {
        readonly List<string> roots;
        public AssetManager(List<string> roots) { this.roots = roots; }

        string Find(AssetLocation loc) => roots.Select(r => Path.Combine(r, loc.Domain, loc.Path)).FirstOrDefault(f => File.Exists(f) || Directory.Exists(f));

        public IAsset TryGet(AssetLocation Location, bool loadAsset = true)
        {
            var f = Find(Location);
            return f != null && File.Exists(f) ? new Asset(File.ReadAllBytes(f)) : null;
        }
        /// <summary>
        /// Counts the files under the matching folder and loads none of them, while the game
        /// reloads the assets under that location and returns how many it reloaded.
        /// </summary>
        public int Reload(AssetLocation baseLocation)
        {
            var d = Find(baseLocation);
            return d != null && Directory.Exists(d) ? Directory.GetFiles(d, "*", SearchOption.AllDirectories).Length : 0;
        }

        class Asset : IAsset
        {
            public byte[] Data { get; }
            public Asset(byte[] data) { Data = data; }
            public BitmapExternal ToBitmap(ICoreClientAPI capi) => new() { bmp = SkiaSharp.SKBitmap.Decode(Data) };
        }
    }

    public class ModLoader : IModLoader
    {
        readonly Game game;
        public ModLoader(Game game) { this.game = game; }
        public bool IsModEnabled(string modid) => game.EnabledMods.Contains(modid);
    }

    /// <summary>A plain inventory of a block: a row of slots.</summary>
    public class InventoryGeneric : InventoryBase
    {
        readonly ItemSlot[] slots;
        public InventoryGeneric(int count, string className, ICoreAPI api) : base(className, api)
        {
            slots = Enumerable.Range(0, count).Select(_ => new ItemSlot()).ToArray();
        }
        public override int Count => slots.Length;
        public override ItemSlot this[int slotId] { get => slots[slotId]; set => slots[slotId] = value; }
    }

    public class InventoryManager : IPlayerInventoryManager
    {
        public readonly Dictionary<string, IInventory> Own = new();
        public IInventory GetOwnInventory(string className) => Own.TryGetValue(className, out var i) ? i : null;
    }

    /// <summary>A player as one side sees it; in single player both sides have one for the same uid.</summary>
    public class Player : IClientPlayer, IServerPlayer
    {
        public string PlayerUID { get; set; }
        public EntityPlayer Entity { get; set; } = new();
        public InventoryManager Inventories = new();
        public IPlayerInventoryManager InventoryManager => Inventories;
        public EnumCameraMode CameraMode { get; set; } = EnumCameraMode.ThirdPerson;
        public bool ImmersiveFpMode { get; set; }
        public string LanguageCode { get; set; } = "en";
        public readonly List<string> IngameErrors = new();
        /// <summary>
        /// Only records the code and message in IngameErrors, and langparams is ignored; in the
        /// game this sends the error to the player's client to be shown on screen.
        /// </summary>
        public void SendIngameError(string code, string message = null, params object[] langparams) => IngameErrors.Add(code + ": " + message);
    }

    public class LoadedSound : ILoadedSound
    {
        public readonly SoundParams Params;
        readonly Game game;
        public LoadedSound(Game game, SoundParams p) { this.game = game; Params = p; }
        /// <summary>
        /// Only records the sound's location in SoundsStarted and plays no audio, unlike the game,
        /// where Start begins playing the loaded sound.
        /// </summary>
        public void Start() => game.SoundsStarted.Add(Params.Location.ToString());
    }

    public class World : IClientWorldAccessor
    {
        readonly Game game;
        public readonly List<IPlayer> Players = new();
        public readonly List<Block> BlockList = new();
        public Player Own;
        public World(Game game) { this.game = game; }

        public long ElapsedMilliseconds => game.ElapsedMilliseconds;
        public IPlayer[] AllOnlinePlayers => Players.ToArray();
        public IPlayer PlayerByUid(string playerUid) => Players.FirstOrDefault(p => p.PlayerUID == playerUid);
        public IList<Block> Blocks => BlockList;
        public IClientPlayer Player => Own;
        public ILoadedSound LoadSound(SoundParams param) => new LoadedSound(game, param);

        /// <summary>Every ingredient of the game's grid recipes, with the recipes that take it.</summary>
        public Dictionary<CraftingRecipeIngredient, List<IRecipeBase>> FastSearchRecipesByIngredient
        {
            get
            {
                var map = new Dictionary<CraftingRecipeIngredient, List<IRecipeBase>>();
                foreach (var r in game.GridRecipes)
                    foreach (var i in r.Ingredients.Values)
                    {
                        if (!map.TryGetValue(i, out var list)) map[i] = list = new();
                        list.Add(r);
                    }
                return map;
            }
        }
    }

    public class ChatCommands : IChatCommandApi
    {
        internal readonly Dictionary<string, Command> All = new();
        public IChatCommand Create(string commandName) => All[commandName] = new Command();

        internal class Command : IChatCommand
        {
            internal OnCommandDelegate Handler;
            public IChatCommand HandleWith(OnCommandDelegate handler) { Handler = handler; return this; }
        }
    }
}
