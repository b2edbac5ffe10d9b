/*
 * One weapon reform row with three UIReformButton choices behind a level gate. SetValue stores the
 * attributes, bonus percent and state. Enabled rows show the bonus and set up the three buttons
 * with indexes 0 to 2; disabled rows hide the buttons and show a not-open caption with the needed
 * level.
 */
using UnityEngine;

public class UIReformList : MonoBehaviour {
    public UIReformButton button_1;
    public UIReformButton button_2;
    public UIReformButton button_3;
    public UILabel      attrLabel;
    public UILabel      textLabel;
    public GameObject   enableObj;

    int         nNeedLv;
    int         nAttribute_1;
    int         nAttribute_2;
    int         nAttribute_3;
    int         nNowNum;
    bool    bCanChoose;
    bool    bEnable;
    
    /// <summary>
    /// -1 means no attribute has been chosen yet; 0 to 2 select a button.
    /// </summary>
    int         nNowChoose = -1;

    /// <summary>
    /// NGUI colour tag; "[-]" after the text ends it.
    /// </summary>
    string attrReformColor = "[FFABAB]";

    public void SetValue( int attr_1, int attr_2, int attr_3, int num, int lv, bool enable, bool canChoose, int choose = -1)
    {
        nNeedLv = lv;
        nAttribute_1 = attr_1;
        nAttribute_2 = attr_2;
        nAttribute_3 = attr_3;
        nNowNum = num;
        bEnable = enable;
        bCanChoose = canChoose;
        nNowChoose = choose;

        if (bEnable)
        {
            if (nNowChoose != -1)
            {
                // Once a choice exists, all three buttons become unchoosable, so only the chosen
                // one is marked and clicks no longer go through.
                bCanChoose = false;
                // With num 15 the caption ends in " [FFABAB]+15%[-]"; the label is white, so the
                // tag colour shows unchanged.
                attrLabel.text = Caption.Get("weapon_chooseMsg") + " " + attrReformColor + "+" + num.ToString() + "%[-]";
                attrLabel.color = Color.white;
            }
            else
            {
                // Without a choice, the same caption is shown plain in grey, for example " +15%".
                attrLabel.text = Caption.Get("weapon_chooseMsg") + " +" + num.ToString() + "%";
                attrLabel.color = Color.grey;
            }
            textLabel.enabled = false;
            enableObj.SetActive(true);
            // The button whose index equals nNowChoose is marked chosen.
            button_1.SetValue(0, nAttribute_1, bCanChoose, nNowChoose == 0);
            button_2.SetValue(1, nAttribute_2, bCanChoose, nNowChoose == 1);
            button_3.SetValue(2, nAttribute_3, bCanChoose, nNowChoose == 2);
        }
        else
        {
            attrLabel.text = Caption.Get("weapon_noOpen");
            attrLabel.color = Color.grey;
            textLabel.enabled = true;
            // The needed level is inserted into the caption format.
            textLabel.text = string.Format(Caption.Get("weapon_reform_needLv_Msg"), nNeedLv);
            enableObj.SetActive(false);
        }
    }
	
}
