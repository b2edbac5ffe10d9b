/*
 * Runs the guild-versus-guild arena screen: the top bar, the home page with its battle log and
 * chat, the team picker page and the result page. All data comes from ClientData.instance.kgArena
 * and UserData. Update redraws the countdown labels every frame, while scores, defence, logs and
 * chat are redrawn once after UpdateData sets a flag. Click handlers record an AttackType and open
 * the team page; ClickChooseTeam then stores chooseTeamIndex and either offers a cooldown reset or
 * calls ClickGoFight, which starts the matching network coroutine. Each coroutine steps a kgArena
 * enumerator and reacts to the response's IsDone, Success, Retry and ResetData flags.
 */
using UnityEngine;
using System.Collections;

public class GVGbasicPage : MonoBehaviour {
	// top part
	public UILabel myKnightName;
	public UILabel myScore;
	public UIProgressBar myDefendBar;
	public UILabel myDefendNumLabel;
	
	public UILabel enemyKnightName;
	public UILabel enemyScore;
	public UIProgressBar enemyDefendBar;
	public UILabel enemyDefendNumLabel;
	public UILabel timeLabel;

	// home page
	public GameObject basicPage;
	/// <summary>
	/// The battle and chat lists are appended to by SetBattleInfo and SetChatRoom, and only
	/// ResetData empties them.
	/// </summary>
	public UITextList battleInfoLabel;
	public UITextList chatRoomLabel;
	public UIInput chatRoomSendLabel;
	/// <summary>
	/// Holds the chat text captured by SendMsg, so the posting coroutine sends what was typed even
	/// though the input box is cleared at once.
	/// </summary>
	private string postMessage;

	public UILabel enemyAttackNumLabel;

	public UnitsCard teamHeadCard_1;
	public UnitsCard teamHeadCard_2;
	public UnitsCard teamHeadCard_3;
	public UILabel headColdDownLabel_1;
	public UILabel headColdDownLabel_2;
	public UILabel headColdDownLabel_3;
	public GameObject headColdDownBlack_1;
	public GameObject headColdDownBlack_2;
	public GameObject headColdDownBlack_3;
	public UILabel attackLabel;

	// attack page
	public GameObject attackPage;
	public UnitsCard[] unitsCardTeam_1;
	public UnitsCard[] unitsCardTeam_2;
	public UnitsCard[] unitsCardTeam_3;
	public UILabel teamColdDownLabel_1;
	public UILabel teamColdDownLabel_2;
	public UILabel teamColdDownLabel_3;
	public GameObject teamColdDownBlack_1;
	public GameObject teamColdDownBlack_2;
	public GameObject teamColdDownBlack_3;

	public GameObject resultPage;
	public UILabel resultWinTeamLabel;
	public UILabel resultScoreLabel;
	public UILabel resultTeamPlayersNameLabel;
	public UILabel resultRewardLabel;

	/// <summary>
	/// Set by the ClickGo and ClickToFix handlers before the team page opens, and read by
	/// ClickGoFight to pick which request coroutine runs.
	/// </summary>
	public enum AttackType {attack, defend, fix}
	/// <summary>
	/// Team slot 0 to 2, set by ClickChooseTeam; every request coroutine sends this index.
	/// </summary>
	private int chooseTeamIndex = 0;
	/// <summary>
	/// Set by UpdateData and consumed by the next Update, so several UpdateData calls within one
	/// frame cause a single redraw.
	/// </summary>
	private bool bNeedUpdateData = false;
	private bool bCheckTeamColdDown_1 = true;
	private bool bCheckTeamColdDown_2 = true;
	private bool bCheckTeamColdDown_3 = true;
	private AttackType attackType = AttackType.attack;

	// other part
	public static double commentGap = 30;
	public static string msgBoxURL = "/message/";
	private System.DateTime lastCommentTime;
	public MessagePage msgBox;

	void Start() {
		ResetData();
		SetHomeTeamHeadInfo();
	}
	
	/// <summary>
	/// The countdown labels change every second, so they are redrawn each frame; the arena data
	/// waits for the flag.
	/// </summary>
	void Update() {
		SetHeadColdDownLabel();
		SetTeamColdDownLabel();
		SetTimeLabel();
		if (bNeedUpdateData) {
			SetTopInfo();
			SetEnemyAttackInfo();
			SetBattleInfo();
			SetChatRoom();
			SetScoreInfo();
			SetDeffenceValue();

			// Clearing the flag stops the log and chat lines from being appended again on the next
			// frame.
			bNeedUpdateData = false;
		}
	}

