/*
 * Other client code writes the static Target levels, HeartBpm and the W* weather fields. The
 * registered renderer reads them every frame, eases its own drawn levels towards the targets and
 * decides whether the screen shader is needed at all. When it is, it makes sure the engine's final
 * fragment shader holds the spliced GLSL: PatchCode builds the new source, and Patch compiles it
 * and rolls back on failure. It then binds that program and uploads everything as float and vec4
 * uniforms. Inside main the spliced functions run in a fixed order: lhvWarp bends the texture
 * coordinate, lhvSample blurs and doubles the sampled colour, and lhvGrade tints and darkens the
 * final colour.
 */
using System;
using System.Text.RegularExpressions;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace LorlaRia;

/// <summary>
/// Shader screen effects for the vervas (LHVerva). Our GLSL code (warp, sample, grade) is spliced into the
/// engine's final shader (final.fsh), and every frame the effect levels and the weather register are handed
/// to it as uniforms.
///
/// If final.fsh does not look like the expected vanilla shader, or it fails to compile with our code,
/// the original source is kept and the verva effects go on without the screen shader.
/// </summary>
public class ScreenFx : IRenderer
{
    /// <summary>marks a final.fsh that already carries our code</summary>
    public const string Marker = "// lhverva-fx";

    /// <summary>target level of each effect (indexed by K); the drawn level eases towards it</summary>
    public static readonly float[] Target = new float[(int)K.Count];

    /// <summary>The server heart rate in beats per minute; 0 means no heartbeat is drawn.</summary>
    public static float HeartBpm;

    /// <summary>phase of the heartbeat, in beats</summary>
    public static double HeartPhase;

    /// <summary>the weather register (lhweather): exposure, saturation, contrast, vignette and lightning flash.
    /// Default: neutral, so no weather changes nothing.</summary>
    public static float WExposure = 1f, WSaturation = 1f, WContrast = 1f, WVignette, WFlash;
    /// <summary>weather colour cast</summary>
    public static float WTintR = 1f, WTintG = 1f, WTintB = 1f;
    /// <summary>how far frost has eaten into the screen edges (0..1)</summary>
    public static float WFrost;
    /// <summary>x of the direction the snow curtains are driven across the screen</summary>
    public static float WSweepX = 1f;
    /// <summary>snow stuck on the lens (0..1) and the side of the screen it sticks to</summary>
    public static float WLens, WLensX, WLensY;
    /// <summary>the blizzard's heavy sheets (0..1): big, soft banks of snow sweeping across with the wind</summary>
    public static float WCurtain;
    /// <summary>y of the direction the snow curtains are driven across the screen</summary>
    public static float WSweepY = 1f;
    /// <summary>share of wind in the face (0..1): the curtains drift slower</summary>
    public static float WRadial;
    /// <summary>glow of fires through the murk (0..1) and sparkle of fresh snow</summary>
    public static float WHalo, WSparkle;
    /// <summary>colour of the snow curtains</summary>
    public static float WCurtR = 0.8f, WCurtG = 0.82f, WCurtB = 0.86f;

    /// <summary>
    /// Index of each effect in Target and cur. Count is not an effect but the array length, so new
    /// members must go before it. Frame hands each index to a fixed uniform component, and a new
    /// member reaches the shader only if it is added there as well.
    /// </summary>
    public enum K
    {
        /// <summary>
        /// In Frame, Drowsy, Haze and Flash fill lhvA.x, z and w, and the next eight fill lhvB and
        /// lhvC in order. ChokeK goes to lhvD.x. Drowsy also drives the blink that is computed on
        /// the CPU side and sent as lhvA.y.
        /// </summary>
        Drowsy, Haze, Flash, Blind, Retch, RetchWave, Tremor, Chill, Heat, Blood, Choke, ChokeK,
        /// <summary>
        /// Nod only feeds the lids through the Max with the blink. Fatigue, Knock and Poison fill
        /// lhvE together with the breathing value. BurnHold to StrainProg fill lhvF, and Owl and
        /// Clot fill lhvG. Owl also drives the engine's night vision.
        /// </summary>
        Nod, Fatigue, Knock, Poison, BurnHold, BurnFlash, StrainPulse, StrainProg, Owl, Clot,
        /// <summary>
        /// The three Throttle members fill lhvH together with the heartbeat, and Ring goes to
        /// lhvD.y.
        /// </summary>
        Throttle, ThrottleK, ThrottleBlack, Ring, Count
    }

    /// <summary>
    /// Drawn levels, one per K, eased towards Target in Frame. They are static like Target, so
    /// every instance shares them, and Dispose clears both.
    /// </summary>
    private static readonly float[] cur = new float[(int)K.Count];
    /// <summary>
    /// Client API, used for the renderer registration, the engine shader, world time, the shared
    /// shader uniforms and logging.
    /// </summary>
    private readonly ICoreClientAPI capi;
    /// <summary>
    /// Source that last failed to patch or compile. It is compared by value, so the same unfit text
    /// is not tried again each frame, while a different text is.
    /// </summary>
    private string failedCode;
    /// <summary>
    /// Single gate for the two warnings raised in Frame's path (missing source and a thrown frame).
    /// Once either is logged, neither is logged again by this instance.
    /// </summary>
    private bool warned;
    /// <summary>
    /// Whether the last completed upload had effects on. It lets one more frame run after
    /// everything falls to zero, so lhvOn reaches the shader as 0 before the uploads stop.
    /// </summary>
    private bool lastOn;
    /// <summary>the exact code we wrote ourselves - the same string the next frame should read back</summary>
    private string okCode;
    /// <summary>what we last wrote into capi.Render.ShaderUniforms.NightVisionStrength for Owl's eye
    /// (0 when there was nothing); when Owl goes off the value is only reset if it is still the one we wrote.</summary>
    private float owlWritten;

    /// <summary>
    /// IRenderer members; this renderer runs at order 0 within its stage.
    /// </summary>
    public double RenderOrder => 0;
    public int RenderRange => 1;

    public ScreenFx(ICoreClientAPI api)
    {
        capi = api;
        // Registration happens at construction, so the engine calls OnRenderFrame from the Before
        // stage onwards, ahead of the frame's drawing.
        api.Event.RegisterRenderer(this, EnumRenderStage.Before, "lhvervafx");
    }

    /// <summary>speed (1/s) with which the effect catches up with its target</summary>
    private static float Rate(int i) => i switch
    {
        (int)K.Flash or (int)K.RetchWave => 14f,
        (int)K.Nod => 7f,
        (int)K.ChokeK or (int)K.Knock or (int)K.BurnFlash or (int)K.Ring => 30f,
        (int)K.StrainPulse => 14f,
        (int)K.BurnHold => 6f,
        (int)K.ThrottleK => 3f,
        (int)K.ThrottleBlack => 25f,
        _ => 1.6f,
    };

    /// <summary>
    /// Wraps the whole frame. Only the first exception is logged; later ones pass silently because
    /// warned stays set, and the next frame simply tries again.
    /// </summary>
    public void OnRenderFrame(float dt, EnumRenderStage stage)
    {
        try { Frame(dt); }
        catch (Exception ex)
        {
            if (!warned) { warned = true; capi.Logger.Warning("[lorlaria] экранный шейдер: {0}", ex); }
        }
    }

