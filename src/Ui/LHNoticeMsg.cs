/*
 * Protobuf message for server notices; the member numbers fix the wire format, so client and
 * server must agree on them. Tone is -1 on a newly constructed object, and is always sent, so an
 * explicit tone 0 (Warn) is not lost to protobuf-net's skipping of zero values.
 */
using OpenTK.Mathematics;
using HarmonyLib;
using ProtoBuf;
using Gui.Rendering.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;

namespace LorlaRia.Ui
{
    [ProtoContract]
    public class LHNoticeMsg
    {
        [ProtoMember(1)] public string Code;
        [ProtoMember(2)] public string Key;
        [ProtoMember(3)] public string[] Args;
        [ProtoMember(4, IsRequired = true)] public int Tone = -1;
        [ProtoMember(5)] public bool Raw;
    }
}
