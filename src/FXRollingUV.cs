/*
 * Scrolls one material's texture offset by uvAnimationRate units per second.
 */
using UnityEngine;

public class FXRollingUV : MonoBehaviour
{
	public int materialIndex;
	public Vector2 uvAnimationRate=new Vector2( 1.0f, 0.0f );
	public string textureName="_MainTex";
	
	Vector2 uvOffset=Vector2.zero;

	void LateUpdate() 
	{
		// The offset accumulates even while the renderer is disabled; only applying it is skipped.
		uvOffset += (uvAnimationRate*Time.deltaTime);
		if(renderer.enabled)
		{
			renderer.materials[ materialIndex].SetTextureOffset( textureName, uvOffset );
		}
	}
}
