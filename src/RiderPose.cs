using System.Collections.Generic;
using HarmonyLib;
using MelonLoader;
using RootMotion.FinalIK;
using ScheduleOne.AvatarFramework;
using ScheduleOne.AvatarFramework.Animation;
using ScheduleOne.PlayerScripts;
using ScheduleOne.Skating;
using S1Shared;
using UnityEngine;
using UnityQuery = S1Shared.UnityQuery;
using Avatar = ScheduleOne.AvatarFramework.Avatar;

namespace ElectricScooter;

/// <summary>
/// The scooter stance for a player riding a skateboard: feet on the deck, one
/// ahead of the other, and both hands on the handlebar grips. The limbs are
/// bent by the rider's own two-bone solve after the body's IK has run.
/// </summary>
internal static class RiderPose
{
	/// <summary>
	/// Sets the rider's targets before the body's IK solve and finishes the
	/// pose after it.
	/// </summary>
	[HarmonyPatch(typeof(BipedIK), "UpdateSolver")]
	private static class Solve
	{
		private static bool Prefix(BipedIK __instance) => BeforeSolve(__instance);

		private static void Postfix(BipedIK __instance) => AfterSolve(__instance);
	}

	/// <summary>
	/// Poses must be reapplied after the native animation system writes the
	/// same bones.
	/// </summary>
	[HarmonyPatch(typeof(AvatarAnimation), "LateUpdate")]
	private static class Animated
	{
		private static void Postfix(AvatarAnimation __instance)
		{
			// The rider whose animation just ran gets its captured pose back, so the animation
			// does not show this frame.
			if (Riders.Count == 0)
			{
				return;
			}
			int id = __instance.GetInstanceID();
			foreach (Rider rider in Riders.Values)
			{
				if (rider.AnimationId == id && rider.Snapshot.Captured)
				{
					try
					{
						if (rider.Valid)
						{
							rider.Snapshot.Apply();
						}
					}
					catch (System.Exception e)
					{
						Warn("the rider's pose was not applied: " + e.Message);
					}
					// Only the first rider with this animation is served.
					return;
				}
			}
		}
	}

	/// <summary>
	/// Keyed by the BipedIK's instance id, so one rig has at most one rider.
	/// </summary>
	private static readonly Dictionary<int, Rider> Riders = new();
	private static readonly List<int> Gone = new();
	/// <summary>
	/// Only the first warning is ever logged.
	/// </summary>
	private static bool _warned;

	/// <summary>
	/// Lean and GripTilt are in degrees; the rest are in world units.
	/// </summary>
	private const float Lean = 2f;
	private const float GripTilt = 10f;
	private const float MinRise = 0.15f;
	private const float MaxRise = 0.40f;
	private const float Pullback = 0.02f;
	private const float AnkleX = 0.025f;
	private const float AnkleZ = 0.16f;

	/// <summary>
	/// Starts, or updates, the stance for a player. Does nothing if the setup
	/// is wrong, so nothing is ever left half posed.
	/// </summary>
	public static void Track(Player player, Skateboard board, Transform parts)
	{
		try
		{
			Avatar avatar = player.Avatar;
			AvatarIKController controller = avatar != null ? UiKit.InChildren<AvatarIKController>(avatar) : null;
			BipedIK ik = controller != null ? controller.BodyIK : null;
			if (avatar == null || ik == null || ik.solvers == null || ik.references == null)
			{
				return;
			}

			int rig = ik.GetInstanceID();
			// The same board keeps its rider, with its calibration and captured pose.
			if (Riders.TryGetValue(rig, out Rider old) && old.Board != null && old.Board.GetInstanceID() == board.GetInstanceID())
			{
				return;
			}
			if (old != null)
			{
				// The old rider puts back the rest pose and destroys its targets before the new
				// one is made.
				old.Dispose();
				Riders.Remove(rig);
			}

			Transform left = null;
			Transform right = null;
			// Only the direct children are searched; with more than two grips, the last one on
			// each side wins.
			for (int i = 0; i < parts.childCount; i++)
			{
				Transform part = parts.GetChild(i);
				if (part.name == "Grip")
				{
					// The grips are on opposite sides of the handlebar.
					if (part.localPosition.x < 0f)
					{
						left = part;
					}
					else
					{
						right = part;
					}
				}
			}

			Transform pelvis = ik.references.pelvis;
			Transform leftHand = ik.solvers.leftHand?.bone3?.transform;
			Transform rightHand = ik.solvers.rightHand?.bone3?.transform;
			if (left == null || right == null || pelvis == null || leftHand == null || rightHand == null ||
				avatar.LeftShoulder == null || avatar.RightShoulder == null || !Below(pelvis, avatar.transform))
			{
				return;
			}

			Rider rider = new(player, board, parts, ik, left, right, pelvis);
			rider.LeftPalm = Hand.PalmFrame(leftHand, true);
			rider.RightPalm = Hand.PalmFrame(rightHand, false);
			rider.LeftContact = Hand.ContactOffset(leftHand, rider.LeftPalm);
			rider.RightContact = Hand.ContactOffset(rightHand, rider.RightPalm);
			// A switched off rig would never solve, so it is turned on here and
			// turned off again when the rider is dropped.
			if (!ik.enabled)
			{
				rider.EnabledIK = true;
				ik.enabled = true;
			}
			Riders.Add(rig, rider);
		}
		catch (System.Exception e)
		{
			Warn("the rider keeps the skateboard stance: " + e.Message);
		}
	}

