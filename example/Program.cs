/*
 * Drives the mod through three phases, seven frames in all, for one spawned player. The phases are
 * riding, riding after the board is turned and moved, and after leaving the board. After each
 * phase it prints the rider's ankles, facing and hands against the board's parts, how far the bar
 * has risen, and whether the bones match the pose taken before riding.
 */
using System;
using System.Globalization;
using ElectricScooter;
using ElectricScooter.Example;
using MelonLoader;
using ScheduleOne.PlayerScripts;
using ScheduleOne.Skating;
using UnityEngine;

// A player gets on a skateboard, rides it while it turns and moves, and gets off. The board's turn in
// degrees may come as the first argument.
float turn = args.Length > 0 ? float.Parse(args[0], CultureInfo.InvariantCulture) : 30f;
MelonMod mod = Game.Load();
Player player = Player.Spawn(Vector3.zero);
Skateboard board = Game.Ride(player);
Transform parts = ScooterModel.Parts(board);
Transform bar = Game.Find(parts, "Bar");
// The bar's height before any frame runs, so each phase can print how far the bar rose from it.
float rest = bar.localPosition.y;
Vector3[] restPose = Game.Pose(player);

Run(3, "on the board");
board.transform.SetPositionAndRotation(new Vector3(1f, 0f, 2f), Quaternion.AngleAxis(turn, Vector3.up));
Run(3, $"the board turned by {turn} degrees and moved");
// Clearing the skateboard is how the player gets off, and the last frame shows whether the rest
// pose comes back.
player.ActiveSkateboard = null;
Run(1, "off the board");

void Run(int frames, string phase)
{
	for (int i = 0; i < frames; i++)
	{
		Game.Frame(mod);
	}
	Console.WriteLine($"{phase}:");
	Console.WriteLine($"  ankles in the parts' space: left {Game.Ankle(player, parts, true)}, right {Game.Ankle(player, parts, false)}");
	Console.WriteLine($"  body's facing off the deck's travel: {Game.Facing(player, parts):F1} degrees");
	Console.WriteLine($"  hands from the top of their grips: left {Game.HandToGrip(player, parts, true):F3}, right {Game.HandToGrip(player, parts, false):F3}");
	Console.WriteLine($"  bar's rise: {bar.localPosition.y - rest:F3}");
	Console.WriteLine($"  bones in the rest pose: {Game.SamePose(restPose, Game.Pose(player))}");
	Console.WriteLine($"  RiderPose.Holds(board): {RiderPose.Holds(board)}");
}
