using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using MelonLoader;
using RootMotion.FinalIK;
using S1Shared;
using ScheduleOne.PlayerScripts;
using ScheduleOne.Skating;
using UnityEngine;

namespace ElectricScooter.Example;

/// <summary>The loader's part and the game's part around the mod, and no more.</summary>
public static class Game
{
	private const string HarmonyId = "ElectricScooter";

	/// <summary>
	/// The loader's part: applies the mod assembly's Harmony patches, once, and creates the mod class that
	/// its MelonInfo names.
	/// </summary>
	public static MelonMod Load()
	{
		Assembly mod = typeof(ScooterModel).Assembly;
		if (!Harmony.HasAnyPatches(HarmonyId))
		{
			new Harmony(HarmonyId).PatchAll(mod);
		}
		return (MelonMod)Activator.CreateInstance(mod.GetCustomAttribute<MelonInfoAttribute>().SystemType);
	}

	/// <summary>The engine's late frame: each avatar's animation, then each rig's solve, then the mod.</summary>
	public static void Frame(MelonMod mod)
	{
		foreach (Player player in Player.PlayerList)
		{
			player.Avatar.Animation.LateUpdate();
			player.Avatar.GetComponent<BipedIK>().LateUpdate();
		}
		mod.OnLateUpdate();
	}

	/// <summary>The game's part: a skateboard under the player's feet, facing its way, set as its active board.</summary>
	public static Skateboard Ride(Player player)
	{
		Skateboard board = new GameObject("Skateboard").AddComponent<Skateboard>();
		board.transform.SetPositionAndRotation(player.transform.position, player.transform.rotation);
		player.ActiveSkateboard = board;
		return board;
	}

	public static BipedIKSolvers Solvers(Player player) => player.Avatar.GetComponent<BipedIK>().solvers;

	/// <summary>Every bone's position in the avatar's space.</summary>
	public static Vector3[] Pose(Player player)
	{
		Transform avatar = player.Avatar.transform;
		return UnityQuery.GetComponentsInChildren<Transform>(avatar, true).ConvertAll(bone => avatar.InverseTransformPoint(bone.position)).ToArray();
	}

	/// <summary>True where no bone stands more than a millimetre from where it stands in the other pose.</summary>
	public static bool SamePose(Vector3[] a, Vector3[] b)
	{
		return a.Length == b.Length && a.Zip(b, Vector3.Distance).All(distance => distance < 1e-3f);
	}

	/// <summary>The ankle in the parts' space.</summary>
	public static Vector3 Ankle(Player player, Transform parts, bool left)
	{
		IKSolverLimb foot = left ? Solvers(player).leftFoot : Solvers(player).rightFoot;
		return parts.InverseTransformPoint(foot.bone3.transform.position);
	}

	/// <summary>How many degrees the body, measured across its shoulders, faces off the deck's travel.</summary>
	public static float Facing(Player player, Transform parts)
	{
		Vector3 shoulders = player.Avatar.RightShoulder.position - player.Avatar.LeftShoulder.position;
		return Vector3.Angle(Vector3.ProjectOnPlane(Vector3.Cross(shoulders, parts.up), parts.up), parts.forward);
	}

	/// <summary>
	/// How far the hand's grasp, part of the way from the wrist to its finger knuckles, is from the top of
	/// the nearest grip.
	/// </summary>
	public static float HandToGrip(Player player, Transform parts, bool left)
	{
		Transform hand = (left ? Solvers(player).leftHand : Solvers(player).rightHand).bone3.transform;
		Vector3 knuckles = Vector3.zero;
		foreach (string finger in new[] { "Index1", "Middle1", "Ring1", "Little1" })
		{
			knuckles += Find(hand, finger).position / 4f;
		}
		Vector3 grasp = hand.position + (knuckles - hand.position) * 0.6f;
		float nearest = float.MaxValue;
		for (int i = 0; i < parts.childCount; i++)
		{
			Transform grip = parts.GetChild(i);
			if (grip.name == "Grip")
			{
				nearest = Mathf.Min(nearest, Vector3.Distance(grasp, grip.position + parts.up * grip.lossyScale.x * 0.5f));
			}
		}
		return nearest;
	}

	/// <summary>The first child of parent whose name ends with the given text.</summary>
	public static Transform Find(Transform parent, string end)
	{
		for (int i = 0; i < parent.childCount; i++)
		{
			if (parent.GetChild(i).name.EndsWith(end))
			{
				return parent.GetChild(i);
			}
		}
		return null;
	}
}
