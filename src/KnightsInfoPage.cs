/*
 * Shows a guild's details: its level progress, members, activity points, notice board and
 * achievements. On open, the static IsDetail flag picks the path. In detail mode the page shows a
 * guild already handed in through SetKnightsGuild, read-only, and fills it at once. Otherwise
 * GetGuild loads the player's own guild from the server, using a 30-second cooldown shared with
 * KnightsTabPage, and then fetches the leader's avatar before SetInfo fills the labels. SetInfo
 * builds pooled achievement rows and theme buttons from design tables, and UpdateAchievement
 * filters the rows by theme. Update and CloseSubmitButton react when the notice-board input loses
 * selection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using LitJson;

public class KnightsInfoPage : UIFramePage
{
	public UISlider LvProg;

	public UILabel presidentLabel;

	public UILabel memberLabel;

	public UILabel resource1Label;

	public UILabel resource2Label;

	public UILabel building1Label;

	public UILabel building2Label;

	public UILabel building3Label;

	public UILabel building4Label;

	public UILabel levelLabel;

	public UILabel rankingLabel;

	public UIInput noticeBoardInput;

	/// <summary>
	/// Whether the notice-board input was selected on the previous frame; Update compares it with
	/// the live selection to catch the moment editing starts or ends.
	/// </summary>
	private bool isEditing;

	/// <summary>
	/// Read by CloseSubmitButton after its delay: when false at that point, the input text is reset
	/// to the guild's saved notice.
	/// </summary>
	private bool isSubmit;

	public GameObject editButton;

	public GameObject submitButton;

	public UILabel achievementTitleLabel;

	public GameObject achievementThemeSelection;

	public UISprite achievementThemeBackground;

	public GameObject achievementThemeButton;

	public UIGrid achievementThemeGrid;

	public UIButton changeThemeButton;

	public UILabel changeThemeLabel;

	public UIScrollView achievementScrollView;

	public UIGrid achievementGrid;

	public GameObject achievementPrefab;

	/// <summary>
	/// Pool of achievement rows; SetInfo only grows it and gives surplus rows Setup(null) rather
	/// than destroying them.
	/// </summary>
	public List<KnigthsAchievementObject> achievementObjects = new List<KnigthsAchievementObject>();

	public ButtonController changeIconButton;

	public ButtonController settingButton;

	/// <summary>
	/// IDs looked up in constDesignTable to get the caps shown after the activity points, as in
	/// "value/cap".
	/// </summary>
	private const int guildMaxActivityPointID = 21;

	private const int personMaxActivityPointID = 22;

	[SerializeField]
	private UILabel guildActivityLabel;

	[SerializeField]
	private UILabel personActivityLabel;

	/// <summary>
	/// Guild being displayed, set by SetKnightsGuild or GetGuild; when it is null, SetInfo logs an
	/// error and changes nothing.
	/// </summary>
	private KnightsGuildObject guildObject;

	/// <summary>
	/// Static, so SetKnightsGuild can set it before the page opens; OnOpen reads it, and it keeps
	/// its last value across openings.
	/// </summary>
	public static bool IsDetail;

	public SwitchContentPage RightPage;

	public WebViewPage fullVerWebView;

	/// <summary>
	/// In detail mode SetInfo runs immediately on the guild already stored; otherwise SetInfo runs
	/// later, from GetGuild, after the server calls finish.
	/// </summary>
	public override void OnOpen(string[] param)
	{
		fullVerWebView = BaseLobbyMode.instance.GetHomePageWebView();
		BaseLobbyMode.instance.TriggerTutorial("Tut/knights_basic");
		isEditing = false;
		submitButton.SetActive(false);
		RightPage = UIFrameManager.GetPageFromURL("/switchcontentpage/") as SwitchContentPage;
		UIFramePage pageFromURL = UIFrameManager.GetPageFromURL("/knightspage/");
		if (IsDetail)
		{
			SetInfo();
			editButton.SetActive(false);
			settingButton.gameObject.SetActive(false);
			changeIconButton.gameObject.SetActive(false);
			if (pageFromURL != null)
			{
				((KnightsTabPage)pageFromURL).ChangeLocation(this, "/knightslistview/");
			}
		}
		else
		{
			// The edit button starts enabled; a permission entry whose Job equals the player's
			// guildJob then overrides it, and with no matching entry it stays enabled and the icon
			// button keeps its earlier state.
			editButton.SetActive(true);
			settingButton.gameObject.SetActive(true);
			StopCoroutine(GetGuild());
			StartCoroutine(GetGuild());
			if (pageFromURL != null)
			{
				((KnightsTabPage)pageFromURL).showTab = true;
				((KnightsTabPage)pageFromURL).ChangeLocation(pageFromURL, "/homepage/");
			}
			KnightsGuildSetting guildSetting = ClientData.GetGuildSetting();
			noticeBoardInput.characterLimit = guildSetting.NoticeBoardTextLimit;
			foreach (KnightsGuildPermission permission in guildSetting.Permission)
			{
				if (permission.Job == ClientData.instance.UserData.guildJob)
				{
					editButton.SetActive(permission.Actions.Contains("noticeBoard"));
					changeIconButton.gameObject.SetActive(permission.Actions.Contains("iconID"));
				}
			}
		}
		base.OnOpen(param);
	}

	public void ClickEditNoticeBoard()
	{
		noticeBoardInput.isSelected = true;
		ButtonSFX.ins.Open();
	}

	public void SubmitNoticeBoard()
	{
		noticeBoardInput.isSelected = false;
		// Posts only when the typed text differs from the saved notice, so an unchanged board
		// makes no server call.
		if (noticeBoardInput.label.text != guildObject.noticeBoard)
		{
			StopCoroutine("SetGuildSelfIntro");
			StartCoroutine(SetGuildSelfIntro());
		}
	}

	public void OpenAchievemntThemeSelection()
	{
		ButtonSFX.ins.Open();
		achievementThemeSelection.SetActive(true);
		// SetInfo names each theme button after its theme type number, so a child named "3" reads
		// caption key "GuildAchievementsTheme3".
		for (int i = 0; i < achievementThemeGrid.transform.childCount; i++)
		{
			UILabel componentInChildren = achievementThemeGrid.transform.GetChild(i).GetComponentInChildren<UILabel>();
			if (componentInChildren != null)
			{
				componentInChildren.text = Caption.Get("GuildAchievementsTheme" + achievementThemeGrid.transform.GetChild(i).name);
			}
		}
	}

	public void ChangeAchievemntTheme(string achievemntType)
	{
		changeThemeLabel.text = Caption.Get("GuildAchievementsTheme" + achievemntType);
		// achievemntType must be a numeric string; Convert.ToInt32 throws FormatException
		// otherwise.
		UpdateAchievement(Convert.ToInt32(achievemntType));
	}

	/// <summary>
	/// Sends the notice text as a key/val pair. A transport failure shows the raw result; a result
	/// longer than 5 characters that starts with "error" is shown as a caption key and passed to
	/// HandleError; anything else counts as success and reloads the guild. The connecting page is
	/// closed in every case.
	/// </summary>
	private IEnumerator SetGuildSelfIntro()
	{
		BaseLobbyMode.instance.OpenConnectingPage();
		Dictionary<string, object> param = new Dictionary<string, object>();
		param.Add("UID", ClientData.instance.UserData.UID);
		param.Add("key", "noticeBoard");
		param.Add("val", noticeBoardInput.label.text);
		ServerResponseObject sro = new ServerResponseObject();
		IEnumerator serCall = ServerUtil.RESTCall("SetGuildInfo", param, sro);
		// The nested enumerator is stepped by hand and each step is yielded to Unity, so this
		// coroutine waits for the call to finish.
		while (serCall.MoveNext())
		{
			yield return serCall.Current;
		}
		if (sro.IsFailed)
		{
			Debug.LogWarning("SetGuildSelfIntro failed!!!");
			BaseLobbyMode.instance.OpenMsg(Caption.Get("Error"), "Error " + sro.Result);
		}
		else if (sro.Result.Length > 5 && sro.Result.Substring(0, 5) == "error")
		{
			Debug.LogWarning(sro.Result);
			BaseLobbyMode.instance.OpenMsg(Caption.Get("Error"), Caption.Get(sro.Result));
			UIFrameManager.HandleError(sro.Result);
		}
		else
		{
			// realtimeSinceStartup minus float.MinValue is far above 30, so the GetGuild call
			// below is forced to refetch instead of using the cache.
			KnightsTabPage.serverCoolDownTime = float.MinValue;
			serCall = GetGuild();
			while (serCall.MoveNext())
			{
				yield return serCall.Current;
			}
		}
		BaseLobbyMode.instance.CloseConnectingPage();
	}

	/// <summary>
	/// Refreshes user data, then the guild, then fetches the leader's avatar, so that
	/// SetPresidentLabel can find the name in the avatar cache when SetInfo runs.
	/// </summary>
	private IEnumerator GetGuild()
	{
		BaseLobbyMode.instance.OpenConnectingPage();
		// Server data is refreshed at most once every 30 seconds, using a timer shared with
		// KnightsTabPage (0: never fetched, or marked for a fetch). Inside that window the cached guild is shown.
		if (KnightsTabPage.serverCoolDownTime == 0f || Time.realtimeSinceStartup - KnightsTabPage.serverCoolDownTime > 30f)
		{
			// The two refreshes are stepped one after the other, not interleaved.
			IEnumerator UserDataSer = BaseLobbyMode.instance.OnlyUpdateUserData();
			IEnumerator GuilsSer = ClientData.instance.UserData.UpdateKnightsGuild();
			while (UserDataSer.MoveNext())
			{
				yield return UserDataSer.Current;
			}
			while (GuilsSer.MoveNext())
			{
				yield return GuilsSer.Current;
			}
			// The timer is stamped only after a real fetch; a call inside the 30-second window
			// leaves it untouched.
			KnightsTabPage.serverCoolDownTime = Time.realtimeSinceStartup;
		}
		guildObject = ClientData.instance.UserData.KnightsGuild;
		List<string> uidList = new List<string>();
		uidList.Add(guildObject.leaderID);
		ServerResponseObject SRO = new ServerResponseObject();
		IEnumerator serCall = ClientData.instance.FetchAvatar(uidList, SRO);
		while (serCall.MoveNext())
		{
			yield return serCall.Current;
		}
		SetInfo();
		BaseLobbyMode.instance.CloseConnectingPage();
	}

	private void SetInfo()
	{
		if (guildObject != null)
		{
			SetPresidentLabel();
			// For example, 12 members out of 30 gives "member：12/30".
			memberLabel.text = Caption.Get("member") + "：" + guildObject.memberAmount + "/" + guildObject.maxMemberAmount;
			resource1Label.text = "notDefined5566";
			resource2Label.text = "notDefined5566";
			building1Label.text = "notDefined5566";
			building2Label.text = "notDefined5566";
			building3Label.text = "notDefined5566";
			building4Label.text = "notDefined5566";
			int levelMaxExp = 0;
			// Returns the progress fraction within the current level and writes that level's
			// experience cap into levelMaxExp.
			float value = GetLevelUpInfo(guildObject.contribution, ref levelMaxExp);
			LvProg.value = value;
			levelLabel.text = Caption.Get("Level") + " " + guildObject.level + "  " + Caption.Get("GuildPoint") + " :  " + guildObject.contribution + "/" + levelMaxExp;
			rankingLabel.text = Caption.Get("ranking") + "：" + guildObject.rank;
			noticeBoardInput.label.text = guildObject.noticeBoard;
			int constValue = ClientData.instance.constDesignTable.GetConstValue(guildMaxActivityPointID);
			guildActivityLabel.text = string.Format("{0}{1}/{2}", Caption.Get("GuildActivity"), guildObject.activityPoint, constValue);
			constValue = ClientData.instance.constDesignTable.GetConstValue(personMaxActivityPointID);
			personActivityLabel.text = string.Format("{0}{1}/{2}", Caption.Get("PersonActivity"), ClientData.instance.UserData.guildActivityPoint, constValue);
			achievementTitleLabel.text = string.Format(Caption.Get("GuildAchievements"), guildObject.name);
			// Distinct theme types, in the order they first appear in the table; the first entry
			// becomes the theme shown initially.
			List<int> list = new List<int>();
			List<GuildAchievement> guildAchievement = ClientData.GetGuildAchievement();
			int achievementIndex = 0;
			foreach (GuildAchievement item in guildAchievement)
			{
				if (!list.Contains(item.type1))
				{
					list.Add(item.type1);
				}
				if (achievementIndex >= achievementObjects.Count)
				{
					GameObject newAchievement = UnityEngine.Object.Instantiate(achievementPrefab) as GameObject;
					// Setting transform.parent keeps the world transform, so the local scale is
					// reset to one to match the grid.
					newAchievement.transform.parent = achievementGrid.transform;
					newAchievement.transform.localScale = Vector3.one;
					KnigthsAchievementObject component = newAchievement.GetComponent<KnigthsAchievementObject>();
					achievementObjects.Add(component);
				}
				achievementObjects[achievementIndex].Setup(item);
				achievementIndex++;
			}
			for (int i = achievementIndex; i < achievementObjects.Count; i++)
			{
				achievementObjects[i].Setup(null);
			}
			// Theme buttons are added until there is one per theme type; buttons beyond the count
			// are hidden by the loop further down.
			while (achievementThemeGrid.transform.childCount < list.Count)
			{
				GameObject themeButtonObject = UnityEngine.Object.Instantiate(achievementThemeButton) as GameObject;
				themeButtonObject.transform.parent = achievementThemeGrid.transform;
				themeButtonObject.transform.localScale = Vector3.one;
			}
			for (int j = 0; j < list.Count; j++)
			{
				GameObject themeObject = achievementThemeGrid.transform.GetChild(j).gameObject;
				themeObject.SetActive(true);
				themeObject.name = list[j].ToString();
			}
			for (int k = list.Count; k < achievementThemeGrid.transform.childCount; k++)
			{
				achievementThemeGrid.transform.GetChild(k).gameObject.SetActive(false);
			}
			// Lays the buttons out in a roughly square grid: 5 themes give ceil(sqrt 5) = 3
			// columns and ceil(5/3) = 2 rows, so the background is 120 + 3·cellWidth wide and 190
			// + 2·cellHeight high.
			int columnCount = Mathf.CeilToInt(Mathf.Sqrt(list.Count));
			achievementThemeGrid.maxPerLine = columnCount;
			achievementThemeBackground.width = 120 + (int)((float)columnCount * achievementThemeGrid.cellWidth);
			achievementThemeBackground.height = 190 + (int)((float)Mathf.CeilToInt((float)list.Count / (float)columnCount) * achievementThemeGrid.cellHeight);
			achievementThemeGrid.Reposition();
			achievementThemeGrid.repositionNow = true;
			if (list.Count > 0)
			{
				changeThemeLabel.text = Caption.Get("GuildAchievementsTheme" + list[0].ToString());
				UpdateAchievement(list[0]);
			}
			if (RightPage != null)
			{
				// Opens the right-hand page under its "knights/" sub-URL and passes it the guild
				// icon and the leader's ID for its portraits.
				UIFrameManager.GoURL(RightPage.URL + "knights/");
				RightPage.SetupPortraits(guildObject.iconID, guildObject.leaderID);
			}
		}
		else
		{
			Debug.LogError("guildObject is null!!");
		}
	}

	public void OnChangeIconID()
	{
		ButtonSFX.ins.Open();
		KnightsSelectIconPage knightsSelectIconPage = (KnightsSelectIconPage)UIFrameManager.GetPageFromURL("/knightsselecticon/");
		// Does nothing if the icon page is not registered.
		if (!(knightsSelectIconPage != null))
		{
			return;
		}
		knightsSelectIconPage.isCreating = false;
		KnightsTabPage knightsTabPage = (KnightsTabPage)UIFrameManager.GetPageFromURL("/knightspage/");
		if (knightsTabPage != null)
		{
			// Switches the tab page to the icon page, passing this page's URL, and hides the tab
			// bar before running the button's own click handling.
			knightsTabPage.ChangeLocation(knightsSelectIconPage, URL);
			knightsTabPage.ActiveTab = knightsSelectIconPage;
			knightsTabPage.showTab = false;
		}
		changeIconButton.OnIconClick();
	}

	/// <summary>
	/// Walks the ascending experience thresholds to the first one above exp. With thresholds 100
	/// and 250 and exp 175, levelMaxExp becomes 250 and the result is (175−100)/(250−100) = 0.5.
	/// Negative exp is treated as 0. Exp at or past the last threshold, or an empty table, yields
	/// that last threshold (or 0) and 1.
	/// </summary>
	public static float GetLevelUpInfo(int exp, ref int levelMaxExp)
	{
		if (exp < 0)
		{
			exp = 0;
		}
		List<KnightsGuildLevelUp> guildLevelUp = ClientData.GetGuildLevelUp();
		int previousExp = 0;
		for (int i = 0; i < guildLevelUp.Count; i++)
		{
			if (exp < guildLevelUp[i].guild_exp)
			{
				levelMaxExp = guildLevelUp[i].guild_exp;
				float levelRange = guildLevelUp[i].guild_exp - previousExp;
				float levelProgress = exp - previousExp;
				return levelProgress / levelRange;
			}
			previousExp = guildLevelUp[i].guild_exp;
		}
		levelMaxExp = previousExp;
		return 1f;
	}

	public void OnOpenSetting()
	{
		ButtonSFX.ins.Open();
		KnightsSettingPage knightsSettingPage = (KnightsSettingPage)UIFrameManager.GetPageFromURL("/knightssetting/");
		if (knightsSettingPage != null)
		{
			settingButton.OnIconClick();
		}
	}

	/// <summary>
	/// Shows only the rows of the chosen theme. Each shown row is first reset to inactive 0/1, then
	/// given the guild's progress entry with the same id, so rows with no entry stay at 0/1. The
	/// grid is then repositioned and the scroll view reset.
	/// </summary>
	public void UpdateAchievement(int themeType)
	{
		foreach (KnigthsAchievementObject achievementObject in achievementObjects)
		{
			if (achievementObject.achievement.type1 != themeType)
			{
				achievementObject.gameObject.SetActive(false);
				continue;
			}
			achievementObject.gameObject.SetActive(true);
			achievementObject.SetActive(false, 0, 1);
			foreach (AchievementActive achievement in guildObject.achievements)
			{
				if (achievement.id == achievementObject.achievement.id)
				{
					achievementObject.SetActive(achievement.active, achievement.num, achievement.max);
				}
			}
		}
		achievementGrid.repositionNow = true;
		achievementGrid.Reposition();
		achievementScrollView.ResetPosition();
	}

	private void SetPresidentLabel()
	{
		// Leaves the label unchanged until the avatar cache exists, as it does after GetGuild's
		// FetchAvatar.
		if (ClientData.instance.FetchAvatarCache != null && presidentLabel != null)
		{
			presidentLabel.text = Caption.Get("president") + "：" + ClientData.instance.GetAvatarWithUID(guildObject.leaderID).name;
		}
	}

	public void isEditingMsg()
	{
		noticeBoardInput.isSelected = true;
	}

	public void isSubmitMsg()
	{
		isSubmit = true;
	}

	private void Start()
	{
	}

	private void OnDisable()
	{
		// Closes the right-hand page that SetInfo opened.
		if (RightPage != null)
		{
			UIFrameManager.CloseURL(RightPage.URL);
		}
	}

	/// <summary>
	/// After 0.15 seconds, swaps the submit button back to the edit button and, unless isSubmit is
	/// true by then, restores the saved notice text.
	/// </summary>
	private IEnumerator CloseSubmitButton()
	{
		yield return new WaitForSeconds(0.15f);
		submitButton.SetActive(false);
		editButton.SetActive(true);
		if (!isSubmit)
		{
			noticeBoardInput.text = guildObject.noticeBoard;
		}
	}

	/// <summary>
	/// Edge detection each frame: a new selection sets isEditing, and the first frame after
	/// deselection starts CloseSubmitButton once.
	/// </summary>
	private void Update()
	{
		if (!isEditing && noticeBoardInput.isSelected)
		{
			isEditing = true;
		}
		if (isEditing && !noticeBoardInput.isSelected)
		{
			isEditing = false;
			StartCoroutine(CloseSubmitButton());
			isSubmit = false;
		}
	}

	public void SetKnightsGuild(string guildJsonStr)
	{
		// Parses a JSON array and keeps only its first guild; an empty array sets guildObject to
		// null. IsDetail is left as it was.
		KnightsGuildObject[] array = JsonMapper.ToObject<KnightsGuildObject[]>(guildJsonStr);
		if (array.Length > 0)
		{
			guildObject = array[0];
		}
		else
		{
			guildObject = null;
		}
	}

	public void SetKnightsGuild(KnightsGuildObject _guildObject, bool isDetail = true)
	{
		// Also sets the static mode flag that the next OnOpen reads; it defaults to detail mode.
		IsDetail = isDetail;
		guildObject = _guildObject;
	}

	public void OpenKnightInfoWebView()
	{
		// Opens the page only when the web view exists and the URL map contains "KnightInfoURL";
		// otherwise it does nothing.
		if (!(fullVerWebView == null) && ClientData.instance.webAnnoURLs != null && ClientData.instance.webAnnoURLs.ContainsKey("KnightInfoURL"))
		{
			fullVerWebView.OpenActivityDetail(ClientData.instance.webAnnoURLs["KnightInfoURL"], null);
		}
	}
}