	public void UpdateData() {
		bNeedUpdateData = true;
	}

	/// <summary>
	/// Start calls this first, so both lists begin empty before any lines are added.
	/// </summary>
	public void ResetData() {
		chatRoomLabel.Clear();
		battleInfoLabel.Clear();
	}

	public void SetTopInfo() {
		myKnightName.text = ClientData.instance.kgArena.GetOurArenaData().name;
		enemyKnightName.text = ClientData.instance.kgArena.GetEnemyArenaData().name;
	}

	public void SetScoreInfo() {
		myScore.text = ClientData.instance.kgArena.GetOurArenaData().score.ToString();
		enemyScore.text = ClientData.instance.kgArena.GetEnemyArenaData().score.ToString();
	}

	public void SetDeffenceValue() {
		myDefendNumLabel.text = ClientData.instance.kgArena.GetOurArenaData().curDeffence + " /" + ClientData.instance.kgArena.GetOurArenaData().maxDeffence;
		enemyDefendNumLabel.text = ClientData.instance.kgArena.GetEnemyArenaData().curDeffence + " /" + ClientData.instance.kgArena.GetEnemyArenaData().maxDeffence;
		// The cast makes this a float division: a defence of 30 out of 120 gives 0.25 for the bar,
		// not the integer 0.
		myDefendBar.value = (float)ClientData.instance.kgArena.GetOurArenaData().curDeffence / ClientData.instance.kgArena.GetOurArenaData().maxDeffence;
		enemyDefendBar.value = (float)ClientData.instance.kgArena.GetEnemyArenaData().curDeffence / ClientData.instance.kgArena.GetEnemyArenaData().maxDeffence;
	}

	public void SetBattleInfo() {
		// Each recent entry becomes one log line. The guild name chosen below is the side opposite
		// the entry's guild, and only the castle message uses it.
		GuildArenaInfo[] infos = ClientData.instance.kgArena.GetRecentArenaInfoData();
		for (int i = 0; i < infos.Length; ++i) {
			string clolor = "[FFFFFF]";
			string guild = string.Empty;
			if (infos[i].guild == ArenaInfoGuild.Enemy) {
				clolor += "[FFFFFF]";
				guild = ClientData.instance.kgArena.GetOurArenaData().name;
			} else if (infos[i].guild == ArenaInfoGuild.Our) {
				clolor += "[FFFFFF]";
				guild = ClientData.instance.kgArena.GetEnemyArenaData().name;
			}

			// msg starts as the colour tag, but every matched type below assigns a new string;
			// only an unmatched type keeps the bare tag before [-] is added.
			string msg = clolor;
			if (infos[i].type == ArenaInfoType.AttackEnemyWin) {
				msg = infos[i].mainUser + Caption.Get("GVGHintAttackEnemyWin") + infos[i].subUser;
			} else if (infos[i].type == ArenaInfoType.AttackEnemyCastleWin) {
				msg = infos[i].mainUser + string.Format(Caption.Get("GVGHintAttackEnemyCastleWin"), guild, infos[i].value);
			} else if (infos[i].type == ArenaInfoType.RepairCastle) {
				msg = infos[i].mainUser + string.Format(Caption.Get("GVGHintRepairCastle"), infos[i].value);
			} else if (infos[i].type == ArenaInfoType.EnterArena) {
				msg = infos[i].mainUser + Caption.Get("GVGHintEnterArena");
			} else if (infos[i].type == ArenaInfoType.AttackEnemy) {
				msg = infos[i].mainUser + Caption.Get("GVGHintAttackEnemy");
			} else if (infos[i].type == ArenaInfoType.ToFackAttacker) {
				msg = infos[i].mainUser + string.Format(Caption.Get("GVGHintToFackAttacker"), infos[i].subUser);
			} 
			// In NGUI markup, [-] closes the most recent colour tag.
			msg += "[-]";
			battleInfoLabel.Add(msg);
		}
	}

	public void SetChatRoom() {
		// Each chat entry is shown as name:text.
		GuildChat[] chats = ClientData.instance.kgArena.GetRecentChatData();
        for (int i = 0; i < chats.Length; ++i) {
			string msg = chats[i].name + ":" + chats[i].text;
			chatRoomLabel.Add(msg);
		}
	}

