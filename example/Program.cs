// The example host: loads the plug-in as BepInEx does and builds a round as the game does.
using System;
using System.Linq;
using BepInEx.Logging;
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
if (Items.shopItems.Count == 0) return;

// 4: the M1911 bought into the player's hands, one pull of the trigger at a monster 5 m ahead.
var monster = round.AddMonster("Thumper", new Vector3(0f, 0f, 5f), 20);
var gun = round.Buy("M1911");
Engine.Frame();
int logged = ManualLogSource.Lines.Count;
gun.UseItemOnClient(true);
Engine.Frame(10);

Console.WriteLine("After the shot: monster health " + monster.enemyHP + " of 20, noises "
    + string.Join(", ", round.Rounds.PlayedNoises.Select(n => "id " + n.id + " range " + n.range))
    + ", sounds " + string.Join(", ", gun.GetComponent<AudioSource>().OneShots.Select(s => s.clip.name)));
Console.WriteLine("Log since the shot:");
foreach (var line in ManualLogSource.Lines.Skip(logged)) Console.WriteLine("  " + line);
Console.WriteLine("HUD drawn in the last frame:");
foreach (var d in GUI.Drawn)
    Console.WriteLine("  " + (d.text != null ? "text '" + d.text + "'" : "texture") + " at " + d.rect + " colour " + d.color);
