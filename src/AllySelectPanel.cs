/*
 * Lists the player's friends as selectable allies. Enabling the panel fetches friend user data and
 * avatars into ClientData caches and reads the server time, then builds one card per friend, with
 * a cooldown taken from the user's ally cooldown records. Choosing a card passes its index to the
 * parent quest panel and closes this one. Close destroys the generated cards and reactivates the
 * parent.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class AllySelectPanel : MonoBehaviour {
    public GameObject itemPrefab;
    public UIGrid itemGrid;
    public List<AllyCard> Cards;
    public UILabel scoreText, oldScoreText;
    public UIScrollView scrollViewUI;
    public QuestDiffPanel parent;

    /// <summary>
    /// Server time in seconds, kept from the last successful GetServerTime call and used to work
    /// out each card's remaining cooldown.
    /// </summary>
    long serverSec;
    // Use this for initialization
    void Start() {

    }

    // Update is called once per frame
    void Update() {

    }

    /// <summary>
    /// Each enable, including the one from OpenAllyList, refreshes the list.
    /// </summary>
    void OnEnable() {
        if (scrollViewUI == null)
            scrollViewUI = GetComponentInChildren<UIScrollView>();
        UpdateAllyList();
    }

    public void OpenAllyList() {
        SystemSFX.GetInstance().Play("SFX/System/tip");
        gameObject.SetActive(true);
    }

    public void UpdateAllyList() {
        StopCoroutine("updateAllyList");
        StartCoroutine(updateAllyList());
    }

    IEnumerator updateAllyList() {
        LobbyMode.instance.LoadingPanel.Show();

        // Each callback clears its cache first and stores only a non-empty result, so an empty or
        // null result leaves that cache null.
        var fetchUser = ClientData.instance.FetchUserData(ClientData.instance.UserData.friends, udo => {
            ClientData.instance.friendUserDataCache = null;
            if (udo == null || udo.Count == 0)
                return;
            ClientData.instance.friendUserDataCache = udo;
        }, null, ManageFriendsPage.friendIgnoreArr,true);

        // Each fetch is stepped once here so that both requests are under way before either is
        // drained below.
        if (fetchUser.MoveNext()) yield return fetchUser.Current;

        var fetchAvatar = ClientData.instance.FetchAvatar(ClientData.instance.UserData.friends, ao => {
            ClientData.instance.friendAvatarCache = null;
            if (ao == null || ao.Count == 0)
                return;
            ClientData.instance.friendAvatarCache = ao;
        }, null);

        if (fetchAvatar.MoveNext()) yield return fetchAvatar.Current;

        var count = 0;
        while (fetchUser.MoveNext()) yield return fetchUser.Current;

        count = 0;
        while (fetchAvatar.MoveNext()) yield return fetchAvatar.Current;

        var param = new Dictionary<string, object>();
        var SRO = new ServerResponseObject();
        var timeCall = ServerUtil.RESTCall("GetServerTime", param, SRO);
        while (timeCall.MoveNext()) yield return timeCall.Current;
        // If the time request fails, serverSec keeps its previous value.
        if (!SRO.IsFailed) {
            serverSec= long.Parse(SRO.Result);
        }
        LobbyMode.instance.LoadingPanel.Close();

        SetupCards();
    }

    void SetupCards() {
        // With no cached friends, no cards are built.
        if (ClientData.instance.friendUserDataCache == null)
            return;
        var amount = ClientData.instance.friendUserDataCache.Count;
        Debug.LogWarning(amount.ToString());
        for (var i = 0; i < amount; i++) {
            var ud = ClientData.instance.friendUserDataCache[i];
            // Friends with no team are skipped, but indexInList still holds the position in the
            // cache, and that position is what SetAlly passes upward.
            if(ud==null || ud.GetTeamList() == null || ud.GetTeamList().Count <= 0) {
                Debug.LogError("Bad team data!");
                continue;
            }

            var unit = ud.GetLeader();
            var ud2 = ClientData.GetUnitData(unit.id);

            var card = GenCard(ud.GetTeamList()[0]);
            card.indexInList = i;

            AvatarObject ao = null;

            ao = ClientData.GetAvatarFromListWithUID(ClientData.instance.friendAvatarCache, ud.UID);

            // The main character's face comes from the friend's avatar; every other unit already
            // got its face from the resource id in GenCard.
            if (ao != null && UnitDataObject.IsMyMainUnit(unit.id)) {
                card.Face.Setup(ao.gender, ao.faceID, ao.hairID, ao.eyesColorID, ao.hairColorID, ao.skinColorID);
            }
            
            card.NameLabel.text = ao != null ? ao.name : string.Empty;
            card.LevelLabel.text = "Lv." + unit.lv.ToString();
            card.ClassLabel.text = Caption.Get("class_" + ud2._class.ToString());

            var HP = UnitNumericalData.getNewHp(ud2.maxHP, (UnitNumericalData.TalentType)ud2.curveHP, unit.lv);
            card.HPLabel.text = HP.ToString();

            card.sec = 0;
            for (int j = 0; j < ClientData.instance.UserData.allyCoolDownSecs.Count; j++) {
                var useCoolDown = ClientData.instance.UserData.allyCoolDownSecs[j];
                if(useCoolDown.allyUID == ud.UID) {
                    // The cooldown lasts 24 hours from the recorded use. With a recorded second of
                    // 1000 and a server time of 4600, 1000 - 4600 + 86400 leaves 82800 seconds,
                    // about 23 hours. A result of zero or less leaves the card selectable with no
                    // timer.
                    card.sec = (int)(useCoolDown.sec - serverSec + 24 * 3600);
                    if (card.sec > 0) {
                        card.StartUpdateCD();
                    }
                }
            }
        }
        itemGrid.repositionNow = true;
    }

    public void ResetScrollPostion() {

    }

    /// <summary>
    /// Each card is placed under the grid with its local position and scale reset, and is tracked
    /// in Cards so that Close can destroy it.
    /// </summary>
    public AllyCard GenCard(int resourceId) {
        var go = Instantiate(itemPrefab) as GameObject;
        go.transform.parent = itemGrid.transform;
        go.transform.localPosition = Vector3.zero;
        go.transform.localScale = new Vector3(1, 1, 1);
        var card = go.GetComponent<AllyCard>();
        card.parent = this;

        if (card.Face != null && !UnitDataObject.IsMyMainUnit(resourceId)) {
            card.Face.Setup(resourceId);
        }

        Cards.Add(card);

        return card;
    }

    public void SetAlly(int index) {
        parent.SetAllyWithIndex(index);
        Close();
    }

    public void Close() {
        SystemSFX.GetInstance().Play("SFX/System/cancel");
        gameObject.SetActive(false);
        foreach (var v in Cards)
            Destroy(v.gameObject);
        Cards.Clear();
        LobbyMode.instance.CloseMsgBox(null);
        if (parent != null)
            parent.gameObject.SetActive(true);
    }
}
