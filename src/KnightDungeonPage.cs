/*
 * Drives a guild dungeon lobby page: on open it loads dungeon banner textures into a static cache,
 * fetches dungeon state from ClientData.instance.guildDungeon, and builds one zone row per dungeon
 * under InfoGrid. The side panels (damage ranking, reward list, reward log, reward queue) share
 * one pattern: a public Open method starts a coroutine that runs a ClientData request, and on
 * success a Set method instantiates row prefabs into a grid and records them in a list that the
 * matching Close method destroys. GetData waits on the static isBannerDownloadDone flag so zone
 * rows can show cached pictures, which is why GetPicData must start first in OnOpen. Team editing
 * goes through OpenTeamList, GoStage and enterStage, and the editTeam flag lets a return from the
 * unit selector reopen the team list instead of the zone list.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System;
using System.IO;

public class KnightDungeonPage : UIFramePage
{
	public UILabel RemainNumLabel;

	public GameObject InfoSprite;
	public UIGrid InfoGrid;
	/// <summary>
	/// Zone rows built by setUp; OnClose and reSetData destroy and clear them before any rebuild.
	/// </summary>
	private List<GameObject> SectionLists = new List<GameObject>();

	public GameObject DamageRankPage;
	public GameObject DamageBasicObj;
	public UIGrid DamageGrid;
	/// <summary>
	/// Holds rows from both SetDamageRankPage and SetRewardPage, and CloseDamageRankPage and
	/// CloseRewardPage each destroy and clear every entry in it.
	/// </summary>
	private List<GameObject> DamageList = new List<GameObject>();

	

	public GameObject dungeonObj;

	public GameObject RewardBasicObj;
	public GameObject RewardPage;
	public UIGrid RewardGrid;

	public GameObject RewardQueuePage;
	public GameObject RewardQueueObj;
	public UIGrid RewardQueueGrid;
	private List<GameObject> RewardQueueList = new List<GameObject>();

	public GameObject RewardRecordPage;
	public UIGrid RewardRecordGrid;
	public GameObject RewardRecordObj;
	private List<GameObject> RewardRecordList = new List<GameObject>();

	public GameObject teamListPage;
	public GameObject teamListRightPage;

	public QuestKnightInfoPage questInfoPage;

	public GameObject basicPage;

	/// <summary>
	/// Design id of the selected dungeon, read by enterStage and clickQuestInfoPage; nothing in
	/// this class assigns it.
	/// </summary>
	public int stageId;

	public UILabel rightZoneNameLabel;
	public UILabel DPLabel;

	/// <summary>
	/// Toggled by clickQuestInfoPage; setUp and OpenTeamList reset it to false so the next click
	/// opens the quest info page.
	/// </summary>
	private bool bOpenQuestInfo;
	public DraggingUnitCard draggingUnitCard;

	public GameObject NoDungeonLabel;
	public GameObject DungeonInfoButton;
	public GameObject DungeonPage;
	public UILabel DungeonInfoMsg_1,DungeonInfoMsg_2,DungeonInfoMsg_3;

	public ShareKnightTeamListPage shareKnightTeamListPage;
	public SelectKnightListPage UnitListPage;
	public WebViewPage fullVerWebView;
	/// <summary>
	/// Set by SelectTeammate before leaving for the unit selector; the next setUp sees it, reopens
	/// the team list and clears it.
	/// </summary>
	private bool editTeam = false;

	//top-bar banner stuff...
	//======================================
	private static Dictionary<string, Texture2D> images = new Dictionary<string, Texture2D>();
	/// <summary>
	/// Static, like images above, so the texture cache keyed by quest_pic URL and this flag outlive
	/// any one page instance; GetPicData clears the flag when it starts and sets it when its loop
	/// ends, and GetData polls it.
	/// </summary>
	private static bool isBannerDownloadDone = false;
	private string cacheDir, cacheWWW;

	private void Awake()
	{
		// The field initializer already creates the dictionary, so this only rebuilds it if
		// something has set it to null.
		if (images == null)
		{
			images = new Dictionary<string, Texture2D>();
		}

		cacheDir = Application.persistentDataPath + "/basebanner/";
		cacheWWW = "file:///" + Application.persistentDataPath + "/basebanner/";
		// Creating the folder here lets GetPicData call File.OpenWrite into it without checking
		// again.
		if (!Directory.Exists(cacheDir))
			Directory.CreateDirectory(cacheDir);
	}

	// Use this for initialization
	void Start ()
	{

	}
	
	// Update is called once per frame
	void Update ()
	{

	}

	public override void OnOpen(string[] param)
	{
		fullVerWebView = BaseLobbyMode.instance.GetHomePageWebView();
		BaseLobbyMode.instance.TriggerTutorial("Tut/knights_activity");
		// StartCoroutine runs each coroutine up to its first yield at once, so GetPicData resets
		// isBannerDownloadDone to false before GetData first reads it; if every picture is already
		// in the cache, GetPicData finishes here and sets the flag true.
		StartCoroutine("GetPicData");
		StartCoroutine("GetData");
		// check dungeon exists.
		int[] ids = ClientData.instance.guildDungeonDesignTable.GetAllIDs();
		bool isExists = ids != null && ids.Length > 0;
		// With no design ids the info button stays hidden, which keeps OpenDungeonInfo from
		// indexing an empty array.
		DungeonInfoButton.SetActive(isExists);
		if (NoDungeonLabel != null)
			NoDungeonLabel.SetActive(!isExists);
		base.OnOpen(param);
	}

	public override void OnClose()
	{
		BaseLobbyMode.instance.CloseQuestKnightInfoPage();
		// Only zone rows are destroyed here; panel rows are removed by their own Close methods.
		foreach (var sec in SectionLists)
		{
			sec.SetActive(false);
			Destroy(sec);
		}
		SectionLists.Clear();

		base.OnClose();
	}

	//refresh and set data on page
	private void setUp()
	{

		// When returning from teammate selection, the zone list is not rebuilt and the team list
		// is shown instead.
		if (editTeam)
		{
			OpenTeamList();
			editTeam = false;    
		}
		else
		{
			rightZoneNameLabel.text = string.Empty;
			DungeonPage.SetActive(false);
			basicPage.SetActive(true);
			teamListPage.SetActive(false);
			teamListRightPage.SetActive(false);
			bOpenQuestInfo = false;
			DPLabel.text = string.Format(Caption.Get("KnightDungeonTodayTime"), ClientData.instance.UserData.DP);

			int[] ids = ClientData.instance.guildDungeonDesignTable.GetAllIDs();
			// Every design id is visited, but a row is built only when guildDungeon has live data
			// for that id.
			for (int i = 0; i < ids.Length; i ++)
			{
				GuildDungeonData data = ClientData.instance.guildDungeon.GetGuildDungeonData(ids[i]);
				GuildDungeonDesignData designData = ClientData.instance.guildDungeonDesignTable.GetGuildDungeonDesignData(ids[i]);
				if (data != null)
				{
					GameObject obj = Instantiate(dungeonObj) as GameObject;
					UIKnightDungeonZoneInfo info = obj.GetComponent<UIKnightDungeonZoneInfo>();
					Texture2D tex = null;

					info.progressNum.text = data.hp.ToString();
					// Deadline is the Unix epoch plus 8 hours plus extraRewardLimit seconds,
					// compared with the approximate server time.
					DateTime time = new DateTime(1970,1,1,0,0,0);
					time = time.AddHours(8);
					time = time.AddSeconds(data.extraRewardLimit);
					TimeSpan leftTime = time.Subtract(ClientData.GetApproxServerTime(true));
					// A passed deadline gives a negative component and clears both labels.
					// Otherwise only nonzero days, hours and minutes are listed, so 1 day 3 hours
					// 0 minutes 40 seconds becomes "1"+Days+"3"+Hours; seconds never show, and
					// under one minute left gives an empty duration inside the caption.
					if(leftTime.Days < 0 || leftTime.Hours < 0 ||leftTime.Minutes < 0 ||leftTime.Seconds <0)
					{
						info.timeLable.text = string.Empty;
						info.rewardLable.text = string.Empty;
					}
					else
					{
						string label = string.Empty;
						if (leftTime.Days > 0 )
						{
							label += leftTime.Days.ToString() +  Caption.Get("Days");
						}
						if (leftTime.Hours > 0)
						{
							label += leftTime.Hours.ToString() +  Caption.Get("Hours");
						}
						if (leftTime.Minutes > 0)
						{
							label += leftTime.Minutes.ToString() +  Caption.Get("Minutes");
						}
						info.timeLable.text = string . Format ( Caption.Get("KnightDungeonRewardTimeLabel_1"), label);						
						// Names the speed reward by building the caption key "Item_" plus
						// item_speed.
						info.rewardLable.text = string . Format ( Caption.Get("KnightDungeonRewardTimeLabel_2"), Caption.Get("Item_" + designData.item_speed.ToString()) );
					}

					// Slider shows remaining boss health as a fraction, e.g. hp 250 of Boss_hp
					// 1000 gives 0.25.
					info.progressSlider.value = (float) data.hp / (float) designData.Boss_hp;
					if (data.available)
					{
						info.bOpen = true;
					}
					else
					{
						info.bOpen = false;
					}
					info.zoneId = data.dungeonID;
					info.nameLabel.text = Caption.Get(designData.PVE_quest_name);
					// Set pictures
					if (designData.quest_pic != null && designData.quest_pic != string.Empty && images.ContainsKey(designData.quest_pic))
					{
						images.TryGetValue(designData.quest_pic, out tex);
					}
					if (info.bigPic != null && tex != null)
					{
						info.bigPic.gameObject.SetActive(true);
						info.bigPic.mainTexture = tex;
					}
					else if (info.bigPic != null)
					{
						info.bigPic.gameObject.SetActive(false);
					}
					SectionLists.Add(obj);
					// Scale is reset after parenting because assigning transform.parent keeps the
					// world transform, which can leave the row scaled to the grid.
					obj.transform.parent = InfoGrid.transform;
					obj.SetActive(true);
					obj.transform.localScale = Vector3.one;
				}
			}
				
			// Lays out the rows once all have been added.
			InfoGrid.Reposition();
		}
	}

	/// <summary>
	/// Loads each dungeon picture once into the static images cache, reading a local copy when one
	/// exists and otherwise downloading and saving it.
	/// </summary>
	private IEnumerator GetPicData()
	{
		isBannerDownloadDone = false;
		int[] ids = ClientData.instance.guildDungeonDesignTable.GetAllIDs();
		for (int i = 0; i < ids.Length; i++)
		{
			GuildDungeonDesignData data = ClientData.instance.guildDungeonDesignTable.GetGuildDungeonDesignData(ids[i]);
			if (images == null)
			{
				images = new Dictionary<string, Texture2D>();
			}
			bool needSave = true;
			Texture2D tex;
			// URLs already cached are skipped, which also keeps the later Add from meeting a
			// duplicate key when two dungeons share a picture.
			if (!images.TryGetValue(data.quest_pic, out tex))
			{
				WWW www;
				// The local copy is named by the hash of the URL string; loading it sets needSave
				// false so it is not written back.
				if (File.Exists(cacheDir + data.quest_pic.GetHashCode().ToString()))
				{
					www = new WWW(cacheWWW + data.quest_pic.GetHashCode().ToString());
					needSave = false;
				}
				else
				{
					www = new WWW(data.quest_pic);
				}
				// Suspends until the WWW request finishes before reading error or texture.
				yield return www;

				if (www.error == null)
				{
					tex = www.texture;
					images.Add(data.quest_pic, tex);
					if (needSave)
					{
						// Saves the raw downloaded bytes, not re-encoded texture data.
						BinaryWriter out0 = new BinaryWriter(File.OpenWrite(cacheDir + data.quest_pic.GetHashCode().ToString()));
						out0.Write(www.bytes);
						out0.Flush();
						out0.Close();
					}
				}
				else
				{
					// A failure adds nothing to the cache, so the next GetPicData tries that URL
					// again; the loop moves on to the next dungeon.
					Debug.LogWarning("Download Quest Img Failed! URL = " + data.quest_pic);
				}
			}
		}
		isBannerDownloadDone = true;
   }

	public void OpenDamageRankPage()
	{
		ButtonSFX.ins.Open();
		StartCoroutine("NetDamageRankPage");
	}

	private IEnumerator NetDamageRankPage()
	{
		BaseLobbyMode.instance.OpenConnectingPage();

		KnightGuildDungeonResponseObject responseObject = new KnightGuildDungeonResponseObject();
		
		// The request runs as a nested enumerator; each yielded value is passed up so Unity waits
		// on it as if this coroutine had yielded it.
		IEnumerator e = ClientData.instance.guildDungeon.GetGuildDungeonDamageRank(responseObject);
		
		while (e.MoveNext())
		{
			yield return e.Current;
		}
		
		// Rows are built only when the request completed; the connecting page is closed either
		// way.
		if (responseObject.IsDone)
		{
			SetDamageRankPage();
		}
		
		BaseLobbyMode.instance.CloseConnectingPage();
	}
	public void OpenKnightWebView()
	{
		ButtonSFX.ins.Open();
		// Returns without opening anything if the web view, the URL map or its KnightRankingURL
		// entry is missing.
		if(fullVerWebView==null)
			return;
		if(ClientData.instance.webAnnoURLs==null)
			return;
		if(!ClientData.instance.webAnnoURLs.ContainsKey("KnightRankingURL"))
			return;
		fullVerWebView.OpenActivityDetail(ClientData.instance.webAnnoURLs["KnightRankingURL"], null);
	}
	private void SetDamageRankPage()
	{
		DamageRankPage.SetActive(true);
		GameObject last = null;
		DungeonDamageRankData[] data = ClientData.instance.guildDungeon.GetDungeonDamageRankDataList();
		if (data != null && data.Length > 0)
		{
			// Bars are scaled against the first entry, so with a first damage of 2000 a row with
			// 500 gets 0.25.
			float MaxDamage = data[0].damage;
			for (int i = 0; i < data.Length; i ++)
			{
				GameObject dmgObj = Instantiate(DamageBasicObj) as GameObject;
				UIKnightDungeonDamageInfo info = dmgObj.GetComponent<UIKnightDungeonDamageInfo>();
				info.damageBar.value = data[i].damage / MaxDamage;
				// Rank is list position plus one, so it follows the order the data comes in.
				info.rankNumLabel.text = (i + 1).ToString();
				// Without an avatar the card is set up with an empty UID and no avatar.
				if (data[i].avatar != null) 
				{
					info.unitCard.Setup(data[i].leader, UnitCardType.onlyhead, false, true, data[i].avatar.UID, data[i].avatar, null);
				}
				else
				{
					info.unitCard.Setup(data[i].leader, UnitCardType.onlyhead, false, true, string.Empty, null, null);
				}
				info.damageNumLabel.text = data[i].damage.ToString();
				info.playerNameLabel.text = data[i].name;
				// Default name is the Zone caption plus the raw id; the loop below replaces it
				// with the quest name when a design entry has the same id.
				info.nameLabel.text = Caption.Get("Zone") + data[i].dungeonID.ToString();
				int[] ids = ClientData.instance.guildDungeonDesignTable.GetAllIDs();
				for (int j = 0; j < ids.Length; j ++)
				{
					GuildDungeonData qgo = ClientData.instance.guildDungeon.GetGuildDungeonData(ids[j]);
					GuildDungeonDesignData qgdd = ClientData.instance.guildDungeonDesignTable.GetGuildDungeonDesignData(ids[j]);
					if (data[i].dungeonID == qgdd.id)
					{
						info.nameLabel.text = Caption.Get(qgdd.PVE_quest_name);
					}
				}
				dmgObj.transform.parent = DamageGrid.transform;
				dmgObj.transform.localScale = Vector3.one;
				DamageList.Add(dmgObj);
				dmgObj.SetActive(true);
				last = dmgObj;
			}
			DamageGrid.Reposition();

		}

	}

	public void OpenRewardRecordPage()
	{
		ButtonSFX.ins.Open();
		StartCoroutine("NetRewardRecordPage");
	}

	private IEnumerator NetRewardRecordPage()
	{
		BaseLobbyMode.instance.OpenConnectingPage();
		
		KnightGuildDungeonResponseObject responseObject = new KnightGuildDungeonResponseObject();
		
		IEnumerator e = ClientData.instance.guildDungeon.GetGuildBootyLogs(responseObject);
		
		while (e.MoveNext())
		{
			yield return e.Current;
		}
		
		if (responseObject.IsDone)
		{
			SetRewardRecordPage();
		}
		
		BaseLobbyMode.instance.CloseConnectingPage();
	}

	private void SetRewardRecordPage()
	{
		RewardRecordPage.SetActive(true);
		GameObject last = null;
		BootyLog[] data = ClientData.instance.guildDungeon.GetBootyLogData();
		if (data != null)
		{
			for (int i = 0 ; i < data.Length; i ++)
			{
				GameObject obj = Instantiate(RewardRecordObj) as GameObject;
				UIKnightRecObj recObj = obj.GetComponent<UIKnightRecObj>();
				if (recObj != null)
				{
					// Log time is the epoch plus 8 hours plus the entry's seconds.
					DateTime time = new DateTime(1970, 1, 1, 8, 0, 0);
					DateTime dt = time.AddSeconds(data[i].time);
					// Date parts are joined without zero padding, so hour 9 and minute 5 print as
					// 9:5.
					recObj.Setup(data[i].name, Caption.Get("P_Skill_Component_effectRate_3") + ClientData.instance.GetAnyName(data[i].type, data[i].item) + "  x" + data[i].itemCount, dt.Year + "/" + dt.Month + "/" + dt.Day + "  " + dt.Hour + ":" + dt.Minute);
					obj.transform.parent = RewardRecordGrid.transform;
					obj.transform.localScale = Vector3.one;
					// Only rows whose prefab has a UIKnightRecObj are set up and tracked for
					// CloseRewardRecordPage.
					RewardRecordList.Add(obj);
					obj.SetActive(true);
					last = obj;
				}
			}
			RewardRecordGrid.Reposition();
		}
	}

	/// <summary>
	/// Makes no request; it reads registration data already held by guildDungeon for the given
	/// reward type and id and lists the players in order.
	/// </summary>
	public void OpenRewardQueuePage(string itemType, int itemId)
	{
		ButtonSFX.ins.Open();
		RewardQueuePage.SetActive(true);
		GameObject last = null;
		RegisterBootyData[] data = ClientData.instance.guildDungeon.GetRegisterBootyData(itemType, itemId);
		if (data != null)
		{
			for (int i = 0; i < data.Length; i ++)
			{
				GameObject obj = Instantiate(RewardQueueObj) as GameObject;
				UIKnightDungeonRewardQueue info = obj.GetComponent<UIKnightDungeonRewardQueue>();
				info.rankNumLabel.text = (i + 1).ToString();
				if (data[i].avatar != null) 
				{
					info.unitCard.Setup(data[i].leader, UnitCardType.onlyhead, false, true, data[i].avatar.UID, data[i].avatar, null);
				}
				else
				{
					info.unitCard.Setup(data[i].leader, UnitCardType.onlyhead, false, true, string.Empty, null, null);
				}
				info.playerNameLabel.text = data[i].name;
				obj.transform.parent = RewardQueueGrid.transform;
				obj.transform.localScale = Vector3.one;
				RewardQueueList.Add(obj);
				obj.SetActive(true);
				last = obj;
			}
			RewardQueueGrid.Reposition();
		}
	}

	public void OpenRewardPage()
	{
		ButtonSFX.ins.Open();
		StartCoroutine("NetRewardPage");
	}

	private IEnumerator NetRewardPage()
	{
		BaseLobbyMode.instance.OpenConnectingPage();
		
		KnightGuildDungeonResponseObject responseObject = new KnightGuildDungeonResponseObject();
		
		IEnumerator e = ClientData.instance.guildDungeon.GetGuildBootyNumData(responseObject);
		
		while (e.MoveNext())
		{
			yield return e.Current;
		}
		
		if (responseObject.IsDone)
		{
			SetRewardPage();
		}
		
		BaseLobbyMode.instance.CloseConnectingPage();
	}

	private void SetRewardPage()
	{
		RewardPage.SetActive(true);
		GameObject last = null;
		int[] ids = ClientData.instance.guildDungeonDesignTable.GetAllIDs();
		for (int i = 0; i < ids.Length; i ++)
		{
			GameObject obj = Instantiate(RewardBasicObj) as GameObject;
			obj.SetActive(true);
			obj.transform.parent = RewardGrid.transform;
			obj.transform.localScale = Vector3.one;
			UIKnightDungeonRewards rewardInfo = obj.GetComponent<UIKnightDungeonRewards>();
			GuildDungeonDesignData data = ClientData.instance.guildDungeonDesignTable.GetGuildDungeonDesignData(ids[i]);
			rewardInfo.titleLabel.text = Caption.Get(data.PVE_quest_name);
			// Each design row holds five fixed reward slots, paired by index across these two
			// arrays; rewardObjs must have at least five entries.
			int[] rewardIds = new int[] {data.item_reward_1, data.item_reward_2, data.item_reward_3, data.item_reward_4, data.item_reward_5};
			string[] rewardTypes = new string[] {data.type_reward_1, data.type_reward_2, data.type_reward_3, data.type_reward_4, data.type_reward_5};
			for (int j = 0; j < 5; j ++)
			{
				UIKnightDungeonRewardInfo info = rewardInfo.rewardObjs[j].GetComponent<UIKnightDungeonRewardInfo>();
				info.zoneId = ids[i];
				info.itemIndex = j;
				info.itemType = rewardTypes[j];
				info.itemId = rewardIds[j];
				info.numLabel.text = Caption.Get("ResidueNum") + ClientData.instance.guildDungeon.GetBootyNum(rewardTypes[j], rewardIds[j]).ToString();
				// All four card kinds are hidden first so a reused slot shows at most one.
				info.itemCard.gameObject.SetActive(false);
				info.skillCard.gameObject.SetActive(false);
				info.unitCard.gameObject.SetActive(false);
				info.weaponCard.gameObject.SetActive(false);
				// An id of 0 marks an empty slot and hides it.
				if (rewardIds[j] != 0)
				{
					info.gameObject.SetActive(true);
					// "skill" and "item" must match exactly, while unit and weapon types are
					// lowercased first; any other type hides the slot.
					if (rewardTypes[j] == "skill")
					{
						info.skillCard.gameObject.SetActive(true);
						info.skillCard.Setup(rewardIds[j], StuffCardType.OnlyIcon, false);
					}
					else if (rewardTypes[j] == "item")
					{
						info.itemCard.gameObject.SetActive(true);
						info.itemCard.Setup(rewardIds[j], StuffCardType.OnlyIcon);
					}
					else if (rewardTypes[j].ToLower() == "unit")
					{
						info.unitCard.gameObject.SetActive(true);
						info.unitCard.Setup(rewardIds[j], UnitCardType.onlyhead, false, false, string.Empty, null, null);
					}
					else if (rewardTypes[j].ToLower() == "weapon")
					{
						info.weaponCard.gameObject.SetActive(true);
						info.weaponCard.SetUpById(rewardIds[j], WeaponCardType.store);
					}
					else
					{
						info.gameObject.SetActive(false);
					}
				}
				else
				{
					info.gameObject.SetActive(false);
				}
			}
			// Each row after the first anchors to the previous row's rewardGrid so rows stack
			// under it; the first row sits at the grid origin with its anchor off.
			UIAnchor anchor = obj.GetComponent<UIAnchor>();
			if (last != null)
			{
				UIKnightDungeonRewards lastInfo = last.GetComponent<UIKnightDungeonRewards>();
				anchor.container = lastInfo.rewardGrid.gameObject;
				anchor.enabled = true;
			}
			else
			{
				anchor.enabled = false;
				obj.transform.localPosition = Vector3.zero;
			}
			obj.transform.localScale = Vector3.one;
			// Tracked in DamageList, which CloseRewardPage clears.
			DamageList.Add(obj);
			last = obj;
		}
		RewardGrid.Reposition();
	}

	public void OpenTeamList()
	{
		ButtonSFX.ins.Open();
		bOpenQuestInfo = false;
		basicPage.SetActive(false);
		DungeonPage.SetActive(false);
		teamListPage.SetActive(true);
		teamListRightPage.SetActive(true);

		// Reassigns the field that SelectTeammate later uses to find the teammate index.
		shareKnightTeamListPage = teamListPage.GetComponent<ShareKnightTeamListPage>();
		SecondTabSwitcher tabSwitcher = base.GetComponent<SecondTabSwitcher>();
		// The selected tab index becomes the current team, which GoStage and enterStage read.
		ClientData.instance.UserData.knightGVETeamCurrent = tabSwitcher.GetTeamIdx();
		shareKnightTeamListPage.SetTeammateUsgae(true);
		shareKnightTeamListPage.RefreshCards(ClientData.instance.UserData.knightGVETeamCurrent);
	}
	
	public void CloseTeamList()
	{
		ButtonSFX.ins.Open();
		basicPage.SetActive(true);
		// Rebuilds the zone list through GetData since the team may have changed.
		reSetData();
		teamListPage.SetActive(false);
		teamListRightPage.SetActive(false);
		BaseLobbyMode.instance.CloseQuestKnightInfoPage();
		Debug.Log("close");
	}

	public void CloseDamageRankPage()
	{
		ButtonSFX.ins.Open();
		DamageRankPage.SetActive(false);
		foreach (var now in DamageList)
		{
			now.SetActive(false);
			Destroy(now);
		}
		DamageList.Clear();
	}

	public void CloseRewardRecordPage()
	{
		ButtonSFX.ins.Open();
		RewardRecordPage.SetActive(false);
		foreach (var now in RewardRecordList)
		{
			now.SetActive(false);
			Destroy(now);
		}
		RewardRecordList.Clear();
	}

	public void CloseRewardQueuePage()
	{
		ButtonSFX.ins.Open();
		RewardQueuePage.SetActive(false);
		foreach (var now in RewardQueueList)
		{
			now.SetActive(false);
			Destroy(now);
		}
		RewardQueueList.Clear();
	}

	public void CloseRewardPage()
	{
		ButtonSFX.ins.Open();
		RewardPage.SetActive(false);
		foreach (var now in DamageList)
		{
			now.SetActive(false);
			Destroy(now);
		}
		DamageList.Clear();
	}

	public void reSetData()
	{
		// Only GetData is restarted, so picture loading is not repeated and the wait relies on the
		// flag left by the last GetPicData.
		foreach (var sec in SectionLists)
		{
			sec.SetActive(false);
			Destroy(sec);
		}
		SectionLists.Clear();
		StartCoroutine("GetData");
	}

	private IEnumerator GetData()
	{
		BaseLobbyMode.instance.OpenConnectingPage();

		// Waits a frame at a time until GetPicData finishes so setUp can find pictures in the
		// cache.
		while (!isBannerDownloadDone)
		{
			yield return null;
		}

		KnightGuildDungeonResponseObject responseObject = new KnightGuildDungeonResponseObject();

        IEnumerator e = ClientData.instance.guildDungeon.GetGuildDungeonData(responseObject);

		while (e.MoveNext())
		{
			yield return e.Current;
		}

		if (responseObject.IsDone)
		{
			setUp();
		}

		BaseLobbyMode.instance.CloseConnectingPage();
	}
	public void GoStage()
	{
		ButtonSFX.ins.Click();
		List<int> team = ClientData.instance.UserData.GetKnightGVETeamList(ClientData.instance.UserData.knightGVETeamCurrent);
		// Entry needs a non-empty team whose first entry is not below 0; otherwise a message is
		// shown and no request is made.
		if(team.Count > 0 && team[0] > -1)
		{
			StartCoroutine("enterStage");
		} 
		else 
		{
			BaseLobbyMode.instance.OpenMsg(Caption.Get("KnightDungeonMsg"), Caption.Get("TeamSizeCanNotBeZero"), null);
		}
	}
	
	private IEnumerator enterStage()
	{
		BaseLobbyMode.instance.OpenConnectingPage();
		
		// commit current team setting.
		IEnumerator e2 = BaseLobbyMode.instance.CommitKnightGVETeamDataBackground(false);
		while (e2.MoveNext())
		{
			yield return e2.Current;
		}

		KnightGuildDungeonResponseObject responseObject = new KnightGuildDungeonResponseObject();
		
		IEnumerator e = ClientData.instance.guildDungeon.EnterDungeon(responseObject, stageId, ClientData.instance.UserData.knightGVETeamCurrent);
		
		while (e.MoveNext())
		{
			yield return e.Current;
		}
		
		if (responseObject.IsDone)
		{
			// An ErrorCode of 0 means entry succeeded and switches to the stage scene; any other
			// code shows the response message.
			if (responseObject.ErrorCode == 0)
			{
				Debug.Log("in stage");
				InitPrefab.GoStageScene();
				BaseLobbyMode.instance.GoHomePage();
			} 
			else 
			{
				BaseLobbyMode.instance.OpenMsg(Caption.Get("KnightDungeonMsg"), responseObject.ToMessage, null);
			}
		}
		
		BaseLobbyMode.instance.CloseConnectingPage();
	}

	public void clickQuestInfoPage()
	{	
		ButtonSFX.ins.Click();
		// Each click flips between the team list and the quest info page for stageId.
		if(!bOpenQuestInfo)
		{
			teamListPage.SetActive(false);
			GuildDungeonDesignData gddd = ClientData.instance.guildDungeonDesignTable.GetGuildDungeonDesignData(stageId);
			questInfoPage.Setup(gddd.PVE_quest_id, gddd.PVE_stage_id, 0);
			BaseLobbyMode.instance.OpenQuestKnightInfoPage();
		}
		else
		{
			teamListPage.SetActive(true);
			BaseLobbyMode.instance.CloseQuestKnightInfoPage();
		}
		bOpenQuestInfo = !bOpenQuestInfo;
	}

	public void OpenDungeonInfo()
	{
		ButtonSFX.ins.Open();
		DungeonPage.SetActive(true);
		// Three constant values fill the placeholders of the first info caption.
		DungeonInfoMsg_1.text = string .Format(Caption.Get("KnightDungeonMsgContent_1"),
                                               ClientData.instance.constDesignTable.GetConstValue(ConstDesignField.gvg_dungeon_break_dp_cost),
		                                       ClientData.instance.constDesignTable.GetConstValue(ConstDesignField.gvg_dungeon_dps_point),
		                                       ClientData.instance.constDesignTable.GetConstValue(ConstDesignField.gvg_dungeon_tune_dp_interval));
		int[] ids = ClientData.instance.guildDungeonDesignTable.GetAllIDs();
		// Reward names come from the last design id only.
		GuildDungeonDesignData data = ClientData.instance.guildDungeonDesignTable.GetGuildDungeonDesignData(ids[ids.Length - 1]);

		// The fourth argument repeats the first, the join reward.
		DungeonInfoMsg_2.text = Caption.Get("KnightDungeonMsgContent_2", GuildDungeonDesignData.GetRewardName(data.type_join, data.item_join), 
                                            GuildDungeonDesignData.GetRewardName(data.type_break, data.item_break),
                                            GuildDungeonDesignData.GetRewardName(data.type_last_kill, data.item_last),
                                            GuildDungeonDesignData.GetRewardName(data.type_join, data.item_join));
        
		DungeonInfoMsg_3.text = string . Format ( Caption.Get("KnightDungeonMsgContent_3") );
	}

	public void CloseDungeonInfo()
	{
		ButtonSFX.ins.Open();
		DungeonPage.SetActive(false);
	}

	public void SelectTeammate(UnitsCard target)
	{
		// Both the target card and the unit list page are needed to switch teammates; otherwise an
		// error is logged and nothing changes.
		if (target == null || UnitListPage == null) {
			Debug.LogError ("WTF?!!! target : " + target + ", SelectUnit : " + UnitListPage);
			return;
		}
		editTeam = true;
		// The back button leads to this page, where editTeam makes setUp reopen the team list.
		UnitListPage.backButton.SetGoURL("/knightdungeonpage/");
		UnitListPage.SetSwitchTarget(target.unitID, shareKnightTeamListPage.GetTeammateIdx(target), EditKnightTeamPage.editMode.GVE);
	}
}
