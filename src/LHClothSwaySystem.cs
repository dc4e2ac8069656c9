/*
 * Each frame before rendering, walks the online players within Range of the local player and
 * drives pose offsets on their sway elements with a small damped-spring simulation. A Body per
 * entity id holds the animator it was bound to, the torso and leg poses it reads, and one Flap per
 * swinging element. The Body is rebound whenever the animator object changes. Update derives
 * smoothed velocity, acceleration and turn rate from position changes and turns them into target
 * angles. It then integrates in short substeps and pushes each flap out of the legs after every
 * substep. Players no longer visited have their offsets zeroed and their Body dropped.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace LorlaRia;

// Колыхание одежды: полы, хлястики и карманы из элементов LhSway* под LowerTorso. У игроков в
// пределах Range каждый такой элемент — затухающий маятник из одного или двух плеч: цель задают
// наклон торса, скорость вдоль хода, падение, боковой ход и поворот, толчок — ускорение вдоль хода.
// Углы пишутся в degOffZ/degOffX поз, лоскут не заходит в бёдра и голени. Своего игрока в первом
// лице (без иммерсивного режима) не трогаем.
public class LHClothSwaySystem : ModSystem, IRenderer
{
    /// <summary>
    /// Compared with the squared distance (48 * 48 = 2304), so no square root is taken per player.
    /// </summary>
    public const double Range = 48;
    /// <summary>
    /// A frame is split into ceil(dt / Step) equal substeps, so 1/60 s gives 2 and the 0.1 s cap
    /// gives 12.
    /// </summary>
    private const float Step = 1f / 120;

    public static readonly string[] Joints = { "LhSwayTabF1", "LhSwayTabF2", "LhSwayTabB1", "LhSwayTabB2" };

    private ICoreClientAPI capi;
    /// <summary>
    /// Keyed by entity id; seen and gone are cleared and reused every frame instead of being
    /// recreated.
    /// </summary>
    private readonly Dictionary<long, Body> bodies = new Dictionary<long, Body>();
    private readonly HashSet<long> seen = new HashSet<long>();
    private readonly List<long> gone = new List<long>();

    public double RenderOrder => 0.35;
    public int RenderRange => 0;

    public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Client;

    public override void StartClientSide(ICoreClientAPI api)
    {
        capi = api;
        api.Event.RegisterRenderer(this, EnumRenderStage.Before, "lorlaria-clothsway");
    }

    public void OnRenderFrame(float dt, EnumRenderStage stage)
    {
        if (dt <= 0) return;
        // The cap keeps one long stall from turning into a huge velocity estimate and spring kick.
        dt = Math.Min(dt, 0.1f);
        IClientPlayer self = capi.World.Player;
        EntityPos at = self?.Entity?.Pos;
        if (at == null) return;

        seen.Clear();
        foreach (IPlayer pl in capi.World.AllOnlinePlayers)
        {
            EntityPlayer e = pl?.Entity;
            if (e == null || !e.IsRendered || e.Pos.SquareDistanceTo(at.X, at.Y, at.Z) > Range * Range) continue;
            // своего в первом лице без иммерсивного режима не трогаем — его одежды не видно
            if (pl == self && self.CameraMode == EnumCameraMode.FirstPerson && !self.ImmersiveFpMode) continue;
            // Only the AnimatorBase pose API is used, so entities with another animator are
            // skipped and get no Body.
            if (e.AnimManager?.Animator is not AnimatorBase an) continue;

            if (!bodies.TryGetValue(e.EntityId, out Body body)) bodies[e.EntityId] = body = new Body();
            // An entity is marked seen even when it has no flaps, so its Body survives and Bind is
            // not repeated every frame.
            seen.Add(e.EntityId);
            // A different animator means the stored poses belong to the old one; Bind zeroes their
            // offsets first.
            if (body.Animator != an) body.Bind(an, e);
            if (body.Flaps.Count == 0) continue;
            body.Update(e, dt);
        }

        // вышедшие из дальности / ушедшие — смещения поз сбрасываем по их старым указателям
        if (bodies.Count > seen.Count)
        {
            gone.Clear();
            foreach (long id in bodies.Keys)
                if (!seen.Contains(id)) gone.Add(id);
            foreach (long id in gone)
            {
                bodies[id].Release();
                bodies.Remove(id);
            }
        }
    }

    public override void Dispose()
    {
        foreach (Body b in bodies.Values) b.Release();
        bodies.Clear();
        capi?.Event.UnregisterRenderer(this, EnumRenderStage.Before);
    }

    // ---- один лоскут: позы плеч, геометрия и состояние маятника ----

    private class Flap
    {
        public ElementPose P1;
        public ElementPose P2;
        public bool Front;
        /// <summary>
        /// The hinge is in shape units relative to LowerTorso, the same frame as the leg points in
        /// Collide.
        /// </summary>
        public float HingeX;
        public float HingeY;
        public float Len1;
        public float Len2;
        /// <summary>
        /// A1 is the first arm's angle in degrees and V1 its rate; they end up in degOffZ.
        /// </summary>
        public float A1;
        public float V1;
        public float A2;
        public float V2;
        /// <summary>
        /// B is the sideways angle and VB its rate; B feeds degOffX of both arms.
        /// </summary>
        public float B;
        public float VB;

        /// <summary>
        /// Multiplying by Out turns A1 into an outward angle, so Collide and the fall lift use one
        /// rule for front and back flaps.
        /// </summary>
        public float Out => Front ? -1 : 1;
    }

    // ---- один обладатель: позы узлов, маятники и режимы ----

    private class Body
    {
        public AnimatorBase Animator;
        public readonly List<Flap> Flaps = new List<Flap>();
        private ElementPose root, lowerTorso, thighL, thighR, shinL, shinR;
        private Vec3d lastPos;
        private float lastYaw;
        /// <summary>
        /// With fresh set, the next Update takes the current position as the previous one, so the
        /// first velocity sample is zero rather than the whole distance since spawn.
        /// </summary>
        private bool fresh = true;
        private float vx, vz, vy, ax, az, yawRate; // сглаженная скорость (м/с), ускорение, поворот

        public void Bind(AnimatorBase an, Entity e)
        {
            Release();
            Animator = an;
            Flaps.Clear();
            fresh = true;
            root = an.GetPosebyName("root", StringComparison.InvariantCultureIgnoreCase);
            lowerTorso = an.GetPosebyName("LowerTorso", StringComparison.InvariantCultureIgnoreCase);
            thighL = an.GetPosebyName("UpperFootL", StringComparison.InvariantCultureIgnoreCase);
            thighR = an.GetPosebyName("UpperFootR", StringComparison.InvariantCultureIgnoreCase);
            shinL = an.GetPosebyName("LowerFootL", StringComparison.InvariantCultureIgnoreCase);
            shinR = an.GetPosebyName("LowerFootR", StringComparison.InvariantCultureIgnoreCase);
            // If LowerTorso or its children are missing, no flaps are collected and Update is
            // never called for this body.
            if (lowerTorso?.ChildElementPoses == null) return;
            foreach (ElementPose pose in lowerTorso.ChildElementPoses) Collect(pose, 0);
        }

        // Кусок LhSway<...><сторона>1 — первое плечо маятника; ребёнок с тем же именем на 2 — второе.
        // Сторона B — задний лоскут, остальные — передние. Глубже двух уровней под LowerTorso не ищем.
        private void Collect(ElementPose p, int depth)
        {
            ShapeElement el = p.ForElement;
            if (el != null && el.Name != null && el.Name.StartsWith("LhSway") && el.Name.EndsWith("1")
                && el.Name.Length > 8 && el.JointId > 0)
            {
                // The character before the trailing digit picks the side; for example, LhSwayTabB1
                // gives 'B', a back flap.
                char slot = el.Name[el.Name.Length - 2];
                ElementPose p2 = null;
                if (p.ChildElementPoses != null)
                    foreach (ElementPose c in p.ChildElementPoses)
                        if (c.ForElement?.Name == el.Name.Substring(0, el.Name.Length - 1) + "2" && c.ForElement.JointId > 0)
                            p2 = c;
                var f = new Flap { P1 = p, P2 = p2, Front = slot != 'B' };
                Measure(f);
                Flaps.Add(f);
                // Returning here means the children of a matched flap are not searched for further
                // flaps.
                return;
            }
            // Depth 0 is a direct child of LowerTorso; poses at depths 0, 1 and 2 are checked, and
            // recursion stops after depth 2.
            if (depth >= 2 || p.ChildElementPoses == null) return;
            foreach (ElementPose c in p.ChildElementPoses) Collect(c, depth + 1);
        }

        // Шарнир лоскута: его точка вращения + смещения предков до LowerTorso.
        // Длина первого плеча — до шарнира второго, иначе до самого низкого ребёнка; по умолчанию 5.5.
        private static void Measure(Flap f)
        {
            ShapeElement el = f.P1.ForElement;
            double x = el.RotationOrigin?[0] ?? el.From[0], y = el.RotationOrigin?[1] ?? el.From[1];
            // The loop stops at the LowerTorso element, so its own From is not added; without such
            // an ancestor it sums up to the shape root.
            for (ShapeElement up = el.ParentElement; up != null && up.Name != "LowerTorso"; up = up.ParentElement)
            {
                x += up.From[0];
                y += up.From[1];
            }
            f.HingeX = (float)x;
            f.HingeY = (float)y;
            f.Len1 = Extent(el, f.P2?.ForElement);
            f.Len2 = f.P2 != null ? Extent(f.P2.ForElement, null) : 0;
            if (f.Len1 <= 0) f.Len1 = 5.5f;
            if (f.P2 != null && f.Len2 <= 0) f.Len2 = 5.5f;
        }

        private static float Extent(ShapeElement grp, ShapeElement next)
        {
            if (next != null) return (float)Math.Abs(next.RotationOrigin?[1] ?? next.From[1]);
            // Starting at 0 means only children reaching below the hinge count. For example,
            // children at y -3 and -7 give a length of 7, while children all above the hinge give
            // 0, which Measure replaces with 5.5.
            double low = 0;
            if (grp.Children != null)
                foreach (ShapeElement c in grp.Children)
                    if (c != next) low = Math.Min(low, c.From[1]);
            return (float)-low; // -low, не Math.Abs: ребёнок выше шарнира длины не даёт
        }

        public void Release()
        {
            foreach (Flap f in Flaps)
            {
                // Zeroing both offsets removes everything this system added to the pose.
                f.P1.degOffX = f.P1.degOffZ = 0;
                if (f.P2 != null) f.P2.degOffX = f.P2.degOffZ = 0;
            }
        }

        // ---- физика ----
        // Скорость из координат, а не Pos.Motion; скачки (телепорт, вход в мир) отбрасываются.
        public void Update(Entity e, float dt)
        {
            EntityPos pos = e.Pos;
            // Agents use BodyYaw, and other entities fall back to Pos.Yaw.
            float yaw = e is EntityAgent agent ? agent.BodyYaw : pos.Yaw;
            if (fresh || lastPos == null) { lastPos = new Vec3d(pos.X, pos.Y, pos.Z); lastYaw = yaw; fresh = false; }
            const float tau = 0.10f; // постоянная сглаживания
            // The smoothing factor depends on dt rather than frame count. At 60 fps, kv = 1 -
            // exp(-0.0167 / 0.1) ≈ 0.15, so each frame moves about 15% toward the new sample.
            float kv = 1 - (float)Math.Exp(-dt / tau);
            float nvx = (float)((pos.X - lastPos.X) / dt), nvz = (float)((pos.Z - lastPos.Z) / dt);
            float nvy = (float)((pos.Y - lastPos.Y) / dt);
            // разрыв кадра: выше 30 м/с по горизонтали или 60 м/с по вертикали держим прежнюю скорость
            if (Math.Abs(nvx) > 30 || Math.Abs(nvz) > 30 || Math.Abs(nvy) > 60) { nvx = vx; nvz = vz; nvy = vy; }
            float pvx = vx, pvz = vz;
            vx += (nvx - vx) * kv;
            vz += (nvz - vz) * kv;
            vy += (nvy - vy) * kv;  // + вверх
            // Acceleration is taken from the change in the already smoothed velocity and then
            // smoothed again.
            ax += ((vx - pvx) / dt - ax) * kv;
            az += ((vz - pvz) / dt - az) * kv;
            // AngleRadDistance gives a signed shortest difference, so crossing the wrap of the
            // angle does not read as a full turn.
            yawRate += (GameMath.AngleRadDistance(lastYaw, yaw) / dt - yawRate) * kv; // рад/с
            lastPos.Set(pos.X, pos.Y, pos.Z);
            lastYaw = yaw;
            // векторы: вперёд = (-sin, -cos), вбок = (-cos, sin)
            float sy = -GameMath.Sin(yaw), cy = -GameMath.Cos(yaw), ry = -GameMath.Cos(yaw), rx = GameMath.Sin(yaw);
            float along = vx * sy + vz * cy, lat = vx * ry + vz * rx; // вдоль / поперёк хода
            float alongA = ax * sy + az * cy;                         // ускорение вдоль хода
            float bend = (root?.degZ ?? 0) + (lowerTorso?.degZ ?? 0);
            bool steep = Math.Abs(bend) > 70f || Math.Abs(root?.degX ?? 0) > 60f; // чиб/pet-кресло, телега
            bool swim = e.Swimming;

            foreach (Flap f in Flaps)
            {
                float back = steep ? 0 : -bend; // торс назад — лоскут свешивается вперёд
                float g = GameMath.Clamp(along * (swim ? 1f : 2f), -15, 15); // отставание от хода, в воде слабее
                // For example, falling at 8 m/s gives 8 * 1.5 = 12 degrees, and the clamp caps it
                // at 18. Out sets the sign per side.
                float gust = GameMath.Clamp(-vy, 0, 12) * 1.5f * f.Out;  // падение задирает лоскут
                float a1t = GameMath.Clamp(back + g + gust, -100, 100);
                float bt = GameMath.Clamp(lat * 1.5f + (f.Front ? 1 : -1) * yawRate * 2, -7, 7); // вбок: боковой ход и поворот
                float axa = GameMath.Clamp(alongA, -40, 40) * 6; // толчок от ускорения вдоль хода
                // подшаги не длиннее 1/120 с
                int sub = Math.Max(1, (int)Math.Ceiling(dt / Step));
                float h = dt / sub;
                for (int i = 0; i < sub; i++)
                {
                    // This is a damped spring toward a1t plus the acceleration kick. Velocity is
                    // updated before the angle, so the angle step uses the new velocity.
                    float t1 = 55 * (a1t - f.A1) - 11 * f.V1 + axa;                          // первое плечо, ось Z
                    f.V1 += t1 * h; f.A1 += f.V1 * h;
                    // Subtracting bend and A1 measures the target against the parent's tilt, so
                    // with no motion the second arm cancels the first arm's swing and hangs
                    // straight. In a steep pose the target is 0.
                    float at2 = steep ? 0 : GameMath.Clamp(-(bend + f.A1) + g * 0.35f + gust * 0.5f, -110, 110); // второе плечо тянется к вертикали
                    float t2 = 95 * (at2 - f.A2) - 13 * f.V2 - 0.2f * t1;                    // и получает отдачу первого
                    f.V2 += t2 * h; f.A2 += f.V2 * h;
                    float tb = 40 * (bt - f.B) - 10 * f.VB;                                  // ось X: вбок
                    f.VB += tb * h; f.B += f.VB * h;
                    // Collision runs every substep, so the spring cannot carry a flap through a
                    // leg between checks.
                    Collide(f);
                }
                f.P1.degOffZ = f.A1; f.P1.degOffX = f.B;
                if (f.P2 != null) { f.P2.degOffZ = f.A2; f.P2.degOffX = f.B * 0.4f; }
            }
        }

        // Лоскут не заходит в ноги: по точкам бедра и голени обеих ног ищется наименьший угол
        // первого плеча (с учётом всего лоскута), затем второго плеча от конца первого.
        private void Collide(Flap f)
        {
            // These floors start below any real need, so a leg that is out of reach leaves the
            // flap free.
            float n1 = -90, n2 = -180, ns = -90; // первое плечо / второе / лоскут целиком
            float hx = f.HingeX, hy = f.HingeY;
            float len = f.Len1 + f.Len2;
            float cur = f.Out * f.A1;
            for (int s = 0; s < 2; s++)
            {
                ElementPose th = s == 0 ? thighL : thighR, sh = s == 0 ? shinL : shinR;
                if (th == null) continue;
                float ta = th.degZ, tb = sh?.degZ ?? 0;
                // Each leg gets two sample points. The one at y -6 is above the -5.5 knee, so it
                // turns only with the thigh; the one at y -8.5 also turns with the shin.
                Leg(ta, 0, f.Front ? 0 : 5, -6, out float a1x, out float a1y);
                Leg(ta, tb, f.Front ? .1f : 4.9f, -8.5f, out float c1x, out float c1y);
                n1 = Math.Max(n1, Math.Max(Need(f, hx, hy, a1x, a1y, f.Len1 + 0.6f), Need(f, hx, hy, c1x, c1y, f.Len1 + 0.6f)));
                if (f.P2 != null)
                    ns = Math.Max(ns, Math.Max(Need(f, hx, hy, a1x, a1y, len + 0.6f), Need(f, hx, hy, c1x, c1y, len + 0.6f)));
            }
            // The first arm is raised to at least three quarters of the whole-flap clearance, and
            // the second arm covers the rest.
            n1 = Math.Max(n1, ns * .75f);
            if (cur < n1)
            {
                f.A1 = f.Out * n1;
                // Only velocity pointing further inward is zeroed, so the flap can still swing
                // outward.
                if (f.Out * f.V1 < 0) f.V1 = 0;
                cur = n1;
            }
            if (f.P2 == null) return;
            // второе плечо — от конца первого
            float m = cur * GameMath.PI / 180;
            // This is the end of the first arm at its clamped angle, and Out mirrors x for front
            // flaps.
            float eX = hx + f.Out * GameMath.Sin(m) * f.Len1, eY = hy - GameMath.Cos(m) * f.Len1;
            for (int s = 0; s < 2; s++)
            {
                ElementPose th = s == 0 ? thighL : thighR, sh = s == 0 ? shinL : shinR;
                if (th == null) continue;
                float ta = th.degZ, tb = sh?.degZ ?? 0;
                Leg(ta, 0, f.Front ? 0 : 5, -6, out float a2x, out float a2y);
                Leg(ta, tb, f.Front ? .1f : 4.9f, -8.5f, out float c2x, out float c2y);
                n2 = Math.Max(n2, Math.Max(Need(f, eX, eY, a2x, a2y, f.Len2 + 0.6f), Need(f, eX, eY, c2x, c2y, f.Len2 + 0.6f)));
            }
            // The second arm's total outward angle is cur plus its own, and only its own angle is
            // raised to reach n2.
            if (cur + f.Out * f.A2 < n2) {
                f.A2 = f.Out * (n2 - cur);
                if (f.Out * f.V2 < 0) f.V2 = 0;
            }
        }

        // Точка ноги в системе торса: ниже колена поворот голени вокруг (2.5, -5.5),
        // затем всё вместе — поворот бедра вокруг (1.5, 0.5).
        private static void Leg(float thighDeg, float shinDeg, float x, float y, out float ox, out float oy)
        {
            // Points at or above the knee height of -5.5, or with a zero shin angle, skip the shin
            // rotation.
            if (y < -5.5f && shinDeg != 0) Rot(ref x, ref y, 2.5f, -5.5f, shinDeg);
            Rot(ref x, ref y, 1.5f, .5f, thighDeg);
            ox = x;
            oy = y;
        }

        private static void Rot(ref float x, ref float y, float cx, float cy, float deg)
        {
            // This rotates counterclockwise around (cx, cy). For example, (1.5, -5.5) rotated 90°
            // around (1.5, 0.5) has dx 0 and dy -6 and ends at (7.5, 0.5).
            float r = deg * GameMath.PI / 180, c = GameMath.Cos(r), s = GameMath.Sin(r);
            float dx = x - cx, dy = y - cy;
            x = cx + dx * c - dy * s;
            y = cy + dx * s + dy * c;
        }

        // Угол плеча от (px, py), при котором оно обходит точку (qx, qy); -180 — точка не мешает
        // (выше шарнира или дальше reach).
        private static float Need(Flap f, float px, float py, float qx, float qy, float reach)
        {
            float dx = qx - px, dy = qy - py;
            // A point less than 0.2 below the pivot or beyond reach returns -180, which never
            // raises any of the starting floors in Collide.
            if (dy > -.2f || dx * dx + dy * dy > reach * reach) return -180;
            // This is the angle from straight down to the point, mirrored for front flaps, plus 4
            // degrees of margin. For example, a front flap with the point 2 ahead (dx -2) and 6
            // below gives atan2(2, 6) ≈ 18.4°, so 22.4°.
            return (float)(Math.Atan2(f.Front ? -dx : dx, -dy) * 180 / Math.PI) + 4;
        }
    }
}
