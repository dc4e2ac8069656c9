/*
 * Network message with one string Key, serialized by protobuf-net from public fields.
 */
using ProtoBuf;

namespace LorlaRia
{
    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class CraftPickPacket
    {
        public string Key = "";
    }
}