	public void SetTimeLabel() {
		// The remaining seconds are split into minutes and seconds, so 125 seconds shows as 2:5;
		// the seconds are not zero-padded.
		int time = (int)ClientData.instance.kgArena.GetArenaLeftTime();
		timeLabel.text = (time / 60).ToString() + ":" + ((int)(time % 60)).ToString();
	}

	public void SetHomeTeamHeadInfo() {
		// Only the first id in each team list is shown, as that team's head card, so the list
		// needs at least one entry. An id of zero or less resets the card to empty.
		System.Collections.Generic.List<int> list = ClientData.instance.UserData.GetKnightGVGTeamList(0);
		if (list[0] > 0)
			teamHeadCard_1.Setup(list[0], UnitCardType.shortdata, false, false, string.Empty);
		else
			teamHeadCard_1.Refresh();
		list = ClientData.instance.UserData.GetKnightGVGTeamList(1);
		if (list[0] > 0)
			teamHeadCard_2.Setup(list[0], UnitCardType.shortdata, false, false, string.Empty);
		else
			teamHeadCard_2.Refresh();
		list = ClientData.instance.UserData.GetKnightGVGTeamList(2);
		if (list[0] > 0)
			teamHeadCard_3.Setup(list[0], UnitCardType.shortdata, false, false, string.Empty);
		else
			teamHeadCard_3.Refresh();

		SetHeadColdDownLabel();
	}

	public void SetHeadColdDownLabel() {
		// count tallies the teams whose cooldown is zero, which are the teams free to fight.
		int count = 0;
		long num = ClientData.instance.kgArena.GetClientCoolDownLeftTime(0);
		if (num != 0) {
			headColdDownBlack_1.SetActive(true);
			// For example, 90 seconds left shows the black cover and the text 1:30.
			headColdDownLabel_1.text = ((int)(num / 60)).ToString() + ":" + ((int)(num % 60)).ToString();
		} else {
			headColdDownBlack_1.SetActive(false);
			headColdDownLabel_1.text = string.Empty;
			++count;
		}

		num = ClientData.instance.kgArena.GetClientCoolDownLeftTime(1);
		if (num != 0) {
			headColdDownBlack_2.SetActive(true);
			headColdDownLabel_2.text = ((int)(num / 60)).ToString() + ":" + ((int)(num % 60)).ToString();
		} else {
			headColdDownBlack_2.SetActive(false);
			headColdDownLabel_2.text = string.Empty;
			++count;
		}

		num = ClientData.instance.kgArena.GetClientCoolDownLeftTime(2);
		if (num != 0) {
			headColdDownBlack_3.SetActive(true);
			headColdDownLabel_3.text = ((int)(num / 60)).ToString() + ":" + ((int)(num % 60)).ToString();
		} else {
			headColdDownBlack_3.SetActive(false);
			headColdDownLabel_3.text = string.Empty;
			++count;
		}

		// When no attack is running, the label states how many teams are ready; cooldowns of 0, 90
		// and 0 give a count of 2. During an attack it shows the wait time, or the wait-in caption
		// once the wait reaches zero.
		if (ClientData.instance.kgArena.IsAttacking() == false) {
			attackLabel.text = string.Format(Caption.Get("GVGAttackMsg_1"), count.ToString());
		} else {
			if (ClientData.instance.kgArena.GetClientAttackWaitLeftTime() != 0) {
				attackLabel.text = string.Format(Caption.Get("GVGAttackMsg_2"), ClientData.instance.kgArena.GetClientAttackWaitLeftTime().ToString());
			} else {
				attackLabel.text = Caption.Get("GVGAttackWaitIn");
			}
		}
	}

