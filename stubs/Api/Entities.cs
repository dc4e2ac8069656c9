// Stand-in for the game's API, namespace Vintagestory.API.Common.Entities: entities with the
// members the mod reads, their stats and position.
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;

namespace Vintagestory.API.Common.Entities
{
    public class Entity
    {
        public long EntityId;
        public bool IsRendered = true;
        public bool Swimming;
        public EntityPos Pos = new();
        public IAnimationManager AnimManager;
        public EntityProperties Properties = new();
        public EntityStats Stats = new();
        public SyncedTreeAttribute WatchedAttributes = new();
    }

    public class EntityPos
    {
        public double X, Y, Z;
        public float Yaw;
        public double SquareDistanceTo(double x, double y, double z) => (X - x) * (X - x) + (Y - y) * (Y - y) + (Z - z) * (Z - z);
    }

    public class EntityProperties
    {
        public JsonObject Attributes;
    }

    public class EntityStat<T>
    {
        public T Value;
    }

    public class EntityFloatStats
    {
        public Dictionary<string, EntityStat<float>> ValuesByKey = new();
    }

    /// <summary>Stats by category; the indexer throws for a category that was never set, as a dictionary does.</summary>
    public class EntityStats
    {
        readonly Dictionary<string, EntityFloatStats> cats = new();
        public EntityFloatStats this[string key] => cats[key];
        public void Set(string category, string code, float value, bool persistent = false)
        {
            if (!cats.TryGetValue(category, out var c)) cats[category] = c = new EntityFloatStats();
            c.ValuesByKey[code] = new EntityStat<float> { Value = value };
        }
        public void Remove(string category, string code)
        {
            if (cats.TryGetValue(category, out var c)) c.ValuesByKey.Remove(code);
        }
    }
}
