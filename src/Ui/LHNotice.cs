/*
 * Server code calls Send or SendText, which packs a LHNoticeMsg and sends it over the mod channel
 * to one player; the client handler turns it into text and a tone and hands it to Push, which
 * records it in the shared shown list. Panel is registered with LhHud as a builder and rebuilds
 * the plate column from that list on each call, dropping expired entries and working out each
 * plate's opacity from its age. The static sapi and client fields are filled by StartServerSide
 * and StartClientSide and cleared in Dispose. While they are unset, every entry point falls back
 * to the vanilla ingame error. All access to shown is made under its lock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Gui.Core.Framework;
using Gui.Rendering;
using Gui.Widgets.Basic;
using Gui.Widgets.Framework;
using Gui.Widgets.Layout;
using Gui.Widgets.Painting;
using OpenTK.Mathematics;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Server;

namespace LorlaRia.Ui;

/// <summary>
/// HUD notices.  A server calls one of the <c>Send</c> overloads: the key and
/// its arguments, rendered as invariant text, travel to the client, which asks
/// <c>Lang.Get</c> — so the message is localised where it is shown.  The client
/// stacks up to <see cref="MaxShown"/> fading plates above the bottom-right
/// corner.  Tone is picked from the code and can be pinned with
/// <see cref="RegisterTone"/> or an explicit tone argument.
/// </summary>
public class LHNotice : ModSystem
{
    const string Channel = "lorlaria-notice";

    /// How long a notice stays in total; it fades over the last
    /// <see cref="FadeMs"/> of that span.
    public const long LifeMs = 2600;
    public const long FadeMs = 500;
    public const int MaxShown = 3;
    public const float RightMargin = 16;
    public const float Bottom = 112;
    static ICoreServerAPI sapi;
    static LHNotice client;
    ICoreClientAPI capi;
    /// <summary>
    /// Entries are kept in arrival order, so the oldest is at index 0; at is the client's
    /// ElapsedMilliseconds when the notice arrived.
    /// </summary>
    readonly List<(string code, string text, LHTone tone, long at)> shown = new();
    /// <summary>
    /// A single static map serves every caller of RegisterTone and ToneOf on either side, so every
    /// read and write takes its lock.
    /// </summary>
    static readonly Dictionary<string, LHTone> tones = new();

    /// <summary>
    /// After LHUiSystem (0.05), whose client start resets the HUD that this adds its panel to.
    /// </summary>
    public override double ExecuteOrder() => 0.06;

    /// <summary>
    /// Start runs on both sides, so the message type is registered before the server sends or the
    /// client sets its handler on the channel.
    /// </summary>
    public override void Start(ICoreAPI api) => api.Network.RegisterChannel(Channel).RegisterMessageType<LHNoticeMsg>();

    public override void StartServerSide(ICoreServerAPI api) => sapi = api;

    public override void StartClientSide(ICoreClientAPI api)
    {
        capi = api;
        // Setting this static lets the static Show reach this instance's Push and its capi.
        client = this;
        api.Network.GetChannel(Channel).SetMessageHandler<LHNoticeMsg>(m =>
        {
            if (m == null || m.Key == null) return;
            string text;
            // With Raw set, Key already holds finished text from SendText. Otherwise Key is looked
            // up in the client's language, and a null Args becomes an empty array.
            if (m.Raw) text = m.Key; else text = Lang.Get(m.Key, m.Args ?? Array.Empty<string>());
            // A Tone of -1 means no explicit tone was sent. The dedupe code falls back to the key,
            // but the tone comes from m.Code alone, so a null code always gets Warn.
            Push(m.Code ?? m.Key, text, m.Tone >= 0 ? (LHTone)m.Tone : ToneOf(m.Code));
        });
        LhHud.Add(api, Panel, 8);
    }

    public override void Dispose()
    {
        // Only the instance that registered itself clears the static, so disposing some other
        // instance leaves a live client in place.
        if (client == this) client = null;
        sapi = null;
    }

    /// Pin a tone for a code the heuristic would get wrong.
    public static void RegisterTone(LHTone tone, params string[] codes)
    {
        lock (tones) foreach (string c in codes) if (c != null) tones[c] = tone;
    }

    /// Codes ending in <c>ok</c> / <c>done</c> or containing <c>success</c> are
    /// good, codes containing <c>hint</c> or ending in <c>info</c> are info;
    /// everything else is a warning.
    public static LHTone ToneOf(string code)
    {
        if (code == null) return LHTone.Warn;
        // A pinned tone wins over the name rules. Otherwise the good tests run first, so
        // "hintDone" is Good, "fuelHint" is Info and "noFuel" is Warn.
        lock (tones) if (tones.TryGetValue(code, out LHTone t)) return t;
        string c = code.ToLowerInvariant();
        if (c.EndsWith("ok") || c.Contains("success") || c.EndsWith("done")) return LHTone.Good;
        if (c.Contains("hint") || c.EndsWith("info")) return LHTone.Info;
        return LHTone.Warn;
    }

    /// Announce to one player.  The key is resolved on the client; the args
    /// are rendered to invariant text here and shipped verbatim.  Without the
    /// server side running, it falls back to the vanilla ingame error in the
    /// player's language.
    public static void Send(IServerPlayer to, string code, string langKey, params object[] args)
    {
        Send(to, code, langKey, null, args);
    }

    /// <c>Send</c> with an explicit tone; <c>null</c> means code-derived.
    public static void Send(IServerPlayer to, string code, string langKey, LHTone? tone, params object[] args)
    {
        if (to == null || langKey == null) return;
        if (sapi == null)
        {
            // Without the channel, the key is resolved on the server in the player's language, and
            // the raw args are passed straight through.
            to.SendIngameError(code, Lang.GetL(to.LanguageCode, langKey, args));
            return;
        }
        // A null args array yields no arguments, and a null element becomes an empty string.
        // Invariant formatting turns 1.5 into "1.5" whatever the server's culture, so the client's
        // Lang.Get sees the same digits everywhere.
        string[] rendered = new string[args != null ? args.Length : 0];
        for (int i = 0; i < rendered.Length; i++)
            rendered[i] = Convert.ToString(args[i], CultureInfo.InvariantCulture) ?? "";
        // The packet goes to this one player only, and a null tone is encoded as -1 for the client
        // handler.
        sapi.Network.GetChannel(Channel).SendPacket(
            new LHNoticeMsg { Code = code, Key = langKey, Args = rendered, Tone = tone.HasValue ? (int)tone.Value : -1 },
            new IServerPlayer[] { to });
    }

    /// Announce already-rendered text to one player.  For the few call sites
    /// where the text never came from a lang key.
    public static void SendText(IServerPlayer to, string code, string text, LHTone? tone = null)
    {
        if (to == null || text == null) return;
        if (sapi == null)
        {
            to.SendIngameError(code, text);
            return;
        }
        sapi.Network.GetChannel(Channel).SendPacket(
            new LHNoticeMsg { Code = code, Key = text, Raw = true, Tone = tone.HasValue ? (int)tone.Value : -1 },
            new IServerPlayer[] { to });
    }

    /// Show a notice on this client; before the client side has started it
    /// falls back to the vanilla ingame error.
    public static void Show(ICoreClientAPI capi, string code, string text, LHTone? tone = null)
    {
        if (capi == null || text == null) return;
        // Before StartClientSide has run there is no instance to push to, so the text goes to the
        // vanilla error display instead.
        if (client == null) { capi.TriggerIngameError(capi.World, code, text); return; }
        client.Push(code, text, tone ?? ToneOf(code));
    }

    void Push(string code, string text, LHTone tone)
    {
        long now = capi.World.ElapsedMilliseconds;
        lock (shown)
        {
            // One notice per code: a repeat replaces the older one and goes to
            // the end of the queue.
            shown.RemoveAll(n => n.code == code || now - n.at > LifeMs);
            shown.Add((code, text, tone, now));
            while (shown.Count > MaxShown) shown.RemoveAt(0);
        }
    }

    Widget Panel()
    {
        long now = capi.World.ElapsedMilliseconds;
        List<Widget> plates = new();
        lock (shown)
        {
            // Entries stamped later than now are dropped as well, not just the expired ones.
            shown.RemoveAll(n => now - n.at > LifeMs || now < n.at);
            // Newest first, at the top of the stack.
            for (int i = shown.Count - 1; i >= 0; i--)
            {
                var n = shown[i];
                long left = LifeMs - (now - n.at);
                // With LifeMs 2600 and FadeMs 500, a notice aged 2300 has 300 left, so fade is
                // 0.6. At age 60, rise is 0.5, so the first 120 ms ramp the opacity up from zero.
                float fade = left >= FadeMs ? 1f : Math.Max(0f, left / (float)FadeMs);
                float rise = Math.Min(1f, (now - n.at) / 120f); // pop in, don't slide
                plates.Add(new Opacity(fade * rise, Plate(n.text, n.tone)));
            }
        }
        // Returning null gives the HUD no widget at all when nothing is showing.
        if (plates.Count == 0) return null;
        // The column sits at the bottom-right corner, 112 up and 16 in, with 6 between plates.
        return new Align(Alignment.BottomRight, new Padding(EdgeInsets.Only(bottom: Bottom, right: RightMargin),
            new Column(gap: 6, children: plates.ToArray())));
    }

    /// One notice: a HUD plate with a tone-coloured seal and the text.
    internal static Widget Plate(string text, LHTone tone)
    {
        // Any tone other than Info or Good, including Warn, draws a brass seal.
        Vector4 mark = tone switch { LHTone.Info => Pal.Muted, LHTone.Good => Pal.Good, _ => Pal.Brass };
        Vector4 ink = tone == LHTone.Info ? Pal.ParchmentDim : Pal.Parchment;
        return new Surface(Looks.Hud,
            new Padding(EdgeInsets.Symmetric(7, 14),
                W.Row(8, W.Seal(mark, 11),
                    new Text(text, T.Strong(15, ink)))));
    }
}