	// attack page functions
	public void SetTeamListPage() {
		attackPage.SetActive(true);
		int i = 0;

		// All six slots of each team are reset first, so slots past a shorter team list show
		// empty. Each card array needs at least six entries, and each team list may hold at most
		// six.
		for (i = 0; i < 6; ++i) {
			unitsCardTeam_1[i].Refresh();
			unitsCardTeam_2[i].Refresh();
			unitsCardTeam_3[i].Refresh();
		}
		System.Collections.Generic.List<int> list = ClientData.instance.UserData.GetKnightGVGTeamList(0);
		for (i = 0; i < list.Count; ++i) {
			if (list[i] > 0)
				unitsCardTeam_1[i].Setup(list[i], UnitCardType.shortdata, false, false, string.Empty);
		}
		list = ClientData.instance.UserData.GetKnightGVGTeamList(1);
		for (i = 0; i < list.Count; ++i) {
			if (list[i] > 0)
				unitsCardTeam_2[i].Setup(list[i], UnitCardType.shortdata, false, false, string.Empty);
		}
		list = ClientData.instance.UserData.GetKnightGVGTeamList(2);
		for (i = 0; i < list.Count; ++i) {
			if (list[i] > 0)
				unitsCardTeam_3[i].Setup(list[i], UnitCardType.shortdata, false, false, string.Empty);
		}

		SetTeamColdDownLabel();
	}

	public void CloseTeamListPage() {
		attackPage.SetActive(false);
	}

	/// <summary>
	/// Uses the same cooldown formatting as the head labels, without the ready count. Update calls
	/// it every frame, even while the team page is hidden.
	/// </summary>
	public void SetTeamColdDownLabel() {
		long num = ClientData.instance.kgArena.GetClientCoolDownLeftTime(0);
		if (num != 0) {
			teamColdDownBlack_1.SetActive(true);
			teamColdDownLabel_1.text = ((int)(num / 60)).ToString() + ":" + ((int)(num % 60)).ToString();
		} else {
			teamColdDownBlack_1.SetActive(false);
			teamColdDownLabel_1.text = string.Empty;
		}

		num = ClientData.instance.kgArena.GetClientCoolDownLeftTime(1);
		if (num != 0) {
			teamColdDownBlack_2.SetActive(true);
			teamColdDownLabel_2.text = ((int)(num / 60)).ToString() + ":" + ((int)(num % 60)).ToString();
		} else {
			teamColdDownBlack_2.SetActive(false);
			teamColdDownLabel_2.text = string.Empty;
		}

		num = ClientData.instance.kgArena.GetClientCoolDownLeftTime(2);
		if (num != 0) {
			teamColdDownBlack_3.SetActive(true);
			teamColdDownLabel_3.text = ((int)(num / 60)).ToString() + ":" + ((int)(num % 60)).ToString();
		} else {
			teamColdDownBlack_3.SetActive(false);
			teamColdDownLabel_3.text = string.Empty;
		}
	}

	public void SetEnemyAttackInfo() {
		enemyAttackNumLabel.text = ClientData.instance.kgArena.EnemyNum().ToString();
	}

	public void ClickGoDefendEnemy() {
		attackType = AttackType.defend;
		SetTeamListPage();
	}

	public void ClickGoAttackEnemy() {
		// The click is ignored while an attack is already in progress.
		if (ClientData.instance.kgArena.IsAttacking() == false) {
			attackType = AttackType.attack;
			SetTeamListPage();
		}
	}

	public void ClickToFixEnemy() {
		attackType = AttackType.fix;
		SetTeamListPage();
	}

	/// <summary>
	/// The slot comes from the clicked object's name: the first of 1, 2 or 3 found, checked in that
	/// order. A name containing none of them selects slot 0.
	/// </summary>
	public void ClickChooseTeam(GameObject obj) {
		int index = 0;
		if (obj.name.Contains("1"))
			index = 0;
		else if (obj.name.Contains("2"))
			index = 1;
		else if (obj.name.Contains("3"))
			index = 2;
		// The index is stored in UserData as well as in the local field that the coroutines read.
		ClientData.instance.UserData.knightGVGTeamCurrent = index;
		chooseTeamIndex = index;

		// A team still on server cooldown gets a prompt whose confirm button runs ReduceColdDown;
		// otherwise the fight request starts at once.
		if (ClientData.instance.kgArena.GetServerCoolDownTotalLeftTime(chooseTeamIndex) != 0) {
			OpenMsg(Caption.Get("GVGBuyTeamColdDownTitle"), string.Format(Caption.Get("GVGBuyTeamColdDownLabel"), "itemName"), ReduceColdDown, CloseMsg);
		} else {
			ClickGoFight();
		}
	}

