// The example host: loads the plug-in as BepInEx does and builds a round as the game does.
using System;
using LethalLib.Modules;
using UnityEngine;

// 1 and 2: BepInEx's folders under the output folder, and the plug-in on the loader's object.
Host.LoadPlugin(AppContext.BaseDirectory);

// 3: a round with the game's items; StartOfRound wakes.
using var round = new Round();
round.Wake(round.VanillaItems());
Engine.Frame();

Console.WriteLine("Shop:");
foreach (var entry in Items.shopItems) Console.WriteLine("  " + entry.item.itemName + " " + entry.price);
