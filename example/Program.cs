// The start: the host's part and no more. The stand-in game loads the built mod (its DLL and
// assets folder), starts both sides and runs a few seconds of frames while its logger prints the
// log, then saves the client's frame as a PNG.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using StandIn;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

string modFolder = args.Length > 0 ? args[0]
    : Assembly.GetExecutingAssembly().GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "ModFolder").Value;
string png = args.Length > 1 ? args[1] : Path.GetFullPath("frame.png");

using var game = new Game();
game.LoadMod(modFolder);
game.Start();

// The widget kit's example windows, one of them over a chest's inventory.
var chest = new InventoryGeneric(8, "chest", game.Client);
chest[0].Itemstack = new ItemStack(new Block { Code = new AssetLocation("game:ingot-copper") }, 5);
chest[3].Itemstack = new ItemStack(new Block { Code = new AssetLocation("game:flint") }, 12);
new KitDemo(game.Client).TryOpen();
new ChestDemo(new BlockPos(10, 4, 10), chest, game.Client).TryOpen();
game.Run(3);

// The game's logger has printed every line as it came.
game.SavePng(png);
Console.WriteLine("Frame saved: " + png);
