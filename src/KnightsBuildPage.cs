/*
 * Lists the guild's buildings as cards grouped into type tabs, and handles donating to a building
 * or using it. OnOpen starts ListGuildBuild, which refreshes building data, fills pooled cards,
 * builds tabs from the distinct building types and shows the current tab. It also starts
 * PlayBuildingInfo, which cycles each card's info labels on a timer. Tapping a card runs
 * UseGuildBuild for type 10 buildings and opens HelpGuildBuildPage for others; that page's confirm
 * leads to HelpGuildBuild. Both flows rerun ListGuildBuild at the end. Rewards from UseGuildBuild
 * are queued, and FixedUpdate shows them one at a time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using TinyJSON;
using LitJson;
using Newtonsoft.Json;
using ExitGames.Client.Photon;

public class KnightsBuildPage : UIFramePage
{
	public GameObject knightsBuildingPrefab;
	public UIScrollView TheScroll;
	public UIGrid itemGrid;
	public HelpGuildBuildPage helpGuildBuildPage;
	private GameObject activeObejct;
	public List<UIButton> tabButtons;
	public List<UILabel> tabLabels;

	public UIGrid tabGrid;
	public GetItemPanel getItemPanel;
	public GameObject getItemPanelControll;

	/// <summary>
	/// Queue of rewards from UseGuildBuild; FixedUpdate takes entries from the front.
	/// </summary>
	private List<UseGuildBuildResult> useGuildBuildResults = new List<UseGuildBuildResult>();

    /// <summary>
    /// A value of -1 means no tab has been chosen yet, so ListGuildBuild clicks the first tab
    /// instead of reshowing a type.
    /// </summary>
    private int currentType;
	private int infoIndex;
	private bool isPlayBuildingInfo;
	private float playBuildingInfoTime;
	/// <summary>
	/// Building id and level saved before a donation, so the next ListGuildBuild can tell a
	/// level-up from a plain donation; -1 means no donation is pending.
	/// </summary>
	private int helpingBuildID;
	private int helpingBuildLevel;
	private List<KnightsBuildingCard> buildingCardList = new List<KnightsBuildingCard>();

	public override void OnOpen(string[] param)
	{
		BaseLobbyMode.instance.TriggerTutorial("Tut/knights_architecture");
		this.helpingBuildID = -1;
		this.helpingBuildLevel = -1;
		this.infoIndex = 0;
		this.currentType = -1;
		this.isPlayBuildingInfo = true;
		// The setting is in milliseconds; for example, 3000 becomes a 3.0 second interval.
		this.playBuildingInfoTime = ((float)ClientData.GetGuildSetting().PlayBuildingInfoTime)/1000;
		this.StopCoroutine("ListGuildBuild");
		this.StartCoroutine(this.ListGuildBuild());
		this.StopCoroutine("PlayBuildingInfo");
		this.StartCoroutine(this.PlayBuildingInfo());
		base.OnOpen(param);
	}
	public override void OnClose()
	{
		foreach(KnightsBuildingCard bc in this.buildingCardList)
			bc.gameObject.SetActive(false);
		base.OnClose();
	}

	private IEnumerator ListGuildBuild()
	{
		BaseLobbyMode.instance.OpenConnectingPage();

		Dictionary<string, System.Object> param = new Dictionary<string, System.Object>();
		param.Add("guildID", ClientData.instance.UserData.KnightsGuild.guildID);

		ServerResponseObject SRO = new ServerResponseObject();
		IEnumerator e = ClientData.instance.UserData.UpdateGuildBuild(false);
		while(e.MoveNext())
			yield return e.Current;

		if(ClientData.instance.UserData.GuildBuildings != null)
		{
			List<int> typeList = new List<int>();
			// Type 0 is the all-buildings tab; typeList index i maps to tabButtons[i], and tab 0
			// is never relabeled.
			typeList.Add(0);
			int loadedItems = 0;
			foreach(KnightsGuildBuilding building in ClientData.instance.UserData.GuildBuildings)
			{
				GameObject go = null;
				// Cards are reused by position, and a new one is created only when the pool runs
				// out.
				if(loadedItems >= this.buildingCardList.Count)
				{
					go = GameObject.Instantiate(this.knightsBuildingPrefab) as GameObject;
					go.transform.parent = this.itemGrid.transform;
					go.transform.localScale = Vector3.one;
					this.buildingCardList.Add(go.GetComponent<KnightsBuildingCard>());
				}
				int buildingType = ClientData.GetGuildBuilding(building.id).type;
				// Types above 49 are merged into group 50, so types 53 and 60 both fall under the
				// tab for 50.
				buildingType = (buildingType <= 49) ? buildingType : 50;
				if(!typeList.Contains(buildingType))
					typeList.Add(buildingType);
				this.buildingCardList[loadedItems].Setup(building);
				loadedItems ++;
			}
			// Leftover pooled cards from an earlier, longer list are cleared so they do not keep
			// old building data.
			for(int i = loadedItems; i < this.buildingCardList.Count; i ++)
			{
				this.buildingCardList[i].Clear();
			}
			// Sorting puts the tabs in ascending type order.
			typeList.Sort();
			for(int i = 1; i < typeList.Count; i ++)
			{
				this.tabButtons[i].gameObject.SetActive(true);
				// Each tab button is named after its zero-padded type, e.g. "050".
				this.tabButtons[i].name = typeList[i].ToString("D3");
				this.tabLabels[i].text = Caption.Get("GuildBuildingType"+typeList[i].ToString());
			}
			for(int i = typeList.Count; i < this.tabButtons.Count; i ++)
			{
				this.tabButtons[i].gameObject.SetActive(false);
			}

			this.tabGrid.repositionNow = true;
			this.tabGrid.Reposition();

			// On the first load the first tab's onClick handlers run; later refreshes keep the tab
			// the user chose.
			if(this.currentType == -1)
				EventDelegate.Execute(this.tabButtons[0].onClick);
			else
				this.ShowBuilding(this.currentType);
		}

		// Compares the level after refresh with the saved level. Higher shows a level-up message,
		// equal shows a donation success message, and lower is only logged. The ids are then reset
		// so the message appears once.
		if(this.helpingBuildID > -1)
		{
			KnightsGuildBuilding helpingBuilding = ClientData.instance.UserData.GuildBuildings.Find((KnightsGuildBuilding building) => {return building.building_id == this.helpingBuildID;});
			if(helpingBuilding.lv > this.helpingBuildLevel)
			{
				string buildingName = Caption.Get(ClientData.GetGuildBuilding(helpingBuilding.id).name);
				BaseLobbyMode.instance.OpenMsg(Caption.Get("donate"), string.Format(Caption.Get("KnightsBuildingLevelUpMsg"), buildingName), null);
			}
			else if(helpingBuilding.lv == this.helpingBuildLevel)
			{
				BaseLobbyMode.instance.OpenMsg(Caption.Get("donate"), Caption.Get("HelpGuildBuildSuccessMsg"), null);
			}
			else
			{
				Debug.LogWarning("BuildingID:"+this.helpingBuildID+" level Error. Origin:"+this.helpingBuildLevel+" Now:"+helpingBuilding.lv);
			}

			this.helpingBuildID = -1;
			this.helpingBuildLevel = -1;
		}

		BaseLobbyMode.instance.CloseConnectingPage();
	}

	public void OpenHelpGuildBuildPage(KnightsBuildingCard bc)
	{
		if(this.helpGuildBuildPage != null)
		{
			// A card that cannot take donations shows its condition instead of opening anything.
			if(!bc.canDonate)
			{
				ButtonSFX.ins.Open();
				bc.ShowCondition();
				return;
			}

			// Buildings of type 10 are used directly through the server instead of opening the
			// donation page.
			if(ClientData.GetGuildBuilding(bc.buildingData.id).type == 10)
			{
				ButtonSFX.ins.Click();
				this.StopCoroutine("UseGuildBuild");
				this.StartCoroutine(this.UseGuildBuild(bc));
			}
			else
			{
				ButtonSFX.ins.Open();
				this.helpGuildBuildPage.Setup(bc.buildingData);
				this.helpGuildBuildPage.gameObject.SetActive(true);
			}
		}
	}
	private IEnumerator UseGuildBuild(KnightsBuildingCard bc)
	{
		BaseLobbyMode.instance.OpenConnectingPage();

		Dictionary<string, System.Object> param = new Dictionary<string, System.Object>();
		param.Add("UID", ClientData.instance.UserData.UID);
		param.Add("guildID", ClientData.instance.UserData.KnightsGuild.guildID);
		param.Add("building_id", bc.buildingData.building_id);

		ServerResponseObject SRO = new ServerResponseObject();
		IEnumerator e = ServerUtil.RESTCall("UseGuildBuild", param, SRO);
		while(e.MoveNext())
			yield return e.Current;

		if (SRO.IsFailed)
		{
			Debug.LogWarning("UseGuildBuild failed!!!");
			BaseLobbyMode.instance.OpenMsg(Caption.Get("Error"), "Error "+SRO.Result, null);
		}
		else if(SRO.Result.Length > 5 && SRO.Result.Substring(0, 5) == "error")
		{
			BaseLobbyMode.instance.OpenMsg(Caption.Get("Error"), Caption.Get(SRO.Result), null);
			UIFrameManager.HandleError(SRO.Result);
		}
		else
		{
			// Replaces the reward queue with the parsed list; FixedUpdate then shows each reward.
			this.useGuildBuildResults = JsonMapper.ToObject<List<UseGuildBuildResult>>(SRO.Result);
		}

		// Refresh user's Building Data
		Dictionary<string, System.Object> param2 = new Dictionary<string, System.Object>();
		// The refresh runs whether or not the use call succeeded, and it overwrites
		// buildingDate500 only when the reply contains it.
		param2.Add("UID", ClientData.instance.UserData.UID);
		ServerResponseObject SRO2 = new ServerResponseObject();
		e = ServerUtil.RESTCall("GetBuildingDate", param2, SRO2);
		while(e.MoveNext())
			yield return e.Current;
		
		if (SRO2.IsFailed)
		{
			Debug.LogWarning("Refresh Building Date failed!");
		}
		else
		{
			BuildingDate bdDate = JsonMapper.ToObject<BuildingDate>(SRO2.Result);
			if (bdDate != null)
			{               
				if (bdDate.buildingDate500 != null)
				{
					ClientData.instance.UserData.buildingDate500 = bdDate.buildingDate500;
				}
			}
		}

		// Relists the buildings so the cards reflect the use.
		e = this.ListGuildBuild();
		while(e.MoveNext())
			yield return e.Current;

		BaseLobbyMode.instance.CloseConnectingPage();
	}

	public void OnHelpGuildBuild(HelpGuildBuildPage bp)
	{
		ButtonSFX.ins.Ok();
		this.StopCoroutine("HelpGuildBuild");
		this.StartCoroutine(this.HelpGuildBuild(bp));
	}
	private IEnumerator HelpGuildBuild(HelpGuildBuildPage bp)
	{
		BaseLobbyMode.instance.OpenConnectingPage();

		Dictionary<string, System.Object> param = new Dictionary<string, System.Object>();
		param.Add("UID", ClientData.instance.UserData.UID);
		param.Add("guildID", ClientData.instance.UserData.KnightsGuild.guildID);
		param.Add("building_id", ClientData.GetGuildBuilding(bp.building.id).building_id);

		List<HelpGuildBuildResource> helpResources = new List<HelpGuildBuildResource>();
		for(int i = 0; i < bp.materialType.Length; i ++)
		{
			// Material slots of type "0" are empty and are skipped; the other amounts are parsed
			// from useCount.
			if(bp.materialType[i] == "0")
				continue;
			HelpGuildBuildResource tempRsc = new HelpGuildBuildResource();
			tempRsc.id = bp.materialID[i];
			tempRsc.type = bp.materialType[i];
			tempRsc.amount = Convert.ToInt32(bp.useCount[i]);
			helpResources.Add(tempRsc);
		}
		param.Add("resource", helpResources);

		ServerResponseObject SRO = new ServerResponseObject();
		IEnumerator e = ServerUtil.RESTCall("HelpGuildBuild", param, SRO);
		while(e.MoveNext())
			yield return e.Current;

		if (SRO.IsFailed)
		{
			Debug.LogWarning("HelpGuildBuild failed!!!");
			BaseLobbyMode.instance.OpenMsg(Caption.Get("Error"), "Error "+SRO.Result, null);
		}
		else if(SRO.Result.Length > 5 && SRO.Result.Substring(0, 5) == "error")
		{
			Debug.LogWarning(SRO.Result);
			BaseLobbyMode.instance.OpenMsg(Caption.Get("Error"), Caption.Get(SRO.Result), null);
			UIFrameManager.HandleError(SRO.Result);
		}
		else
		{
			// Only a successful donation records the building id and its level before the refresh,
			// for the comparison in ListGuildBuild.
			this.helpingBuildID = ClientData.GetGuildBuilding(bp.building.id).building_id;
			this.helpingBuildLevel = ClientData.GetGuildBuilding(bp.building.id).lv;
		}

		e = BaseLobbyMode.instance.OnlyUpdateUserData();
		while(e.MoveNext())
			yield return e.Current;
		// Keeps the scroll position for the refresh after a donation; ShowBuilding sets the flag
		// back to true when it finishes. The flag is static, so all instances share it.
		needResetBuildCardPos = false;
		e = this.ListGuildBuild();
		while(e.MoveNext())
			yield return e.Current;

		BaseLobbyMode.instance.CloseConnectingPage();
	}

	/// <summary>
	/// A manual change also stops the timed cycling, which ends when PlayBuildingInfo next wakes.
	/// </summary>
	public void ChangeBuildingInfo()
	{
		ButtonSFX.ins.Click();
		this.changeBuildingInfo();
		this.isPlayBuildingInfo = false;
	}
	private void changeBuildingInfo()
	{
		// Advances the index modulo the prefab's label count and shows only that label on each
		// card. With 3 labels, index 2 wraps to 0.
		this.infoIndex = (this.infoIndex + 1) % this.knightsBuildingPrefab.GetComponent<KnightsBuildingCard>().buildingInfoLabel.Count;
		for(int i = 0; i < this.buildingCardList.Count; i ++)
		{
			for(int j = 0; j < this.buildingCardList[i].buildingInfoLabel.Count; j ++)
			{
				this.buildingCardList[i].buildingInfoLabel[j].gameObject.SetActive(j==this.infoIndex);
			}
		}
	}

	private IEnumerator PlayBuildingInfo()
	{
		// The flag is checked again after the wait, so a manual change during the wait is not
		// followed by an extra automatic step.
		while(this.isPlayBuildingInfo)
		{
			yield return new WaitForSeconds(this.playBuildingInfoTime);
			if(this.isPlayBuildingInfo)
				this.changeBuildingInfo();
		}
	}

    private static bool needResetBuildCardPos = true;
    /// <summary>
    /// Hides cards with no data or level 0. Type 0 shows the rest, type 50 shows types above 49,
    /// and any other type shows only exact matches.
    /// </summary>
    public void ShowBuilding(int type)
	{
        currentType = type;
        if (needResetBuildCardPos && this.TheScroll != null) 
        {
            this.TheScroll.ResetPosition();
        }
        foreach(KnightsBuildingCard bc in buildingCardList)
		{
			if(bc.buildingData == null)
			{
				bc.gameObject.SetActive(false);
			}
			else if(bc.buildingData.lv == 0)
			{
				bc.gameObject.SetActive(false);
			}
			else if(type == 0)
			{
				bc.gameObject.SetActive(true);
			}
			else
			{
				GuildBuilding gb = ClientData.GetGuildBuilding(bc.buildingData.id);
				if(gb == null)
				{
					bc.gameObject.SetActive(false);
					Debug.LogWarning("id:"+bc.buildingData.id.ToString()+" is not found.");
				}
				else
				{
					bc.gameObject.SetActive((type != 50 && type == gb.type) || (type == 50 && gb.type > 49));
				}
			}
		}
		
		if(this.itemGrid != null)
		{
			this.itemGrid.repositionNow = true;
			this.itemGrid.Reposition();
		}
		// The scroll is reset again after the grid repositions, so it starts at the top of the new
		// layout.
		if(needResetBuildCardPos && this.TheScroll != null)
		{
			this.TheScroll.ResetPosition();
		}
        needResetBuildCardPos = true;
    }

	/// <summary>
	/// Swaps the highlighted tab object; the click sound plays only when a previous tab was
	/// highlighted.
	/// </summary>
	public void OnClickTab(GameObject activeGO, string idxStr)
	{
		if(this.activeObejct != null)
		{
			this.activeObejct.SetActive(false);
			ButtonSFX.ins.Click();
		}
		this.activeObejct = activeGO;
		this.activeObejct.SetActive(true);
		//change show
		this.ShowBuilding(Convert.ToInt32(idxStr));
	}

	// Use this for initialization
	void Start ()
	{
		
	}

	private void FixedUpdate()
	{
		// Shows at most one queued reward per call, and only while the reward panel is not already
		// open.
		if(this.useGuildBuildResults.Count > 0 && !this.getItemPanel.gameObject.activeSelf)
		{
			// Reward types not listed in the switch stay ObjectType.MAX.
			ObjectType type = ObjectType.MAX;
            switch (this.useGuildBuildResults[0].type)
			{
				case "item":
					type = ObjectType.Item;
					break;
				case "gold":
					type = ObjectType.Gold;
					break;
				case "gem":
					type = ObjectType.Gem;
					break;
				case "skill":
					type = ObjectType.Skill;
					break;
				case "unit":
					type = ObjectType.Unit;
					break;
				default:
					break;
			}
			this.getItemPanel.Show(type, this.useGuildBuildResults[0].value, this.useGuildBuildResults[0].amount);
			this.useGuildBuildResults.RemoveAt(0);
			this.getItemPanelControll.SetActive(true);
		}
	}

	// Update is called once per frame
	void Update ()
	{
	
	}
}

/// <summary>
/// One reward entry from UseGuildBuild's JSON reply, passed to getItemPanel.Show.
/// </summary>
public class UseGuildBuildResult
{
	public string type;
	public int value;
	public int amount;
}

/// <summary>
/// One donated material sent in HelpGuildBuild's resource list.
/// </summary>
public class HelpGuildBuildResource
{
	public string type;
	public int id;
	public int amount;
}

/// <summary>
/// Reply from GetBuildingDate; only buildingDate500 is copied into the user data.
/// </summary>
public class BuildingDate
{
    public string buildingDate500;
}