	/// <summary>
	/// True only for a strict ancestor; a transform is not below itself.
	/// </summary>
	private static bool Below(Transform transform, Transform root)
	{
		int rootId = root.GetInstanceID();
		for (Transform p = transform.parent; p != null; p = p.parent)
		{
			if (p.GetInstanceID() == rootId)
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>True while a body is being held to this deck's grips.</summary>
	public static bool Holds(Skateboard board)
	{
		if (Riders.Count == 0)
		{
			return false;
		}
		int id = board.GetInstanceID();
		foreach (Rider rider in Riders.Values)
		{
			if (rider.Snapshot.Captured && rider.Board != null && rider.Board.GetInstanceID() == id)
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Reapplies each captured pose late in the frame and drops riders that no
	/// longer keep the stance.
	/// </summary>
	public static void LateTick()
	{
		if (Riders.Count == 0)
		{
			return;
		}
		Gone.Clear();
		foreach (KeyValuePair<int, Rider> entry in Riders)
		{
			Rider rider = entry.Value;
			try
			{
				if (!rider.Valid)
				{
					Gone.Add(entry.Key);
					continue;
				}
				if (rider.Snapshot.Captured)
				{
					rider.Snapshot.Apply();
				}
			}
			catch (System.Exception e)
			{
				Gone.Add(entry.Key);
				Warn("the rider's pose was dropped: " + e.Message);
			}
		}
		// Riders are removed after the loop, because the dictionary cannot change while it is
		// being enumerated.
		foreach (int id in Gone)
		{
			Riders[id].Dispose();
			Riders.Remove(id);
		}
	}

	private static bool BeforeSolve(BipedIK ik)
	{
		// A failed rider lets the normal solve run until LateTick disposes of it.
		if (Riders.Count == 0 || !Riders.TryGetValue(ik.GetInstanceID(), out Rider rider) || rider.Failed)
		{
			return true;
		}
		// Still solving means the last solve never reached its postfix.
		if (rider.Solving)
		{
			rider.Fail("the IK solve failed");
			return true;
		}
		if (!rider.Valid)
		{
			return true;
		}
		// Once captured, the pose is replayed instead of solved again.
		if (rider.Snapshot.Captured)
		{
			rider.Snapshot.Apply();
			// Returning false skips the body's own solve for this frame. AfterSolve then returns
			// at once, because Solving is false.
			return false;
		}
		try
		{
			// The settings are saved before Solving is set. RestoreSolver acts only while Solving,
			// so a failure in Stance puts back exactly what was saved.
			rider.SaveSolver();
			rider.Solving = true;
			Stance(rider);
			AimHands(rider);
		}
		catch (System.Exception e)
		{
			rider.Fail(e.Message);
		}
		return true;
	}

	private static void AfterSolve(BipedIK ik)
	{
		if (Riders.Count == 0 || !Riders.TryGetValue(ik.GetInstanceID(), out Rider rider) || !rider.Solving)
		{
			return;
		}
		try
		{
			BipedIKSolvers solvers = ik.solvers;
			Transform parts = rider.Parts;
			// The hips move after the body's solve, so the legs are bent again below.
			StraightenLegs(rider);

			// A slight lean at the base of the spine.
			Transform[] spine = ik.references.spine;
			if (spine != null && spine.Length > 0 && spine[0] != null)
			{
				// Lean is in degrees about the deck's right axis.
				spine[0].rotation = Quaternion.AngleAxis(Lean, parts.right) * spine[0].rotation;
			}

			SetFoot(solvers.leftFoot, rider.LeftFoot);
			SetFoot(solvers.rightFoot, rider.RightFoot);
			SetKnees(rider);
			// The solvers take up their new targets, then the legs are bent directly.
			solvers.leftFoot.Update();
			solvers.rightFoot.Update();
			TwoBone(solvers.leftFoot, rider.LeftFoot, rider.LeftKnee);
			TwoBone(solvers.rightFoot, rider.RightFoot, rider.RightKnee);

			// Hand targets are taken from the grips before the bar moves, so that BarRise measures
			// from them.
			AimHands(rider);

			// The handlebar is raised until both hands can reach it, within limits.
			Vector3 fit = parts.forward * Pullback;
			// The bar rises by at least MinRise and by what the worse-placed hand needs, capped at
			// MaxRise. Needs of 0.05 and 0.22 give 0.22; a need of 0.5 gives 0.40.
			float rise = Mathf.Max(MinRise, BarRise(solvers.leftHand, rider.LeftHand, parts.up, fit), BarRise(solvers.rightHand, rider.RightHand, parts.up, fit));
			ScooterModel.RaiseHandlebar(parts, Mathf.Min(rise, MaxRise));

			// The grips moved with the bar, so the hand targets are taken again before the arms
			// are bent.
			AimHands(rider);
			solvers.leftHand.Update();
			solvers.rightHand.Update();
			TwoBone(solvers.leftHand, rider.LeftHand, null);
			TwoBone(solvers.rightHand, rider.RightHand, null);
			try
			{
				// The fingers close around the grips.
				Hand.Curl(solvers.leftHand.bone3.transform, rider.LeftPalm);
				Hand.Curl(solvers.rightHand.bone3.transform, rider.RightPalm);
			}
			catch (System.Exception e)
			{
				Warn("the rider's fingers stay straight: " + e.Message);
			}
			// From here on the pose is replayed relative to the deck and is not solved again.
			rider.Snapshot.Capture();
		}
		catch (System.Exception e)
		{
			// The bar is lowered, so it is not left raised for hands that are no longer posed.
			ScooterModel.RaiseHandlebar(rider.Parts, 0f);
			rider.Fail(e.Message);
		}
		finally
		{
			// Runs on every solve, so the rig's own settings are back in place before anything
			// else reads them.
			rider.RestoreSolver();
		}
	}

	/// <summary>
	/// Turns the body to the deck's direction of travel and gives each foot a
	/// target on the deck.
	/// </summary>
	private static void Stance(Rider rider)
	{
		BipedIKSolvers solvers = rider.IK.solvers;
		Avatar avatar = rider.Player.Avatar;
		Transform parts = rider.Parts;
		Vector3 up = parts.up;
		Transform pelvis = solvers.pelvis.transform;
		Transform leftFoot = solvers.leftFoot.bone3.transform;
		Transform rightFoot = solvers.rightFoot.bone3.transform;

		if (!rider.Calibrated)
		{
			// Once per rider, the pelvis's forward is measured from the shoulders.
			Vector3 shoulders = Vector3.Cross(Vector3.ProjectOnPlane(avatar.RightShoulder.position - avatar.LeftShoulder.position, up).normalized, up).normalized;
			// Both vectors are normalized, so this is near zero only when the shoulder line has no
			// horizontal part.
			if (shoulders.sqrMagnitude < 0.5f)
			{
				throw new System.InvalidOperationException("the shoulders are not level");
			}
			// Kept in the pelvis's local space, so later frames read the body's facing from the
			// pelvis alone.
			rider.PelvisForward = Quaternion.Inverse(pelvis.rotation) * shoulders;
			rider.Calibrated = true;
		}

		// The turn that makes the body face the deck's direction of travel; the
		// spine effector is switched off.
		Vector3 body = Vector3.ProjectOnPlane(pelvis.rotation * rider.PelvisForward, up).normalized;
		Vector3 travel = Vector3.ProjectOnPlane(parts.forward, up).normalized;
		Quaternion spin = Quaternion.AngleAxis(Vector3.SignedAngle(body, travel, up), up);
		if (solvers.spine != null)
		{
			// RestoreSolver puts the spine's weight back after the solve.
			solvers.spine.IKPositionWeight = 0f;
		}

		// The lower foot sets the shared height, clamped to the deck.
		float leftHeight = parts.InverseTransformPoint(leftFoot.position).y;
		float rightHeight = parts.InverseTransformPoint(rightFoot.position).y;
		// Heights are in the deck's local space. Feet at 0.25 and 0.10 give 0.10, and a foot at
		// 0.01 gives 0.03.
		float clamped = Mathf.Clamp(Mathf.Min(leftHeight, rightHeight), 0.03f, 0.20f);
		Quaternion leftRotation = spin * leftFoot.rotation;
		Quaternion rightRotation = spin * rightFoot.rotation;
		// Both feet are turned so their toes point the way the lower foot's do.
		Vector3 toe = Toes(leftHeight <= rightHeight ? leftFoot : rightFoot);
		Vector3 leftToe = Toes(leftFoot);
		Vector3 rightToe = Toes(rightFoot);
		// Toes returns zero when no toe bone is found, and that foot keeps only the turn.
		if (toe.sqrMagnitude > 1e-6f)
		{
			if (leftToe.sqrMagnitude > 1e-6f)
			{
				leftRotation = spin * Quaternion.FromToRotation(leftToe, toe) * leftFoot.rotation;
			}
			if (rightToe.sqrMagnitude > 1e-6f)
			{
				rightRotation = spin * Quaternion.FromToRotation(rightToe, toe) * rightFoot.rotation;
			}
		}

		// The pelvis keeps its position and takes the turned rotation.
		Transform target = rider.PelvisTarget;
		target.position = pelvis.position;
		target.rotation = spin * pelvis.rotation;
		solvers.pelvis.target = target;
		// Position weight zero: the pelvis is only turned, never moved, by this target.
		solvers.pelvis.positionWeight = 0f;
		solvers.pelvis.rotationWeight = 1f;
		solvers.pelvis.rotationOffset = Vector3.zero;

		// The feet stand on the deck, one ahead of the other.
		rider.LeftFoot.position = parts.TransformPoint(new Vector3(-AnkleX, clamped, AnkleZ));
		rider.RightFoot.position = parts.TransformPoint(new Vector3(AnkleX, clamped, -AnkleZ));
		rider.LeftFoot.rotation = leftRotation;
		rider.RightFoot.rotation = rightRotation;

		SetFoot(solvers.leftFoot, rider.LeftFoot);
		SetFoot(solvers.rightFoot, rider.RightFoot);
		SetKnees(rider);
	}

	private static Vector3 Toes(Transform ankle)
	{
		foreach (Transform t in UnityQuery.GetComponentsInChildren<Transform>(ankle, true))
		{
			// The first bone with "toe" in its name, in the order the children are listed, is
			// used.
			if (t != null && t.GetInstanceID() != ankle.GetInstanceID() && t.name.IndexOf("toe", System.StringComparison.OrdinalIgnoreCase) >= 0)
			{
				return t.position - ankle.position;
			}
		}
		return Vector3.zero;
	}

	private static void SetFoot(IKSolverLimb limb, Transform target)
	{
		limb.target = target;
		limb.IKPosition = target.position;
		limb.IKRotation = target.rotation;
		limb.IKPositionWeight = 1f;
		limb.IKRotationWeight = 1f;
		// Zero lets the target's rotation apply instead of the animated one.
		limb.maintainRotationWeight = 0f;
	}

	private static void SetKnees(Rider rider)
	{
		Transform parts = rider.Parts;
		// The knee goals sit ahead of and above the feet, so the knees bend forward.
		rider.LeftKnee.position = rider.LeftFoot.position + parts.forward * 0.55f + parts.up * 0.45f;
		rider.RightKnee.position = rider.RightFoot.position + parts.forward * 0.55f + parts.up * 0.45f;

		foreach ((IKSolverLimb limb, Transform knee) in new[] { (rider.IK.solvers.leftFoot, rider.LeftKnee), (rider.IK.solvers.rightFoot, rider.RightKnee) })
		{
			limb.bendGoal = knee;
			limb.bendModifier = IKSolverLimb.BendModifier.Goal;
			// Full weight, so the knee goals alone set the bend direction.
			limb.bendModifierWeight = 1f;
		}
	}

	private static void AimHands(Rider rider)
	{
		Transform parts = rider.Parts;
		BipedIKSolvers solvers = rider.IK.solvers;
		foreach ((IKSolverLimb limb, Transform grip, Transform target, Quaternion palmFrame, Vector3 contact) in new[] { (solvers.leftHand, rider.LeftGrip, rider.LeftHand, rider.LeftPalm, rider.LeftContact), (solvers.rightHand, rider.RightGrip, rider.RightHand, rider.RightPalm, rider.RightContact) })
		{
			Quaternion rotation = Hand.WristRotation(parts, palmFrame, GripTilt);
			// The palm rests on top of its grip, pulled back a little.
			float radius = Mathf.Max(Mathf.Abs(grip.lossyScale.x), Mathf.Abs(grip.lossyScale.z)) * 0.5f;
			Vector3 aim = grip.position + parts.up * radius - parts.forward * Pullback;

			target.rotation = rotation;
			// The target is offset so that the hand's contact point, not its wrist, lands on the
			// aim. This holds because TwoBone gives the hand exactly this rotation.
			target.position = aim - rotation * contact;
			limb.target = target;
			limb.IKPosition = target.position;
			limb.IKRotation = rotation;
			limb.IKPositionWeight = 1f;
			limb.IKRotationWeight = 1f;
			limb.maintainRotationWeight = 0f;
		}
	}

	/// <summary>
	/// Centres the hips over the feet, then raises the body by as much as the
	/// shorter leg can still reach, so both legs end up nearly straight.
	/// </summary>
	private static void StraightenLegs(Rider rider)
	{
		BipedIKSolvers solvers = rider.IK.solvers;
		Transform pelvis = solvers.pelvis.transform;
		Transform parts = rider.Parts;
		Vector3 up = parts.up;

		Vector3 hip = (solvers.leftFoot.bone1.transform.position + solvers.rightFoot.bone1.transform.position) * 0.5f;
		Vector3 feet = (rider.LeftFoot.position + rider.RightFoot.position) * 0.5f;
		// The hips are moved sideways over the point between the feet.
		pelvis.position += Vector3.ProjectOnPlane(feet - hip, up);

		// Reach is the vertical span the leg could cover; the dot is the foot's current drop below
		// the hip, which is negative. Their sum is how far the hips can still rise. With a span of
		// 0.85 and the hip 0.80 above the foot, the rise is 0.05. The smaller of the two legs
		// wins, so neither is overstretched.
		float frontRise = Reach(solvers.leftFoot, rider.LeftFoot.position, up, 0.9999f) + Vector3.Dot(rider.LeftFoot.position - solvers.leftFoot.bone1.transform.position, up);
		float rearRise = Reach(solvers.rightFoot, rider.RightFoot.position, up, 0.9999f) + Vector3.Dot(rider.RightFoot.position - solvers.rightFoot.bone1.transform.position, up);
		pelvis.position += up * Mathf.Min(frontRise, rearRise);
	}

	/// <summary>
	/// How far along up this limb spans at the given stretch, once its sideways
	/// offset to the target is taken off.
	/// </summary>
	private static float Reach(IKSolverLimb limb, Vector3 target, Vector3 up, float stretch)
	{
		Vector3 a = limb.bone1.transform.position;
		Vector3 b = limb.bone2.transform.position;
		Vector3 c = limb.bone3.transform.position;
		float length = (Vector3.Distance(a, b) + Vector3.Distance(b, c)) * stretch;
		float sideways = Vector3.ProjectOnPlane(a - target, up).sqrMagnitude;
		// Pythagoras on the chain's length. With a length of 0.9 and a sideways distance of 0.3,
		// the span is sqrt(0.81 - 0.09) ≈ 0.849. It is zero when the target is too far to the
		// side.
		return Mathf.Sqrt(Mathf.Max(0f, length * length - sideways));
	}

	/// <summary>
	/// How far the bar must rise for this hand's chain to reach it, measured
	/// along up. ~3% of the chain's length is kept back.
	/// </summary>
	private static float BarRise(IKSolverLimb limb, Transform target, Vector3 up, Vector3 fit)
	{
		Vector3 a = limb.bone1.transform.position;
		Vector3 b = limb.bone2.transform.position;
		Vector3 c = limb.bone3.transform.position;
		float reach = (Vector3.Distance(a, b) + Vector3.Distance(b, c)) * 0.97f;
		Vector3 offset = target.position + fit - a;
		float sideways = Vector3.ProjectOnPlane(offset, up).sqrMagnitude;
		// When the grip is sideways out of reach, no rise helps, so none is asked for.
		if (sideways >= reach * reach)
		{
			return 0f;
		}
		// The bar must rise until the target sits no lower than the chain can reach at this
		// sideways spread. With reach 0.6 and a sideways distance of 0.3, that depth is sqrt(0.36
		// - 0.09) = 0.52. A target 0.70 below the shoulder (dot -0.70) then needs a rise of 0.18.
		return Mathf.Max(0f, -Mathf.Sqrt(reach * reach - sideways) - Vector3.Dot(offset, up));
	}

	/// <summary>
	/// Bends a limb directly so its end lands on the target. The bend goal gives
	/// the bend plane; when there is none, the limb's current bend does.
	/// </summary>
	private static void TwoBone(IKSolverLimb limb, Transform target, Transform bendGoal)
	{
		Transform a = limb.bone1?.transform;
		Transform b = limb.bone2?.transform;
		Transform c = limb.bone3?.transform;
		if (a == null || b == null || c == null)
		{
			throw new System.InvalidOperationException("the limb rig is incomplete");
		}

		// The plane through the root, the bend goal and the target, or else through the limb's
		// present bend.
		Vector3 normal = bendGoal != null
			? Vector3.Cross(bendGoal.position - a.position, target.position - a.position)
			: Vector3.Cross(b.position - a.position, c.position - b.position);
		if (normal.sqrMagnitude < 1e-6f)
		{
			// A straight limb gives no plane; the solver's bend normal is used.
			normal = limb.bendNormal;
		}
		float first = Vector3.Distance(a.position, b.position);
		float second = Vector3.Distance(b.position, c.position);
		Vector3 direction = target.position - a.position;
		if (normal.sqrMagnitude < 1e-6f || first < 0.0001f || second < 0.0001f || direction.sqrMagnitude < 1e-6f)
		{
			throw new System.InvalidOperationException("the limb cannot bend");
		}

		Vector3 leg = direction.normalized;
		// The length is kept strictly inside the triangle inequality, so along and height stay
		// finite. A target out of reach leaves the end short of it, on the line toward it.
		float length = Mathf.Clamp(direction.magnitude, Mathf.Abs(first - second) + 0.0001f, first + second - 0.0001f);
		Vector3 across = Vector3.Cross(leg, normal).normalized;
		if (across.sqrMagnitude < 0.5f)
		{
			throw new System.InvalidOperationException("the limb has no bend direction");
		}
		// Where the middle joint sits: its distance along the leg gives the angle
		// the root must turn through.
		float along = (first * first - second * second + length * length) / (2f * length);
		float height = Mathf.Sqrt(Mathf.Max(0f, first * first - along * along));
		Vector3 joint = a.position + leg * along + across * height;
		Vector3 wrist = a.position + leg * length;
		// The root turns first. The middle joint's turn is then measured from the positions the
		// root's turn has already moved.
		a.rotation = Quaternion.FromToRotation(b.position - a.position, joint - a.position) * a.rotation;
		b.rotation = Quaternion.FromToRotation(c.position - b.position, wrist - b.position) * b.rotation;
		// The end bone takes the target's rotation outright.
		c.rotation = target.rotation;
	}

	private static void Warn(string message)
	{
		// Later warnings are dropped, so a failure repeated every frame logs once.
		if (_warned)
		{
			return;
		}
		_warned = true;
		MelonLogger.Warning("Electric Scooter: " + message);
	}

	/// <summary>
	/// The settings this code overwrites on a limb, copied so they can be put back after the frame.
	/// </summary>
	private readonly struct LimbState
	{
		private readonly Transform _target;
		private readonly float _positionWeight;
		private readonly float _rotationWeight;
		private readonly Vector3 _position;
		private readonly Quaternion _rotation;
		private readonly float _maintainRotation;
		private readonly Transform _bendGoal;
		private readonly IKSolverLimb.BendModifier _bendModifier;
		private readonly float _bendWeight;
		private readonly Vector3 _bendNormal;

		public LimbState(IKSolverLimb limb)
		{
			_target = limb.target;
			_positionWeight = limb.IKPositionWeight;
			_rotationWeight = limb.IKRotationWeight;
			_position = limb.IKPosition;
			_rotation = limb.IKRotation;
			_maintainRotation = limb.maintainRotationWeight;
			_bendGoal = limb.bendGoal;
			_bendModifier = limb.bendModifier;
			_bendWeight = limb.bendModifierWeight;
			_bendNormal = limb.bendNormal;
		}

		public void Restore(IKSolverLimb limb)
		{
			limb.target = _target;
			limb.IKPositionWeight = _positionWeight;
			limb.IKRotationWeight = _rotationWeight;
			limb.IKPosition = _position;
			limb.IKRotation = _rotation;
			limb.maintainRotationWeight = _maintainRotation;
			limb.bendGoal = _bendGoal;
			limb.bendModifier = _bendModifier;
			limb.bendModifierWeight = _bendWeight;
			limb.bendNormal = _bendNormal;
		}
	}

	/// <summary>
	/// Owns the seven target transforms it creates under the deck; Dispose destroys them.
	/// </summary>
	private sealed class Rider
	{
		public readonly Player Player;
		public readonly Skateboard Board;
		public readonly Transform Parts;
		public readonly Transform LeftGrip;
		public readonly Transform RightGrip;
		public readonly BipedIK IK;
		public readonly int AnimationId;
		public readonly Snapshot Snapshot;
		public readonly Transform LeftHand;
		public readonly Transform RightHand;
		public readonly Transform PelvisTarget;
		public readonly Transform LeftFoot;
		public readonly Transform RightFoot;
		public readonly Transform LeftKnee;
		public readonly Transform RightKnee;
		public Quaternion LeftPalm;
		public Quaternion RightPalm;
		public Vector3 LeftContact;
		public Vector3 RightContact;
		public Vector3 PelvisForward;
		public bool EnabledIK;
		public bool Solving;
		public bool Failed;
		public bool Calibrated;

		private LimbState _leftHand;
		private LimbState _rightHand;
		private LimbState _leftFoot;
		private LimbState _rightFoot;
		private Transform _pelvisTarget;
		private float _pelvisPositionWeight;
		private float _pelvisRotationWeight;
		private float _spineWeight;
		private Vector3 _pelvisOffset;

		public Rider(Player player, Skateboard board, Transform parts, BipedIK ik, Transform leftGrip, Transform rightGrip, Transform pelvis)
		{
			Player = player;
			Board = board;
			Parts = parts;
			IK = ik;
			LeftGrip = leftGrip;
			RightGrip = rightGrip;
			AvatarAnimation animation = player.Avatar.Animation;
			AnimationId = animation != null ? animation.GetInstanceID() : 0;
			Snapshot = new Snapshot(pelvis, parts);
			LeftHand = Target("Left Hand");
			RightHand = Target("Right Hand");
			PelvisTarget = Target("Pelvis");
			LeftFoot = Target("Left Foot");
			RightFoot = Target("Right Foot");
			LeftKnee = Target("Left Knee");
			RightKnee = Target("Right Knee");
		}

		private Transform Target(string name)
		{
			Transform target = new GameObject("Rider " + name).transform;
			// Parented to the deck, so the targets are removed along with it and move with it.
			target.SetParent(Parts, false);
			return target;
		}

		/// <summary>True while this body should keep the stance.</summary>
		public bool Valid
		{
			get
			{
				if (Failed || Board == null || Parts == null || Player == null || LeftGrip == null || RightGrip == null)
				{
					return false;
				}
				Skateboard riding = Player.ActiveSkateboard;
				Avatar avatar = Player.Avatar;
				return riding != null && riding.GetInstanceID() == Board.GetInstanceID() && avatar != null && !avatar.Ragdolled;
			}
		}

		/// <summary>Keeps the solver's own settings so they can be put back after this frame.</summary>
		public void SaveSolver()
		{
			BipedIKSolvers solvers = IK.solvers;
			_leftHand = new LimbState(solvers.leftHand);
			_rightHand = new LimbState(solvers.rightHand);
			_leftFoot = new LimbState(solvers.leftFoot);
			_rightFoot = new LimbState(solvers.rightFoot);
			_pelvisTarget = solvers.pelvis.target;
			_pelvisPositionWeight = solvers.pelvis.positionWeight;
			_pelvisRotationWeight = solvers.pelvis.rotationWeight;
			_pelvisOffset = solvers.pelvis.rotationOffset;
			_spineWeight = solvers.spine != null ? solvers.spine.IKPositionWeight : 0f;
		}

		public void RestoreSolver()
		{
			// Restores at most once per save.
			if (!Solving)
			{
				return;
			}
			Solving = false;
			if (IK == null || IK.solvers == null)
			{
				return;
			}
			BipedIKSolvers solvers = IK.solvers;
			_leftHand.Restore(solvers.leftHand);
			_rightHand.Restore(solvers.rightHand);
			_leftFoot.Restore(solvers.leftFoot);
			_rightFoot.Restore(solvers.rightFoot);
			solvers.pelvis.target = _pelvisTarget;
			solvers.pelvis.positionWeight = _pelvisPositionWeight;
			solvers.pelvis.rotationWeight = _pelvisRotationWeight;
			solvers.pelvis.rotationOffset = _pelvisOffset;
			if (solvers.spine != null)
			{
				solvers.spine.IKPositionWeight = _spineWeight;
			}
		}

		public void Fail(string reason)
		{
			RestoreSolver();
			// The body must be back to its own pose, not the last solved one.
			Snapshot.Restore();
			Failed = true;
			Warn("the rider keeps the skateboard stance: " + reason);
		}

		public void Dispose()
		{
			RestoreSolver();
			Snapshot.Restore();
			// The rig is switched off only if this rider switched it on.
			if (EnabledIK && IK != null)
			{
				IK.enabled = false;
			}
			foreach (Transform target in new[] { LeftHand, RightHand, PelvisTarget, LeftFoot, RightFoot, LeftKnee, RightKnee })
			{
				if (target != null)
				{
					Object.Destroy(target.gameObject);
				}
			}
		}
	}

	/// <summary>
	/// The bones under the pelvis: their rest pose, and the last solved pose
	/// relative to the deck.
	/// </summary>
	private sealed class Snapshot
	{
		private readonly Transform _frame;
		private readonly List<Transform> _bones = new();
		private readonly List<Vector3> _localPositions = new();
		private readonly List<Vector3> _positions = new();
		private readonly List<Quaternion> _localRotations = new();
		private readonly List<Quaternion> _rotations = new();

		public bool Captured { get; private set; }

		public Snapshot(Transform pelvis, Transform frame)
		{
			// Poses are captured relative to this frame, so they follow the deck as it moves and
			// turns.
			_frame = frame;
			// Parents before children, so a pose can be copied straight across.
			List<Transform> bones = UnityQuery.GetComponentsInChildren<Transform>(pelvis, true);
			bones.Sort((a, b) => Depth(a).CompareTo(Depth(b)));
			foreach (Transform bone in bones)
			{
				_bones.Add(bone);
				_localPositions.Add(bone.localPosition);
				_localRotations.Add(bone.localRotation);
			}
		}

		private static int Depth(Transform t)
		{
			int depth = 0;
			for (Transform p = t.parent; p != null; p = p.parent)
			{
				depth++;
			}
			return depth;
		}

		public void Capture()
		{
			Quaternion inverse = Quaternion.Inverse(_frame.rotation);
			_positions.Clear();
			_rotations.Clear();
			foreach (Transform bone in _bones)
			{
				// Destroyed bones get a placeholder, so the lists stay aligned by index.
				_positions.Add(bone != null ? _frame.InverseTransformPoint(bone.position) : Vector3.zero);
				_rotations.Add(bone != null ? inverse * bone.rotation : Quaternion.identity);
			}
			Captured = true;
		}

		public void Apply()
		{
			if (!Captured || _frame == null)
			{
				return;
			}
			Quaternion rotation = _frame.rotation;
			for (int i = 0; i < _bones.Count; i++)
			{
				Transform bone = _bones[i];
				if (bone == null)
				{
					continue;
				}
				// World values are set, so a parent set after its child would move the child; the
				// depth order prevents this.
				bone.SetPositionAndRotation(_frame.TransformPoint(_positions[i]), rotation * _rotations[i]);
			}
		}

		public void Restore()
		{
			if (!Captured)
			{
				return;
			}
			// Cleared first, so Apply does nothing and BeforeSolve solves afresh until the next
			// Capture.
			Captured = false;
			for (int i = 0; i < _bones.Count; i++)
			{
				Transform bone = _bones[i];
				if (bone != null)
				{
					// The pose captured when the rider was made, not the last animated one.
					bone.localPosition = _localPositions[i];
					bone.localRotation = _localRotations[i];
				}
			}
		}
	}

	/// <summary>Grip orientation taken from the hand's own finger bones.</summary>
	private static class Hand
	{
		private static readonly string[] Fingers = { "index", "middle", "ring", "little", "thumb" };

		/// <summary>
		/// A palm frame in the hand's local space, built from the nearest finger
		/// bones; a fixed frame when they cannot be found.
		/// </summary>
		public static Quaternion PalmFrame(Transform hand, bool left)
		{
			Transform middle = null;
			Transform index = null;
			Transform little = null;
			Transform thumb = null;
			float nearMiddle = float.MaxValue;
			float nearIndex = float.MaxValue;
			float nearLittle = float.MaxValue;
			float nearThumb = float.MaxValue;
			foreach (Transform t in UnityQuery.GetComponentsInChildren<Transform>(hand, true))
			{
				if (t == null || t.GetInstanceID() == hand.GetInstanceID())
				{
					continue;
				}
				string name = t.name.ToLowerInvariant();
				if (Ignored(name) || Endpoint(name))
				{
					continue;
				}
				// Only bones within 0.2 units of the wrist count (0.04 is squared). This skips the
				// distal joints and bones on the wrist itself.
				float distance = (t.position - hand.position).sqrMagnitude;
				if (distance < 1e-6f || distance > 0.04f)
				{
					continue;
				}
				if (name.Contains("middle") && distance < nearMiddle)
				{
					middle = t;
					nearMiddle = distance;
				}
				if (name.Contains("index") && distance < nearIndex)
				{
					index = t;
					nearIndex = distance;
				}
				if (name.Contains("little") || name.Contains("pinky"))
				{
					if (distance < nearLittle)
					{
						little = t;
						nearLittle = distance;
					}
				}
				if (name.Contains("thumb") && distance < nearThumb)
				{
					thumb = t;
					nearThumb = distance;
				}
			}
			// The index finger stands in for the middle finger when the middle finger has no bone.
			Transform middleFinger = middle != null ? middle : index;
			if (middleFinger != null && ((index != null && little != null) || thumb != null))
			{
				Vector3 up = (middleFinger.position - hand.position).normalized;
				// The line from the little finger to the index finger gives the palm's width; the
				// thumb stands in when either is missing.
				Vector3 across = index != null && little != null ? index.position - little.position : thumb.position - hand.position;
				// Mirrored for the left hand, so that both palm frames face the same way relative
				// to their palms.
				Vector3 forward = Vector3.Cross(up, across).normalized * (left ? -1f : 1f);
				if (forward.sqrMagnitude > 0.5f)
				{
					// Stored in the hand's local space, so it follows the hand. Z runs along the
					// fingers and Y is the palm's up.
					return Quaternion.Inverse(hand.rotation) * Quaternion.LookRotation(up, forward);
				}
			}
			return Quaternion.LookRotation(Vector3.up, left ? Vector3.back : Vector3.forward);
		}

		public static Quaternion WristRotation(Transform parts, Quaternion palmFrame, float tilt)
		{
			// Maps the palm frame onto the deck: the palm's forward points along the deck's
			// forward, tilted by the given angle, and the palm's up points down toward the grip.
			return Quaternion.LookRotation(Quaternion.AngleAxis(tilt, parts.right) * parts.forward, -parts.up) * Quaternion.Inverse(palmFrame);
		}

		/// <summary>
		/// The point of the hand that rests on the bar, in the hand's local space.
		/// Measured from the finger joints when the skeleton has them.
		/// </summary>
		public static Vector3 ContactOffset(Transform hand, Quaternion palmFrame)
		{
			var nearest = new Dictionary<string, (float distance, Vector3 point)>();
			foreach (Transform t in UnityQuery.GetComponentsInChildren<Transform>(hand, true))
			{
				if (t == null || t.GetInstanceID() == hand.GetInstanceID())
				{
					continue;
				}
				string name = t.name.ToLowerInvariant();
				string finger = Finger(name);
				// The thumb is left out, so the grasp centre lies across the four fingers.
				if (finger == null || finger == "thumb" || Endpoint(name))
				{
					continue;
				}
				float distance = (t.position - hand.position).sqrMagnitude;
				if (distance < 1e-6f || distance > 0.04f)
				{
					continue;
				}
				if (!nearest.TryGetValue(finger, out var held) || distance < held.distance)
				{
					nearest[finger] = (distance, t.position);
				}
			}
			Vector3 grasp;
			if (nearest.Count > 0)
			{
				Vector3 centre = Vector3.zero;
				foreach (var entry in nearest.Values)
				{
					centre += entry.point;
				}
				centre /= nearest.Count;
				// The grasp sits part of the way from the wrist to the knuckles.
				grasp = Quaternion.Inverse(hand.rotation) * ((centre - hand.position) * 0.6f);
			}
			else
			{
				grasp = palmFrame * Vector3.forward * 0.045f;
			}

			// Plus a small margin, so the point rests above the mesh.
			return grasp + palmFrame * Vector3.up * 0.008f;
		}

		/// <summary>
		/// Bends up to three joints of each finger toward the palm. On an error
		/// the fingers are put back in their rest pose.
		/// </summary>
		public static void Curl(Transform hand, Quaternion palmFrame)
		{
			List<(Transform joint, Quaternion rest)> joints = new();
			foreach (Transform t in UnityQuery.GetComponentsInChildren<Transform>(hand, true))
			{
				if (t == null || t.GetInstanceID() == hand.GetInstanceID())
				{
					continue;
				}
				string name = t.name.ToLowerInvariant();
				if (Finger(name) != null && !Endpoint(name))
				{
					joints.Add((t, t.localRotation));
				}
			}
			if (joints.Count == 0)
			{
				return;
			}
			try
			{
				// Each finger bends about the axis across its first bone and the
				// palm's up.
				Vector3 palmUp = hand.rotation * palmFrame * Vector3.up;
				Vector3 fallback = hand.rotation * palmFrame * Vector3.forward;
				foreach (string finger in Fingers)
				{
					Transform knuckle = FirstJoint(joints, hand, finger);
					if (knuckle == null)
					{
						continue;
					}
					Transform next = NextJoint(knuckle, finger);
					Vector3 reach = next != null ? (next.position - knuckle.position).normalized : fallback;
					Vector3 axis = Vector3.Cross(reach, palmUp).normalized;
					if (axis.sqrMagnitude < 0.5f)
					{
						continue;
					}
					Transform joint = knuckle;
					for (int j = 0; joint != null && j < 3; j++)
					{
						next = NextJoint(joint, finger);
						// The angles are per joint from the knuckle outward: a finger closes by
						// 103 degrees in all, the thumb by 60.
						float angle = finger == "thumb" ? (j == 0 ? 15f : j == 1 ? 25f : 20f) : (j == 0 ? 18f : j == 1 ? 50f : 35f);
						joint.rotation = Quaternion.AngleAxis(angle, axis) * joint.rotation;
						// Curling stops at an end or tip bone, or where the finger has no further
						// joint.
						joint = next != null && !Endpoint(next.name.ToLowerInvariant()) ? next : null;
					}
				}
			}
			catch
			{
				foreach ((Transform joint, Quaternion rest) in joints)
				{
					if (joint != null)
					{
						joint.localRotation = rest;
					}
				}
				// Rethrown after the rest pose is put back, so the caller can warn.
				throw;
			}
		}

		private static Transform FirstJoint(List<(Transform, Quaternion)> joints, Transform hand, string finger)
		{
			foreach ((Transform joint, _) in joints)
			{
				if (Finger(joint.name.ToLowerInvariant()) != finger)
				{
					continue;
				}
				bool ancestor = false;
				// The first joint is the one with no joint of the same finger between it and the
				// hand.
				for (Transform p = joint.parent; p != null && p.GetInstanceID() != hand.GetInstanceID(); p = p.parent)
				{
					string name = p.name.ToLowerInvariant();
					if (Finger(name) == finger && !Endpoint(name))
					{
						ancestor = true;
						break;
					}
				}
				if (!ancestor)
				{
					return joint;
				}
			}
			return null;
		}

		private static Transform NextJoint(Transform joint, string finger)
		{
			// The first child of the same finger, or its end bone.
			for (int i = 0; i < joint.childCount; i++)
			{
				Transform child = joint.GetChild(i);
				string name = child.name.ToLowerInvariant();
				if (Finger(name) == finger || Endpoint(name))
				{
					return child;
				}
			}
			return null;
		}

		/// <summary>The finger a bone belongs to, by its name.</summary>
		private static string Finger(string name)
		{
			if (Ignored(name))
			{
				return null;
			}
			// The checks run in this order, and the first finger word found in the name wins.
			if (name.Contains("index"))
			{
				return "index";
			}
			if (name.Contains("middle"))
			{
				return "middle";
			}
			if (name.Contains("ring"))
			{
				return "ring";
			}
			if (name.Contains("little") || name.Contains("pinky"))
			{
				return "little";
			}
			return name.Contains("thumb") ? "thumb" : null;
		}

		/// <summary>Helper objects such as IK targets and alignment bones are not fingers.</summary>
		private static bool Ignored(string name)
		{
			return name.Contains("target") || name.Contains("alignment");
		}

		private static bool Endpoint(string name)
		{
			// Any name containing "end" or "tip" counts as the end of a finger.
			return name.Contains("end") || name.Contains("tip");
		}
	}
}
