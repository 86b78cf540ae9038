/*
 * Tests the pose the mod gives a player on a skateboard. Each test mounts a player with Game.Ride,
 * steps the loaded mod with Game.Frame, then measures ankles, facing, hands, bar rise and bones
 * against the board's parts. xUnit makes a new instance per test, so each test gets a fresh mod
 * and a player at the origin. Dispose clears every player's board and runs one more frame so the
 * mod sees each dismount, then empties the player list so the next test starts alone.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using ElectricScooter.Example;
using MelonLoader;
using RootMotion.FinalIK;
using S1Shared;
using ScheduleOne.AvatarFramework;
using ScheduleOne.PlayerScripts;
using ScheduleOne.Skating;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

// Harmony's patches and the riders RiderPose keeps are global.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ElectricScooter.Tests;

/// <summary>What the mod does, run as the loader joins it, frame by frame in the engine's order.</summary>
public sealed class RiderPoseTests : IDisposable
{
	/// <summary>
	/// Where the left ankle should sit in the parts' space on a deck at ground height; the right
	/// ankle is expected with x and z negated, at (0.025, 0.08, -0.16).
	/// </summary>
	private static readonly Vector3 LeftAnkle = new(-0.025f, 0.08f, 0.16f);
	private readonly MelonMod _mod = Game.Load();
	private readonly Player _player = Player.Spawn(Vector3.zero);

	public void Dispose()
	{
		foreach (Player player in Player.PlayerList)
		{
			player.ActiveSkateboard = null;
		}
		Game.Frame(_mod);
		Player.PlayerList.Clear();
	}

	private void Frames(int count)
	{
		for (int i = 0; i < count; i++)
		{
			Game.Frame(_mod);
		}
	}

	/// <summary>
	/// The bar's local y above the height taken before the frames ran, measured in the parts'
	/// space.
	/// </summary>
	private static float Rise(Transform parts, float rest) => Game.Find(parts, "Bar").localPosition.y - rest;

	/// <summary>
	/// Passes when the two points are less than 0.001 apart.
	/// </summary>
	private static void Near(Vector3 expected, Vector3 actual)
	{
		Assert.True(Vector3.Distance(expected, actual) < 1e-3f, $"expected {expected}, was {actual}");
	}

	[Fact]
	public void PlayerOnASkateboardIsPosedOnItAndNoOtherIs()
	{
		// A second player, three units away and never riding, must keep its pose untouched.
		Player walker = Player.Spawn(new Vector3(3f, 0f, 0f));
		Vector3[] walking = Game.Pose(walker);
		Skateboard board = Game.Ride(_player);
		// Two frames are the least for the pose to take hold: the rider is made in the first and
		// captured in the second.
		Frames(2);
		Near(LeftAnkle, Game.Ankle(_player, ScooterModel.Parts(board), true));
		Assert.True(Game.SamePose(walking, Game.Pose(walker)));
	}

	[Fact]
	public void StanceSolvePutsFeetOnTheDeckBodyToTravelAndHandsOnTheGrips()
	{
		// The game's own hand target and weights are set before riding, so the end of the test can
		// check that the mod puts them back after its solve.
		BipedIKSolvers solvers = Game.Solvers(_player);
		Transform own = new GameObject("Game's Hand Target").transform;
		solvers.leftHand.target = own;
		solvers.leftHand.IKPositionWeight = 0.3f;
		solvers.spine.IKPositionWeight = 0.7f;
		Skateboard board = Game.Ride(_player);
		// Turned by 40 degrees and moved off the origin, so the expected values only hold if the
		// solve follows the deck and not the world axes.
		board.transform.SetPositionAndRotation(new Vector3(0.1f, 0f, 0.05f), Quaternion.AngleAxis(40f, Vector3.up));
		Transform parts = ScooterModel.Parts(board);
		float rest = Game.Find(parts, "Bar").localPosition.y;
		Frames(2);

		Near(LeftAnkle, Game.Ankle(_player, parts, true));
		Near(new Vector3(0.025f, 0.08f, -0.16f), Game.Ankle(_player, parts, false));
		// Facing within half a degree of the deck's travel, hands within 0.03 of the tops of their
		// grips, and the bar raised between 0.15 and 0.40.
		Assert.InRange(Game.Facing(_player, parts), 0f, 0.5f);
		Assert.InRange(Game.HandToGrip(_player, parts, true), 0f, 0.03f);
		Assert.InRange(Game.HandToGrip(_player, parts, false), 0f, 0.03f);
		Assert.InRange(Rise(parts, rest), 0.15f, 0.40f);
		// Curled, the index finger points down into the grip.
		Transform knuckle = Game.Find(solvers.leftHand.bone3.transform, "Index1");
		Transform tip = Game.Find(Game.Find(Game.Find(knuckle, "Index2"), "Index3"), "IndexEnd");
		// The tip lies more than 0.05 below the knuckle along the parts' down direction.
		Assert.True(Vector3.Dot(tip.position - knuckle.position, -parts.up) > 0.05f);
		// The solver's own settings are back after the frame.
		Assert.True(solvers.leftHand.target == own && solvers.leftHand.IKPositionWeight == 0.3f && solvers.spine.IKPositionWeight == 0.7f);
		// The pelvis target and the foot bend goal the mod uses while solving are not left on the
		// solver.
		Assert.True(solvers.pelvis.target == null && solvers.leftFoot.bendGoal == null);
	}

	[Theory]
	[InlineData(0.1f, 0.35f, 0.03f, 0.15f)]
	[InlineData(-0.3f, 0.5f, 0.20f, 0.40f)]
	public void FootHeightAndBarRiseStayWithinTheirBounds(float deck, float gripsAhead, float height, float rise)
	{
		Skateboard board = Game.Ride(_player);
		board.transform.position = new Vector3(0f, deck, 0f);
		Transform parts = ScooterModel.Parts(board);
		float rest = Game.Find(parts, "Bar").localPosition.y;
		// Every child of the parts, grips and bar alike, is moved to gripsAhead along the parts'
		// z, keeping its x and y.
		for (int i = 0; i < parts.childCount; i++)
		{
			Transform part = parts.GetChild(i);
			part.localPosition = new Vector3(part.localPosition.x, part.localPosition.y, gripsAhead);
		}
		Frames(2);
		Near(new Vector3(-0.025f, height, 0.16f), Game.Ankle(_player, parts, true));
		// Equal to three decimal places.
		Assert.Equal(rise, Rise(parts, rest), 3);
	}

	[Fact]
	public void ReplayFollowsTheDeckAndPutsBackWhatEachAnimationWrote()
	{
		Player second = Player.Spawn(new Vector3(2f, 0f, 0f));
		Skateboard board = Game.Ride(_player);
		Skateboard secondBoard = Game.Ride(second);
		Frames(2);
		Transform parts = ScooterModel.Parts(board);
		// Moved and turned after the pose is captured, so the next frame's replay must follow the
		// deck.
		board.transform.SetPositionAndRotation(new Vector3(1f, 0.2f, -2f), Quaternion.AngleAxis(75f, Vector3.up));
		Frames(1);
		Near(LeftAnkle, Game.Ankle(_player, parts, true));
		Assert.InRange(Game.Facing(_player, parts), 0f, 0.5f);
		Assert.InRange(Game.HandToGrip(_player, parts, true), 0f, 0.03f);

		// Each animation that writes the bones is followed by its own rider's pose.
		_player.Avatar.Animation.LateUpdate();
		second.Avatar.Animation.LateUpdate();
		// Each rider's ankle stays on its own deck, so the second animation's pass did not
		// overwrite the first rider.
		Near(LeftAnkle, Game.Ankle(_player, parts, true));
		Near(LeftAnkle, Game.Ankle(second, ScooterModel.Parts(secondBoard), true));
	}

	[Theory]
	[InlineData("off")]
	[InlineData("ragdolled")]
	[InlineData("lost")]
	public void DroppedRiderGetsTheRestPoseBackAndItsTargetsDestroyed(string how)
	{
		Vector3[] rest = Game.Pose(_player);
		Skateboard board = Game.Ride(_player);
		Transform parts = ScooterModel.Parts(board);
		Frames(2);
		// The mod's targets under the parts carry the "Rider " prefix, inactive ones included; all
		// seven must be destroyed once the rider is dropped.
		List<Transform> targets = UnityQuery.GetComponentsInChildren<Transform>(parts, true).FindAll(target => target.name.StartsWith("Rider "));
		Assert.Equal(7, targets.Count);
		Assert.False(Game.SamePose(rest, Game.Pose(_player)));
		if (how == "off")
		{
			_player.ActiveSkateboard = null;
		}
		else if (how == "ragdolled")
		{
			_player.Avatar.Ragdolled = true;
		}
		else
		{
			// With this stub's immediate Destroy, the board is already null at the next late
			// update.
			Object.Destroy(board.gameObject);
		}
		// LateTick alone, with no animation to write the bones.
		_mod.OnLateUpdate();
		Assert.True(Game.SamePose(rest, Game.Pose(_player)));
		// The Object equality operator counts a destroyed target as equal to null.
		Assert.All(targets, target => Assert.True(target == null));
		Assert.False(RiderPose.Holds(board));
	}

	[Theory]
	[InlineData(false)]
	[InlineData(true)]
	public void IKRigIsSwitchedOffAgainOnlyIfTheRiderSwitchedItOn(bool enabled)
	{
		BipedIK ik = _player.Avatar.GetComponent<BipedIK>();
		// The rig must be on while riding, and after the dismount it is left on or off as it was
		// before.
		ik.enabled = enabled;
		Game.Ride(_player);
		Frames(2);
		Assert.True(ik.enabled);
		_player.ActiveSkateboard = null;
		_mod.OnLateUpdate();
		Assert.Equal(enabled, ik.enabled);
	}

	[Fact]
	public void SameBoardKeepsItsRiderAndAnotherBoardReplacesIt()
	{
		Skateboard first = Game.Ride(_player);
		Frames(3);
		Assert.True(RiderPose.Holds(first));
		Skateboard second = Game.Ride(_player);
		// Turned by -60 degrees, so a pose still solved for the first board would put the ankle in
		// the wrong place.
		second.transform.rotation = Quaternion.AngleAxis(-60f, Vector3.up);
		Frames(2);
		Assert.False(RiderPose.Holds(first));
		Assert.True(RiderPose.Holds(second));
		// The released board is back to its three direct children.
		Assert.Equal(3, ScooterModel.Parts(first).childCount);
		Near(LeftAnkle, Game.Ankle(_player, ScooterModel.Parts(second), true));
	}

	[Fact]
	public void HoldsOnlyWhileACapturedPoseHoldsThatDeck()
	{
		Skateboard board = Game.Ride(_player);
		// A board that no player rides.
		Skateboard other = new GameObject("Other Skateboard").AddComponent<Skateboard>();
		// The rider is made after the first frame's solve, and captured by the second.
		Frames(1);
		Assert.False(RiderPose.Holds(board));
		Frames(1);
		Assert.True(RiderPose.Holds(board));
		Assert.False(RiderPose.Holds(other));
		_player.ActiveSkateboard = null;
		Frames(1);
		Assert.False(RiderPose.Holds(board));
	}

	[Theory]
	[InlineData("one grip")]
	[InlineData("no IK controller")]
	[InlineData("pelvis outside the avatar")]
	public void BadSetupIsRefused(string how)
	{
		// Each case removes one thing the mod needs: a grip, the avatar's IK controller, or a
		// pelvis bone inside the avatar. The mod must then add nothing under the parts, leave the
		// pose alone and hold nothing.
		Skateboard board = Game.Ride(_player);
		Transform parts = ScooterModel.Parts(board);
		if (how == "one grip")
		{
			Object.Destroy(Game.Find(parts, "Grip").gameObject);
		}
		else if (how == "no IK controller")
		{
			Object.Destroy(_player.Avatar.GetComponent<AvatarIKController>());
		}
		else
		{
			// The new pelvis has no parent, so it lies outside the avatar.
			_player.Avatar.GetComponent<BipedIK>().references.pelvis = new GameObject("Pelvis").transform;
		}
		int children = parts.childCount;
		Vector3[] rest = Game.Pose(_player);
		Frames(3);
		Assert.Equal(children, parts.childCount);
		Assert.True(Game.SamePose(rest, Game.Pose(_player)));
		Assert.False(RiderPose.Holds(board));
	}

	[Theory]
	[InlineData("shoulders not level")]
	[InlineData("missing bone")]
	public void FailedSolveWarnsOnceAndLeavesTheGamesOwnPose(string how)
	{
		// Resets the private static warn-once flag through reflection, so each case can see its
		// own single warning.
		typeof(RiderPose).GetField("_warned", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
		TextWriter console = Console.Out;
		StringWriter log = new();
		Console.SetOut(log);
		try
		{
			BipedIKSolvers solvers = Game.Solvers(_player);
			// The game's own pelvis target, which only the normal solve follows.
			Transform own = new GameObject("Game's Pelvis Target").transform;
			own.rotation = Quaternion.AngleAxis(20f, Vector3.up);
			solvers.pelvis.target = own;
			solvers.pelvis.rotationWeight = 1f;
			Skateboard board = Game.Ride(_player);
			Transform parts = ScooterModel.Parts(board);
			float barRest = Game.Find(parts, "Bar").localPosition.y;
			// The rider is made by the first frame; the solves after it fail.
			Frames(1);
			Vector3[] rest = Game.Pose(_player);
			if (how == "shoulders not level")
			{
				// Both shoulder references now point at the same bone.
				_player.Avatar.RightShoulder = _player.Avatar.LeftShoulder;
			}
			else
			{
				Object.Destroy(solvers.leftHand.bone2.transform.gameObject);
			}
			Frames(4);

			// A bar rise of zero means the bar is at its rest height.
			Assert.Equal(0f, Rise(parts, barRest));
			Assert.False(RiderPose.Holds(board));
			// The pelvis faces the game's own target, turned 20 degrees, which only the normal
			// solve follows.
			Near(own.forward, solvers.pelvis.transform.forward);
			// The last entry of the pose is as it was after the first frame.
			Near(rest[^1], Game.Pose(_player)[^1]);
			// Splitting on the mod's prefix gives two pieces only if the message appears exactly
			// once, and the text before it must end in the loader's warning tag.
			string[] warnings = log.ToString().Split("Electric Scooter: ");
			Assert.Equal(2, warnings.Length);
			Assert.EndsWith("[Warning] ", warnings[0]);
		}
		finally
		{
			// Restoring the console in finally keeps later tests off the captured log even when an
			// assertion fails.
			Console.SetOut(console);
		}
	}

	[Fact]
	public void RaiseHandlebarLiftsTheBarAndGripsAlongThePartsUpAndZeroPutsThemBack()
	{
		Skateboard board = new GameObject("Skateboard").AddComponent<Skateboard>();
		// Tilted by 30 degrees about right, so the parts' up differs from world up.
		board.transform.rotation = Quaternion.AngleAxis(30f, Vector3.right);
		Transform parts = ScooterModel.Parts(board);
		// Repeated calls return the same parts transform.
		Assert.Same(parts, ScooterModel.Parts(board));
		Vector3[] rest = new Vector3[parts.childCount];
		for (int i = 0; i < rest.Length; i++)
		{
			rest[i] = parts.GetChild(i).position;
		}
		ScooterModel.RaiseHandlebar(parts, 0.3f);
		for (int i = 0; i < rest.Length; i++)
		{
			Near(rest[i] + parts.up * 0.3f, parts.GetChild(i).position);
		}
		// Raising by 0 after 0.3 restores the rest positions, so the height given is absolute and
		// not added to the last one.
		ScooterModel.RaiseHandlebar(parts, 0f);
		for (int i = 0; i < rest.Length; i++)
		{
			Near(rest[i], parts.GetChild(i).position);
		}
	}
}
