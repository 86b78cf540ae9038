// Stand-in for the IK library bundled with the game (RootMotion.FinalIK): the biped rig, its solvers and the
// pelvis constraint, only what the mod and a scene set-up call. The limbs' own solve is left out; the pelvis
// constraint is applied. Not the library.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RootMotion.FinalIK;

public class BipedIK : MonoBehaviour
{
	public BipedReferences references = new();
	public BipedIKSolvers solvers = new();

	/// <summary>The engine's late frame: the rig solves while it is enabled.</summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	public void LateUpdate()
	{
		if (enabled)
		{
			UpdateSolver();
		}
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	protected void UpdateSolver()
	{
		solvers.pelvis.Update();
	}
}

public class BipedReferences
{
	public Transform pelvis;
	public Transform[] spine = new Transform[0];
}

public class BipedIKSolvers
{
	public IKSolverLimb leftFoot = new();
	public IKSolverLimb rightFoot = new();
	public IKSolverLimb leftHand = new();
	public IKSolverLimb rightHand = new();
	public IKSolverFABRIK spine = new();
	public Constraints pelvis = new();
}

public class IKSolver
{
	public Vector3 IKPosition;
	public float IKPositionWeight = 1f;

	public class Bone
	{
		public Transform transform;
	}

	/// <summary>The library's own solve, left out of this stand-in.</summary>
	public void Update()
	{
	}
}

public class IKSolverFABRIK : IKSolver
{
}

public class IKSolverLimb : IKSolver
{
	public enum BendModifier
	{
		Animation,
		Target,
		Parent,
		Arm,
		Goal,
	}

	public Bone bone1 = new();
	public Bone bone2 = new();
	public Bone bone3 = new();
	public Transform target;
	public Quaternion IKRotation = Quaternion.identity;
	public float IKRotationWeight = 1f;
	public float maintainRotationWeight;
	public Transform bendGoal;
	public BendModifier bendModifier;
	public float bendModifierWeight = 1f;
	public Vector3 bendNormal;
}

/// <summary>Moves and turns a transform toward its target by the given weights.</summary>
public class Constraints
{
	public Transform transform;
	public Transform target;
	public float positionWeight;
	public float rotationWeight;
	public Vector3 rotationOffset;

	public void Update()
	{
		if (transform == null || target == null)
		{
			return;
		}
		transform.position = Vector3.Lerp(transform.position, target.position, positionWeight);
		transform.rotation = Quaternion.Slerp(transform.rotation, target.rotation * Quaternion.Euler(rotationOffset), rotationWeight);
	}
}
