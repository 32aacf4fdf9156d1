// Does the game's part with the stand-in game (stubs/): enters the VAB with a small craft of stock
// parts, whose gear and light actions are in the Gear and Light groups, clicks the add-on's toolbar
// button and prints what its window shows. The log prints as it is written, and goes to KSP.log
// in the game folder: the repository root, where GameData/ ships, or the first argument.
using System;
using System.IO;
using KSPStandIn;
using UnityEngine;

var root = args.Length > 0 ? args[0] : Directory.GetCurrentDirectory();
while (args.Length == 0 && !Directory.Exists(Path.Combine(root, "GameData")) && Path.GetDirectoryName(root) != null)
    root = Path.GetDirectoryName(root);
Game.Start(root, typeof(VABActionGroups.EditorAddon).Assembly);

var pod = Game.NewPart("Command Pod", 2f);
var ship = new ShipConstruct { parts = { pod } };
foreach (var height in new[] { 0.5f, 0.5f })
{
    var gear = Game.NewPart("Landing Gear", height, pod);
    gear.AddModule<ModuleWheelBase>();
    gear.AddModule<ModuleWheels.ModuleWheelDeployment>();
    ship.parts.Add(gear);
}
var lamp = Game.NewPart("Spotlight", 1.5f, pod);
lamp.gameObject.AddComponent<Light>();
lamp.AddModule<ModuleLight>();
ship.parts.Add(lamp);

Game.LoadEditor(EditorFacility.VAB, ship);
Game.Frame();
Game.ClickToolbar();
Game.Frame();
Console.WriteLine();
foreach (var line in Game.WindowText()) Console.WriteLine(line);