    /// <summary>
    /// Per-frame work runs in a fixed order: advance the heartbeat, ease the levels, decide on or
    /// off, make sure the shader is patched, then upload. Every early return before the upload
    /// leaves the program's uniforms as they were last set.
    /// </summary>
    private void Frame(float dt)
    {
        // Phase counts beats. At 72 bpm and dt = 0.5 s it grows by 0.6. While HeartBpm is 0 the
        // phase stops where it was, and the beat uniform is forced to 0 further down.
        if (HeartBpm > 0f) HeartPhase += dt * HeartBpm / 60.0;
        bool on = false;
        for (int i = 0; i < cur.Length; i++)
        {
            // Exponential easing: each frame closes the share dt·Rate of the gap, capped at 1 so a
            // long frame lands on the target instead of overshooting. With the default rate 1.6 at
            // dt = 0.016, a level going from 0 towards 1 reaches 0.0256 after the first frame.
            // With rate 30 and dt = 0.05 the factor 1.5 is capped, and the level jumps straight to
            // its target.
            cur[i] += (Target[i] - cur[i]) * Math.Min(1f, dt * Rate(i));
            // Easing alone never reaches 0 exactly, so a level falling towards a zero or negative
            // target is cut once it drops below 0.003. Without this the on flag would stay true
            // for good. At rate 1.6 a fall from 1 takes about 3.6 s to cross that threshold.
            if (Target[i] <= 0 && cur[i] < 0.003f) cur[i] = 0;
            // One positive level is enough to keep the shader in use this frame.
            if (cur[i] > 0) on = true;
        }
        // Weather that is off neutral counts as an effect too, so the grading runs even when no
        // ailment is drawn.
        if (WeatherActive()) on = true;
        // When this frame and the previous one are both off, there is nothing to upload. When only
        // the previous frame was on, the code goes on once more so lhvOn = 0 reaches the shader.
        if (!on && !lastOn) return;

        // The engine's final composition program. The null-propagation on the next line covers a
        // missing program or a missing fragment shader.
        var prog = capi.Render.GetEngineShader(EnumShaderProgram.Final);
        var code = prog?.FragmentShader?.Code;
        // Without source text there is nothing to patch. The warning is logged once, and only when
        // an effect was actually wanted. lastOn is left untouched, so this check repeats every
        // frame.
        if (string.IsNullOrEmpty(code))
        {
            if (on && !warned)
            {
                warned = true;
                capi.Logger.Warning("[lorlaria] экранный шейдер: у final.fsh нет исходника в памяти — эффекты верв без шейдера");
            }
            return;
        }
        // ReferenceEquals is a cheap test that the engine still holds the very string read back
        // after the last patch; only a different string needs the Marker scan. A new string
        // without the marker is patched again, but only while effects are on and only if it is not
        // the text that already failed.
        if (!ReferenceEquals(code, okCode) && !code.Contains(Marker))
        {
            // final.fsh does not carry our code: patch it, but never twice the same unfit source
            if (!on || code == failedCode) { lastOn = false; return; }
            // On failure the source is remembered and lastOn is cleared. The next frame with
            // effects off then returns early, and this text is not retried.
            if (!Patch(prog, prog.FragmentShader, code)) { failedCode = code; lastOn = false; return; }
        }
        // Read back from the shader, not taken from the patch result, so the next frame's
        // ReferenceEquals compares against the object the engine holds. The bound-shader check
        // below returns without touching lastOn, so a frame skipped while another program is bound
        // is retried on the next frame.
        okCode = prog.FragmentShader.Code;
        // another shader is bound right now: leave it alone
        if (capi.Render.CurrentActiveShader != null) return;

        // drowsiness: every 3.5 s the lids close for a moment, the longer the deeper the drowse
        float tm = (float)(capi.World.ElapsedMilliseconds % 3600000L / 1000.0);
        // tm, above, is the world's elapsed time in seconds, wrapped at one hour so it stays
        // between 0 and 3600 before it becomes a float. All time-driven animation in the shader
        // runs on it.
        float dz = cur[(int)K.Drowsy];
        float bl = 0;
        if (dz > 0)
        {
            // A blink happens at the start of each 3.5 s cycle and lasts len seconds: 0.12 s at
            // the lightest drowse and 0.57 s at dz = 1.
            float p = tm % 3.5f, len = 0.12f + 0.45f * dz;
            // The closure follows a half sine over the blink and peaks at min(1, 0.4 + dz).
            // Example: dz = 0.5 gives len = 0.345 s and a peak of 0.9 at p ≈ 0.17 s. From dz = 0.6
            // upwards the lids close fully.
            if (p < len) bl = (float)Math.Sin(p / len * Math.PI) * Math.Min(1f, 0.4f + dz);
        }
        bl = Math.Max(bl, cur[(int)K.Nod]); // nodding off closes the lids as well

        // glUniform calls act on the bound program, so the final program is bound for the uploads
        // and unbound at the end. The values stay stored in the program for its own draw later in
        // the frame.
        prog.Use();
        // When lhvOn is below 0.5, all three spliced functions return their input unchanged. This
        // is how the trailing off frame and Dispose switch the code to pass-through.
        prog.Uniform("lhvOn", on ? 1f : 0f);
        // The hour-wrapped time is what every sin, noise and pulse in the shader animates with.
        prog.Uniform("lhvTime", tm);
        // lhvA.y is the lid closure, 0 open and 1 shut. Besides the dark arc in lhvGrade, it adds
        // half a unit of blur in lhvSample.
        prog.Uniform("lhvA", dz, bl, cur[(int)K.Haze], cur[(int)K.Flash]);
        prog.Uniform("lhvB", cur[(int)K.Blind], cur[(int)K.Retch], cur[(int)K.RetchWave], cur[(int)K.Tremor]);
        // lhvC.w gates the tightening tunnel, and its depth comes from lhvD.x on the next line, so
        // ChokeK has no visible effect while Choke is 0.
        prog.Uniform("lhvC", cur[(int)K.Chill], cur[(int)K.Heat], cur[(int)K.Blood], cur[(int)K.Choke]);
        // The spliced code reads only x and y of lhvD, lhvG and lhvZ, and only rgb of lhvK; the
        // zero components are padding.
        prog.Uniform("lhvD", cur[(int)K.ChokeK], cur[(int)K.Ring], 0f, 0f);
        // Breathing cycle of 1.9 s, giving 0 at tm = 0 and 1 at tm = 0.95 s. The shader treats 1
        // as inhale and uses 1 − lhvE.y as the weight of the exhale.
        float breathe = (float)(0.5 - 0.5 * Math.Cos(tm / 1.9 * Math.PI * 2.0));
        // Knock (lhvE.z) alone adds 0.7 blur plus doubling, tilt and darkening in the shader.
        prog.Uniform("lhvE", cur[(int)K.Fatigue], breathe, cur[(int)K.Knock], cur[(int)K.Poison]);
        // lhvF.y above 0.7 also pulls the picture inward in lhvWarp, and its white flash only
        // starts above about 0.55 (2.2·y − 1.2 > 0).
        prog.Uniform("lhvF", cur[(int)K.BurnHold], cur[(int)K.BurnFlash], cur[(int)K.StrainPulse], cur[(int)K.StrainProg]);
        // Clot (lhvG.y) blurs and darkens outside a tunnel of radius about 0.3 around the centre.
        prog.Uniform("lhvG", cur[(int)K.Owl], cur[(int)K.Clot], 0f, 0f);

        // The shader skips all weather grading when lhvW.x is 0 or less. With the clamp, an
        // exposure near or below zero darkens the picture to 5% instead of skipping the block.
        // With the defaults every weather term leaves the colour as it is.
        prog.Uniform("lhvW", Math.Max(0.05f, WExposure), WSaturation, WContrast, WVignette);
        prog.Uniform("lhvT", WTintR, WTintG, WTintB, WFlash);
        // WLensX and WLensY give the side that snow collects on. A near-zero vector makes the
        // shader treat every edge alike (side = 0.5).
        prog.Uniform("lhvX", WFrost, WLens, WLensX, WLensY);
        // The shader normalises the sweep after adding a tiny x offset, so only its direction
        // matters. WRadial lowers the drift speed from 1.5 at 0 to 0.6 at 1.
        prog.Uniform("lhvY", WCurtain, WSweepX, WSweepY, WRadial);
        // The halo blends glowParts samples around each pixel, and bloomParts too when BLOOM is 1.
        prog.Uniform("lhvZ", WHalo, WSparkle, 0f, 0f);
        prog.Uniform("lhvK", WCurtR, WCurtG, WCurtB, 0f);

        // heartbeat: a double knock per beat of the server heart rate
        double bp = HeartPhase - Math.Floor(HeartPhase);
        // The beat is the sum of three Gaussians of width 0.07 beat: a main knock at phase 0, its
        // twin at phase 1 so the peak stays smooth across the wrap, and a second knock of 0.65 at
        // phase 0.3. Example: bp = 0 gives about 1, bp = 0.3 about 0.65, and bp = 0.6 nearly 0.
        float beat = HeartBpm <= 0 ? 0f
            : (float)(Math.Exp(-Math.Pow(bp / 0.07, 2)) + Math.Exp(-Math.Pow((bp - 1) / 0.07, 2)) + 0.65 * Math.Exp(-Math.Pow((bp - 0.3) / 0.07, 2)));
        // The beat is capped at 1 and scaled by Throttle, so the heartbeat reaches the screen only
        // while that effect is drawn; HeartBpm alone shows nothing.
        prog.Uniform("lhvH", cur[(int)K.Throttle], cur[(int)K.ThrottleK],
            Math.Min(1f, beat) * cur[(int)K.Throttle], cur[(int)K.ThrottleBlack]);

        // Owl's eye: borrows the engine's night vision
        try
        {
            // The night-vision hand-off sits inside its own try, so an error there cannot skip
            // prog.Stop below.
            float o = cur[(int)K.Owl];
            var uni = capi.Render.ShaderUniforms;
            if (o > 0)
            {
                // At full Owl the engine's night vision is set to 0.85. It is rewritten every
                // frame while Owl is above 0, overriding any other writer.
                owlWritten = o * 0.85f;
                uni.NightVisionStrength = owlWritten;
            }
            else if (owlWritten > 0)
            {
                // give the value back only if it is still the one we wrote
                if (Math.Abs(uni.NightVisionStrength - owlWritten) < 0.0001f) uni.NightVisionStrength = 0;
                // Cleared either way, so the engine value is handed back at most once after Owl
                // ends.
                owlWritten = 0;
            }
        }
        catch (Exception) { }
        // Unbinds the program so later drawing in this stage does not run with it bound.
        prog.Stop();
        // Recorded only after a full upload, so the early returns above keep the previous value.
        lastOn = on;
    }

