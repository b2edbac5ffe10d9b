/*
 * Right-hand page that shows one of several content panels, chosen by URL segment. OnOpen matches
 * param[2] against targetURL entries of the form "/name/" to set ActiveIdx. Every Setup method
 * then uses ActiveIdx to find a component on the chosen panel and fill it. OnClose hides all
 * panels and moves ActiveIdx past the end, so those methods do nothing until the next match.
 * StatusBase carries the Portraits component used for the unit portrait and greeting bubble, and
 * it is shown for the team and knights segments.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class SwitchContentPage : UIFramePage
{
    public GameObject StatusBase;
    public GameObject[] targetContent;
    public string[] targetURL;
    /// <summary>
    /// Index into both targetContent and targetURL. A value equal to targetContent.Length means no
    /// panel is selected.
    /// </summary>
    public int ActiveIdx;

    internal GreetingSpeaker GSpeaker;
    internal GameObject ShopActiveTarget = null;
	public GameObject KnightsContent;

	void Start()
	{
	}

	void Update()
	{
	}

    public override void OnOpen(string[] param)
    {
		// Only the third parameter is compared. With fewer parameters or no match, ActiveIdx keeps
		// its earlier value.
		if (param.Length > 2 && targetURL != null && targetContent != null)
		{
			for (int i = 0; i < targetURL.Length; i++)
			{
                if (targetURL[i] == null)
                    continue;

				if (targetURL[i].Equals("/" + param[2] + "/"))
				{
					ActiveIdx = i;

					if (param[2] == "team" || param[2] == "knights")
						StatusBase.SetActive(true);
					else
						StatusBase.SetActive(false);
					break;
				}
			}
		}

        base.OnOpen(param);
    }

    public override void OnClose()
    {
        StatusBase.SetActive(false);
        ActiveIdx = targetContent.Length;
        for (int i = 0; i < targetContent.Length; i++)
        {
            if (targetContent[i] == null)
                continue;

			targetContent[i].SetActive(false);
        }

        base.OnClose();
    }

    /// <summary>
    /// Adds a GreetingSpeaker to this object on first use and reuses it after that, setting UnitID
    /// and calling Init for each request.
    /// </summary>
    public string GetGreeting(int id)
    {
        if (GSpeaker == null)
            GSpeaker = this.gameObject.AddComponent<GreetingSpeaker>();

        GSpeaker.UnitID = id;
        GSpeaker.Init();

        return GSpeaker.GetGreetingMsg();
    }

    /// <summary>
    /// Sets the portrait for faceID. The gossip panel is shown only when text is non-empty.
    /// </summary>
    public void SetupPortraitAndGossip(int faceID, string text)
    {
        var portrait = StatusBase.GetComponent<Portraits>();
        portrait.SetupPortraits(faceID);
        portrait.panel.gameObject.SetActive(true);

        if (string.IsNullOrEmpty(text))
        {
            portrait.panel.gameObject.SetActive(false);
            return;
        }

        portrait.SetupCharacterGossip(text);
    }

    /// <summary>
    /// Sets the portrait and always hides the gossip panel.
    /// </summary>
    public void SetupPortraits(int faceID, string UID = "")
    {
        var portrait = StatusBase.GetComponent<Portraits>();
        portrait.SetupPortraits(faceID, UID);
        portrait.panel.gameObject.SetActive(false);
    }

    /// <summary>
    /// Stores the target in ShopActiveTarget, hides the status portrait and shows the selected
    /// panel. The target itself is not activated here.
    /// </summary>
    public void SetDisplayObject(GameObject target)
    {
		if (target == null || targetContent == null)
			return;

        ShopActiveTarget = target;
        StatusBase.SetActive(false); // 有目標時，隱藏
        if (ActiveIdx < targetContent.Length && targetContent[ActiveIdx] != null)
		    targetContent[ActiveIdx].SetActive(true);
    }


    /// <summary>
    /// Like the Setup methods below, it does nothing when no panel is selected, and it logs a
    /// warning if the selected panel lacks the expected component.
    /// </summary>
    public void SetupShopContent(ClientData.ShopItem sitem, string shopType)
    {
        if (ActiveIdx < targetContent.Length && targetContent[ActiveIdx] != null)
        {
            var shopContent = targetContent[ActiveIdx].GetComponent<ShopContent>();
            if (shopContent == null)
            {
                Debug.LogWarning("shop content is null !?!!!");
                return;
            }

            shopContent.shopType = shopType;
            shopContent.SetupShopContent(sitem);
        }
    }
	public void SetupActivityShopContent(ClientData.ActivityStoreContent sitem, string shopType, int zoneID)
	{
		if (ActiveIdx < targetContent.Length && targetContent[ActiveIdx] != null)
		{
			var shopContent = targetContent[ActiveIdx].GetComponent<ShopContent>();
			if (shopContent == null)
			{
				Debug.LogWarning("shop content is null !?!!!");
				return;
			}

			shopContent.shopType = shopType;
            shopContent.SetupActivityShopContent(sitem, zoneID);
		}
	}

    public void SetupBackpackContent(int id, ShopItemType type, BackpackPage parent)
    {
        if (ActiveIdx < targetContent.Length && targetContent[ActiveIdx] != null)
        {
            var backpackContent = targetContent[ActiveIdx].GetComponent<BackpackContent>();
            if (backpackContent == null)
            {
                Debug.LogWarning("backpack content is null !?!!!");
                return;
            }

            backpackContent.SetupContent(id, type, parent);
        }
    }

    public void SetupLibraryContent(int skillID)
    {
        if (ActiveIdx < targetContent.Length && targetContent[ActiveIdx] != null)
        {
            var LibContent = targetContent[ActiveIdx].GetComponent<LibraryContent>();
            if (LibContent == null)
            {
                Debug.LogWarning("library content is null ?!!!!");
                return;
            }

            LibContent.SetupSkillContent(skillID);
        }
    }

    public void SetupGiftContent(GiftsListsObject gObj)
    {
        if (ActiveIdx < targetContent.Length && targetContent[ActiveIdx] != null)
        {
            var giftsCard = targetContent[ActiveIdx].GetComponent<GiftsCard>();
            if (giftsCard == null)
            {
                Debug.LogWarning("giftscard missing ?!!!!");
                return;
            }

            giftsCard.Setup(gObj);
        }
    }

	public void SetupSnsContent(string friendUID, string msg)
	{
		if (ActiveIdx < targetContent.Length && targetContent[ActiveIdx] != null)
		{
			var giftsCard = targetContent[ActiveIdx].GetComponent<FriendCard>();
			if (giftsCard == null)
			{
				Debug.LogWarning("friend card missing ?!!!!");
				return;
			}

            var uData = ClientData.instance.GetUserDataWithUID(friendUID);
            var avatar = ClientData.instance.GetAvatarWithUID(friendUID);
            giftsCard.Setup(friendUID, avatar, false, uData, msg);
		}
	}

	/// <summary>
	/// Same as SetupSnsContent, but passes an extra true to FriendCard.Setup.
	/// </summary>
	public void SetupKnightsGuildContent(string friendUID, string msg)
	{
		if (ActiveIdx < targetContent.Length && targetContent[ActiveIdx] != null)
		{
			var giftsCard = targetContent[ActiveIdx].GetComponent<FriendCard>();
			if (giftsCard == null)
			{
				Debug.LogWarning("friend card missing ?!!!!");
				return;
			}

			var uData = ClientData.instance.GetUserDataWithUID(friendUID);
			var avatar = ClientData.instance.GetAvatarWithUID(friendUID);
			giftsCard.Setup(friendUID, avatar, false, uData, msg, true);
		}
	}

    /// <summary>
    /// Tries up to 10 random units from the team, the owned units or the unit library, depending on
    /// type, and keeps the first unit with a non-empty greeting. After 10 misses the last unit
    /// drawn is shown with an empty message, which hides the gossip panel. It returns early when
    /// the team list is null or empty, whichever type is requested.
    /// </summary>
    public static void SetupPortraitGossip(SwitchContentPage rightPage, ListType type)
    {
        if (rightPage == null)
            return;

        int r = 0;
        int unitID = -1;
        string msg = string.Empty;
        List<int> teamList = ClientData.instance.UserData.GetTeamList();

        if (teamList == null)
            return;

        if (teamList.Count <= 0)
            return;

        for (int i = 0; i < 10; i++)
        {
            if (type == ListType.Team)
            {
                r = UnityEngine.Random.Range(0, ClientData.instance.UserData.GetTeamList().Count);
                unitID = ClientData.instance.UserData.GetTeamList()[r];
            }
            else if (type == ListType.Units)
            {
                r = UnityEngine.Random.Range(0, ClientData.instance.UserData.units.Count);
                unitID = ClientData.instance.UserData.units[r].id;
            }
            else if (type == ListType.UnitLibrary)
            {
                r = UnityEngine.Random.Range(0, ClientData.instance.UserData.unitsLibrary.Count);
                unitID = ClientData.instance.UserData.unitsLibrary[r].id;
            }

            msg = rightPage.GetGreeting(unitID);
            if (!string.IsNullOrEmpty(msg))
                break;
        }

        rightPage.SetupPortraitAndGossip(unitID, msg);
    }

    public void CloseDisplayObject()
    {
        if (ActiveIdx < targetContent.Length && targetContent[ActiveIdx] != null)
            targetContent[ActiveIdx].SetActive(false);
    }

    /// <summary>
    /// Returns the panel selected by ActiveIdx. The result can be null when that entry of
    /// targetContent is empty.
    /// </summary>
    public GameObject GetContent()
    {
        return targetContent[ActiveIdx];
    }
}
