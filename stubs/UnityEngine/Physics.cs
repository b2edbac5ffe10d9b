// Stand-in for the Unity engine (UnityEngine): Collider, BoxCollider, Rigidbody and LayerMask; values kept, no physics runs.
namespace UnityEngine
{
	public class Collider : Component
	{
		public bool enabled = true;
		public bool isTrigger;
	}

	public class BoxCollider : Collider
	{
		public Vector3 center = Vector3.zero;
		public Vector3 size = Vector3.one;
	}

	public class Rigidbody : Component
	{
		public bool isKinematic;
		public bool useGravity = true;
	}

	public struct LayerMask
	{
		public int value;
	}
}
