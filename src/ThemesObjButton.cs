/*
 * A theme card in the themes list. Setup links it to its ThemesPage, sets its caption and shows
 * the block overlay on unowned themes. A click sends the card's id to the page, which toggles the
 * card's selection sprite.
 */
using UnityEngine;

public class ThemesObjButton : MonoBehaviour {
    public UIFramePage parent;
	
	public UILabel nameLabel = null;
    public UISprite blockSprite = null;
    public UITexture themesThumbnailTexture = null;
    public UISprite selectSprite = null;
    public UISprite downloadImgSprite = null;
	
	public Color32 blockNameColor;
	public int id;
    private ThemesPage parentThemes;
	
	void Start () {
	}
	
	void Update () {
	}

    /// <summary>
    /// Must run before OnClick, because a click with no parentThemes only logs a warning. When
    /// hasIt is false, blockSprite is shown.
    /// </summary>
    public void Setup(ThemesPage theParent, int id, bool hasIt) {
		parent = theParent;
		this.id = id;
        parentThemes = theParent;

        nameLabel.text = Caption.Get("themes_" + this.id);
		blockSprite.gameObject.SetActive(!hasIt);
		
		return;
	}

	public void OnClick() {
		if (parentThemes == null) {
			Debug.LogWarning("cannot find parent ThemesPage");
			return;
		}
		
		SystemSFX.GetInstance().Play("SFX/System/click");

        parentThemes.SetSelectThemes(id, this);
	}

    /// <summary>
    /// Shows or hides the selection sprite.
    /// isOpen: true = shown; false = hidden
    /// </summary>
    public void SetSelectSpriteState(bool isOpen)
    {
        selectSprite.gameObject.SetActive(isOpen);
    }

}
