// Stand-in for the game's API, namespace Vintagestory.API.Common: the types and members the mod calls,
// doing the work the stand-in game needs. Not the game's code: written from the mod's calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Vintagestory.API.Client;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace Vintagestory.API.Common
{
    public enum EnumAppSide { Server = 1, Client = 2 }
    public enum EnumSoundType { Sound }

    public abstract class ModSystem
    {
        public virtual bool ShouldLoad(EnumAppSide forSide) => true;
        public virtual double ExecuteOrder() => 0.1;
        public virtual void StartPre(ICoreAPI api) { }
        public virtual void Start(ICoreAPI api) { }
        public virtual void StartServerSide(ICoreServerAPI api) { }
        public virtual void StartClientSide(ICoreClientAPI api) { }
        public virtual void Dispose() { }
    }

    public interface ILogger
    {
        void Debug(string format, params object[] args);
        void Notification(string format, params object[] args);
        void Warning(string format, params object[] args);
        void Error(string format, params object[] args);
    }

    public interface ICoreAPI
    {
        EnumAppSide Side { get; }
        ILogger Logger { get; }
        IEventAPI Event { get; }
        IModLoader ModLoader { get; }
        INetworkAPI Network { get; }
        IWorldAccessor World { get; }
        IAssetManager Assets { get; }
        IChatCommandApi ChatCommands { get; }
        /// <summary>Shared per side, for data that several blocks or systems cache once.</summary>
        Dictionary<string, object> ObjectCache { get; }
    }

    public interface IModLoader { bool IsModEnabled(string modid); }

    public interface IEventAPI
    {
        long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval, int initialDelayOffsetMs = 0);
        void UnregisterGameTickListener(long listenerId);
        long RegisterCallback(Action<float> OnTimePassed, int millisecondDelay);
    }

    public interface INetworkAPI { INetworkChannel RegisterChannel(string channelName); }
    public interface INetworkChannel { INetworkChannel RegisterMessageType<T>(); }
    public delegate void NetworkServerMessageHandler<T>(T packet);
    public delegate void NetworkClientMessageHandler<T>(IServerPlayer fromPlayer, T packet);

    public interface IWorldAccessor
    {
        long ElapsedMilliseconds { get; }
        IPlayer[] AllOnlinePlayers { get; }
        IPlayer PlayerByUid(string playerUid);
        Dictionary<CraftingRecipeIngredient, List<IRecipeBase>> FastSearchRecipesByIngredient { get; }
        IList<Block> Blocks { get; }
    }

    public interface IPlayer
    {
        string PlayerUID { get; }
        EntityPlayer Entity { get; }
        IPlayerInventoryManager InventoryManager { get; }
    }

    public interface IPlayerInventoryManager { IInventory GetOwnInventory(string className); }

    public interface IAssetManager
    {
        int Reload(AssetLocation baseLocation);
        IAsset TryGet(AssetLocation Location, bool loadAsset = true);
    }

    public interface IAsset
    {
        byte[] Data { get; }
        BitmapExternal ToBitmap(ICoreClientAPI capi);
    }

    public class BitmapExternal
    {
        public SkiaSharp.SKBitmap bmp;
    }

    public interface ILoadedSound { void Start(); }

    public class SoundParams
    {
        public AssetLocation Location;
        public EnumSoundType SoundType;
        public float Volume = 1, Pitch = 1;
        public bool DisposeOnFinish, RelativePosition;
        public SoundParams(AssetLocation location) { Location = location; }
    }

    public class AssetLocation
    {
        public string Domain, Path;
        public AssetLocation(string domainAndPath)
        {
            int c = domainAndPath.IndexOf(':');
            Domain = c < 0 ? "game" : domainAndPath.Substring(0, c);
            Path = c < 0 ? domainAndPath : domainAndPath.Substring(c + 1);
        }
        public AssetLocation(string domain, string path) { Domain = domain; Path = path; }
        public override string ToString() => Domain + ":" + Path;
        public override bool Equals(object obj) => obj is AssetLocation o && o.ToString() == ToString();
        public override int GetHashCode() => ToString().GetHashCode();
    }

    public class DamageSource { }

    public class CollectibleObject
    {
        public AssetLocation Code;
        public JsonObject Attributes;
        public virtual void OnLoaded(ICoreAPI api) { }
    }

    public class Block : CollectibleObject { }

    /// <summary>One behaviour of a generic block; the block collects their particle boxes.</summary>
    public class BlockBehavior
    {
        public Cuboidf[] Boxes;
        public virtual Cuboidf[] GetParticleCollisionBoxes(IBlockAccessor blockAccessor, BlockPos pos) => Boxes;
    }

    public class BlockGeneric : Block
    {
        public BlockBehavior[] BlockBehaviors = Array.Empty<BlockBehavior>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual Cuboidf[] GetParticleCollisionBoxes(IBlockAccessor blockAccessor, BlockPos pos)
            => BlockBehaviors.SelectMany(b => b.GetParticleCollisionBoxes(blockAccessor, pos) ?? Array.Empty<Cuboidf>()).ToArray();
    }

    public interface IBlockAccessor { }

    public class ItemStack
    {
        public CollectibleObject Collectible { get; set; }
        public int StackSize { get; set; }
        public ITreeAttribute Attributes { get; set; } = new TreeAttribute();
        public ItemStack(CollectibleObject collectible, int stackSize = 1) { Collectible = collectible; StackSize = stackSize; }
        /// <summary>The lang entry "domain:item-path" of its code, as the game names items.</summary>
        public string GetName() => Lang.Get(Collectible.Code.Domain + ":item-" + Collectible.Code.Path);
        /// <summary>
        /// The copy shares the same Attributes tree, unlike the game, which clones the attributes.
        /// A change to one stack's attributes therefore shows on the other.
        /// </summary>
        public ItemStack Clone() => new ItemStack(Collectible, StackSize) { Attributes = Attributes };
    }

    public interface IInventory { int Count { get; } }

    public class ItemSlot
    {
        public ItemStack Itemstack { get; set; }
    }

    public class DummySlot : ItemSlot { }

    public abstract class InventoryBase : IInventory
    {
        public ICoreAPI Api;
        public readonly string ClassName;
        /// <summary>Slot ids marked dirty since the last sync, as the game would send them.</summary>
        public readonly List<int> DirtySlots = new();
        protected InventoryBase(string className, ICoreAPI api) { ClassName = className; Api = api; }
        public abstract int Count { get; }
        public abstract ItemSlot this[int slotId] { get; set; }
        /// <summary>
        /// Only records the id, and nothing is sent here.
        /// </summary>
        public virtual void MarkSlotDirty(int slotId) => DirtySlots.Add(slotId);
    }

    public abstract class InventoryBasePlayer : InventoryBase
    {
        protected string playerUID;
        protected InventoryBasePlayer(string className, string playerUID, ICoreAPI api) : base(className, api) { this.playerUID = playerUID; }
    }

    public interface IRecipeBase { }

    public class CraftingRecipeIngredient
    {
        public AssetLocation Code;
        public int Quantity = 1;
        /// <summary>
        /// Compares codes exactly. Wildcards and attributes, which the game's ingredients can match
        /// on, are not checked.
        /// </summary>
        public bool SatisfiesAsIngredient(ItemStack inputStack, bool checkStacksize = true)
            => inputStack?.Collectible?.Code != null && inputStack.Collectible.Code.Equals(Code)
               && (!checkStacksize || inputStack.StackSize >= Quantity);
    }

    /// <summary>
    /// A crafting-grid recipe. Shaped: Pattern rows (one character per cell, ' ' empty) over
    /// Ingredients, matched at any offset with every other cell empty. Shapeless: the grid holds
    /// exactly the ingredients, in any cells.
    /// </summary>
    public class GridRecipe : IRecipeBase
    {
        public bool Enabled = true;
        public bool Shapeless;
        public string[] Pattern = Array.Empty<string>();
        public Dictionary<char, CraftingRecipeIngredient> Ingredients = new();
        public ItemStack Output;

        int W => Pattern.Length == 0 ? 0 : Pattern.Max(r => r.Length);
        CraftingRecipeIngredient At(int x, int y) => x < Pattern[y].Length && Ingredients.TryGetValue(Pattern[y][x], out var i) ? i : null;

        /// <summary>
        /// Mirrored patterns are never tried here, unlike the game's recipes, which can match
        /// mirrored.
        /// </summary>
        public bool Matches(IPlayer forPlayer, IWorldAccessor world, ItemSlot[] ingredients, int gridWidth)
        {
            var stacks = ingredients.Select(s => s?.Itemstack).ToArray();
            if (Shapeless)
            {
                var want = new List<CraftingRecipeIngredient>();
                for (int y = 0; y < Pattern.Length; y++)
                    for (int x = 0; x < Pattern[y].Length; x++) if (At(x, y) is { } i) want.Add(i);
                var have = stacks.Where(s => s != null).ToList();
                if (have.Count != want.Count) return false;
                foreach (var i in want)
                {
                    var hit = have.FirstOrDefault(s => i.SatisfiesAsIngredient(s));
                    if (hit == null) return false;
                    have.Remove(hit);
                }
                return true;
            }
            int gh = stacks.Length / gridWidth;
            for (int oy = 0; oy + Pattern.Length <= gh; oy++)
                for (int ox = 0; ox + W <= gridWidth; ox++)
                    if (MatchesAt(stacks, gridWidth, ox, oy)) return true;
            return false;
        }

        bool MatchesAt(ItemStack[] stacks, int gw, int ox, int oy)
        {
            for (int i = 0; i < stacks.Length; i++)
            {
                int x = i % gw - ox, y = i / gw - oy;
                var want = y >= 0 && y < Pattern.Length && x >= 0 ? At(x, y) : null;
                if (want == null ? stacks[i] != null : !want.SatisfiesAsIngredient(stacks[i])) return false;
            }
            return true;
        }

        public void GenerateOutputStack(ItemSlot[] inputSlots, ItemSlot outputSlot) => outputSlot.Itemstack = Output.Clone();
    }

    public class AnimationMetaData
    {
        public string Code;
        public string Animation;
    }

    public interface IAnimator { }

    public interface IAnimationManager { IAnimator Animator { get; } }

    /// <summary>A player's animation manager: it runs the animations it is told to start.</summary>
    public class PlayerAnimationManager : IAnimationManager
    {
        public IAnimator Animator { get; set; }
        public readonly Dictionary<string, AnimationMetaData> ActiveAnimationsByAnimCode = new();

        /// <summary>
        /// Only records the animation under its Animation name, or under its Code when that is
        /// null. The game's manager also starts it running on the animator.
        /// </summary>
        public void StartAnimation(AnimationMetaData animdata) => ActiveAnimationsByAnimCode[animdata.Animation ?? animdata.Code] = animdata;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void onReceivedServerAnimation(AnimationMetaData animmetadata) => StartAnimation(animmetadata);
    }

    public class ShapeElement
    {
        public string Name;
        public double[] From = new double[3], To = new double[3];
        public double[] RotationOrigin;
        public int JointId;
        public ShapeElement[] Children;
        public ShapeElement ParentElement;
    }

    public class ElementPose
    {
        public ShapeElement ForElement;
        public List<ElementPose> ChildElementPoses = new();
        public float degX, degZ, degOffX, degOffZ;
    }

    /// <summary>An animator whose poses mirror a shape's element tree.</summary>
    public class AnimatorBase : IAnimator
    {
        public readonly List<ElementPose> RootPoses = new();
        readonly Dictionary<string, ElementPose> byName = new(StringComparer.InvariantCultureIgnoreCase);

        public AnimatorBase(params ShapeElement[] roots)
        {
            foreach (var el in roots) RootPoses.Add(PoseOf(el, null));
        }

        ElementPose PoseOf(ShapeElement el, ShapeElement parent)
        {
            el.ParentElement = parent;
            var p = new ElementPose { ForElement = el };
            byName[el.Name] = p;
            foreach (var c in el.Children ?? Array.Empty<ShapeElement>()) p.ChildElementPoses.Add(PoseOf(c, el));
            return p;
        }

        public ElementPose GetPosebyName(string name, StringComparison stringComparison = StringComparison.InvariantCultureIgnoreCase)
            => byName.TryGetValue(name, out var p) && p.ForElement.Name.Equals(name, stringComparison) ? p : null;
    }

    public class EntityAgent : Entity
    {
        public float BodyYaw;
    }

    public class EntityPlayer : EntityAgent
    {
        public PlayerAnimationManager TpAnimManager = new(), SelfFpAnimManager = new();
        public EntityPlayer() { AnimManager = TpAnimManager; }
    }
}