    /// <summary>weather is writing the register now - keeps final.fsh in use while the sky is bad</summary>
    private static bool WeatherActive() => Math.Abs(WExposure - 1f) > 0.002f || Math.Abs(WSaturation - 1f) > 0.002f
        || Math.Abs(WContrast - 1f) > 0.002f || Math.Abs(WTintR - 1f) > 0.002f || Math.Abs(WTintG - 1f) > 0.002f
        || Math.Abs(WTintB - 1f) > 0.002f || WVignette > 0.002f || WFlash > 0.002f || WFrost > 0.002f || WLens > 0.002f || WCurtain > 0.002f
        || WHalo > 0.002f || WSparkle > 0.002f;

    /// <summary>
    /// Returns to neutral: unit exposure, saturation, contrast and tint, and zero for every
    /// strength that WeatherActive tests. Sweep, radial share, lens side and curtain colour are
    /// left as they are, since they only shape effects whose strength is now 0.
    /// </summary>
    public static void ResetWeather()
    {
        WExposure = WSaturation = WContrast = WTintR = WTintG = WTintB = 1f;
        WVignette = WFlash = WFrost = 0f;
        WLens = WCurtain = WHalo = WSparkle = 0f;
    }

    /// <summary>writes the screen-effect code into the final shader; false when it is not recognised (then final.fsh stays untouched)</summary>
    private bool Patch(IShaderProgram prog, IShader fs, string code)
    {
        // Builds the new source without touching the shader. Null means the text did not match,
        // and why holds the reason for the log.
        string ascii = PatchCode(code, out var why);
        if (ascii == null)
        {
            capi.Logger.Warning("[lorlaria] экранный шейдер: final.fsh не похож на ванильный ({0}) — эффекты верв без шейдера", why);
            return false;
        }

        // The new source is set first and compiled in place. Compile returning false and Compile
        // throwing lead to the same rollback.
        bool ok = false;
        fs.Code = ascii;
        try { ok = prog.Compile(); }
        catch (Exception ex) { capi.Logger.Error("[lorlaria] экранный шейдер: компиляция: {0}", ex); }
        if (!ok)
        {
            // Rollback: the untouched source is put back and compiled again, so the program is
            // rebuilt from its own text. Any error in that second compile is ignored. The caller
            // records this source in failedCode.
            fs.Code = code;
            try { prog.Compile(); } catch (Exception) { }
            capi.Logger.Error("[lorlaria] экранный шейдер не скомпилировался — оставлен ванильный final.fsh (подробности выше в client-main.log)");
            return false;
        }
        // Success is logged once per patch; Frame then reads the code back into okCode.
        capi.Logger.Notification("[lorlaria] экранный шейдер верв встроен в final.fsh");
        return true;
    }

    /// <summary>the vanilla final.fsh + our appendix; null when the code does not look like the vanilla shader</summary>
    public static string PatchCode(string code, out string why)
    {
        // why stays null on success.
        why = null;
        // Line ends are unified first so the regexes and the inserted text work with a single
        // style; the returned source always uses LF.
        string c = code.Replace("\r\n", "\n");
        // Finds the header of main, with or without void in the parentheses and with any spacing,
        // up to its opening brace. Everything before the match becomes head, and everything after
        // the brace becomes body.
        var mainH = Regex.Match(c, @"void\s+main\s*\(\s*(void)?\s*\)\s*\{");
        if (!mainH.Success) { why = "нет main"; return null; }
        string head = c[..mainH.Index];
        string body = c[(mainH.Index + mainH.Length)..];
        // Head must mention primaryScene and invFrameSize, which the appended functions sample and
        // scale by. Other names they use, such as gnoise, glowParts and bloomParts, are not
        // checked here. If one is missing, the compile in Patch fails and the source is restored.
        if (!head.Contains("primaryScene") || !head.Contains("invFrameSize")) { why = "нет primaryScene/invFrameSize"; return null; }

        // main's varying is texCoord; inside it warps go through the warped coordinate
        body = Regex.Replace(body, @"\btexCoord\b", "lhvTc");
        // The first color.a = 1 (written as 1 or 1.0) marks where main has its scene colour.
        // lhvSample goes straight after it, so blur and doubling act on that colour before the
        // rest of main uses it. The texCoord rename above reaches only body; the declarations
        // added on return come after it, so lhvTc0 keeps the real texCoord.
        var orig = Regex.Match(body, @"\bcolor\.a\s*=\s*1(\.0)?\s*;");
        // Without this statement there is no place to put lhvSample, so the text is rejected.
        if (!orig.Success) { why = "нет color.a=1"; return null; }
        body = body.Insert(orig.Index + orig.Length, "\n\tcolor = lhvSample(color, lhvTc);");
        // grading goes right before the last outColor.a = 1, else at the end of main
        var outs = Regex.Matches(body, @"\boutColor\.a\s*=\s*1(\.0)?\s*;");
        // The matches are taken after the first insert, so their indices fit the current body.
        // Grading uses lhvTc0, the unwarped coordinate, so vignettes, frost and lids stay fixed to
        // the screen while the picture warps. Example: with two outColor.a = 1.0 statements, the
        // call goes before the second one only.
        if (outs.Count > 0)
            body = body.Insert(outs[^1].Index, "outColor.rgb = lhvGrade(outColor.rgb, lhvTc0);\n\t");
        else
        {
            // Fallback: the last closing brace of body, taken as the end of main; a body without
            // one is rejected.
            int end = body.LastIndexOf('}');
            if (end < 0) { why = "нет конца main"; return null; }
            body = body.Insert(end, "\toutColor.rgb = lhvGrade(outColor.rgb, lhvTc0);\n\t");
        }

        // The assembly order follows GLSL's declare-before-use rule. The head's uniforms come
        // before the appended functions, which come before main, which calls them. The two
        // coordinates are declared first in main so every later statement sees them.
        return head + GlslAscii() + "\n" + mainH.Value + "\n\tvec2 lhvTc0 = texCoord;\n\tvec2 lhvTc = lhvWarp(texCoord);\n" + body;
    }

    /// <summary>our GLSL without comments and non-ASCII characters, headed by the marker</summary>
    private static string GlslAscii()
    {
        // Processed on every patch attempt, so the constant itself can keep its comments.
        string s = Glsl.Replace("\r\n", "\n");
        // Strips every // comment, including the marker line at the top of Glsl; that is why the
        // marker is prepended again at the end.
        s = Regex.Replace(s, @"//[^\n]*", "");
        // GLSL source is limited to a subset of ASCII, so a character outside it would fail
        // compilation.
        s = Regex.Replace(s, @"[^\x00-\x7F]", "");      // Cyrillic and everything else that is not ASCII
        // Trailing blanks left where comments were cut are trimmed. Preprocessor lines such as #if
        // and #endif survive because they contain no //.
        s = Regex.Replace(s, @"[ \t]+\n", "\n");
        // The marker is itself a // line, so the compiler ignores it, while Frame's and Dispose's
        // Contains checks find it in the patched source.
        return Marker + "\n" + s;
    }

    /// <summary>
    /// Zeroes the shared levels and weather so a later instance starts from rest, then switches the
    /// spliced code off. The patched source stays in final.fsh; with lhvOn = 0 its functions only
    /// pass values through.
    /// </summary>
    public void Dispose()
    {
        Array.Clear(Target, 0, Target.Length);
        Array.Clear(cur, 0, cur.Length);
        ResetWeather();
        try
        {
            // The uniform is set only if the current source still carries the marker and no other
            // program is bound. Everything here is wrapped so that disposal never throws.
            var prog = capi.Render.GetEngineShader(EnumShaderProgram.Final);
            // only if the shader still carries our code
            if (prog?.FragmentShader?.Code?.Contains(Marker) == true && capi.Render.CurrentActiveShader == null)
            {
                // Same bind, set and unbind pattern as in Frame, because a uniform can only be
                // written to the bound program.
                prog.Use();
                prog.Uniform("lhvOn", 0f);
                prog.Stop();
            }
        }
        catch (Exception) { }
    }

