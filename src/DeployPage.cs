/*
 * Prepares and launches a quest from the deploy screen. Setup stores the area, quest and
 * difficulty. It fills the labels with the AP cost, reward chest, recommended level and level
 * bonus button, and reads the quest's ally slots to decide whether teammate and reinforcement
 * slots are used. Commit checks AP and may offer supply skills for gold. It then runs goStage,
 * which commits pending team changes, may fetch a random ally, calls CreateStage and, on success,
 * copies the quest into QuestPassData before loading the stage scene. Setup sets setupFlag, which
 * makes the following OnOpen reset the chosen ally.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using LitJson;

public class DeployPage : UIFramePage {
  
  public ShareTeamListPage Teammates; // all player team switch and view page
  public GameObject ShareTeammatesObj;
  
  public SecondTabSwitcher TeamSwitcher;  // team idx

  public UILabel sectionLabel;
  public UILabel stageLabel;              // area & title
  public UILabel diffLabel;               // difficulty

  public UISprite rewardSprite;
  public RewardInfoTips riTips;
  public UILabel recommandLvLabel;
  public UILabel apCostLabel;

  public DraggingUnitCard draggingUnitCard;
  public QuestInfoPage questInfoPage;

  public UIButton SupplyBtn;
  public GameObject LevelBonusBtn;
  public UISprite lvBonusCheckSprite;

  public SelectListPage UnitListPage;

  private bool hasTeammate;           // if hasTeammate == false, Touch Teammate to Change will not work.
  private bool hasReinforcementsField;
  private bool setupFlag;

  /// <summary>
  /// Stays -1 until SetTeamIdx stores the index of a swiped team.
  /// </summary>
  public int selectTeamIdx = -1;
  
  // To update, and store data
  public int section;                 // area ID
  public int stage;                   // quest ID
  public int difficulty;              // difficulty ID
  public bool isPvP;                  // if is Pvp Quest

  // Used for juge Quest finished yet.
  long serverSec;

  /// <summary>
  /// An ID of -1 with an empty UID means no ally is chosen. OnOpen restores this state after each
  /// Setup through SetAllyID.
  /// </summary>
  public int allyID = -1;
  private string allyUID = string.Empty;

  // 設短一點增加出現機會
  private int checkMinSkillNum = 10; // AP補給包
  /// <summary>
  /// Both thresholds are passed to CheckSkillPossessed and OpenSupplySkill together.
  /// </summary>
  private int supplyMinSkillNum = 10;

  private string notEnoughAPURL = "/item";
  private string mySettingURL = string.Empty;

  // ------------------------------------------------
  // 支援補給
  // ------------------------------------------------
  public UIPanel SharePanel;
  /// <summary>
  /// Maps skill ID to the count to buy. InitialSupplySkill rebuilds it on every Commit or
  /// SupplySkills call, and BuySkills turns each entry into one purchase record.
  /// </summary>
  private Dictionary<int, int> supplySkillList;
  private List<int> supSkillIDList;
  /// <summary>
  /// Gold total of the listed skills. It is recomputed only when the skill list is non-empty, so an
  /// empty list leaves the previous total in place.
  /// </summary>
  private int supTotalCost;

  private bool firstopen; //是否第一次打開這頁，原本檢查的是字串是否為空的但是如果沒有與隊友又會造成每次都要檢查所以整個改成這種方式檢查

  /// <summary>
  /// Starts at 999, so Commit sends the player to AP recovery unless Setup found the quest and
  /// stored its real cost.
  /// </summary>
  private int apCost = 999;
  /// <summary>
  /// Set by the SupplySkills button so that BuySkills shows a success message before starting the
  /// stage. The Commit path clears it and starts the stage at once.
  /// </summary>
  private bool needAskGoStage;
  /// <summary>
  /// Tracks whether the quest info page is showing. goQuestInfo toggles it, and OnClose uses it to
  /// close the page.
  /// </summary>
  private bool questInfoActive;
  /// <summary>
  /// Level threshold shown in the DegradateLevel message. It is updated only when the quest has a
  /// positive level bonus for this difficulty.
  /// </summary>
  private int degradationLv;
  void Start() {
    // Falls back to a SecondTabSwitcher on the same GameObject when none was assigned.
    if (TeamSwitcher == null)
      TeamSwitcher = GetComponent<SecondTabSwitcher>();
  }

  void Update() {
  }

  public override void OnOpen(string[] param) {
    if (SharePanel != null) {
      SharePanel.gameObject.SetActive(true);
    }

    if (string.IsNullOrEmpty(notEnoughAPURL))
      notEnoughAPURL = "/item";
    int teamCurrentIdx = ClientData.instance.UserData.teamCurrent;
    // Re-selects the player's current team every time the page opens.
    TeamSwitcher.refreshFirst = true;
    TeamSwitcher.SetTeamIdx(teamCurrentIdx);
    // setupFlag is read before base.OnOpen and cleared after it, so the ally is reset once per
    // Setup and not on every reopen.
    if (setupFlag) {
      SetAllyID(-1, string.Empty);
    }

    base.OnOpen(param);

    setupFlag = false;
  }

  public override void OnClose() {
    // closeQuest runs while questInfoActive is still true, so it shows the teammate panels again
    // before the page closes.
    if (questInfoActive)
      closeQuest();

    if (SharePanel != null) {
      SharePanel.gameObject.SetActive(false);
    }
    base.OnClose();
  }

  #region Set/Commit data function

  public bool Setup(int sec, int sta, int diff, bool pvp) {
    // Returns false when no QuestObject exists for the stage and section. In that case the labels
    // keep their old text, the level bonus button is hidden, and hasTeammate keeps its previous
    // value, which still drives SupplyBtn.
    bool open = false;
    setupFlag = true;

    section = sec;
    stage = sta;
    difficulty = diff;
    isPvP = pvp;

    // For example, section 3, stage 12 and difficulty 1 give "/questpage/3/12#1". goStage builds a
    // similar path with '+' in place of '#'.
    mySettingURL = "/questpage/" + section.ToString() +
                   "/" + stage.ToString() + '#' + difficulty.ToString();

    var qg = QuestGroupObject.GetQuestArea(section);
    if (sectionLabel != null && qg != null) {
      sectionLabel.text = LanguageLoader.GetInstance().GetCaption(qg.name);
    }

    QuestObject qo = QuestObject.GetQuestObject(stage, section);
    if (qo != null) {
      int cost = qo.cost;
      // Finds a stageApMul activity that covers this quest. An empty stage list covers every
      // quest. An entry for this section with no IDs covers its whole section. Otherwise the stage
      // must be listed, and only the first entry whose region matches is checked.
      var mul = ClientData.instance.GetActivityDataObject (
                  (data)=> {
                    if (data.type != "stageApMul")
                      return false;
                    if (data.stage.Count == 0)
                      return true;
                    foreach (var sO in data.stage) {
                      if (sO.region != section)
                        continue;
                      if (sO.ids.Count == 0)
                        return true;
                      foreach (var stageId in sO.ids) {
                        if (stageId == stage) {
                          return true;
                        }
                      }
                      return false;
                    }
                    return false;
                  });
      if (mul != null) {
        // mul.value is in thousandths. Cost 10 with value 500 gives 10*500/1000 = 5. Integer
        // division truncates, so cost 1 with value 500 gives 0, which is raised to 1 below.
        cost = cost * mul.value / 1000;
      }
      if (cost < 1)
        cost = 1;
      apCostLabel.text = string.Format(Caption.Get("ConsumeAP_n"), cost);
      apCost = cost;

      if (stageLabel != null) {
        // A non-empty nameOR is shown as is in place of the localized quest name.
        if (string.IsNullOrEmpty(qo.nameOR))
          stageLabel.text = LanguageLoader.GetInstance().GetCaption(qo.name);
        else
          stageLabel.text = qo.nameOR;
      }
      
      // The difficulty caption is shown only when firstRewards has more than one entry; otherwise
      // the label is blanked.
      if (diffLabel != null && qo.firstRewards.Count > 1)
        diffLabel.text = Caption.Get("QuestDiff_" + difficulty);
      else if (diffLabel != null)
        diffLabel.text = string.Empty;

      // firstRewards is indexed by difficulty, so difficulty must be below its count.
      RewardInfo reward = ClientData.GetRewardInfo(qo.firstRewards[difficulty]);

      var hasFirstReward = reward != null && reward.content != null && reward.content.Count > 0;
      var isPassed = ClientData.instance.UserData.QuestPassed(section, stage, difficulty);

      // A reward on a passed quest shows the chest sprite. A reward not yet earned shows the
      // explanation icon. No reward clears the sprite. Reward details can be viewed only after the
      // quest is passed.
      if (hasFirstReward && isPassed) {
        rewardSprite.spriteName = QuestStageCard.GetChestByQuest(true, section,
            stage, difficulty);
      }
      else if (hasFirstReward) {
        rewardSprite.spriteName = "icon_explanation01";
      }
      else {
        rewardSprite.spriteName = string.Empty;
      }
      riTips.canWatchInfo = isPassed;

      // The label keeps its previous text when no level is listed for this difficulty.
      if (qo.levels != null && difficulty < qo.levels.Count)
        recommandLvLabel.text = qo.levels[difficulty].ToString();

      open = true;

      // Slot id -1 marks a teammate slot and -2 a reinforcement slot. These flags decide which
      // parts of Teammates are usable, and hasReinforcementsField also decides whether goStage
      // asks for a random ally.
      hasTeammate = qo.allies.Exists((QuestObject.UnitSlot uSlot) => {
        return uSlot.id == -1;
      });

      Teammates.SetTeammateUsgae(hasTeammate);


      hasReinforcementsField = qo.allies.Exists(uslot => uslot.id == -2);

      Teammates.SetAllyUsage(hasReinforcementsField);

      if(Teammates.shiningState != null){
        Teammates.shiningState.gameObject.SetActive(hasTeammate && !firstopen); //限定只有第一次打開這頁才會出現
        firstopen = true;
      }
      // The level bonus applies only when a threshold exists for this difficulty and is greater
      // than zero.
      bool hasLvbonus =
        qo.levelBonusThres != null && 
        difficulty < qo.levelBonusThres.Count &&
        qo.levelBonusThres[difficulty] > 0;
      SetupBtn(hasLvbonus);
      if (hasLvbonus) {
        degradationLv = qo.levelBonusThres[difficulty];
      }
    }
    else {
      SetupBtn (false);
    }

    if (SupplyBtn != null)
      SupplyBtn.gameObject.SetActive(hasTeammate);

    //清空快取
    ClientData.instance.allyUserCache = null;
    ClientData.instance.allyAvatarCache = null;

    return open;
  }

  // For swip team.
  public void SetTeamIdx(int idx) {
    selectTeamIdx = idx;
    if (Teammates != null) {
      Teammates.RefreshCards(selectTeamIdx);
    }
  }

  // Commit start
  public void Commit () {
    ButtonSFX.ins.Open ();
    // With too little AP, the player goes to the AP recovery page with the needed amount and
    // nothing else runs.
    int ap = ClientData.instance.UserData.GetAP ();
    if (ap < apCost) {
      UIFrameManager.OpenApRecoverPage("/questpage", apCost);
      return;
    }else {
       InitialSupplySkill();
       // The supply dialog opens only when there are skills to buy, BaseLobbyMode allows asking,
       // the quest has a teammate slot and the player has gold for the whole total. Otherwise the
       // stage starts directly.
       if (supplySkillList != null && supplySkillList.Count > 0 && 
         BaseLobbyMode.instance.CanAskSupplySkill() && hasTeammate &&
         ClientData.instance.UserData.gold >= supTotalCost) {
         // Every callback first saves the don't-ask tick. The first then buys and goes straight to
         // the stage without the success prompt. The second starts the stage without buying. The
         // third only saves the tick.
         BaseLobbyMode.instance.OpenSupplySkill(checkMinSkillNum, supplyMinSkillNum,
           supSkillIDList, supTotalCost, true, 
           Caption.Get("DeployUnit"), (go) => {
             CheckDontAskSupply(go);
             needAskGoStage = false;
             BuySkills(go);
           }, (go) => {
             CheckDontAskSupply(go);
             GoStage(go);
           }, (go) => {
             CheckDontAskSupply(go);
           });
      }
      else
        GoStage(null);
    }
  }

  /// <summary>
  /// Static, so it is shared by all pages. A CommitUseItem call that starts while an earlier one is
  /// still running returns at once.
  /// </summary>
  private static bool lockUseItem = false;

  /// <summary>
  /// Each of these handlers starts CommitUseItem with a fixed item ID: 0, 1 or 2.
  /// </summary>
  private void UseItem0(GameObject go){
    StopCoroutine ("CommitUseItem");
    StartCoroutine (CommitUseItem(0));
  }
  private void UseItem1(GameObject go){
    StopCoroutine ("CommitUseItem");
    StartCoroutine (CommitUseItem(1));
  }
  private void UseItem2(GameObject go){
    StopCoroutine ("CommitUseItem");
    StartCoroutine (CommitUseItem(2));
  }

  private IEnumerator CommitUseItem(int itemId){
    if (lockUseItem)
      yield break;
    lockUseItem = true;
    BaseLobbyMode.instance.OpenConnectingPage ();
    // Pending team changes are committed before the item is used. The nested coroutines are
    // stepped with MoveNext so that they run inside this one.
    if (BaseLobbyMode.deployCommitTeammate) {
      IEnumerator commitE = BaseLobbyMode.instance.CommitTeamDataBackground (true);
      while (commitE.MoveNext())
        yield return commitE.Current;
    }
    IEnumerator e = BaseLobbyMode.instance.UseItem (itemId, 1, "use", -1, -1, null, null);
    while (e.MoveNext())
      yield return e.Current;
    BaseLobbyMode.instance.CloseConnectingPage ();
    lockUseItem = false;
  }

  private void CheckDontAskSupply(GameObject go) {
    SupplySkillsPage supplySkillsPage = go.GetComponent<SupplySkillsPage>();
    // The don't-ask setting is saved only when the tick box is visible and ticked.
    if (supplySkillsPage != null && 
      supplySkillsPage.CheckTicksSprite.gameObject.activeSelf &&
      supplySkillsPage.GetTickCheck())
        BaseLobbyMode.instance.SetDontAskSupplySkill();
  }

  private void GoStage(GameObject go) {
    // The GameObject argument is not used; the launch always runs goStage.
    CoroutineHub.GetInstance().StartCoroutine(goStage());
  }
  // Commit End

  public void SupplySkills() {
    // Opens the supply dialog from its own button with no cancel callbacks. needAskGoStage makes
    // the purchase show a success message whose confirm starts the stage.
    ButtonSFX.ins.Open();
    InitialSupplySkill();
    needAskGoStage = true;
    BaseLobbyMode.instance.OpenSupplySkill(checkMinSkillNum, supplyMinSkillNum,
      supSkillIDList, supTotalCost, false, string.Empty, BuySkills, null, null);
  }

  private void BuySkills(GameObject go) {
    if (ClientData.instance.UserData.gold < supTotalCost) {
      BaseLobbyMode.instance.OpenMsg(
        Caption.Get("Error"),
        Caption.Get("error_NotEnough_gold"),
        null);
      return;
    }

    // && binds tighter than ||, so either page needing a refresh sets deployCommitTeammate.
    // goStage and CommitUseItem check that flag and commit the team before they talk to the
    // server.
    if (Teammates != null && Teammates.CheckNeedRefreshTeammate() ||
        UnitListPage != null && UnitListPage.CheckNeedRefreshTeammate()) {
      BaseLobbyMode.deployCommitTeammate = true;
    }

    List<Dictionary<string, object>> boughtItems = new List<Dictionary<string, object>>();
    // Each skill becomes one record. For example, skill 5 with count 2 gives type 1, ID 5, count
    // 2.
    foreach (var skill in supplySkillList) {
      Dictionary<string, object> dic = new Dictionary<string, object>();
      dic.Add("type", 1);
      dic.Add("ID", skill.Key);
      dic.Add("count", skill.Value);
      boughtItems.Add(dic);
    }
    CoroutineHub.GetInstance().StopCoroutine("BuyStuffs");
    // After the purchase, the teammate cards are redrawn for the current team. Then either a
    // success message leads to GoStage, or the stage starts at once.
    CoroutineHub.GetInstance().StartCoroutine(BaseLobbyMode.instance.BuyStuffs(boughtItems, () => {
      if (Teammates != null) {
        Teammates.RefreshCards(ClientData.instance.UserData.teamCurrent);
      }
      if (needAskGoStage) {
        BaseLobbyMode.instance.OpenMsg(
          Caption.Get("Success"),
          Caption.Get("SupplySuccess"),
          GoStage,
          null);
      }
      else
        GoStage(go);
    }));
  }
  
  private void InitialSupplySkill() {
    // The ID list is reused and cleared rather than replaced, and it is filled in the same order
    // as supplySkillList.
    if (supSkillIDList == null) {
      supSkillIDList = new List<int>();
    }
    else {
      supSkillIDList.Clear();
    }
    
    supplySkillList = ClientData.instance.UserData.CheckSkillPossessed(checkMinSkillNum, 
      supplyMinSkillNum);
    if (supplySkillList == null || supplySkillList.Count == 0)
      return;
    supTotalCost = 0;
    foreach (var skill in supplySkillList) {
      supSkillIDList.Add(skill.Key);
      ClientData.ShopItem si = ClientData.instance.GetShopContent(ShopItemType.Skill, skill.Key);
      // Only items priced in currency 0 add to the gold total; price 100 with count 3 adds 300. A
      // skill without a shop entry adds nothing.
      if (si != null && si.currency == 0)
        supTotalCost += si.price * skill.Value;
    }
  }

  public void goQuestInfo(){
    // Toggles the quest info page on and off.
    if (!questInfoActive) openQuest();
    else closeQuest();
  }
  private void openQuest(){
    questInfoPage.Setup (this,section, stage, difficulty);
    BaseLobbyMode.instance.OpenQuestInfoPage ();
    // questInfoActive is still false here, so the teammate panels are hidden while the info page
    // is shown.
    if (Teammates != null) {
      Teammates.gameObject.SetActive (questInfoActive);
    }
    if(ShareTeammatesObj != null){
      ShareTeammatesObj.SetActive (questInfoActive);
    }
    questInfoActive = true;
  }
  private void closeQuest(){
    BaseLobbyMode.instance.CloseQuestInfoPage ();
    if (Teammates != null) {
      Teammates.gameObject.SetActive (questInfoActive);
    }
    if(ShareTeammatesObj != null){
      ShareTeammatesObj.SetActive (questInfoActive);
    }
    questInfoActive = false;
  }

  private IEnumerator goStage() {
    BaseLobbyMode.instance.OpenLoadingPage ();

    // Team changes flagged by BuySkills or elsewhere are sent to the server before the stage is
    // created.
    if (BaseLobbyMode.deployCommitTeammate) {
      IEnumerator commitE = BaseLobbyMode.instance.CommitTeamDataBackground (true);
      while (commitE.MoveNext())
        yield return commitE.Current;
    }

    IEnumerator e;
    ServerResponseObject SRO;

    // Maps each UID to unit IDs: the player's whole current team, plus the first unit of a friend
    // ally's team when ally data is cached.
    Dictionary<string, int[]> userUnits = new Dictionary<string, int[]>();
    userUnits[ClientData.instance.UserData.UID] = ClientData.instance.UserData.GetTeamList().ToArray();
    if (ClientData.instance.allyUserCache != null) {
      List<int> allyTeamList = ClientData.instance.allyUserCache.GetTeamList();
      if (QuestPassData.allyIsFriend && allyTeamList != null && allyTeamList.Count > 0) {
        string allyUID = QuestPassData.allyUID;
        userUnits[allyUID] = new int[] { allyTeamList[0] };
      }
    }

    int noRandomAlly = ClientFlag.Get("noRandomAlly");
    Dictionary<string, object> param2 = null;

    //對支援隊友進行修改，原本是只要是有支援隊友的欄位就會強制出現一個支援隊友，如果有修正flag加1才會修改規則
    //變成如果有支援隊友欄位且有色片上該欄位則有機率出現不叫支援隊友因為不會設定玩家為ID所以達到出現支援隊友的效果
    if (noRandomAlly <= 0 && !QuestPassData.allyIsFriend && !isPvP && hasReinforcementsField) {
      param2 = new Dictionary<string, object>();
      SRO = new ServerResponseObject();
      param2.Add("UID", ClientData.instance.UserData.UID);
      param2.Add("friends", ClientData.instance.UserData.friends);
  
      e = ServerUtil.RESTCall("RandomAlly", param2, SRO);
      while (e.MoveNext())
        yield return e.Current;
      // A failed call or an empty result leaves the ally cache as it was.
      if (!SRO.IsFailed && !string.IsNullOrEmpty(SRO.Result)) {
        ClientData.instance.allyUserCache = JsonMapper.ToObject<UserDataObject>(SRO.Result);
        QuestPassData.allyUID = ClientData.instance.allyUserCache.UID;
      
        List<string> UIDs = new List<string>();
        UIDs.Add(QuestPassData.allyUID);
        
        e = ClientData.instance.FetchAvatar(UIDs,
                                              (ao) => {
          // The avatar cache is cleared first, so an empty fetch leaves it null.
          ClientData.instance.allyAvatarCache = null;
          if (ao == null || ao.Count == 0) {
            return;
          }
          ClientData.instance.allyAvatarCache = ao[0];
        }, null);
        while (e.MoveNext())
          yield return e.Current;
      }
    }


    // For example, section 3, stage 12 and difficulty 1 give "/questpage/3/12+1".
    string backQuestURL = "/questpage/" + section.ToString() +
                          "/" + stage.ToString() + '+' + difficulty.ToString();
    BaseLobbyMode.backQuestURL = backQuestURL;

    var param = new Dictionary<string, object>();
    param.Add("UID", ClientData.instance.UserData.UID);
    param.Add("region", section);
    param.Add("questID", stage);
    param.Add("difficulty", difficulty);
    param.Add("userUnits", userUnits);

    if (isPvP) {
      // PvP needs PvPRankingObjIndex to point into PvPRankingDataList, which supplies the
      // opponent's UID.
      string enemyUID = ClientData.instance.PvPRankingDataList[ClientData.instance.PvPRankingObjIndex].UID;
      param.Add("enemyUID", enemyUID);
    }

    SRO = new ServerResponseObject();
    e = ServerUtil.RESTCall("CreateStage", param, SRO);
    if (e.MoveNext())
      yield return e.Current;
    while (e.MoveNext())
      yield return e.Current;

    // On a failed call the UISystem scene is reloaded after two seconds.
    if (SRO.IsFailed) {
      Debug.LogWarning("CreateStage Failed!");
      yield return new WaitForSeconds(2);
      Application.LoadLevel("UISystem");
      yield break;
    }
    // These two known results map to their own error captions. The loading page is closed before
    // the message is shown.
    if (SRO.Result == "not_enough_ap" || SRO.Result == "incorrect_time") {
      Debug.Log(SRO.Result);
      yield return new WaitForSeconds(2);
      BaseLobbyMode.instance.CloseLoadingPage();
      string errorMsgKey = "NotEnoughAP";
      if (SRO.Result == "incorrect_time") {
        errorMsgKey = "error_errorIncorrectTime";
      }
      BaseLobbyMode.instance.OpenMsg(Caption.Get("Error"), Caption.Get(errorMsgKey), delegate(GameObject go){
      });
      yield break;
    }

    // Any other result that is not a JSON object is used as a caption key for the error text.
    if (!SRO.Result.StartsWith("{")) {
      string errMsg = Caption.Get(SRO.Result);
      yield return new WaitForSeconds(2);
      BaseLobbyMode.instance.CloseLoadingPage();
      BaseLobbyMode.instance.OpenMsg(Caption.Get("Error"), errMsg, delegate(GameObject go){
      });
      yield break;
    }

    // 戰鬥data
    ClientData.instance.stageCache = JsonMapper.ToObject<StageCache>(SRO.Result);
    BaseLobbyMode.instance.UpdateAlarm(-ClientData.instance.stageCache.cost);

    // 關掉音樂
    MusicManager.stop(0.0f);
    // QuestPassData carries the quest into the stage scene. The area name and opened chest count
    // are reset for the new run.
    QuestPassData.StageID = stage;
    QuestPassData.AreaName = string.Empty;
    QuestPassData.AreaID = section;
    QuestPassData.OpenedChest = 0;
    QuestPassData.IsPvP = isPvP;
    QuestPassData.difficulty = difficulty;
    InitPrefab.GoStageScene();
  }

  // For swip ally.
  public void SetAllyID(int ID, string UID) {
    // Passing -1 with an empty UID clears the choice. Teammates is redrawn when present.
    allyID = ID;
    allyUID = UID;
    if (Teammates != null) {
      Teammates.RefreshAlly(allyID, allyUID);
    }
  }
  public void GetAllyID(out int gID, out string gUID) {
    gID = allyID;
    gUID = allyUID;
  }

  #region ally choose
  public void UpdateAllyList() {
    StopCoroutine("updateAllyList");
    StartCoroutine(updateAllyList());
  }

  private IEnumerator updateAllyList() {
    BaseLobbyMode.instance.OpenConnectingPage();
    // Loads the friends' user data with allyIgnoreArr, then their avatars, then the server time.
    // Each cache is set to null first and stays null on an empty result.
    IEnumerator e = ClientData.instance.FetchUserData(ClientData.instance.UserData.friends,
      (udo) => {
      ClientData.instance.friendUserDataCache = null;
      if (udo == null || udo.Count == 0) {
        return;
      }
      ClientData.instance.friendUserDataCache = udo;
    }, null, allyIgnoreArr);
    while (e.MoveNext())
      yield return e.Current;

    e = ClientData.instance.FetchAvatar(ClientData.instance.UserData.friends,
      (ao) => {
      ClientData.instance.friendAvatarCache = null;
      if (ao == null || ao.Count == 0) {
        return;
      }
      ClientData.instance.friendAvatarCache = ao;
    }, null);
    while (e.MoveNext())
      yield return e.Current;

    Dictionary<string, object> param = new Dictionary<string, object>();
    ServerResponseObject SRO = new ServerResponseObject();
    e = ServerUtil.RESTCall("GetServerTime", param, SRO);
    while (e.MoveNext())
      yield return e.Current;
    // serverSec keeps its previous value when the call fails.
    if (!SRO.IsFailed) {
      serverSec = long.Parse(SRO.Result);
    }
    
    BaseLobbyMode.instance.CloseConnectingPage();
  }

  public long GetServerTime() {
    return serverSec;
  }

  /// <summary>
  /// These names are passed to FetchUserData when friend data is loaded.
  /// </summary>
  public static string[] allyIgnoreArr = new string[]{
      "PVP",
      "Stage",
      "Item",
      "Gold",
      "Gem",
      "Friends",
      "LotteryProbability",
      "Title"
    };
  #endregion

  private void SetupBtn(bool hasLVBonus) {
    if (LevelBonusBtn != null)
      LevelBonusBtn.gameObject.SetActive(hasLVBonus);
    
    // Every Setup clears the level reduction choice and its tick, so the choice never carries over
    // to another quest.
    BaseLobbyMode.wantDegradateLevel = false;
    if (lvBonusCheckSprite != null)
      lvBonusCheckSprite.gameObject.SetActive(false);
  }

  public void DegradateLevel() {
    // Does nothing when the button is not active in the hierarchy, which includes when SetupBtn
    // has hidden it.
    if (!LevelBonusBtn.gameObject.activeInHierarchy) {
      return;
    }
    
    // Confirming turns on the level reduction and its tick; cancelling turns both off.
    BaseLobbyMode.instance.OpenMsg(
      Caption.Get("DegradationLevel"),
      string.Format(Caption.Get("DegradationLevelMsg"), degradationLv),
      (go) => {
        BaseLobbyMode.wantDegradateLevel = true;
        lvBonusCheckSprite.gameObject.SetActive(true);
      },
      (go) => {
        BaseLobbyMode.wantDegradateLevel = false;
        lvBonusCheckSprite.gameObject.SetActive(false);
      }
    );
  }
  
  public void SelectTeammate(UnitsCard target) {
    if (target == null || UnitListPage == null) {
      Debug.LogError("WTF?!!! target : " + target + ", SelectUnit : " + UnitListPage);
      return;
    }
    if (target.btnController != null) {
      // The unit list's back button returns to the card's own URL, but only when the card has a
      // button controller.
      UnitListPage.backButton.SetGoURL(target.btnController.location.URL);
    }
    UnitListPage.SetSwitchTarget(target.unitID, Teammates.GetTeammateIdx(target));
  }

  #endregion
}
