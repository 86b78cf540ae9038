// Stand-in for the game's own classes (ScheduleOne.*): players, skateboards and avatars, only what the mod
// calls, and Player.Spawn, one plain way to spawn a player as the game would. Not the game.
using System.Collections.Generic;
using RootMotion.FinalIK;
using ScheduleOne.AvatarFramework;
using ScheduleOne.AvatarFramework.Animation;
using ScheduleOne.Skating;
using UnityEngine;

namespace ScheduleOne.Skating
{
	public class Skateboard : MonoBehaviour
	{
	}
}

namespace ScheduleOne.AvatarFramework
{
	public class Avatar : MonoBehaviour
	{
		public Transform LeftShoulder;
		public Transform RightShoulder;
		public AvatarAnimation Animation;
		public bool Ragdolled;
	}

	public class AvatarIKController : MonoBehaviour
	{
		public BipedIK BodyIK;
	}
}

namespace ScheduleOne.AvatarFramework.Animation
{
	/// <summary>
	/// Plays an idle: the first late frame records the pose the avatar stands in, and every late frame
	/// writes it back onto the bones, as the game's animation writes the same bones.
	/// </summary>
	public class AvatarAnimation : MonoBehaviour
	{
		private readonly List<(Transform bone, Vector3 position, Quaternion rotation)> _idle = new();

		public void LateUpdate()
		{
			if (_idle.Count == 0)
			{
				Record(transform);
			}
			foreach ((Transform bone, Vector3 position, Quaternion rotation) in _idle)
			{
				bone.localPosition = position;
				bone.localRotation = rotation;
			}
		}

		private void Record(Transform parent)
		{
			for (int i = 0; i < parent.childCount; i++)
			{
				Transform bone = parent.GetChild(i);
				_idle.Add((bone, bone.localPosition, bone.localRotation));
				Record(bone);
			}
		}
	}
}

namespace ScheduleOne.PlayerScripts
{
	public class Player : MonoBehaviour
	{
		/// <summary>The game's list of players.</summary>
		public static readonly List<Player> PlayerList = new();

		public Avatar Avatar;
		public Skateboard ActiveSkateboard;

		/// <summary>
		/// A player standing with its soles at feet and facing forward: an avatar with a humanoid below it,
		/// its animation, and an IK controller whose BipedIK is wired to the bones.
		/// </summary>
		public static Player Spawn(Vector3 feet)
		{
			Player player = new GameObject("Player").AddComponent<Player>();
			player.transform.position = feet;
			GameObject root = Bone(player.transform, "Avatar", 0f, 0f, 0f).gameObject;
			player.Avatar = root.AddComponent<Avatar>();
			player.Avatar.Animation = root.AddComponent<AvatarAnimation>();
			BipedIK ik = root.AddComponent<BipedIK>();
			root.AddComponent<AvatarIKController>().BodyIK = ik;

			Transform hips = Bone(root.transform, "Hips", 0f, 0.95f, 0f);
			Transform spine = Bone(hips, "Spine", 0f, 0.15f, 0f);
			Transform chest = Bone(spine, "Chest", 0f, 0.2f, 0f);
			Bone(chest, "Head", 0f, 0.25f, 0f);
			ik.references.pelvis = hips;
			ik.references.spine = new[] { spine, chest };
			ik.solvers.pelvis.transform = hips;
			foreach (string side in new[] { "Left", "Right" })
			{
				// The left side is at negative x.
				float x = side == "Left" ? -1f : 1f;
				Transform thigh = Bone(hips, side + "UpperLeg", 0.1f * x, -0.05f, 0f);
				Transform calf = Bone(thigh, side + "LowerLeg", 0f, -0.42f, 0.03f);
				Transform foot = Bone(calf, side + "Foot", 0f, -0.4f, -0.03f);
				Bone(Bone(foot, side + "Toes", 0f, -0.06f, 0.12f), side + "ToesEnd", 0f, 0f, 0.05f);
				Transform arm = Bone(chest, side + "UpperArm", 0.18f * x, 0.18f, 0f);
				Transform forearm = Bone(arm, side + "LowerArm", 0.02f * x, -0.28f, -0.02f);
				Transform hand = Bone(forearm, side + "Hand", 0f, -0.26f, 0.03f);
				// The four fingers side by side, index in front, and the thumb ahead of them toward the body.
				string[] fingers = { "Index", "Middle", "Ring", "Little", "Thumb" };
				for (int i = 0; i < fingers.Length; i++)
				{
					string name = side + "Hand" + fingers[i];
					Transform joint = i < 4 ? Bone(hand, name + "1", 0f, -0.09f, 0.03f - 0.02f * i) : Bone(hand, name + "1", -0.02f * x, -0.03f, 0.04f);
					joint = Bone(Bone(joint, name + "2", 0f, -0.03f, 0f), name + "3", 0f, -0.025f, 0f);
					Bone(joint, name + "End", 0f, -0.02f, 0f);
				}

				IKSolverLimb leg = x < 0f ? ik.solvers.leftFoot : ik.solvers.rightFoot;
				IKSolverLimb limb = x < 0f ? ik.solvers.leftHand : ik.solvers.rightHand;
				(leg.bone1.transform, leg.bone2.transform, leg.bone3.transform) = (thigh, calf, foot);
				(limb.bone1.transform, limb.bone2.transform, limb.bone3.transform) = (arm, forearm, hand);
				if (x < 0f)
				{
					player.Avatar.LeftShoulder = arm;
				}
				else
				{
					player.Avatar.RightShoulder = arm;
				}
			}
			PlayerList.Add(player);
			return player;
		}

		private static Transform Bone(Transform parent, string name, float x, float y, float z)
		{
			Transform bone = new GameObject(name).transform;
			bone.SetParent(parent, false);
			bone.localPosition = new Vector3(x, y, z);
			return bone;
		}
	}
}
