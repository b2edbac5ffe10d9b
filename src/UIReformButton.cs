/*
 * One selectable attribute button for weapon reform. SetValue stores the index and attribute,
 * shows the attribute caption and picks a state: choosable buttons hide enanbleSprite and get
 * white text, chosen ones show chooseSprite and light red text, and the rest get grey text. A
 * click on a choosable button plays a sound and passes the index and attribute to the weapon
 * detail page's ClickReformButton.
 */
using UnityEngine;

public class UIReformButton : MonoBehaviour {
    public UILabel      attrLabel;
    public GameObject   enanbleSprite;
    public GameObject   chooseSprite;

    int                 nAttribute;
    bool                bCanChoose;
    bool                bChoose;
    int                 nIndex;

    Color enableLabelColor = new Color(1.0f, 1.0f, 1.0f);
    Color disableLabelColor = new Color(0.6901961f, 0.6901961f, 0.6901961f);
    Color choosenLabelColor = new Color(1.0f, 0.67058825f, 0.67058825f);

    public void SetValue( int index, int attr, bool canChoose, bool choose)
    {
        nIndex = index;
        nAttribute = attr;
        bCanChoose = canChoose;
        bChoose = choose;

        attrLabel.text = Caption.Get("UnitProp_" + nAttribute.ToString());
        // enanbleSprite is shown exactly when the button cannot be chosen.
        enanbleSprite.SetActive(!bCanChoose);
        chooseSprite.SetActive(bChoose);
        // Choosable takes precedence for the colour, so a choosable button that is also chosen
        // still gets white text.
        if(bCanChoose)
            attrLabel.color = enableLabelColor;
        else if (bChoose)
            attrLabel.color = choosenLabelColor;
        else
            attrLabel.color = disableLabelColor;
    }

    public void Onclick()
    {
        // Clicks on a button that cannot be chosen are ignored.
        if(bCanChoose)
        {
            SystemSFX.GetInstance().Play("SFX/tip");
            UIFramePage framePage = UIFrameManager.GetPageFromURL("/weapondetailpage/");
            WeaponDetailPage page = framePage.GetComponent<WeaponDetailPage>();
            page.ClickReformButton(nIndex, nAttribute);
        }
    }
}