	/// <summary>
	/// Sends the leave request. Only a finished and successful response clears the arena data and
	/// loads the UISystem scene; any other outcome leaves the screen as it is.
	/// </summary>
	private IEnumerator NetBackToHomePage() {
		KnightGuildArenaResponseObject kgao = new KnightGuildArenaResponseObject();
		IEnumerator e = ClientData.instance.kgArena.LeaveArenaAfterAttack(kgao);
		bool retry = true;
		while (retry) {
			retry = false;
			
			while (e.MoveNext()) {
				yield return e.Current;
			}
			
			if (kgao.IsDone) {
				if (kgao.Success == true) {
					ClientData.instance.kgArena.Clear();
					Application.LoadLevel("UISystem");
				}
			}
		}
	}

	/// <summary>
	/// Leaving during an attack asks for confirmation first, with BackHome as the confirm callback;
	/// otherwise the screen leaves directly.
	/// </summary>
	public void BackToHomePage() {
		if (ClientData.instance.kgArena.IsAttacking()) {
			OpenMsg(Caption.Get("GVGBackToHomeTitle"), Caption.Get("GVGBackToHomeMsg"), BackHome, CloseMsg);
		} else {
			BackHome(null);
		}
	}

	public void BackHome(GameObject go) {
		msgBox.gameObject.SetActive(false);
		// StopCoroutine with a name only reaches coroutines started by that name, as this one is,
		// so at most one leave request runs at a time.
		StopCoroutine("NetBackToHomePage");
        StartCoroutine("NetBackToHomePage");
	}

	public void CloseMsg(GameObject go) {
		msgBox.gameObject.SetActive(false);
	}

	public void WaitEnemyDefend() {

	}

	/// <summary>
	/// Each branch stops and restarts its coroutine by name, so repeated clicks keep a single
	/// request of that kind running.
	/// </summary>
	public void ClickGoFight() {
		if (attackType == AttackType.attack) {
			StopCoroutine("NetGoAttack");
        	StartCoroutine("NetGoAttack");
		} else if (attackType == AttackType.defend) {
			StopCoroutine("NetGoDefend");
        	StartCoroutine("NetGoDefend");
		} else if (attackType == AttackType.fix) {
			StopCoroutine("NetGoFix");
        	StartCoroutine("NetGoFix");
		}
	}

	/// <summary>
	/// Sends the attack for the chosen team. Success only hides the team page; no scene change
	/// happens here.
	/// </summary>
	private IEnumerator NetGoAttack() {
		KnightGuildArenaResponseObject kgao = new KnightGuildArenaResponseObject();
		IEnumerator e = ClientData.instance.kgArena.AttackEnemyGuild(kgao, chooseTeamIndex);
		bool retry = true;
		while (retry) {
			retry = false;
			
			// After Retry the request is sent again with a fresh enumerator and response object.
			if (kgao.IsDone) {
				kgao = new KnightGuildArenaResponseObject();
				e = ClientData.instance.kgArena.AttackEnemyGuild(kgao, chooseTeamIndex);
			}
			while (e.MoveNext()) {
				yield return e.Current;
			}
			
			if (kgao.IsDone) {
				if (kgao.Success == true) {
					attackPage.SetActive(false);
				} else if (kgao.Retry == true) {
					retry = true;    
				}
			}
		}
	}

	/// <summary>
	/// Success hides the page and moves to the stage scene. A Retry response resends with a new
	/// response object and enumerator, since the spent pair cannot be stepped again. A ResetData
	/// response shows the cancel-attack message, closes the page and requests a redraw.
	/// </summary>
	private IEnumerator NetGoDefend() {
		KnightGuildArenaResponseObject kgao = new KnightGuildArenaResponseObject();
		IEnumerator e = ClientData.instance.kgArena.ToFaceGuildAttack(kgao, chooseTeamIndex);
		bool retry = true;
		while (retry) {
			retry = false;
			
			while (e.MoveNext()) {
				yield return e.Current;
			}
			
			if (kgao.IsDone) {
				if (kgao.Success == true) {
					attackPage.SetActive(false);
					InitPrefab.GoStageScene();
				} else if (kgao.Retry == true) {
					kgao = new KnightGuildArenaResponseObject();
					e = ClientData.instance.kgArena.ToFaceGuildAttack(kgao, chooseTeamIndex);
					retry = true; 
				} else if (kgao.ResetData == true) {
					OpenMsg(Caption.Get("GVGCancelAttackTitle"), Caption.Get("GVGCancelAttackLabel"), CloseMsg, null);
					attackPage.SetActive(false);
					UpdateData();
				}
			}
		}
	}

