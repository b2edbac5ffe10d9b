/*
 * Shows one weapon's detail page and drives its reform, enchant and lock actions. Setup loads the
 * weapon by UID, then fills the exp bar, the owner label, the active sub page (status, reform or
 * enchant) and a 3D preview; most later actions end by calling Setup again. Reform and enchant
 * buttons open a cost tip whose confirm callback checks main costs, falls back to a gem-substitute
 * tip, and finally runs a network coroutine that refreshes the page on success. The two model
 * viewers are static, so every instance of this page shares them, and the tip page hides whichever
 * viewer is showing while it is open.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System;
using Holoville.HOTween;

public class WeaponDetailPage : UIFramePage
{
    /// <summary>
    /// Card shown at the top of the page; when unassigned in the inspector, Awake takes the first
    /// WeaponsCard among the children, and Setup and Refresh return early while it is still null.
    /// </summary>
    public WeaponsCard weapon = null;
   
    /// <summary>
    /// UID of the weapon being shown; Setup writes it and every query, request and Next/Prev lookup
    /// reads it.
    /// </summary>
    public string weaponUID = "";
	/// <summary>
	/// Sub page URL opened from the third OnOpen parameter, remembered so OnClose can close it; it
	/// stays empty when the default status URL is used.
	/// </summary>
	public string activeURL = "";
    public ButtonController BackTeamButton;
	public TabPage teamTabpage;
    public GameObject LockBtnGO;
    public UILabel StateLabel;
    public GameObject PSkillObj;

    public UISprite TypeSprite;
    public UISlider expSlider;
    public UILabel expNumLabel;
        
    public GameObject weaponModelViewerPrefab;
    public GameObject unitModelViewerPrefab;
    /// <summary>
    /// Static, so created once by the first Setup and shared by every instance; it is parented
    /// under the card's transform.
    /// </summary>
    static ModelViewer weaponModelViewer;
    static ModelViewer unitModelViewer;
	public Camera uiCam;
    public UIWidget modelFrame;

	/// <summary>
	/// Set through SetGobackURL; CheckGoBack navigates here when not in unit mode and this is not
	/// empty.
	/// </summary>
	string GoBackURL = "";

    public GameObject skillObj;
    public UISprite skillSprice;
    public UILabel skillName;
	public StuffsCard skillDetailObj = null;
	/// <summary>
	/// Skill of the current weapon, copied by SetUpStatus; a negative value makes
	/// ControlSkillDetailPanel do nothing.
	/// </summary>
	int skillID = -1;

    public UIButton ownerButton;
    public UISprite ownerSprite;
    public UILabel ownerLabel;
	
 	public GameObject StatusPage;
	public GameObject ReformPage;
	public GameObject EnchantPage;
	
	Color ownerEnabledColor = new Color(1,1,1);
	/// <summary>
	/// Grey used for the owner label when the owner button is disabled because the weapon is
	/// already equipped.
	/// </summary>
	Color ownerDisabledColor = new Color(141f/255f,141f/255f,141f/255f);
	
	/// <summary>
	/// Color tags written around numbers in the status rows, each closed by "[-]"; sum marks totals
	/// changed by forge or enchant, reform marks forge bonuses, enchant marks enchant bonuses.
	/// </summary>
	string attrSumColor = "[FFD78E]";
	string attrReformColor = "[FFABAB]";
	string attrEnchantColor = "[A1A1FF]";
	
	public UIButton PrevBtn;
	public UIButton NextBtn;
	public UILabel[] AttributeTypeLabel;
	public UILabel[] AttributeNumLabel;
	
	#region Reform
	public UIReformList[] Reformlists;
	public UIEnchantList[] EnchantLists;
	public UIWeaponCount ReformCout;
	public UIWeaponCount EnchantCout;
	public GameObject resetAllReformButton;
	int reformId = 0;   // 0 ~ 4
	int reformIdIndex = 0;   // 0 ~ 2 
	/// <summary>
	/// Cost table id for the current reform level, copied from the weapon's forge_cost_N by
	/// SetUpReform; it stays -1 until SetUpReform has run.
	/// </summary>
	int reformCostId = -1;
	int enchantId = 0;  // 0 ~ 2
	
    /// <summary>
    /// True when the preview shows the owning unit instead of the bare weapon; Setup sets it from
    /// ownership and OnClickChangeModel flips it.
    /// </summary>
    bool showEquipOwner = false;
    bool dismissing = false;
    bool showLocker = false;
    /// <summary>
    /// Unit that has this weapon equipped, or -1 when none; passed to almost every weaponSystem
    /// query so equipped weapons are looked up on their owner.
    /// </summary>
    int heroUID = -1;
    WeaponObject weaponobj;
    WeaponDesignData weapondata;

	public GameObject tipPage;
    public GameObject tipPowerupPage;
    public GameObject tipEnchantPage;
	public UILabel tipTiltleLabel;
	public UILabel tipContentLabel;
	public UILabel[] tipCostNameLabel;
	public UILabel[] tipCostNumLabel;
	public UILabel tipEnchantAttrOldLabel;
	public UILabel tipEnchantAttrNewLabel;
	
	
	/// <summary>
	/// Caption keys indexed by enchantId (NumStrLabel) and by reformId (TitleStrLabel), so each
	/// index must stay below 5.
	/// </summary>
	string[] NumStrLabel = new string[5]{"one_Label", "two_Label", "three_Label", "four_Label", "five_Label"};
	string[] TitleStrLabel = new string[5]{"title_one", "title_two", "title_three", "title_four", "title_five"};
	
	public delegate void Callback();
	/// <summary>
	/// Action the confirm button runs; SetPowerUpTip stores it, OnClickTipOk invokes it,
	/// OnClickTipNo clears it.
	/// </summary>
	public Callback OnClickTip;

	delegate void nonParamFunc();
	
	#endregion
	
	public LockCard lockPic;
    string saleKPPrice = "1";

    /// <summary>
    /// Set by Setup; in unit mode Next/Prev are hidden, the back button is hidden and CheckGoBack
    /// closes the page instead of following GoBackURL.
    /// </summary>
    bool bUnitMode = false;

    public GameObject menuButton;
    public GameObject backButton;

	void Awake()
	{
		// Only fills the card reference when nothing was assigned, so an inspector assignment
		// wins.
		if(weapon == null)
			weapon = GetComponentInChildren<WeaponsCard>();
	}
	
	// Use this for initialization
	void Start () {

	}
	
	// Update is called once per frame
    void Update()
    {
    }

	public override void OnOpen(string[] param)
	{
		// A non-empty third parameter selects the sub page, e.g. "weapondetailenchant" becomes
		// "/weapondetailenchant/"; otherwise the status sub page is opened.
		if(param.Length > 2 && !string.IsNullOrEmpty(param[2]))
		{
			activeURL = "/" + param[2] + "/";
			UIFrameManager.GoURL(activeURL);
		}
		else
		{
			UIFrameManager.GoURL("/weapondetailstatus/");
		}
		teamTabpage.openTabA();
		// SetUpStatus returns at once when weaponobj is still null, so before the first Setup this
		// only matters for a reopened page.
		SetUpStatus();
		base.OnOpen(param);
		// Closes the passive skill info panel so every open starts with it hidden.
		CloseWeaponInfo();
	}

    public void RefreshPage()
    {
        // Re-runs the full Setup with the stored UID and mode, which also refreshes whichever sub
        // page is active.
        Setup(weaponUID, bUnitMode);
    }
	
	public override void OnClose () 
	{
		// Only the sub page opened from a parameter is closed here, because the default status URL
		// is never stored in activeURL.
		if(!string.IsNullOrEmpty(activeURL))
		{
			UIFrameManager.CloseURL(activeURL);
		}
		activeURL = "";
		
		base.OnClose();
	}

    public void Close()
    {
        ButtonSFX.ins.Close();
		UIFrameManager.CloseURL(this.URL);
    }

    public void NextPrevBtnOpen(bool open)
    {
        NextBtn.gameObject.SetActive(open);
        PrevBtn.gameObject.SetActive(open);
    }

    /// <summary>
    /// Loads the weapon and repaints the whole page. It looks the owner up first, because an
    /// equipped weapon is read through GetEquipment on that owner when GetWeapon returns null.
    /// weaponobj and weapondata are then shared by every SetUp and Check method. The unitMode
    /// default of false means any call without it leaves unit mode.
    /// </summary>
    public void Setup(string Uid, bool unitMode = false)
    {
        if (weapon == null)        
            return;

        bUnitMode = unitMode;

		weaponUID = Uid;
		
		// Must run before the weapon lookups because heroUID picks how the weapon and all its
		// attributes are read.
		heroUID = ClientData.instance.weaponSystem.GetUnitIDByEquipment(weaponUID);
		
        weapon.Setup(Uid, WeaponCardType.ShortData);
		weaponobj = ClientData.instance.weaponSystem.GetWeapon(Uid);
		
		if(weaponobj == null)
		{
			weaponobj = ClientData.instance.weaponSystem.GetEquipment(Uid, heroUID);
		}
		
		weapondata = ClientData.instance.weaponDesignTable.GetWeaponDesignData(weaponobj.id);
		
		// Change the Lock State by DATA
		lockPic.SetShow(heroUID == -1);
		lockPic.SetLock(weaponobj.locked);
	
		// Exp needed for the next level; e.g. exp 30 and 120 needed gives "30/120" and a slider at
		// 0.25, while 0 needed shows "0/0" with a full bar and avoids dividing by zero.
		int nextLv = ClientData.instance.weaponSystem.GetWeaponLvUpNeedExp(Uid, heroUID);
		if(nextLv != 0)
		{
			expNumLabel.text = weaponobj.exp.ToString() + "/" + nextLv.ToString();
	        expSlider.value = (float)weaponobj.exp / (float)nextLv;
		}
		else
		{
			expNumLabel.text = "0/0";
			expSlider.value = 1;
		}
        
        TypeSprite.spriteName = string.Format("weapon_type_{0}", weapondata.type);
		
		Dictionary<int, int> sumDic = ClientData.instance.weaponSystem.GetWeaponAttr(weaponUID, heroUID);
		Dictionary<int, int> basicDic = ClientData.instance.weaponSystem.GetWeaponBasicAttr(weaponUID, heroUID);
		Dictionary<int, int> replaceDic = ClientData.instance.weaponSystem.GetWeaponEnchantAttr(weaponUID, heroUID);
		Dictionary<int, int> customDic = ClientData.instance.weaponSystem.GetWeaponForgeAttr(weaponUID, heroUID);
		// Each counter gets two values: the level the weapon can reach and the level it has
		// reached.
		ReformCout.setNum( ClientData.instance.weaponSystem.GetCurWeaponCanReformLevel(weaponUID, heroUID),
			              ClientData.instance.weaponSystem.GetCurWeaponReformLevel(weaponUID, heroUID));
		EnchantCout.setNum( ClientData.instance.weaponSystem.GetCurWeaponCanEnchantLevel(weaponUID, heroUID),
			ClientData.instance.weaponSystem.GetCurWeaponEnchantLevel(weaponUID, heroUID));

		// Owner id ranges: 0 to 1999 shows the player's avatar name, 2000 or more shows the
		// caption "unit_" plus the id, and a negative id enables the owner button so the weapon
		// can be equipped.
		showEquipOwner = true;
		if(heroUID < 2000 && heroUID >= 0)
		{
			ownerLabel.text = Caption.Get("Weapon_owner") + ":" + ClientData.instance.AvatarData.name;
			ownerLabel.color = ownerDisabledColor;
			ownerButton.isEnabled = false;
		}
		else if(heroUID >= 2000)
		{
			ownerLabel.text = Caption.Get("Weapon_owner") + ":" + Caption.Get("unit_" +  heroUID);
			ownerLabel.color = ownerDisabledColor;
			ownerButton.isEnabled = false;
		}
		else
		{
			ownerLabel.text = Caption.Get("weapon_choseHero");
			ownerLabel.color = ownerEnabledColor;
			ownerButton.isEnabled = true;
			showEquipOwner = false;
		}	
		// Only the sub page that is already active is rebuilt, so changing weapons keeps the
		// current tab.
		if(StatusPage.activeSelf == true)
		{
			SetUpStatus();
		}
		else if(EnchantPage.activeSelf == true)
		{
			SetUpEnchant();
		}
		else if(ReformPage.activeSelf == true)
		{
			SetUpReform();
		}


        // Viewers are created lazily the first time any instance runs Setup and are hidden until
        // showModel picks one; both must exist before showModel runs, because it calls the other
        // viewer without a null check.
        if (unitModelViewer == null)
        {
            GameObject modelobj = (GameObject)GameObject.Instantiate(unitModelViewerPrefab);
            modelobj.transform.parent = weapon.transform;
            unitModelViewer = modelobj.GetComponent<ModelViewer>();
            unitModelViewer.SetupCamera(uiCam, modelFrame);

            unitModelViewer.SetVisibility(false);
        }
        if (weaponModelViewer == null)
        {
            GameObject modelobj = (GameObject)GameObject.Instantiate(weaponModelViewerPrefab);
            modelobj.transform.parent = weapon.transform;
            weaponModelViewer = modelobj.GetComponent<ModelViewer>();
            weaponModelViewer.SetupCamera(uiCam, modelFrame);
            // Moves the weapon viewer's camera to a fixed framing position.
            weaponModelViewer.camera.transform.localPosition = new Vector3(0f, 0.6f, 3.31f);

            weaponModelViewer.SetVisibility(false);
        }
        showModel();

        // Browsing uses the backpack list, which unit mode does not come from, so the arrows are
        // hidden there.
        NextPrevBtnOpen(!bUnitMode);

        if (bUnitMode)
        {
            menuButton.transform.localPosition = new Vector3(1804, -8, 0);
            backButton.SetActive(false);
        }
        else
        {
            menuButton.transform.localPosition = new Vector3(1693, -8, 0);
            backButton.SetActive(true);
        }
	}
	
 

    public void OpenWeaponInfo()
    {
        PSkillObj.SetActive(true);
        ButtonSFX.ins.Open();
    }

    public void CloseWeaponInfo()
    {
        PSkillObj.SetActive(false);
        ButtonSFX.ins.Close();
    }

	#region ModelView Control
    /// <summary>
    /// Moves to the next weapon in the backpack's current list. It finds the current weapon by
    /// uuid, steps the index through MiscUtilities.WrapInt with the list count and 0, and then
    /// indexes the list directly, so it depends on WrapInt returning an index in range. Setup is
    /// called without unitMode, so unit mode is cleared.
    /// </summary>
    public void GoToNext()
    {
        ButtonSFX.ins.Click();
        List<WeaponObject> ret = null;
        ret = BackpackPage.nowWeaponObjs;

        // The backpack list is static and may be null when the page was not opened from the
        // backpack; in that case the page just logs a warning.
        if (ret == null)
        {
            Debug.LogWarning("Backpack种类与WeaponDetailPage种类不符!");
            return;
        }

        int now = ret.FindIndex(obj => obj.uuid == weaponUID);

        // A weapon missing from the list, for example an equipped weapon, stops navigation instead
        // of jumping to index 0.
        if (now < 0)
        {
            Debug.LogWarning("当前ID不存在!");
            return;
        }

        now = MiscUtilities.WrapInt(now + 1, ret.Count, 0);

        Setup(ret[now].uuid);

    }

    /// <summary>
    /// Same as GoToNext but steps the index back by one; both share the null and not-found guards.
    /// </summary>
    public void GoToPrevious()
    {
        ButtonSFX.ins.Click();

        List<WeaponObject> ret = null;
        ret = BackpackPage.nowWeaponObjs;

        if (ret == null)
        {
            Debug.LogWarning("Backpack种类与WeaponDetailPage种类不符!");
            return;
        }

        int now = ret.FindIndex(obj => obj.uuid == weaponUID);

        if (now < 0)
        {
            Debug.LogWarning("当前ID不存在!");
            return;
        }

        now = MiscUtilities.WrapInt(now - 1, ret.Count, 0);

        Setup(ret[now].uuid);

    }
	#endregion
	
	#region Lock this Weapon
	
	public void LockThisWeapon()
	{
	    ButtonSFX.ins.Click();
        // Asks for the opposite of the current lock state; the icon is repainted only after the
        // request succeeds.
        StartCoroutine(NetLock(!weaponobj.locked));
	}
	
	#endregion
	
	/// <summary>
	/// Repaints only the card; unlike RefreshPage it leaves the exp, attributes, tabs and model as
	/// they are.
	/// </summary>
	public void Refresh()
	{
		if(weapon == null)
		{
			return;
		}
		weapon.Setup(weaponUID, WeaponCardType.ShortData);
	}
	
	public void SetGobackURL(string backURL)
	{
		GoBackURL = backURL;
	}

    /// <summary>
    /// In unit mode it closes the page; otherwise it closes this page's position URL and opens
    /// GoBackURL, and with neither it does nothing.
    /// </summary>
    public void CheckGoBack()
    {
		if (bUnitMode)
		{
            ButtonSFX.ins.Open();
			Close();
		}
		else if(!string.IsNullOrEmpty(GoBackURL))
		{
            ButtonSFX.ins.Open();
			UIFrameManager.CloseURL(this.positionURL);
			UIFrameManager.GoURL(GoBackURL);
		}
    }
	
	/// <summary>
	/// Maps element codes 1 to 6 onto "property_icon_00" to "property_icon_05"; e.g. element 3
	/// gives "property_icon_02". -1 gives an empty name, which clears the sprite, and any other
	/// value falls back to "property_icon_06".
	/// </summary>
	public static string GetElementSpriteName(int origin)
	{
		if(origin == 1)
		{
			return "property_icon_00";  
		}
		else if(origin == 2)
		{
			return "property_icon_01";  
		}
		else if(origin == 3)
		{
			return "property_icon_02";  
		}
		else if(origin == 4)
		{
			 return "property_icon_03";  
		}
		else if(origin == 5)
		{
			return "property_icon_04"; 
		}
		else if(origin == 6)
		{
			return "property_icon_05"; 
		}		
		else if(origin == -1)
		{
			return string.Empty;
		}
		return "property_icon_06"; 
	}

    #region SetUp Function

    /// <summary>
    /// Fills the status tab: the skill row, one row per summed attribute, and an optional combo
    /// row, then hides the rows that are left over. Rows are filled in dictionary order, so the
    /// number of summed attributes plus one combo row must fit in AttributeTypeLabel and
    /// AttributeNumLabel.
    /// </summary>
    public void SetUpStatus()
    {
        if(weaponobj == null)
        {
            return;
        }
        StatusPage.SetActive(true);

        ReformPage.SetActive(false);
        EnchantPage.SetActive(false);

        resetAllReformButton.SetActive(false);

        // Stored so the detail panel toggle knows whether there is a skill; a negative id means
        // the weapon has none.
        skillID = weaponobj.skill;

        if (weaponobj.skill >= 0)
        {
            skillObj.SetActive(true);
            int element = Skill.GetSkill(weaponobj.skill).Element;
            skillSprice.spriteName = GetElementSpriteName(element);
            skillName.text = Skill.GetSkill(weaponobj.skill).Name;

            if (skillDetailObj != null)
            {
                skillDetailObj.Setup(weaponobj.skill, StuffCardType.ShortData);
                // If the detail panel was open, this toggle closes it, so changing weapons never
                // leaves an old skill's panel open.
                if (skillDetailPanelVisible == true)
                    ControlSkillDetailPanel();
            }
        }
        else
        {
            skillSprice.spriteName = string.Empty;
            skillName.text = Caption.Get("NoSkill");
            skillObj.SetActive(false);
        }

        Dictionary<int, int> sumDic = ClientData.instance.weaponSystem.GetWeaponAttr(weaponUID, heroUID);
        Dictionary<int, int> basicDic = ClientData.instance.weaponSystem.GetWeaponBasicAttr(weaponUID, heroUID);
        Dictionary<int, int> replaceDic = ClientData.instance.weaponSystem.GetWeaponEnchantAttr(weaponUID, heroUID);
        Dictionary<int, int> customDic = ClientData.instance.weaponSystem.GetWeaponForgeAttr(weaponUID, heroUID);
        int attr_num = 0;
        // Each row reads "sum (basic+forge+enchant)"; e.g. sum 120, basic 100, forge 15, enchant 5
        // gives a tinted 120 followed by "(100+15+5)", each bonus in its own color. The sum is
        // tinted only when a forge or enchant bonus exists, and missing parts are simply left out.
        foreach (KeyValuePair<int, int> kvp in sumDic)
        {
            AttributeTypeLabel[attr_num].gameObject.SetActive(true);
            int vaild_attr = 0;
            AttributeTypeLabel[attr_num].text = Caption.Get("UnitProp_" + kvp.Key);
            if (customDic.ContainsKey(kvp.Key) || replaceDic.ContainsKey(kvp.Key))
            {
                AttributeNumLabel[attr_num].text = attrSumColor + sumDic[kvp.Key] + "[-] ";
            }
            else
            {
                AttributeNumLabel[attr_num].text = sumDic[kvp.Key] + " ";
            }
            AttributeNumLabel[attr_num].text += " (";
            if (basicDic.ContainsKey(kvp.Key))
            {
                AttributeNumLabel[attr_num].text += basicDic[kvp.Key];
                vaild_attr++;
            }
            if (customDic.ContainsKey(kvp.Key))
            {
                AttributeNumLabel[attr_num].text += attrReformColor + "+" + customDic[kvp.Key] + "[-]";
                vaild_attr++;
            }
            if (replaceDic.ContainsKey(kvp.Key))
            {
                AttributeNumLabel[attr_num].text += attrEnchantColor + "+" + replaceDic[kvp.Key] + "[-]";
                vaild_attr++;
            }
            AttributeNumLabel[attr_num].text += ")";
            attr_num++;
        }

        // combo lv显示
        int comboLv = ClientData.instance.weaponSystem.GetComboLvByWeaponLv(weaponUID, heroUID);
        // The combo row uses the next free slot and shows "+" plus the combo level; levels of 1 or
        // less add no row.
        if (comboLv > 1) //有combo加成才显示
        {
            AttributeTypeLabel[attr_num].gameObject.SetActive(true);
            AttributeTypeLabel[attr_num].text = Caption.Get("Skill_" + Skill.ComboSkillIndex);
            AttributeNumLabel[attr_num].text = "+" + comboLv;
            attr_num++;
        }

        // Hides the rows left over, up to index 6; only type labels are hidden, so number labels
        // are expected to sit under them.
        for (; attr_num < 7 && attr_num < AttributeTypeLabel.Length; attr_num++)
        {
            AttributeTypeLabel[attr_num].gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Fills the five reform rows. Row i is usable when i+1 is at most the level the weapon can
    /// reach, and selected when i equals the current reform level. That same row sets reformId and
    /// reformCostId, which ClickReformButton and the reform requests read later. Example: current
    /// level 2 and reachable level 3 makes rows 0 to 2 usable, row 2 selected, reformId 2 and the
    /// cost id forge_cost_3.
    /// </summary>
    public void SetUpReform()
    {
		BaseLobbyMode.instance.TriggerTutorial("Tut/weapon_reform");
        StatusPage.SetActive(false);
        ReformPage.SetActive(true);
        EnchantPage.SetActive(false);  

        // The reset-all button appears only when at least one reform has been done.
        if (ClientData.instance.weaponSystem.GetCurWeaponReformLevel(weaponUID, heroUID) != 0)
        {
            resetAllReformButton.SetActive(true);
        }
        else
        {
            resetAllReformButton.SetActive(false);
        }
        int[] ReformProp = new int[5] 
			{ weapondata.forge_p1,weapondata.forge_p2,weapondata.forge_p3,weapondata.forge_p4,weapondata.forge_p5  };

        int[] availableReformValues = ClientData.instance.weaponSystem.GetWeaponReformAllLevel();

        int[] ReformCost = new int[5] {weapondata.forge_cost_1, weapondata.forge_cost_2, weapondata.forge_cost_3, weapondata.forge_cost_4, weapondata.forge_cost_5 };
        for (int i = 0; i < 5; ++i)
        {
			int lvByCurWeaponLv = i+1;
			bool canSample = lvByCurWeaponLv <= ClientData.instance.weaponSystem.GetCurWeaponCanReformLevel(weaponUID, heroUID);
            bool selected = ClientData.instance.weaponSystem.GetCurWeaponReformLevel(weaponUID, heroUID) == i ;        //選定的最高的一個鍛造屬性等級
        
            int index = -1;
            // When the current level is 5 or higher no row matches, so reformId and reformCostId
            // keep their earlier values.
            if (i == ClientData.instance.weaponSystem.GetCurWeaponReformLevel(weaponUID, heroUID))
            {
                reformId = i;
                reformCostId = ReformCost[i];
            }
            // The weapon's reform list holds one chosen index per level already reached; levels
            // not reached pass -1.
            if (weaponobj.reform.Count > i)      //見過此等級鍛造
            {
                index = weaponobj.reform[i];
                 
            }
            // Forge property values are integer-divided by 10, so 35 is passed as 3.
            Reformlists[i].SetValue(weapondata.base_type_1, weapondata.base_type_2, weapondata.base_type_3, ReformProp[i]/10, availableReformValues[i], canSample, selected, index);
        }
    }

    /// <summary>
    /// Fills the three enchant rows; a row the weapon has no enchant entry for gets type and value
    /// 0, and the row is usable when its 1-based slot is at most the level the weapon can reach.
    /// </summary>
    public void SetUpEnchant()
    {
		BaseLobbyMode.instance.TriggerTutorial("Tut/weapon_enchant");
        StatusPage.SetActive(false);
        ReformPage.SetActive(false);
        EnchantPage.SetActive(true);
        resetAllReformButton.SetActive(false);

        int isChangeAttr = ClientData.instance.weaponSystem.GetWeaponForgeAttr(weaponUID, heroUID).Count;

        int[] ReformValues = ClientData.instance.weaponSystem.GetWeaponEnchantAllLevel();

        for (int i = 0; i < 3; ++i)
        {
            int size = 0;
            int index = 0;
			bool canSample = i + 1 <= ClientData.instance.weaponSystem.GetCurWeaponCanEnchantLevel(weaponUID, heroUID);
            {
				if(weaponobj.enchant.Count>i)
				{
                    size = weaponobj.enchant[i].type;
                    index = weaponobj.enchant[i].value;
				}
            }
			EnchantLists[i].SetValue(i, size, index, ReformValues[i], canSample); 
        }
        return;
    }
    #endregion

    #region Reform and Enchant
	
	/// <summary>
	/// Shows the connecting overlay, waits 0.35 s, opens the next tip, then waits 0.1 s and removes
	/// the overlay. The delay matters because this starts inside the OnClickTip callback:
	/// OnClickTipOk hides the tip page and reshows the model right after that callback returns, so
	/// opening the new tip at once would hide it again.
	/// </summary>
	IEnumerator WaitToAskNextMsgBox(string title, string content, Callback go, string costName_1 = "", string costNum_1 = "", string costName_2 = "", string costNum_2 = "", string costName_3 = "", string costNum_3 = "")
	{
		BaseLobbyMode.instance.OpenConnectingPage();
		yield return new WaitForSeconds(0.35f);
		SetPowerUpTip(title, content, go, costName_1, costNum_1, costName_2, costNum_2, costName_3, costNum_3);
		yield return new WaitForSeconds(0.1f);
		BaseLobbyMode.instance.CloseConnectingPage();
	}
	
	/// <summary>
	/// Runs after the reset-all tip is confirmed. If the main costs are covered it sends the reset
	/// at once. Otherwise it offers gem substitution, where the gem line reads "owned/needed"; e.g.
	/// 50 gems owned with substitute entries of 20 and 10 gives "50/30". Confirming that tip runs
	/// CheckAllReformSubCost.
	/// </summary>
	void CheckAllReformMainCost()
	{
        // Reset-all takes its cost table id from the const design table rather than from the
        // weapon.
        int reformCostID = ClientData.instance.constDesignTable.GetConstValue(13);
		List<WeaponCostDesignTable.CostData> mainCosts  =  ClientData.instance.weaponCostDesignTable.GetMainCostData(reformCostID);
		List<WeaponCostDesignTable.CostData> SubCosts  =  ClientData.instance.weaponCostDesignTable.GetSubCostData(reformCostID);
		if(ClientData.instance.weaponSystem.CheckWeaponCostEnough(mainCosts))
		{
			StartCoroutine(NetAllReform());
		}
		else
		{
			WeaponCostDesignTable.CostData[] Costs = ClientData.instance.weaponSystem.GetHandledSubCostData(mainCosts, SubCosts).ToArray();
			
			string subGemCost = ClientData.instance.UserData.gem.ToString() + "/";     
            int totalGem = 0;
			for (int i = 0; i < Costs.Length; ++i) 
			{
				// Null entries in the substitute list count as zero gems.
				if (Costs[i] == null)   continue;
				totalGem += Costs[i].amount;
			}
			subGemCost += totalGem.ToString();
			StartCoroutine(WaitToAskNextMsgBox(Caption.Get("weapon_re_reform"), Caption.Get("weapon_replace_msg"), CheckAllReformSubCost, Caption.Get("Gem"), subGemCost.ToString()));
		}
	}
	
	/// <summary>
	/// Second step of reset-all: it rebuilds the substitute costs and sends the reset if the player
	/// has enough, otherwise it shows a not-enough-gem message whose close only plays the tip
	/// sound.
	/// </summary>
	void CheckAllReformSubCost()
	{
        int reformCostID = ClientData.instance.constDesignTable.GetConstValue(13);
		List<WeaponCostDesignTable.CostData> mainCosts  =  ClientData.instance.weaponCostDesignTable.GetMainCostData(reformCostID);
		List<WeaponCostDesignTable.CostData> SubCosts  =  ClientData.instance.weaponCostDesignTable.GetSubCostData(reformCostID);
		List<WeaponCostDesignTable.CostData> realCosts = ClientData.instance.weaponSystem.GetHandledSubCostData(mainCosts, SubCosts);
		if(ClientData.instance.weaponSystem.CheckWeaponCostEnough( realCosts ))
		{
			StartCoroutine(NetAllReform());
		}
		else
		{
			BaseLobbyMode.instance.OpenMsg(Caption.Get("weapon_re_reform"), Caption.Get("error_NotEnough_gem"), CloseTip);
		}
	}
	
	/// <summary>
	/// Same two-step check as reset-all, but it uses reformCostId from SetUpReform and titles the
	/// tip with the caption for reformId.
	/// </summary>
	void CheckReformMainCost()
	{
		List<WeaponCostDesignTable.CostData> mainCosts  =  ClientData.instance.weaponCostDesignTable.GetMainCostData(reformCostId);
		List<WeaponCostDesignTable.CostData> SubCosts  =  ClientData.instance.weaponCostDesignTable.GetSubCostData(reformCostId);
		if(ClientData.instance.weaponSystem.CheckWeaponCostEnough(mainCosts))
		{
			StartCoroutine(NetReform());
		}
		else
		{
			WeaponCostDesignTable.CostData[] Costs = ClientData.instance.weaponSystem.GetHandledSubCostData(mainCosts, SubCosts).ToArray();
			
			string subGemCost = ClientData.instance.UserData.gem.ToString() + "/";     
            int totalGem = 0;
			for (int i = 0; i < Costs.Length; ++i) 
			{
				if (Costs[i] == null)   continue;
				totalGem += Costs[i].amount;
			}
			subGemCost += totalGem.ToString();
			StartCoroutine(WaitToAskNextMsgBox(Caption.Get(TitleStrLabel[reformId]), Caption.Get("weapon_replace_msg"), CheckReformSubCost, Caption.Get("Gem"), subGemCost.ToString()));
		}

	}
	
	/// <summary>
	/// Rechecks the gem-substituted reform cost and sends the reform only when it is covered.
	/// </summary>
	void CheckReformSubCost()
	{
		List<WeaponCostDesignTable.CostData> mainCosts  =  ClientData.instance.weaponCostDesignTable.GetMainCostData(reformCostId);
		List<WeaponCostDesignTable.CostData> SubCosts  =  ClientData.instance.weaponCostDesignTable.GetSubCostData(reformCostId);
		List<WeaponCostDesignTable.CostData> realCosts = ClientData.instance.weaponSystem.GetHandledSubCostData(mainCosts, SubCosts);
		if(ClientData.instance.weaponSystem.CheckWeaponCostEnough( realCosts ))
		{
			StartCoroutine(NetReform());
		}
		else
		{
			BaseLobbyMode.instance.OpenMsg(Caption.Get(TitleStrLabel[reformId]), Caption.Get("error_NotEnough_gem"), CloseTip);
		}
	}
	
	/// <summary>
	/// Enchant cost check; the cost table id comes from the weapon's replace_cost field, and a
	/// shortfall leads on to CheckEnchantSubCost through the gem tip.
	/// </summary>
	void CheckEnchantMainCost()
	{
		List<WeaponCostDesignTable.CostData> mainCosts  =  ClientData.instance.weaponCostDesignTable.GetMainCostData(weapondata.replace_cost);
		List<WeaponCostDesignTable.CostData> SubCosts  =  ClientData.instance.weaponCostDesignTable.GetSubCostData(weapondata.replace_cost);
		if(ClientData.instance.weaponSystem.CheckWeaponCostEnough(mainCosts))
		{
			StartCoroutine(NetEnchant());
		}
		else
		{
			WeaponCostDesignTable.CostData[] Costs = ClientData.instance.weaponSystem.GetHandledSubCostData(mainCosts, SubCosts).ToArray();
			
			string subGemCost = ClientData.instance.UserData.gem.ToString() + "/";     
            int totalGem = 0;
			for (int i = 0; i < Costs.Length; ++i) 
			{
				if (Costs[i] == null)   continue;
				totalGem += Costs[i].amount;
			}
			subGemCost += totalGem.ToString();
			StartCoroutine(WaitToAskNextMsgBox(Caption.Get("weapon_re_enchant"), Caption.Get("weapon_replace_msg"), CheckEnchantSubCost, Caption.Get("Gem"), subGemCost.ToString()));
		}


	}
	
	/// <summary>
	/// Rechecks the gem-substituted enchant cost and sends the enchant only when it is covered.
	/// </summary>
	void CheckEnchantSubCost()
	{
		List<WeaponCostDesignTable.CostData> mainCosts  =  ClientData.instance.weaponCostDesignTable.GetMainCostData(weapondata.replace_cost);
		List<WeaponCostDesignTable.CostData> SubCosts  =  ClientData.instance.weaponCostDesignTable.GetSubCostData(weapondata.replace_cost);
		List<WeaponCostDesignTable.CostData> realCosts = ClientData.instance.weaponSystem.GetHandledSubCostData(mainCosts, SubCosts);
		if(ClientData.instance.weaponSystem.CheckWeaponCostEnough( realCosts ))
		{
			StartCoroutine(NetEnchant());
		}
		else
		{
			BaseLobbyMode.instance.OpenMsg(Caption.Get("weapon_re_enchant"), Caption.Get("error_NotEnough_gem"), CloseTip);
		}
	}

    /// <summary>
    /// Opens the reset-all confirm tip listing up to three main costs as "owned/needed". Costs[i]
    /// fills slot i directly, so the main cost list must have at most three entries. Zero-amount
    /// entries leave their slot blank, and SetPowerUpTip then hides a blank slot 2 or 3.
    /// </summary>
    public void ClickAllReformButton()
    {
		int reformCostID = ClientData.instance.constDesignTable.GetConstValue(13);
        WeaponCostDesignTable.CostData[] Costs = ClientData.instance.weaponCostDesignTable.GetMainCostData(reformCostID).ToArray();
		string[] costNameLabel = new string[]{string.Empty, string.Empty, string.Empty};
        string[] costNumLabel = new string[]{string.Empty, string.Empty, string.Empty};
        for (int i = 0; i < Costs.Length; ++i)
		{
			if (Costs[i].amount == 0) continue;
			
			// Capitalizes the cost type to build its caption key; an "Item" type adds "_" plus
			// itemID so each item gets its own name. An empty type string would fail at tmp[0].
			char[] tmp = Costs[i].type.ToCharArray();
			tmp[0] = char.ToUpper(tmp[0]);
			string tmpType = new string(tmp);
			if(tmpType.StartsWith("Item"))
			{
				costNameLabel[i] = Caption.Get(tmpType + "_" + Costs[i].itemID);
			}
			else
			{
				costNameLabel[i] = Caption.Get(tmpType);
			}
	
			costNumLabel[i] = ClientData.instance.GetAnyNum(Costs[i].type, Costs[i].itemID).ToString() + "/" + Costs[i].amount.ToString();
		}
		
		SetPowerUpTip(Caption.Get("weapon_re_reform"), Caption.Get("weapon_re_reformAll_msg"), CheckAllReformMainCost, costNameLabel[0], costNumLabel[0], costNameLabel[1], costNumLabel[1], costNameLabel[2], costNumLabel[2]);
	}
	
	/// <summary>
	/// Called by a reform row with the chosen option index and the attribute it stands for; the
	/// index is stored for NetReform and the attribute name goes into the message. The cost comes
	/// from reformCostId, so SetUpReform must have run first.
	/// </summary>
	public void ClickReformButton(int index, int attrValue)
    {
		reformIdIndex = index;
        WeaponCostDesignTable.CostData[] Costs = ClientData.instance.weaponCostDesignTable.GetMainCostData(reformCostId).ToArray();
		string[] costNameLabel = new string[]{string.Empty, string.Empty, string.Empty};
        string[] costNumLabel = new string[]{string.Empty, string.Empty, string.Empty};
        for (int i = 0; i < Costs.Length; ++i)
		{
			if (Costs[i].amount == 0) continue;
			
			char[] tmp = Costs[i].type.ToCharArray();
			tmp[0] = char.ToUpper(tmp[0]);
			string tmpType = new string(tmp);
			if(tmpType.StartsWith("Item"))
			{
				costNameLabel[i] = Caption.Get(tmpType + "_" + Costs[i].itemID);
			}
			else
			{
				costNameLabel[i] = Caption.Get(tmpType);
			}
	
			costNumLabel[i] = ClientData.instance.GetAnyNum(Costs[i].type, Costs[i].itemID).ToString() + "/" + Costs[i].amount.ToString();
		}
		
		SetPowerUpTip(Caption.Get(TitleStrLabel[reformId]), 
			string.Format(Caption.Get("weapon_re_reform_msg"), (Caption.Get("UnitProp_" + attrValue))), CheckReformMainCost, costNameLabel[0], costNumLabel[0], costNameLabel[1], costNumLabel[1], costNameLabel[2], costNumLabel[2]);
	}

    /// <summary>
    /// Stores which of the three enchant slots was clicked, since NetEnchant sends enchantId, and
    /// builds the cost tip; the slot number caption comes from NumStrLabel.
    /// </summary>
    public void ClickEnchantButton(int index)
    {
		enchantId = index;
		WeaponCostDesignTable.CostData[] Costs = ClientData.instance.weaponCostDesignTable.GetMainCostData(weapondata.replace_cost).ToArray();
		string[] costNameLabel = new string[]{string.Empty, string.Empty, string.Empty};
        string[] costNumLabel = new string[]{string.Empty, string.Empty, string.Empty};
        for (int i = 0; i < Costs.Length; ++i)
		{
			if (Costs[i].amount == 0) continue;
			
			char[] tmp = Costs[i].type.ToCharArray();
			tmp[0] = char.ToUpper(tmp[0]);
			string tmpType = new string(tmp);
			if(tmpType.StartsWith("Item"))
			{
				costNameLabel[i] = Caption.Get(tmpType + "_" + Costs[i].itemID);
			}
			else
			{
				costNameLabel[i] = Caption.Get(tmpType);
			}
	
			costNumLabel[i] = ClientData.instance.GetAnyNum(Costs[i].type, Costs[i].itemID).ToString() + "/" + Costs[i].amount.ToString();
		}
		
		SetPowerUpTip(Caption.Get("weapon_re_enchant"), 
			string.Format(Caption.Get("weapon_re_enchant_msg"), (Caption.Get(NumStrLabel[enchantId]))), CheckEnchantMainCost, costNameLabel[0], costNumLabel[0], costNameLabel[1], costNumLabel[1], costNameLabel[2], costNumLabel[2]);
	}

    /// <summary>
    /// Sends the reform for reformId and reformIdIndex. The request enumerator is stepped by hand,
    /// and each yielded value is passed on so Unity honours it; IsDone is then polled in case the
    /// response lands later. On success the reform tab and the whole page are rebuilt. The notice
    /// coroutine is restarted and the overlay closed either way.
    /// </summary>
    IEnumerator NetReform()
    {
		BaseLobbyMode.instance.OpenConnectingPage();
        WeaponResponseObject wro = new WeaponResponseObject();
        IEnumerator request = ClientData.instance.weaponSystem.ReformWeaponRequest(wro, weaponUID, reformId, reformIdIndex, heroUID);
        while (request.MoveNext())
            yield return request.Current;

        while (!wro.IsDone)
            yield return null;

        if (wro.ErrorCode == 0)
        {
            SetUpReform();
            Setup(weaponUID, bUnitMode);
        }
        else
        {
            Debug.LogWarning(wro.ToMessage);
        }
        StopCoroutine(BaseLobbyMode.instance.GetNotice());
        StartCoroutine(BaseLobbyMode.instance.GetNotice());
		BaseLobbyMode.instance.CloseConnectingPage();
    }

    /// <summary>
    /// Resets all reforms and then rebuilds the reform tab and page; unlike NetReform it does not
    /// restart the notice coroutine.
    /// </summary>
    IEnumerator NetAllReform()
    {
		BaseLobbyMode.instance.OpenConnectingPage();
        WeaponResponseObject wro = new WeaponResponseObject();
        IEnumerator request = ClientData.instance.weaponSystem.ResetReformRequest(wro, weaponUID, heroUID);
        while (request.MoveNext())
            yield return request.Current;

        while (!wro.IsDone)
            yield return null;

        if (wro.ErrorCode == 0)
        {
            SetUpReform();
            Setup(weaponUID, bUnitMode);
        }
        else
        {
            Debug.LogWarning(wro.ToMessage);
        }
		BaseLobbyMode.instance.CloseConnectingPage();
    }




    /// <summary>
    /// Sends the enchant for enchantId. On success it reads the two EnchantData values from
    /// wro.Args and shows them in the enchant result tip; the page is rebuilt only after the player
    /// answers, through NetCheckRealEnchant.
    /// </summary>
    IEnumerator NetEnchant()
    {
		BaseLobbyMode.instance.OpenConnectingPage();
		yield return new WaitForSeconds(0.15f);
        WeaponResponseObject wro = new WeaponResponseObject();
        IEnumerator request = ClientData.instance.weaponSystem.EnchantWeaponRequest(wro, weaponUID, enchantId, heroUID);
        while (request.MoveNext())
            yield return request.Current;

        while (!wro.IsDone)
            yield return null;

        if (wro.ErrorCode == 0)
        {
			EnchantData oldValue = (EnchantData)wro.Args[0];
			EnchantData newValue = (EnchantData)wro.Args[1];
			string attrNewLabel = Caption.Get("UnitProp_" + oldValue.type)+ " +"+oldValue.value;
			string attrOldLabel = Caption.Get("UnitProp_" + newValue.type)+ " +"+newValue.value;
			SetEnchantTip(attrOldLabel, attrNewLabel);
        }
        else
        {
            Debug.LogWarning(wro.ToMessage);
        }
		yield return new WaitForSeconds(0.15f);
        StopCoroutine(BaseLobbyMode.instance.GetNotice());
        StartCoroutine(BaseLobbyMode.instance.GetNotice());
		BaseLobbyMode.instance.CloseConnectingPage();
    }

    /// <summary>
    /// Only the lock icon is repainted, from weaponobj.locked, so the icon shows whatever state the
    /// weapon object holds after the request.
    /// </summary>
    IEnumerator NetLock(bool bLock)
    {
        WeaponResponseObject wro = new WeaponResponseObject();
        IEnumerator request = ClientData.instance.weaponSystem.LockWeapon(wro, weaponUID, bLock);
        while (request.MoveNext())
            yield return request.Current;
        while (!wro.IsDone)
            yield return null;

        if (wro.ErrorCode == 0)
        {
			lockPic.SetLock(weaponobj.locked);
        }
        else
        {
            Debug.LogWarning(wro.ToMessage);
        }
    }
    #endregion
	
	#region TipPage Settings
	/// <summary>
	/// Runs the stored action before hiding the tip, but leaves OnClickTip set, so a later confirm
	/// with no new SetPowerUpTip would run it again.
	/// </summary>
	public void OnClickTipOk()
	{
		if(OnClickTip != null)
		{
			OnClickTip();
		}
		SystemSFX.GetInstance().Play("SFX/tip");
		tipPage.SetActive(false);
		ControlAllModelVisiable(true);
	}
	
	public void OnClickTipNo()
	{
		tipPage.SetActive(false);
		ControlAllModelVisiable(true);
		SystemSFX.GetInstance().Play("SFX/tip");
		OnClickTip = null;
	}
	
	/// <summary>
	/// Close handler for the not-enough-gem message; it only plays the tip sound.
	/// </summary>
	public void CloseTip(GameObject go)
	{
		SystemSFX.GetInstance().Play("SFX/tip");
	}
	
	/// <summary>
	/// Fills the cost tip and opens it. Row 1 always gets the "1." prefix, while rows 2 and 3 are
	/// blanked when their number text is empty, e.g. a zero-amount second cost. The callback
	/// becomes the confirm action, and the shown model is hidden until the tip closes.
	/// </summary>
	void SetPowerUpTip(string titleLabel, string contentLabel, Callback go, string costName_1 = "", string costNum_1 = "", string costName_2 = "", string costNum_2 = "", string costName_3 = "", string costNum_3 = "" )
	{
		tipEnchantPage.SetActive(false);
		tipPowerupPage.SetActive(true);
		tipTiltleLabel.text = titleLabel;
		tipContentLabel.text = contentLabel;
		
		tipCostNameLabel[0].text = "1." + costName_1;
		tipCostNumLabel[0].text = costNum_1;
		if(costNum_2 != string.Empty)
		{
			tipCostNameLabel[1].text = "2."+ costName_2;
			tipCostNumLabel[1].text = costNum_2;
		}
		else
		{
			tipCostNameLabel[1].text = string.Empty;
			tipCostNumLabel[1].text = string.Empty;
		}
		
		if (costNum_3 != string.Empty)
        {
            tipCostNameLabel[2].text = "3." + costName_3;
			tipCostNumLabel[2].text = costNum_3;
        }
		else
		{
			tipCostNameLabel[2].text = string.Empty;
			tipCostNumLabel[2].text = string.Empty;
		}
		

		OnClickTip = go;
		tipPage.SetActive(true);
		ControlAllModelVisiable(false);
	}
	
	/// <summary>
	/// Shows the enchant result variant of the tip; its yes and no buttons are wired to
	/// enchantTipYes and enchantTipNo.
	/// </summary>
	void SetEnchantTip(string oldLabel, string newLabel)
	{
		tipEnchantPage.SetActive(true);
		tipPowerupPage.SetActive(false);
		
		tipTiltleLabel.text = Caption.Get("Weapon_enchantResultMsg");
		tipEnchantAttrOldLabel.text = oldLabel;
		tipEnchantAttrNewLabel.text = newLabel;
	
		tipPage.SetActive(true);
		ControlAllModelVisiable(false);
	}
	#endregion
	
	
	/// <summary>
	/// Only an unequipped weapon can go to the equip flow; the weapon is given to the equip page
	/// before navigating there, and this page is then closed.
	/// </summary>
	public void OnClickGoEquip()
	{
		if(heroUID == -1)
		{
			ButtonSFX.ins.Click();
			UIFramePage page = UIFrameManager.GetPageFromURL("/equipweaponpage/fixedweapon/");
			
			EquipWeaponPage equipPage = page.GetComponent<EquipWeaponPage>();
			equipPage.SetSelectWeapon(weaponUID);
			
			UIFrameManager.GoURL("/equipweaponpage/fixedweapon/");
			UIFrameManager.CloseURL("/weapondetailpage/");
		}
	}

    /// <summary>
    /// Confirms the new enchant; enchantTipNo sends false to keep the old one. Both close the tip
    /// right away while the request finishes.
    /// </summary>
    public void enchantTipYes()
    {
		StartCoroutine(NetCheckRealEnchant(true));
		tipPage.SetActive(false);
		ControlAllModelVisiable(true);
    }
	
	public void enchantTipNo()
    {
		StartCoroutine(NetCheckRealEnchant(false));
		tipPage.SetActive(false);
		ControlAllModelVisiable(true);
    }
	
	/// <summary>
	/// Sends the keep or revert choice and, on success, rebuilds the page and forces the enchant
	/// tab.
	/// </summary>
	IEnumerator NetCheckRealEnchant(bool bChange)
    {
        WeaponResponseObject wro = new WeaponResponseObject();
        IEnumerator request = ClientData.instance.weaponSystem.RevertEnchant(wro, weaponUID, bChange, heroUID);
        while (request.MoveNext())
            yield return request.Current;

        while (!wro.IsDone)
            yield return null;

        if (wro.ErrorCode == 0)
        {
			Setup(weaponUID, bUnitMode);
			SetUpEnchant();
        }
        else
        {
            Debug.LogWarning(wro.ToMessage);
        }
    }

    /// <summary>
    /// Shows either the owner, with this weapon's models put into the character's weapon slots, or
    /// the bare weapon at a fixed rotation and origin. Main-hand slots get model_main and every
    /// other slot gets model_sub; inactive slots are included. Weapons of type 91 skip the slot
    /// step.
    /// </summary>
    void showModel()
    {
		if(showEquipOwner)
		{
			if(unitModelViewer != null)
			{
				unitModelViewer.Setup(heroUID);
				unitModelViewer.SetVisibility(true);
				weaponModelViewer.SetVisibility(false);
				if(weapondata.type != 91)       //老二武器
				{
					WeaponSlot[] wslot = unitModelViewer.charModel.transform.GetComponentsInChildren<WeaponSlot>(true);
					for(int i=0; i<wslot.Length; i++)
	                {
	                    if(wslot[i].isMainHand == true)
	                        wslot[i].EquipWeapon(weapondata.model_main);
						else
	                        wslot[i].EquipWeapon(weapondata.model_sub);
	                }
				}
			}
		}
		else
		{
			if(weaponModelViewer != null)
			{
				weaponModelViewer.Setup(weaponobj.id, false);
				weaponModelViewer.SetVisibility(true);
				unitModelViewer.SetVisibility(false);
				// Rotates the weapon -90 degrees about X and centers it so every weapon starts
				// from the same pose.
				weaponModelViewer.Maker.transform.localEulerAngles = new Vector3(-90.0f, 0f, 0f);
				weaponModelViewer.Maker.transform.localPosition = Vector3.zero;
			}
		}

    }
	
	/// <summary>
	/// Toggling only works when the weapon has an owner, because the unit viewer needs heroUID.
	/// </summary>
	public void OnClickChangeModel()
	{
		if(heroUID >= 0)
		{
		 	showEquipOwner = ! showEquipOwner;
		    showModel();
		}
	}
	
	/// <summary>
	/// Acts only on the viewer that matches showEquipOwner, so the hidden one stays hidden when a
	/// tip closes.
	/// </summary>
	public void ControlAllModelVisiable(bool visiable)
	{
		if(showEquipOwner)
		{
			if(unitModelViewer == null)
			{
				return;
			}
			unitModelViewer.SetVisibility(visiable);
		}
		else
		{
			if(weaponModelViewer == null)
			{
				return;
			}
			weaponModelViewer.SetVisibility(visiable);
		}
		
	}

	/// <summary>
	/// Tracks the skill detail panel; SetUpStatus reads it to close the panel when the weapon
	/// changes.
	/// </summary>
	bool skillDetailPanelVisible = false;
	public void ControlSkillDetailPanel()
	{
		if(skillDetailObj == null || skillID < 0)
			return;

        ButtonSFX.ins.Click();

		skillDetailPanelVisible = !skillDetailPanelVisible;
		// On show the panel starts at alpha 0 and HOTween fades it to 1 over 0.3 s; hiding is
		// instant.
		if(skillDetailPanelVisible)
		{
			UIPanel pan = skillDetailObj.GetComponent<UIPanel>();
			if(pan != null)
			{
				pan.alpha = 0;
			}

			skillDetailObj.gameObject.SetActive(skillDetailPanelVisible);

			if(pan != null)
			{			
				TweenParms parms = new TweenParms();
				parms.Prop("alpha", 1f);
				HOTween.To(pan, 0.3f, parms);
			}
		}
		else
		{
			skillDetailObj.gameObject.SetActive(skillDetailPanelVisible);
		}
	}
}
