/*
 * Fills a confirmation dialog that offers to resupply skills. It shows the cost message, the
 * count, the cost and one icon card per skill id, binds the Yes, No and Ok callbacks, and opens
 * the page through its URL. The tick state in isTickCheck persists across calls, and callers read
 * it with GetTickCheck. An empty list swaps the message, count and cost for the none label.
 */
using System.Collections.Generic;
using UnityEngine;

public class SupplySkillsPage : MessagePage
{
    public UIGrid theGrid;
    public List<StuffsCard> skillList;
    public UILabel SupplyNumLabel;
    public UILabel CostLabel;
	public GameObject AskOpenCheckBox;
	public UISprite CheckTicksSprite;
    private  bool isTickCheck = false;
    
    public UILabel NoLabel;
    public UILabel NoneLabel;

    void Start()
    {
    }

    void Update()
    {
    }

    public void SetupSS(int minCheck, int minSupply, List<int> list, int cost, bool openCheckBox, string NoMsg, Callback yes, Callback no, Callback cancel)
    {
        AskOpenCheckBox.SetActive(openCheckBox);
		CheckTicksSprite.gameObject.SetActive(isTickCheck);

        Message.text = string.Format(Caption.Get("SupplySkill_Msg"), minCheck); // 補充的技能需支付 {0} 金幣，確定要補充嗎?
        SupplyNumLabel.text = minSupply.ToString();
        CostLabel.text = cost.ToString();

        Yes = yes;
        No = No = no;
        
        Ok = cancel;

        // The OK button is bound to the cancel callback and appears only when a No callback
        // exists.
        if (OKButton != null)
            OKButton.gameObject.SetActive(No != null);

        // 無 OK選項的時候改這裡 
        NoLabel.text = No != null ? NoMsg : Caption.Get("ActionCancel");

        // Cards past the end of the list are hidden. If the list is longer than skillList, the
        // extra ids are not shown.
        int count = 0;
        foreach (StuffsCard s in skillList)
        {
            bool rt = count < list.Count;
            s.gameObject.SetActive(rt);
            if (!rt)
                continue;

            // get skill id
            s.Setup(list[count], StuffCardType.OnlyIcon, true);// stuff id

            count += 1;
        }

        theGrid.repositionNow = true;

        SetNoneLabel(list.Count > 0, minCheck);

        UIFrameManager.GoURL(this.URL);
    }

	public void CheckTheTicks()
	{
		isTickCheck = !isTickCheck;
		CheckTicksSprite.gameObject.SetActive(isTickCheck);
	}

    public bool GetTickCheck()
    {
        return isTickCheck;
    }

    void SetNoneLabel(bool hasList, int minCheck)
    {
        if (NoneLabel != null)
        {
            NoneLabel.text = string.Format(Caption.Get("SupplySkill_None"), minCheck);
            NoneLabel.gameObject.SetActive(!hasList);
        }

        Message.gameObject.SetActive(hasList);
        SupplyNumLabel.gameObject.SetActive(hasList); 
        CostLabel.gameObject.SetActive(hasList);
    }

}