	/// <summary>
	/// Sends the castle repair request for the chosen team. Success hides the team page, and a
	/// Retry response resends with a fresh response object and enumerator.
	/// </summary>
	private IEnumerator NetGoFix() {
		KnightGuildArenaResponseObject kgao = new KnightGuildArenaResponseObject();
		IEnumerator e = ClientData.instance.kgArena.RepairCastle(kgao, chooseTeamIndex);
		bool retry = true;
		while (retry) {
			retry = false;
			
			while (e.MoveNext()) {
				yield return e.Current;
			}
			
			if (kgao.IsDone) {
				if (kgao.Success == true) {
					attackPage.SetActive(false);
				} else if (kgao.Retry == true) {
					kgao = new KnightGuildArenaResponseObject();
					e = ClientData.instance.kgArena.RepairCastle(kgao, chooseTeamIndex);
					retry = true;    
				}
			}
		}
	}

	public void ShowFixResult() {
		OpenMsg(Caption.Get("GVGFixTitle"), string.Format(Caption.Get("GVGFixLabel"), "..."), CloseMsg, null);
	}

	/// <summary>
	/// This is the confirm handler of the cooldown prompt: it hides the box and restarts the reset
	/// request by name, so only one reset runs at a time.
	/// </summary>
	public void ReduceColdDown(GameObject go) {
		msgBox.gameObject.SetActive(false);
		StopCoroutine("NetReduceColdDown");
        StartCoroutine("NetReduceColdDown");
	}

	private IEnumerator NetReduceColdDown() {
		KnightGuildArenaResponseObject kgao = new KnightGuildArenaResponseObject();
		IEnumerator e = ClientData.instance.kgArena.ResetArenaTeamCD(kgao, chooseTeamIndex);
		bool retry = true;
		while (retry) {
			retry = false;
			
			while (e.MoveNext()) {
				yield return e.Current;
			}
			
			if (kgao.IsDone) {
				// Only a response marked for retry sends the reset again, with a fresh enumerator.
				if (kgao.Success == true) {
				} else if (kgao.Retry == true) {
					kgao = new KnightGuildArenaResponseObject();
					e = ClientData.instance.kgArena.ResetArenaTeamCD(kgao, chooseTeamIndex);
					retry = true;  
				}
			}
		}
	}

	/// <summary>
	/// Shows only the result page, hiding the other two pages and the countdown label.
	/// </summary>
	public void SetResultPage() {
		resultPage.SetActive(true);
		basicPage.SetActive(false);
		attackPage.SetActive(false);
		timeLabel.enabled = false;
	}

	/// <summary>
	/// Clearing the labels keeps an earlier result from showing when the page opens again.
	/// </summary>
	public void CloseResultPage() {
		resultPage.SetActive(false);
		resultWinTeamLabel.text = string.Empty;
		resultScoreLabel.text = string.Empty;
		resultTeamPlayersNameLabel.text = string.Empty;
		resultRewardLabel.text = string.Empty;
	}

	// other functions
	public void SendMsg() {
		// The text is read from the input's label, and the input is emptied before the request
		// runs.
		ButtonSFX.ins.Click();
		postMessage = chatRoomSendLabel.label.text;
		chatRoomSendLabel.value = string.Empty;
		StopCoroutine("posting");
        StartCoroutine(posting());
	}
	
	/// <summary>
	/// A successful send sets the redraw flag so the chat list picks up the new line; a failed send
	/// shows nothing.
	/// </summary>
	private IEnumerator posting() {
		KnightGuildArenaResponseObject kgao = new KnightGuildArenaResponseObject();
		IEnumerator e = ClientData.instance.kgArena.SendChat(kgao, postMessage);
        while (e.MoveNext()) {
            yield return e.Current;
        }

        if (kgao.IsDone) {
            if (kgao.Success == true) {
                UpdateData();
            }
        }
        
	}

	/// <summary>
	/// Opens the shared message box. yes and no are the callbacks for its two buttons, and callers
	/// offering a single choice pass null for no.
	/// </summary>
	public void OpenMsg(string title, string msg, MessagePage.Callback yes, MessagePage.Callback no) {
        msgBox.gameObject.SetActive(true);
        msgBox.Setup(title, msg, yes, no);
    }
}
