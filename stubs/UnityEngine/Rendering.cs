// Stand-in for the Unity engine (UnityEngine): Renderer, MeshRenderer, SkinnedMeshRenderer and ParticleSystem; values kept, nothing drawn.
namespace UnityEngine
{
	public class Renderer : Component
	{
		Material[] m_materials;

		public bool enabled = true;

		public Material material
		{
			get
			{
				if (m_materials == null || m_materials.Length == 0) m_materials = new Material[] { new Material() };
				return m_materials[0];
			}
			set { m_materials = new Material[] { value }; }
		}

		/// <summary>
		/// This stub gives back the same material as `material`, unlike Unity, where `material`
		/// hands out a per-renderer copy of sharedMaterial.
		/// </summary>
		public Material sharedMaterial { get { return material; } set { material = value; } }

		public Material[] materials
		{
			get
			{
				Material first = material;
				return (Material[])m_materials.Clone();
			}
		}
	}

	public class MeshRenderer : Renderer { }

	public class SkinnedMeshRenderer : Renderer { }

	public class ParticleSystem : Component
	{
		public float emissionRate = 10f;
		public bool loop = true;
	}
}
