// Stand-ins for game internals and a third-party mod's block that the mod's Harmony patches find by
// name: only the looked-up members, doing what the originals do. Patched methods are NoInlining so
// a patch takes effect.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace Vintagestory.Common
{
    /// <summary>A player's crafting grid: GridSize² slots, then the output slot.</summary>
    public class InventoryCraftingGrid : InventoryBasePlayer
    {
        ItemSlot[] slots;
        readonly ItemSlot outputSlot = new();
        public int GridSize = 3;
        public GridRecipe MatchingRecipe;

        public InventoryCraftingGrid(string playerUID, ICoreAPI api) : base("craftinggrid", playerUID, api)
        {
            slots = Enumerable.Range(0, GridSize * GridSize).Select(_ => new ItemSlot()).ToArray();
        }

        public override int Count => slots.Length + 1;
        public override ItemSlot this[int slotId]
        {
            get => slotId == slots.Length ? outputSlot : slots[slotId];
            set => throw new NotSupportedException();
        }

        /// <summary>Takes the first enabled grid recipe that matches the grid, else clears the output.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FindMatchingRecipe()
        {
            MatchingRecipe = null;
            outputSlot.Itemstack = null;
            IPlayer player = Api.World.PlayerByUid(playerUID);
            foreach (var r in Api.World.FastSearchRecipesByIngredient.Values.SelectMany(v => v).OfType<GridRecipe>().Distinct())
            {
                if (r.Enabled && r.Matches(player, Api.World, slots, GridSize)) { FoundMatch(r); return; }
            }
            MarkSlotDirty(slots.Length);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void FoundMatch(GridRecipe recipe)
        {
            MatchingRecipe = recipe;
            recipe.GenerateOutputStack(slots, outputSlot);
            MarkSlotDirty(slots.Length);
        }
    }
}

namespace Vintagestory.Client.NoObf
{
    /// <summary>Keeps one mesh pool per render pass and atlas page; a page past an array's end throws.</summary>
    public class ChunkRenderer
    {
        public MeshDataPoolManager[][] poolsByRenderPass;

        public ChunkRenderer(int passes, int pages)
        {
            poolsByRenderPass = Enumerable.Range(0, passes).Select(_ => new MeshDataPoolManager[pages]).ToArray();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RuntimeAddBlockTextureAtlas(int[] textureIds)
        {
            foreach (var pass in poolsByRenderPass)
                for (int page = 0; page < textureIds.Length; page++) pass[page] ??= new MeshDataPoolManager();
        }
    }
}

namespace canjewelry.src.blocks
{
    /// <summary>
    /// The jewelry mod's panning block. Its drop table maps a source-material code pattern to the
    /// codes it can drop; OnLoaded sets the interaction hints and leaves the table to BuildDropTable.
    /// </summary>
    public class CANBlockPan : Block
    {
        public Dictionary<string, string[]> dropsBySourceMat;
        public WorldInteraction[] interactions;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnLoaded(ICoreAPI api)
        {
            if (api.Side != EnumAppSide.Client) return;
            interactions = new[]
            {
                new WorldInteraction { ActionLangCode = "heldhelp-addmaterial", MouseButton = EnumMouseButton.Left, Itemstacks = Array.Empty<ItemStack>() },
                new WorldInteraction { ActionLangCode = "heldhelp-pan", MouseButton = EnumMouseButton.Right },
            };
        }

        /// <summary>Reads the block's "panningDrops" attribute.</summary>
        public void BuildDropTable(ICoreAPI api)
        {
            dropsBySourceMat = Attributes?["panningDrops"].AsObject<Dictionary<string, string[]>>() ?? new();
        }
    }
}
