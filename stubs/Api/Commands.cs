// Stand-in for the game's API: chat commands (Vintagestory.API.Common), the members a command
// registration needs. The stand-in game runs a typed command line through its handler.
using System;
using System.Collections.Generic;

namespace Vintagestory.API.Common
{
    public enum EnumCommandStatus { Success, Error }

    public class TextCommandResult
    {
        public EnumCommandStatus Status;
        public string StatusMessage;
        public static TextCommandResult Success(string message = "") => new() { Status = EnumCommandStatus.Success, StatusMessage = message };
        public static TextCommandResult Error(string message) => new() { Status = EnumCommandStatus.Error, StatusMessage = message };
    }

    /// <summary>The words after the command's name.</summary>
    public class CmdArgs
    {
        readonly Queue<string> words;
        public CmdArgs(string line) { words = new(line.Split(' ', StringSplitOptions.RemoveEmptyEntries)); }
        public string PopWord(string defaultValue = null) => words.Count > 0 ? words.Dequeue() : defaultValue;
    }

    public class TextCommandCallingArgs
    {
        public CmdArgs RawArgs;
    }

    public delegate TextCommandResult OnCommandDelegate(TextCommandCallingArgs args);

    public interface IChatCommand
    {
        IChatCommand HandleWith(OnCommandDelegate handler);
    }

    public interface IChatCommandApi { IChatCommand Create(string commandName); }
}
