// Stand-in for the NGUI library: UIDragObject, which drags a target transform with the pointer.
using UnityEngine;

public class UIDragObject : MonoBehaviour
{
	Transform mTarget;

	/// <summary>The transform being dragged: the object's own unless another is set.</summary>
	public Transform target
	{
		get { return mTarget != null ? mTarget : transform; }
		set { mTarget = value; }
	}

	/// <summary>Stops any movement left after a drag; the stand-in keeps none, so there is nothing to stop.</summary>
	public void CancelMovement ()
	{
	}
}