    /// <summary>the screen-effect functions spliced into final.fsh: lhvWarp, lhvSample, lhvGrade</summary>
    public const string Glsl =
        "// lhverva-fx (LHInsignia): эффекты верв, src/Verva/ScreenFx.cs\r\n" +
        "uniform float lhvOn;\r\n" +
        "uniform float lhvTime;\r\n" +
        "uniform vec4 lhvA;   // x дрёма, y веки (0 открыты, 1 сомкнуты), z морок, w вспышка морока\r\n" +
        "uniform vec4 lhvB;   // x пелена, y тошнота, z позыв рвоты, w дрожь\r\n" +
        "uniform vec4 lhvC;   // x озноб, y жар, z кровянка, w удавка\r\n" +
        "uniform vec4 lhvD;   // x удушье нарастает (0..1 за 10 с), y удар в голову (вспышка и двоение)\r\n" +
        "uniform vec4 lhvE;   // x одышка (молот), y дыхание (0 выдох .. 1 вдох), z оглушение (сходит за 3 с), w отрава (яд идёт)\r\n" +
        "uniform vec4 lhvF;   // x клеймо у лица (0..1), y клеймо приложили (1 → 0 за 6 с), z рывок в борьбе, w борьба близка к исходу\r\n" +
        "uniform vec4 lhvG;   // x Совиный глаз, y Сверть (туннель)\r\n" +
        "uniform vec4 lhvH;   // x Душегубка, y хватка (0..1), z удар сердца, w провал в черноту\r\n" +
        "uniform vec4 lhvW;   // погода: x выдержка, y насыщенность, z контраст, w виньетка (x = 0 — не задано, пропуск)\r\n" +
        "uniform vec4 lhvT;   // погода: rgb оттенок, w вспышка молнии\r\n" +
        "uniform vec4 lhvX;   // погода: x иней по краям, y снег на объективе, zw с какой стороны экрана налипает\r\n" +
        "uniform vec4 lhvY;   // погода: x снежные занавеси, yz куда несёт по экрану, w доля «ветер в лицо»\r\n" +
        "uniform vec4 lhvZ;   // погода: x ореол огня сквозь мглу, y блёстки снега\r\n" +
        "uniform vec4 lhvK;   // погода: цвет мглы для занавесей\r\n" +
        "\r\n" +
        "float lhvAspect() { return invFrameSize.y / max(invFrameSize.x, 1e-6); }\r\n" +
        "\r\n" +
        "vec2 lhvWarp(vec2 uv) {\r\n" +
        "\tif (lhvOn < 0.5) return uv;\r\n" +
        "\tfloat t = lhvTime;\r\n" +
        "\tvec2 c = uv - 0.5;\r\n" +
        "\tfloat r = length(c * vec2(lhvAspect(), 1.0));\r\n" +
        "\t// дрёма: медленно покачивает\r\n" +
        "\tuv += lhvA.x * vec2(sin(t * 0.7) * 0.006, sin(t * 0.53 + 1.0) * 0.004);\r\n" +
        "\t// морок: картинка дышит — закручивается вокруг середины, на вспышке рывком\r\n" +
        "\tfloat ang = lhvA.z * (0.06 * sin(t * 0.9) + 0.035 * lhvA.w) * (1.0 - smoothstep(0.0, 0.8, r));\r\n" +
        "\tfloat cs = cos(ang), sn = sin(ang);\r\n" +
        "\tuv = vec2(0.5) + mat2(cs, -sn, sn, cs) * (uv - vec2(0.5));\r\n" +
        "\tuv += lhvA.z * 0.007 * vec2(gnoise(vec3(uv * 5.0, t * 0.35)), gnoise(vec3(uv * 5.0 + 7.3, t * 0.35)));\r\n" +
        "\t// пелена: молочное колыхание\r\n" +
        "\tuv += lhvB.x * 0.003 * vec2(gnoise(vec3(uv * 3.0, t * 0.2)), gnoise(vec3(uv * 3.0 + 3.1, t * 0.2)));\r\n" +
        "\t// тошнота: волны; на позыве — сильный выворот к середине\r\n" +
        "\tfloat wv = lhvB.y * 0.006 + lhvB.z * 0.016;\r\n" +
        "\tuv += wv * vec2(sin(uv.y * 17.0 + t * 4.6), cos(uv.x * 13.0 + t * 3.8));\r\n" +
        "\tuv -= c * lhvB.z * 0.05 * (0.5 + 0.5 * sin(t * 9.0));\r\n" +
        "\t// дрожь и озноб: крупная дрожь — кадр дёргает рывками 24 раза в секунду\r\n" +
        "\tfloat tq = floor(t * 24.0);\r\n" +
        "\tfloat sh = lhvB.w * 0.011 + lhvC.x * 0.009;\r\n" +
        "\tuv += sh * vec2(gnoise(vec3(tq * 0.37, 1.3, 0.0)), gnoise(vec3(4.1, tq * 0.41, 0.0)));\r\n" +
        "\t// одышка: в глазах пульсирует — кадр чуть дышит масштабом\r\n" +
        "\tuv = vec2(0.5) + (uv - vec2(0.5)) * (1.0 - lhvE.x * 0.014 * lhvE.y);\r\n" +
        "\t// оглушение: мир медленно плывёт и кренится\r\n" +
        "\tfloat ka = lhvE.z * 0.03 * sin(t * 0.7);\r\n" +
        "\tfloat kc = cos(ka), ks = sin(ka);\r\n" +
        "\tuv = vec2(0.5) + mat2(kc, -ks, ks, kc) * (uv - vec2(0.5)) + lhvE.z * 0.006 * vec2(sin(t * 0.5), cos(t * 0.4));\r\n" +
        "\t// отрава: лёгкое марево\r\n" +
        "\tuv += lhvE.w * 0.0035 * vec2(gnoise(vec3(uv * 4.0, t * 0.5)), gnoise(vec3(uv * 4.0 + 2.0, t * 0.5)));\r\n" +
        "\t// клеймо: мелкая дрожь, пока железо у лица; рывок в борьбе — экран дёргает внутрь\r\n" +
        "\tuv += lhvF.x * 0.004 * vec2(gnoise(vec3(t * 30.0, 0.5, 0.0)), gnoise(vec3(0.5, t * 33.0, 0.0)));\r\n" +
        "\tuv = vec2(0.5) + (uv - vec2(0.5)) * (1.0 - 0.025 * lhvF.z - 0.03 * max(0.0, lhvF.y - 0.7));\r\n" +
        "\t// жар: марево поднимается снизу вверх, у земли сильнее\r\n" +
        "\tvec2 hp = vec2(uv.x * 26.0, uv.y * 18.0 - t * 2.2);\r\n" +
        "\tuv += lhvC.y * 0.007 * (1.2 - uv.y) * vec2(gnoise(vec3(hp, t * 0.6)), gnoise(vec3(hp + vec2(5.0, 0.0), t * 0.6)));\r\n" +
        "\t// душегубка: на ударе сердца картинку рывком тянет внутрь, бока дрожат и сходятся, под конец кадр дёргает\r\n" +
        "\tif (lhvH.x > 0.01) {\r\n" +
        "\t\tfloat hk = lhvH.y;\r\n" +
        "\t\tuv = vec2(0.5) + (uv - vec2(0.5)) * (1.0 - lhvH.z * (0.012 + 0.03 * hk));\r\n" +
        "\t\tuv.x += lhvH.x * hk * 0.006 * sin(uv.y * 9.0 + t * 5.0) * (0.5 + abs(c.x) * 2.0);\r\n" +
        "\t\tfloat tq2 = floor(t * 18.0);\r\n" +
        "\t\tuv += lhvH.x * smoothstep(0.5, 1.0, hk) * 0.006 * vec2(gnoise(vec3(tq2 * 0.31, 2.7, 0.0)), gnoise(vec3(6.2, tq2 * 0.29, 0.0)));\r\n" +
        "\t}\r\n" +
        "\treturn clamp(uv, vec2(0.001), vec2(0.999));\r\n" +
        "}\r\n" +
        "\r\n" +
        "vec4 lhvSample(vec4 color, vec2 uv) {\r\n" +
        "\tif (lhvOn < 0.5) return color;\r\n" +
        "\tfloat t = lhvTime;\r\n" +
        "\tvec2 c = uv - 0.5;\r\n" +
        "\tfloat r = length(c * vec2(lhvAspect(), 1.0));\r\n" +
        "\t// размытие: дрёма — по краям, пелена — всё, удавка — туннель, жар — чуть, веки — пока смыкаются\r\n" +
        "\tfloat blur = lhvA.x * smoothstep(0.2, 0.8, r) + lhvB.x * 0.85 + lhvC.w * lhvD.x * smoothstep(0.05, 0.55, r)\r\n" +
        "\t           + lhvC.y * 0.2 + lhvA.y * 0.5\r\n" +
        "\t           + lhvE.x * (1.0 - lhvE.y) * 0.4 * smoothstep(0.1, 0.7, r) + lhvE.z * 0.7 + lhvE.w * 0.15\r\n" +
        "\t           + lhvG.y * smoothstep(0.18, 0.42, r) * 1.2\r\n" +
        "\t           + lhvH.x * lhvH.y * smoothstep(0.15, 0.6, r) * 1.1;\r\n" +
        "\t// душегубка: на ударе сердца края расслаиваются по цветам\r\n" +
        "\tif (lhvH.x > 0.01) {\r\n" +
        "\t\tfloat ab2 = (0.003 + 0.012 * lhvH.y) * (0.4 + lhvH.z) * lhvH.x;\r\n" +
        "\t\tcolor.r = texture(primaryScene, uv + c * ab2 * 2.0).r;\r\n" +
        "\t\tcolor.b = texture(primaryScene, uv - c * ab2 * 2.0).b;\r\n" +
        "\t}\r\n" +
        "\tif (blur > 0.01) {\r\n" +
        "\t\tvec3 acc = color.rgb;\r\n" +
        "\t\tfloat rad = blur * 9.0;\r\n" +
        "\t\tfor (int i = 1; i < 13; i++) {\r\n" +
        "\t\t\tfloat fi = float(i);\r\n" +
        "\t\t\tfloat a = fi * 2.39996;\r\n" +
        "\t\t\tvec2 o = vec2(cos(a), sin(a)) * sqrt(fi / 12.0) * rad * invFrameSize;\r\n" +
        "\t\t\tacc += texture(primaryScene, uv + o).rgb;\r\n" +
        "\t\t}\r\n" +
        "\t\tcolor.rgb = mix(color.rgb, acc / 13.0, clamp(blur, 0.0, 1.0));\r\n" +
        "\t}\r\n" +
        "\t// морок: двоится — призрачная копия плывёт рядом, края расслаиваются по цветам\r\n" +
        "\tfloat h = lhvA.z;\r\n" +
        "\tif (h > 0.01) {\r\n" +
        "\t\tvec2 g = vec2(sin(t * 0.8), cos(t * 0.63)) * (0.015 + 0.012 * lhvA.w) * h;\r\n" +
        "\t\tvec3 ghost = texture(primaryScene, uv + g).rgb;\r\n" +
        "\t\tcolor.rgb = mix(color.rgb, ghost, 0.4 * h);\r\n" +
        "\t\tfloat ab = (0.004 + 0.006 * lhvA.w) * h;\r\n" +
        "\t\tcolor.r = mix(color.r, texture(primaryScene, uv + c * ab * 2.0).r, h);\r\n" +
        "\t\tcolor.b = mix(color.b, texture(primaryScene, uv - c * ab * 2.0).b, h);\r\n" +
        "\t}\r\n" +
        "\t// оглушение: в глазах двоится, копия медленно расходится и сходится\r\n" +
        "\tif (lhvE.z > 0.01) {\r\n" +
        "\t\tvec2 g2 = vec2(sin(t * 0.55), sin(t * 0.37 + 1.0)) * 0.02 * lhvE.z;\r\n" +
        "\t\tcolor.rgb = mix(color.rgb, texture(primaryScene, uv + g2).rgb, 0.4 * lhvE.z);\r\n" +
        "\t}\r\n" +
        "\t// Совиный глаз: яркое расплывается ослепительным ореолом\r\n" +
        "\tif (lhvG.x > 0.01) {\r\n" +
        "\t\tvec3 gl = vec3(0.0);\r\n" +
        "\t\tfor (int i = 0; i < 8; i++) {\r\n" +
        "\t\t\tfloat a = float(i) * 0.785398;\r\n" +
        "\t\t\tvec3 s = texture(primaryScene, uv + vec2(cos(a), sin(a)) * 16.0 * invFrameSize).rgb;\r\n" +
        "\t\t\tgl += max(s - vec3(0.62), vec3(0.0));\r\n" +
        "\t\t}\r\n" +
        "\t\tcolor.rgb += gl * 0.35 * lhvG.x;\r\n" +
        "\t}\r\n" +
        "\t// дрожь: смазанный след прошлого рывка\r\n" +
        "\tfloat tr = max(lhvB.w, lhvC.x * 0.7);\r\n" +
        "\tif (tr > 0.01) {\r\n" +
        "\t\tfloat tq = floor(t * 24.0) - 1.0;\r\n" +
        "\t\tvec2 d = vec2(gnoise(vec3(tq * 0.37, 1.3, 0.0)), gnoise(vec3(4.1, tq * 0.41, 0.0))) * 0.011 * tr;\r\n" +
        "\t\tcolor.rgb = mix(color.rgb, texture(primaryScene, uv - d).rgb, 0.4 * tr);\r\n" +
        "\t}\r\n" +
        "\t// удар в голову: мимолётное двоение — копии разъехались вбок и сходятся\r\n" +
        "\tif (lhvD.y > 0.01) {\r\n" +
        "\t\tfloat rg = lhvD.y;\r\n" +
        "\t\tvec2 o = vec2(0.032, 0.007) * rg;\r\n" +
        "\t\tvec3 g1 = texture(primaryScene, uv + o).rgb;\r\n" +
        "\t\tvec3 g2 = texture(primaryScene, uv - o * 0.6).rgb;\r\n" +
        "\t\tcolor.rgb = mix(color.rgb, (g1 + g2) * 0.5, 0.55 * rg);\r\n" +
        "\t}\r\n" +
        "\treturn color;\r\n" +
        "}\r\n" +
        "\r\n" +
        "vec3 lhvGrade(vec3 col, vec2 uv) {\r\n" +
        "\tif (lhvOn < 0.5) return col;\r\n" +
        "\tfloat t = lhvTime;\r\n" +
        "\tvec2 c = uv - 0.5;\r\n" +
        "\tvec2 ca = c * vec2(lhvAspect(), 1.0);\r\n" +
        "\tfloat r = length(ca);\r\n" +
        "\t// погода (lhweather): выдержка, оттенок, насыщенность, контраст, мягкая виньетка, вспышка молнии\r\n" +
        "\tif (lhvW.x > 0.0) {\r\n" +
        "\t\tcol *= lhvW.x * lhvT.rgb;\r\n" +
        "\t\tfloat wl = dot(col, vec3(0.299, 0.587, 0.114));\r\n" +
        "\t\tcol = mix(vec3(wl), col, lhvW.y);\r\n" +
        "\t\tcol = max((col - vec3(0.45)) * lhvW.z + vec3(0.45), vec3(0.0));\r\n" +
        "\t\tcol *= 1.0 - lhvW.w * smoothstep(0.3, 1.05, r);\r\n" +
        "\t\tcol = mix(col, vec3(0.9, 0.94, 1.0) * (0.75 + 0.5 * wl), clamp(lhvT.w, 0.0, 1.0) * 0.8);\r\n" +
        "\t\t// halo: glowing blocks (torches, fires) bleed a warm glow through the whiteout\r\n" +
        "\t\tif (lhvZ.x > 0.01) {\r\n" +
        "\t\t\tvec3 hs = vec3(0.0); float hw = 0.0;\r\n" +
        "\t\t\tfor (int i = 0; i < 16; i++) {\r\n" +
        "\t\t\t\tfloat fi = float(i) + 0.5;\r\n" +
        "\t\t\t\tfloat a = fi * 2.39996;\r\n" +
        "\t\t\t\tfloat rr = 3.0 + 26.0 * sqrt(fi / 16.0);\r\n" +
        "\t\t\t\tvec2 o = vec2(cos(a), sin(a)) * rr * invFrameSize;\r\n" +
        "\t\t\t\tfloat w = 1.0 / (1.0 + rr * 0.08);\r\n" +
        "\t\t\t\ths += texture(glowParts, uv + o).r * w * mix(texture(primaryScene, uv + o).rgb, vec3(1.0, 0.62, 0.3), 0.65);\r\n" +
        "\t\t\t\thw += w;\r\n" +
        "\t\t\t}\r\n" +
        "\t\t\ths /= hw;\r\n" +
        "\t\t#if BLOOM == 1\r\n" +
        "\t\t\t// bloomParts is already a blurred picture of bright things: it gives the wide soft part of the halo\r\n" +
        "\t\t\tvec3 hb = texture(bloomParts, uv).rgb * 2.0; float hbw = 2.0;\r\n" +
        "\t\t\tfor (int i = 0; i < 8; i++) {\r\n" +
        "\t\t\t\tfloat a = float(i) * 0.7854 + 0.39;\r\n" +
        "\t\t\t\tvec2 o = vec2(cos(a), sin(a)) * 40.0 * invFrameSize;\r\n" +
        "\t\t\t\thb += texture(bloomParts, uv + o).rgb; hbw += 1.0;\r\n" +
        "\t\t\t}\r\n" +
        "\t\t\thb /= hbw;\r\n" +
        "\t\t\ths += mix(hb, vec3(1.0, 0.62, 0.3) * dot(hb, vec3(0.333)), 0.6) * 1.5;\r\n" +
        "\t\t#endif\r\n" +
        "\t\t\tcol += hs * lhvZ.x * 2.4;\r\n" +
        "\t\t}\r\n" +
        "\t\t// snow curtains: big soft sheets of snow sweep across the view along the wind (screen space, no polar coordinates:\r\n" +
        "\t\t// a polar flow made a tunnel in the middle and a seam on the left horizontal)\r\n" +
        "\t\tif (lhvY.x > 0.01) {\r\n" +
        "\t\t\tvec2 sd = normalize(lhvY.yz + vec2(1e-4, 0.0));\r\n" +
        "\t\t\tvec2 lat = vec2(dot(ca, sd), dot(ca, vec2(-sd.y, sd.x)));\r\n" +
        "\t\t\tfloat spd = 1.5 - 0.9 * clamp(lhvY.w, 0.0, 1.0);          // wind in the face: sheets drift slower, not sideways\r\n" +
        "\t\t\tvec2 cp = vec2(lat.x * 1.3 - lhvTime * spd, lat.y * 3.0);\r\n" +
        "\t\t\tfloat cn = gnoise(vec3(cp * vec2(1.5, 0.8), lhvTime * 0.21)) * 0.6\r\n" +
        "\t\t\t         + gnoise(vec3(cp * vec2(3.8, 2.2), lhvTime * 0.5 + 3.0)) * 0.3\r\n" +
        "\t\t\t         + gnoise(vec3(cp * vec2(9.0, 5.5), lhvTime * 0.9 + 7.0)) * 0.1;\r\n" +
        "\t\t\tfloat sheet = smoothstep(-0.15, 0.6, cn);\r\n" +
        "\t\t\tcol = mix(col, lhvK.rgb * (0.95 + 0.1 * cn), sheet * lhvY.x * 0.6);\r\n" +
        "\t\t}\r\n" +
        "\t\t// snow stuck on the lens: small soft clumps only along the upwind edge, scattered tiny flakes\r\n" +
        "\t\tif (lhvX.y > 0.01) {\r\n" +
        "\t\t\tvec2 ld = lhvX.zw;\r\n" +
        "\t\t\tfloat side = length(ld) > 0.01 ? clamp(dot(normalize(ca + vec2(1e-4)), normalize(ld)) * 0.5 + 0.5, 0.0, 1.0) : 0.5;\r\n" +
        "\t\t\tfloat edge = smoothstep(0.62, 1.05, r);\r\n" +
        "\t\t\tvec2 lp = ca * 9.0;\r\n" +
        "\t\t\tfloat ln = gnoise(vec3(lp, 5.1)) * 0.6 + gnoise(vec3(lp * 2.7, 2.2)) * 0.3 + gnoise(vec3(lp * 7.0, 8.3)) * 0.1;\r\n" +
        "\t\t\tfloat clump = smoothstep(0.62, 0.9, ln * 0.5 + 0.5 + edge * side * 0.35 * lhvX.y);\r\n" +
        "\t\t\tvec2 fc = floor(uv / invFrameSize / 11.0);\r\n" +
        "\t\t\tfloat h = fract(sin(dot(fc, vec2(12.9898, 78.233))) * 43758.5453);\r\n" +
        "\t\t\tvec2 fo = fract(uv / invFrameSize / 11.0) - 0.5 + 0.25 * vec2(fract(h * 7.0) - 0.5, fract(h * 13.0) - 0.5);\r\n" +
        "\t\t\tfloat flake = step(1.0 - 0.012 * lhvX.y, h) * (1.0 - smoothstep(0.08, 0.3, length(fo))) * (0.5 + 0.5 * edge);\r\n" +
        "\t\t\tvec3 snowc = vec3(0.92, 0.95, 1.0) * (0.55 + 0.45 * clamp(wl * 1.4 + 0.2, 0.0, 1.0));\r\n" +
        "\t\t\tcol = mix(col, snowc, clamp(clump * edge * (0.3 + 0.7 * side) * lhvX.y, 0.0, 0.55) + flake * 0.45);\r\n" +
        "\t\t}\r\n" +
        "\t\t// sparkle: after the blizzard, the fresh snow glitters in the sun\r\n" +
        "\t\tif (lhvZ.y > 0.01) {\r\n" +
        "\t\t\tvec3 base = col;\r\n" +
        "\t\t\tfloat bl2 = dot(base, vec3(0.299, 0.587, 0.114));\r\n" +
        "\t\t\tfloat sat = max(base.r, max(base.g, base.b)) - min(base.r, min(base.g, base.b));\r\n" +
        "\t\t\tfloat snowy = smoothstep(0.35, 0.55, bl2) * (1.0 - smoothstep(0.12, 0.24, sat));\r\n" +
        "\t\t\tvec2 sc = floor(uv / invFrameSize / 5.0);\r\n" +
        "\t\t\tfloat sh = fract(sin(dot(sc, vec2(27.619, 57.583))) * 43758.5453);\r\n" +
        "\t\t\tvec2 so = fract(uv / invFrameSize / 5.0) - 0.5;\r\n" +
        "\t\t\tfloat star = max(1.0 - smoothstep(0.05, 0.3, length(so)), 0.55 * (1.0 - smoothstep(0.05, 0.15, min(abs(so.x), abs(so.y)))) * (1.0 - smoothstep(0.25, 0.5, length(so))));\r\n" +
        "\t\t\tfloat tw = 0.5 + 0.5 * sin(lhvTime * (2.0 + 5.0 * sh) + sh * 40.0);\r\n" +
        "\t\t\tfloat glint = step(0.985, sh) * pow(tw, 2.0) * star;\r\n" +
        "\t\t\tcol = mix(col, vec3(1.25, 1.22, 1.15), clamp(glint * snowy * lhvZ.y * 2.2, 0.0, 1.0));\r\n" +
        "\t\t}\r\n" +
        "\t\tif (lhvX.x > 0.01) {\r\n" +
        "\t\t\tfloat an = atan(ca.y, ca.x);\r\n" +
        "\t\t\tfloat edge = r + 0.06 * gnoise(vec3(cos(an) * 4.0, sin(an) * 4.0, 2.3));\r\n" +
        "\t\t\tfloat fr = smoothstep(0.86 - 0.3 * lhvX.x, 1.06, edge);\r\n" +
        "\t\t\tvec2 fp = ca * 34.0;\r\n" +
        "\t\t\tfloat vein = pow(1.0 - abs(gnoise(vec3(fp, 0.7))), 6.0) + 0.6 * pow(1.0 - abs(gnoise(vec3(fp * 2.4 + 5.0, 1.9))), 8.0);\r\n" +
        "\t\t\tfloat rime = clamp(fr * (0.35 + 0.9 * vein), 0.0, 1.0);\r\n" +
        "\t\t\tvec3 ice = vec3(0.86, 0.92, 1.0) * (0.45 + 0.55 * clamp(wl * 1.5 + 0.15, 0.0, 1.0));\r\n" +
        "\t\t\tcol = mix(col, max(col, ice), rime * 0.85 * lhvX.x);\r\n" +
        "\t\t}\r\n" +
        "\t}\r\n" +
        "\tfloat lum = dot(col, vec3(0.299, 0.587, 0.114));\r\n" +
        "\t// дрёма: краски тускнеют, края тонут во тьме\r\n" +
        "\tcol = mix(col, vec3(lum) * 0.85, lhvA.x * 0.4);\r\n" +
        "\tcol *= 1.0 - lhvA.x * smoothstep(0.25, 0.9, r) * 0.9;\r\n" +
        "\t// пелена: молочная муть с медленными разводами, в середине чуть прозрачнее\r\n" +
        "\tif (lhvB.x > 0.01) {\r\n" +
        "\t\tfloat sw = gnoise(vec3(ca * 2.5, t * 0.12)) * 0.5 + gnoise(vec3(ca * 7.0, t * 0.2 + 3.0)) * 0.25;\r\n" +
        "\t\tfloat milk = lhvB.x * clamp(0.62 + 0.3 * smoothstep(0.0, 0.6, r) + 0.18 * sw, 0.0, 0.95);\r\n" +
        "\t\tcol = mix(col, vec3(0.86, 0.86, 0.82) * (0.8 + 0.25 * lum), milk);\r\n" +
        "\t}\r\n" +
        "\t// морок: лиловая муть, с краёв ползут чёрные щупальца; вспышка — кровавый всплеск\r\n" +
        "\tfloat hz = lhvA.z;\r\n" +
        "\tif (hz > 0.01) {\r\n" +
        "\t\tfloat an = atan(ca.y, ca.x);\r\n" +
        "\t\tfloat ten = gnoise(vec3(cos(an) * 3.0, sin(an) * 3.0, t * 0.3)) * 0.5\r\n" +
        "\t\t          + gnoise(vec3(cos(an) * 9.0, sin(an) * 9.0 + r * 6.0 - t * 0.8, 1.0)) * 0.25;\r\n" +
        "\t\tfloat edge = smoothstep(0.34, 0.6, r + 0.32 * ten);\r\n" +
        "\t\tcol = mix(col, col * vec3(0.78, 0.6, 1.0), 0.45 * hz);\r\n" +
        "\t\tcol *= 1.0 - edge * 0.9 * hz;\r\n" +
        "\t\tfloat fl = lhvA.w;\r\n" +
        "\t\tcol = mix(col, vec3(0.6, 0.02, 0.04), fl * smoothstep(0.28, 0.62, r + 0.25 * ten) * 0.7);\r\n" +
        "\t\tcol = mix(col, col * vec3(1.25, 0.75, 0.75), fl * 0.5);\r\n" +
        "\t}\r\n" +
        "\t// тошнота: болезненная зелень; на позыве темнеет по краям\r\n" +
        "\tif (lhvB.y > 0.01) {\r\n" +
        "\t\tcol = mix(col, col * vec3(0.78, 1.04, 0.5) + vec3(0.02, 0.05, 0.0), lhvB.y * 0.6);\r\n" +
        "\t\tcol *= 1.0 - lhvB.z * smoothstep(0.2, 0.75, r) * 0.6;\r\n" +
        "\t}\r\n" +
        "\t// озноб: изморозь кристаллами с краёв, всё синеет и бледнеет\r\n" +
        "\tif (lhvC.x > 0.01) {\r\n" +
        "\t\tvec2 p = ca * 26.0;\r\n" +
        "\t\tfloat n1 = gnoise(vec3(p, 0.7));\r\n" +
        "\t\tfloat n2 = gnoise(vec3(p * 2.7, 2.1));\r\n" +
        "\t\tfloat frost = smoothstep(0.72 - 0.38 * lhvC.x, 0.92, r + 0.12 * n1 + 0.06 * n2);\r\n" +
        "\t\tfloat crystal = 1.0 - smoothstep(0.0, 0.08, abs(n1));\r\n" +
        "\t\tcol = mix(col, vec3(lum) * vec3(0.82, 0.92, 1.12), 0.5 * lhvC.x);\r\n" +
        "\t\tcol = mix(col, vec3(0.86, 0.93, 1.0) + vec3(crystal * 0.12), frost * 0.9);\r\n" +
        "\t}\r\n" +
        "\t// жар: рыжее марево, пересвет, края тлеют\r\n" +
        "\tif (lhvC.y > 0.01) {\r\n" +
        "\t\tfloat pu = 0.5 + 0.5 * sin(t * 1.3);\r\n" +
        "\t\tcol = mix(col, col * vec3(1.22, 0.96, 0.68) + vec3(0.08, 0.03, 0.0), lhvC.y * 0.75);\r\n" +
        "\t\tcol = mix(col, vec3(0.75, 0.25, 0.05), lhvC.y * smoothstep(0.4, 0.95, r) * (0.45 + 0.25 * pu));\r\n" +
        "\t}\r\n" +
        "\t// кровянка: по краям тёмные прожилки бьются в такт сердцу; краски уходят, кроме красного\r\n" +
        "\tif (lhvC.z > 0.01) {\r\n" +
        "\t\tfloat beat = pow(0.5 + 0.5 * sin(t * 2.8), 8.0);\r\n" +
        "\t\tfloat v1 = 1.0 - smoothstep(0.0, 0.045, abs(gnoise(vec3(ca * 5.0, 0.3))));\r\n" +
        "\t\tfloat v2 = 1.0 - smoothstep(0.0, 0.03, abs(gnoise(vec3(ca * 11.0, 1.7))));\r\n" +
        "\t\tfloat rim = smoothstep(0.4 - 0.08 * beat, 0.95, r);\r\n" +
        "\t\tfloat veins = max(v1, v2 * 0.7) * smoothstep(0.25, 0.8, r);\r\n" +
        "\t\tcol = mix(col, vec3(lum) * vec3(1.1, 0.8, 0.8), 0.35 * lhvC.z);\r\n" +
        "\t\tcol = mix(col, vec3(0.32, 0.0, 0.02), clamp(rim * 0.75 + veins * (0.6 + 0.4 * beat), 0.0, 1.0) * lhvC.z);\r\n" +
        "\t}\r\n" +
        "\t// удавка: туннель сужается, краски уходят, в висках стучит красным\r\n" +
        "\tif (lhvC.w > 0.01) {\r\n" +
        "\t\tfloat k = lhvD.x;\r\n" +
        "\t\tfloat rad = mix(0.85, 0.12, k);\r\n" +
        "\t\tfloat pulse = pow(0.5 + 0.5 * sin(t * 7.5), 3.0);\r\n" +
        "\t\tcol = mix(col, vec3(lum), k * 0.75 * lhvC.w);\r\n" +
        "\t\tcol = mix(col, vec3(0.55, 0.0, 0.0), smoothstep(rad - 0.15, rad + 0.15, r) * pulse * 0.45 * lhvC.w);\r\n" +
        "\t\tcol *= 1.0 - smoothstep(rad, rad + 0.3, r) * lhvC.w;\r\n" +
        "\t}\r\n" +
        "\t// одышка: серая пелена гуще на выдохе, края темнеют в такт дыханию\r\n" +
        "\tif (lhvE.x > 0.01) {\r\n" +
        "\t\tfloat ex = 1.0 - lhvE.y;\r\n" +
        "\t\tcol = mix(col, vec3(lum), lhvE.x * 0.35);\r\n" +
        "\t\tcol = mix(col, vec3(0.72, 0.70, 0.67) * (0.55 + 0.45 * lum), lhvE.x * (0.2 + 0.3 * ex));\r\n" +
        "\t\tcol *= 1.0 - lhvE.x * smoothstep(0.18 - 0.1 * ex, 0.8, r) * (0.6 + 0.35 * ex);\r\n" +
        "\t}\r\n" +
        "\t// оглушение: краски уходят, в глазах темно, края тонут в тёмной пульсации\r\n" +
        "\tif (lhvE.z > 0.01) {\r\n" +
        "\t\tfloat pk = 0.75 + 0.25 * sin(t * 2.3);\r\n" +
        "\t\tcol = mix(col, vec3(lum) * vec3(1.0, 0.93, 0.88), 0.6 * lhvE.z);\r\n" +
        "\t\tcol *= 1.0 - lhvE.z * smoothstep(0.15, 0.8, r) * 0.9 * pk;\r\n" +
        "\t\tcol *= 1.0 - 0.25 * lhvE.z;\r\n" +
        "\t}\r\n" +
        "\t// отрава: желчная желтизна, по краям — тёмные пятна в глазах, наплывают в такт сердцу\r\n" +
        "\tif (lhvE.w > 0.01) {\r\n" +
        "\t\tfloat beat = pow(0.5 + 0.5 * sin(t * 4.19), 4.0);\r\n" +
        "\t\tcol = mix(col, vec3(lum) * vec3(0.95, 1.0, 0.55) + vec3(0.03, 0.04, 0.0), 0.45 * lhvE.w);\r\n" +
        "\t\tfloat sp = smoothstep(0.48, 0.7, gnoise(vec3(ca * 4.0, t * 0.15)) * 0.5 + 0.5);\r\n" +
        "\t\tfloat ed = smoothstep(0.3, 0.9, r);\r\n" +
        "\t\tcol = mix(col, vec3(0.12, 0.16, 0.02), clamp(sp * ed * 1.2 + ed * 0.35, 0.0, 1.0) * lhvE.w * (0.6 + 0.4 * beat));\r\n" +
        "\t}\r\n" +
        "\t// Совиный глаз: тьма вытягивается, краски уходят в холодный серо-зелёный, свет режет глаза\r\n" +
        "\tif (lhvG.x > 0.01) {\r\n" +
        "\t\tfloat k = lhvG.x;\r\n" +
        "\t\tvec3 nv = vec3(1.0) - exp(-col * 3.4);\r\n" +
        "\t\tfloat l = dot(nv, vec3(0.299, 0.587, 0.114));\r\n" +
        "\t\tcol = mix(col, vec3(l) * vec3(0.8, 0.96, 0.86) + vec3(0.02, 0.03, 0.02), k * 0.85);\r\n" +
        "\t\tcol += vec3(1.0, 0.98, 0.92) * smoothstep(0.72, 1.0, lum) * k * 0.55;\r\n" +
        "\t\tcol *= 1.0 - k * smoothstep(0.55, 1.05, r) * 0.35;\r\n" +
        "\t}\r\n" +
        "\t// Сверть: поле зрения сужено — ровный тёмный туннель, по кромке бурая густая кровь, вне середины краски уходят\r\n" +
        "\tif (lhvG.y > 0.01) {\r\n" +
        "\t\tfloat k = lhvG.y;\r\n" +
        "\t\tfloat rr = 0.3 + 0.02 * sin(t * 0.9);\r\n" +
        "\t\tfloat wob = 0.03 * gnoise(vec3(ca * 3.0, t * 0.1));\r\n" +
        "\t\tfloat tun = smoothstep(rr, rr + 0.16, r + wob);\r\n" +
        "\t\tcol = mix(col, vec3(lum) * vec3(0.95, 0.88, 0.85), k * smoothstep(rr - 0.12, rr + 0.1, r) * 0.7);\r\n" +
        "\t\tcol = mix(col, vec3(0.16, 0.03, 0.02), k * smoothstep(rr - 0.02, rr + 0.12, r + wob) * 0.55);\r\n" +
        "\t\tcol *= 1.0 - tun * 0.97 * k;\r\n" +
        "\t}\r\n" +
        "\t// клеймо у лица: края раскаляются бело-рыжим, всё пересвечено\r\n" +
        "\tif (lhvF.x > 0.01) {\r\n" +
        "\t\tfloat fk = 0.5 + 0.5 * sin(t * 13.0);\r\n" +
        "\t\tfloat rimb = smoothstep(0.38 - 0.22 * lhvF.x, 0.95, r + 0.08 * gnoise(vec3(ca * 6.0, t * 2.0)));\r\n" +
        "\t\tcol *= 1.0 + 0.25 * lhvF.x;\r\n" +
        "\t\tcol = mix(col, vec3(1.0, 0.74, 0.34), rimb * lhvF.x * (0.6 + 0.3 * fk));\r\n" +
        "\t}\r\n" +
        "\t// приложили: белая вспышка, потом боль пульсирует красным по краям\r\n" +
        "\tif (lhvF.y > 0.01) {\r\n" +
        "\t\tcol = mix(col, vec3(1.0, 0.97, 0.9), clamp(lhvF.y * 2.2 - 1.2, 0.0, 1.0));\r\n" +
        "\t\tfloat throb = pow(0.5 + 0.5 * sin(t * 6.0), 3.0);\r\n" +
        "\t\tcol = mix(col, vec3(0.6, 0.02, 0.0), smoothstep(0.22, 0.9, r) * min(lhvF.y * 1.5, 1.0) * (0.45 + 0.55 * throb));\r\n" +
        "\t}\r\n" +
        "\t// борьба: туннель темнеет к исходу, на рывке — прилив крови к глазам\r\n" +
        "\tif (lhvF.z > 0.01 || lhvF.w > 0.01) {\r\n" +
        "\t\tfloat pr = lhvF.w, pu = lhvF.z;\r\n" +
        "\t\tfloat rr = mix(0.95, 0.42, pr);\r\n" +
        "\t\tcol = mix(col, vec3(lum), pr * 0.3);\r\n" +
        "\t\tcol *= 1.0 - smoothstep(rr, rr + 0.35, r) * clamp(0.6 * pr + 0.45 * pu, 0.0, 1.0);\r\n" +
        "\t\tcol = mix(col, vec3(0.45, 0.0, 0.0), smoothstep(rr - 0.1, rr + 0.3, r) * pu * 0.6);\r\n" +
        "\t\tcol *= 1.0 + 0.12 * pu;\r\n" +
        "\t}\r\n" +
        "\t// душегубка: краски уходят в серо-багровое; с краёв смыкаются чёрные пальцы и бьются в такт сердцу; к середине ползут\r\n" +
        "\t// жилки и россыпь кровяных точек; под конец — провал в черноту, лишь удар сердца на миг выхватывает картинку\r\n" +
        "\tif (lhvH.x > 0.01) {\r\n" +
        "\t\tfloat on = lhvH.x, k = lhvH.y, bt = lhvH.z;\r\n" +
        "\t\tcol = mix(col, vec3(lum) * vec3(1.0, 0.62, 0.58), on * (0.25 + 0.6 * k));\r\n" +
        "\t\tfloat an = atan(ca.y, ca.x);\r\n" +
        "\t\tfloat fing = pow(abs(sin(an * 2.5 + 0.35 * gnoise(vec3(an * 2.0, t * 0.4, 0.0)))), 5.0);\r\n" +
        "\t\tfloat knk = gnoise(vec3(cos(an) * 6.0, sin(an) * 6.0, t * 0.7)) * 0.06;\r\n" +
        "\t\tfloat reach = mix(1.05, 0.2, k) - 0.22 * fing * (0.4 + k) - 0.05 * bt - knk;\r\n" +
        "\t\tfloat dark = smoothstep(reach, reach + 0.12, r);\r\n" +
        "\t\tcol = mix(col, vec3(0.45, 0.0, 0.03), smoothstep(reach - 0.18, reach, r) * (0.35 + 0.5 * bt) * on);\r\n" +
        "\t\tcol *= 1.0 - dark * 0.97 * on;\r\n" +
        "\t\tfloat v1 = 1.0 - smoothstep(0.0, 0.035, abs(gnoise(vec3(ca * 6.0, 4.1))));\r\n" +
        "\t\tfloat v2 = 1.0 - smoothstep(0.0, 0.025, abs(gnoise(vec3(ca * 13.0, 7.3))));\r\n" +
        "\t\tfloat vr = smoothstep(0.75 - 0.6 * k, 0.95 - 0.5 * k, r);\r\n" +
        "\t\tcol = mix(col, vec3(0.35, 0.0, 0.02), clamp(max(v1, v2 * 0.8) * vr * (0.55 + 0.45 * bt), 0.0, 1.0) * on);\r\n" +
        "\t\tfloat sp = gnoise(vec3(ca * 70.0, 9.7)) * 0.5 + 0.5;\r\n" +
        "\t\tcol = mix(col, vec3(0.5, 0.0, 0.02), smoothstep(0.93 - 0.2 * k, 0.97 - 0.2 * k, sp) * smoothstep(0.1, 0.6, r + 0.3 * k) * on);\r\n" +
        "\t\tfloat fall = smoothstep(0.8, 1.0, k);\r\n" +
        "\t\tcol *= 1.0 - fall * 0.9 * (1.0 - 0.6 * bt);\r\n" +
        "\t\tcol += vec3(0.25, 0.0, 0.0) * bt * fall * (1.0 - dark) * on;\r\n" +
        "\t\tcol *= 1.0 - lhvH.w * 0.96;\r\n" +
        "\t}\r\n" +
        "\t// веки (дрёма, «клюёт носом»): сверху и снизу смыкаются дугой, кромка мягкая\r\n" +
        "\tfloat lid = lhvA.y;\r\n" +
        "\tif (lid > 0.001) {\r\n" +
        "\t\tfloat d = abs(c.y) * 2.0 + c.x * c.x * 1.6;\r\n" +
        "\t\tfloat open = 1.05 - lid * 1.2;\r\n" +
        "\t\tcol *= 1.0 - smoothstep(open - 0.12, open + 0.02, d);\r\n" +
        "\t}\r\n" +
        "\t// удар в голову: вспышка в глазах — белёсая, ярче к середине, края на миг темнеют\r\n" +
        "\tif (lhvD.y > 0.01) {\r\n" +
        "\t\tfloat rg = lhvD.y;\r\n" +
        "\t\tfloat spot = 1.0 - smoothstep(0.0, 0.75, r);\r\n" +
        "\t\tcol = mix(col, vec3(1.0, 0.97, 0.9), clamp(rg * rg * (0.5 + 0.4 * spot), 0.0, 1.0));\r\n" +
        "\t\tcol *= 1.0 - 0.35 * rg * smoothstep(0.45, 0.85, r);\r\n" +
        "\t}\r\n" +
        "\treturn col;\r\n" +
        "}\r\n";
}
