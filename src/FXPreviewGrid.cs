/*
 * Switches a grid cell's renderer between a shared move material and a skill material according to
 * State, and in EffectCell state offsets the texture and shows FXObject every frame. Awake
 * installs the move material and keeps the per-object material instance so OnDestroy can free it.
 */
using UnityEngine;

public class FXPreviewGrid : MonoBehaviour {

    public GameObject FXObject;
	public Vector2 uvAnimationRate = new Vector2( 1.0f, 0.0f );
	public string textureName = "_MainTex";	

    private PreviewGrid.FXState state = PreviewGrid.FXState.MoveCell;
    private Material sharedMatCache = null;
    [SerializeField]
    private Material movMaterial = null;
    [SerializeField]
    private Material skillMaterial = null;
    private Material clonedMaterialHandle = null;
    public Vector2 texAnim = Vector2.zero;
    public PreviewGrid.FXState State
    {
        get { return state; }
        set
        {
            state = value;
            if(state == PreviewGrid.FXState.MoveCell)
            {
                // MoveCell goes back to the material cached in Awake.
                renderer.material = sharedMatCache;
            }
            else if (state == PreviewGrid.FXState.SkillCell)
            {
                renderer.material = skillMaterial;
                renderer.material.SetTextureOffset(textureName, Vector2.zero);
            }
            else if(state == PreviewGrid.FXState.EffectCell)
            {
                // Resetting texAnim means Update shows offset (0, 0.6).
                texAnim = Vector2.zero;
                renderer.material = skillMaterial;
            }
        }
    }
        
	void Awake()
    {
        // The warning fires when the renderer's scene material differs from movMaterial, which
        // then replaces it.
        if(renderer.sharedMaterial != movMaterial)
        {
            Debug.LogWarning("!!!!!!!!!!!!!!");
        }
        renderer.sharedMaterial = movMaterial;
        sharedMatCache = movMaterial;
        // Reading renderer.material creates a per-renderer copy, which OnDestroy destroys.
        clonedMaterialHandle = renderer.material;
	}

    void OnDestroy()
    {
        Object.Destroy(clonedMaterialHandle);
    }

	void Update()
    {
        if (state == PreviewGrid.FXState.EffectCell)
        {
            texAnim.y = 0.6f;
            renderer.material.SetTextureOffset(textureName, texAnim);
            FXObject.SetActive(true);
        }
        else
        {
            FXObject.SetActive(false);
        }
	}
}
