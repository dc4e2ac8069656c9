// Stand-in for the game's API: Vintagestory.API.Datastructures (tree attributes, JSON objects),
// Vintagestory.API.Config (Lang, RuntimeEnv) and Vintagestory.API.MathTools, with the members the mod calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Vintagestory.API.Datastructures
{
    public interface ITreeAttribute
    {
        float GetFloat(string key, float defaultValue = 0);
        string ToJsonToken();
    }

    /// <summary>Named values: floats, bools and nested trees.</summary>
    public class TreeAttribute : ITreeAttribute
    {
        protected readonly SortedDictionary<string, object> values = new();
        public void SetFloat(string key, float value) => values[key] = value;
        public void SetBool(string key, bool value) => values[key] = value;
        public void SetAttribute(string key, ITreeAttribute value) => values[key] = value;
        public float GetFloat(string key, float defaultValue = 0) => values.TryGetValue(key, out var v) && v is float f ? f : defaultValue;
        public bool GetBool(string key, bool defaultValue = false) => values.TryGetValue(key, out var v) && v is bool b ? b : defaultValue;
        public ITreeAttribute GetTreeAttribute(string key) => values.TryGetValue(key, out var v) ? v as ITreeAttribute : null;
        public string ToJsonToken() => "{" + string.Join(", ", values.Select(kv => "\"" + kv.Key + "\": " + kv.Value switch
        {
            float f => f.ToString(CultureInfo.InvariantCulture),
            bool b => b ? "true" : "false",
            ITreeAttribute t => t.ToJsonToken(),
            var o => "\"" + o + "\"",
        })) + "}";
    }

    /// <summary>
    /// No syncing happens in this stub: values set here stay local, unlike the game's synced
    /// attributes, which send changes on to clients.
    /// </summary>
    public class SyncedTreeAttribute : TreeAttribute { }

    public class JsonObject
    {
        readonly JsonNode node;
        public JsonObject(JsonNode node) { this.node = node; }
        public static JsonObject Parse(string json) => new(JsonNode.Parse(json));
        public JsonObject this[string key] => new(node is System.Text.Json.Nodes.JsonObject o ? o[key] : null);
        public bool AsBool(bool defaultValue = false) => node is JsonValue v && v.TryGetValue(out bool b) ? b : defaultValue;
        public T AsObject<T>(T defaultValue = default) => node == null ? defaultValue : node.Deserialize<T>();
    }
}

namespace Vintagestory.API.Config
{
    public static class RuntimeEnv
    {
        /// <summary>
        /// A fixed scale of 1 unless code sets it, where the game takes the scale from the player's
        /// settings.
        /// </summary>
        public static float GUIScale = 1f;
    }

    /// <summary>Translations by language code, loaded from assets/&lt;domain&gt;/lang/&lt;code&gt;.json; keys are "domain:key".</summary>
    public static class Lang
    {
        static readonly Dictionary<string, Dictionary<string, string>> byLang = new();
        public static string CurrentLocale = "en";

        public static void Load(string assetsDir)
        {
            foreach (var domain in Directory.GetDirectories(assetsDir))
            {
                var dir = Path.Combine(domain, "lang");
                if (!Directory.Exists(dir)) continue;
                foreach (var file in Directory.GetFiles(dir, "*.json"))
                {
                    var code = Path.GetFileNameWithoutExtension(file);
                    if (!byLang.TryGetValue(code, out var map)) byLang[code] = map = new();
                    foreach (var kv in JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file)))
                        map[kv.Key.Contains(':') ? kv.Key : Path.GetFileName(domain) + ":" + kv.Key] = kv.Value;
                }
            }
        }

        public static string Get(string key, params object[] args) => GetL(CurrentLocale, key, args);

        public static string GetL(string langcode, string key, params object[] args)
        {
            if (!byLang.TryGetValue(langcode ?? CurrentLocale, out var map) || !map.TryGetValue(key, out var text)) return key;
            return args == null || args.Length == 0 ? text : string.Format(text, args);
        }
    }
}

namespace Vintagestory.API.MathTools
{
    public class BlockPos
    {
        public int X, Y, Z;
        public BlockPos(int x, int y, int z) { X = x; Y = y; Z = z; }
    }

    public class Vec2i
    {
        public int X, Y;
        public Vec2i(int x, int y) { X = x; Y = y; }
    }

    public class Vec3d
    {
        public double X, Y, Z;
        public Vec3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Vec3d Set(double x, double y, double z) { X = x; Y = y; Z = z; return this; }
    }

    public class Vec4f
    {
        public float X, Y, Z, W;
        public Vec4f(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }
    }

    public class Cuboidf
    {
        public float X1, Y1, Z1, X2, Y2, Z2;
        public Cuboidf(float x1, float y1, float z1, float x2, float y2, float z2) { X1 = x1; Y1 = y1; Z1 = z1; X2 = x2; Y2 = y2; Z2 = z2; }
    }

    public static class GameMath
    {
        public const float PI = (float)Math.PI;
        public static float Sin(float v) => (float)Math.Sin(v);
        public static float Cos(float v) => (float)Math.Cos(v);
        public static float Clamp(float val, float min, float max) => val < min ? min : val > max ? max : val;
        /// <summary>The signed shortest turn from start to end, in -PI..PI.</summary>
        public static float AngleRadDistance(float start, float end)
        {
            float d = (end - start) % (2 * PI);
            if (d > PI) d -= 2 * PI;
            if (d < -PI) d += 2 * PI;
            return d;
        }
    }

    /// <summary>Colours packed with red in the low byte and alpha in the high byte.</summary>
    public static class ColorUtil
    {
        public static int ToRgba(int a, int r, int g, int b) => (a << 24) | (b << 16) | (g << 8) | r;
        public static Vec4f ToRGBAVec4f(int color)
            => new((color & 0xff) / 255f, ((color >> 8) & 0xff) / 255f, ((color >> 16) & 0xff) / 255f, ((color >> 24) & 0xff) / 255f);
    }
}
