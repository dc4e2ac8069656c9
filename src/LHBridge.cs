/*
 * Holds static delegate slots through which plugins reach each other's services without direct
 * references. A providing plugin assigns a slot, and a caller must check it for null, since it
 * stays null when no provider has set it. Slots are plain public fields, so the last assignment
 * wins and any code can replace or clear them.
 */
using System;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace LorlaRia
{
    /// <summary>
    /// Мост для мягкой связи между плагинами.
    ///
    /// Плагин регистрирует сюда свои сервисы-делегаты, другие плагины вызывают их.
    /// Все члены статические и могут быть null: если плагина нет, делегат не задан.
    /// </summary>
    public static class LHBridge
    {
        public static Action<Vintagestory.API.Common.Entities.Entity, float> KnockOut;

        public static Action<Vintagestory.API.Common.Entities.Entity, bool> Wake;

        public static Func<string, bool> ClearPunish;

        public static Action<IServerPlayer, string> WitnessPoison;

        public static Func<Entity, bool> ArmorStopped;

        public static Func<Vintagestory.API.Common.Entities.Entity, EntityPlayer, bool> BindCaptive;
        public static Func<Vintagestory.API.Common.Entities.Entity, double, BlockPos[]> FindBoards;
        public static Action<EntityPlayer, Vintagestory.API.Common.Entities.Entity> LeadCaptive;
        public static Func<BlockPos, EntityPlayer, Vintagestory.API.Common.Entities.Entity, int, bool> LockCaptive;

        /// <summary>
        /// Journal takes eight arguments by position, so provider and callers must agree on their
        /// order and meaning.
        /// </summary>
        public static Action<IPlayer, string, string, string, int, long, BlockPos, string> Journal;

        public static Action<EntityAgent, Vintagestory.API.Common.Entities.Entity, DamageSource> MeleeHit;
    }
}
