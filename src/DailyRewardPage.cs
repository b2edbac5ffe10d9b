/*
 * Shows the login reward calendar as a grid of reward cards. When the page opens it fills in
 * default background sprite names, and if the lobby's login-reward status is false it builds the
 * cards and hides the gacha wheel model; closing the page destroys the cards and shows the wheel
 * again. OpenDailyReward fetches the reward list when ClientData has none, then makes ordinary
 * cards for entries 0 to 27 and one bonus card from entry 28.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class DailyRewardPage : UIFramePage
{
    public UIGrid TheGrid;
    public GameObject RewardPrefab;
    public GameObject BonusReward;

    // Sprite Names for Different Package.
    public string Pt_SpriteName;
    public string N_SpriteName;
    public string Pp_SpriteName;

    //temp
    private List<GameObject> rewardList;

    // Use this for initialization
    void Start()
    {
    }

    // Update is called once per frame
    void Update()
    {

    }

    /// <summary>
    /// Fills in a default name only where the field was left empty.
    /// </summary>
    public void SetBGSprite()
    {
        // Set Sprite Name by Publisher

        if (string.IsNullOrEmpty(Pt_SpriteName))
        {
            Pt_SpriteName = "day_prize_01";
        }

        if (string.IsNullOrEmpty(N_SpriteName))
        {
            N_SpriteName = "day_prize_02";
        }

        if (string.IsNullOrEmpty(Pp_SpriteName))
        {
            Pp_SpriteName = "day_prize_00";
        }
    }

    public override void OnOpen(string[] param)
    {
        SetBGSprite();

        // Cards are built only while the lobby's login-reward status is false.
        if (!BaseLobbyMode.instance.GetLoginRewardStatus())
        {
            openList();

            // hide the wheel
            if (BaseLobbyMode.instance.IsGachaPageOpen())
            {
                // The gacha wheel model is hidden only when the gacha page is open.
                GachaContentPage gcp = BaseLobbyMode.instance.GetGachaPage();
                gcp.gachaShowWheel.CloseModel();
            }
        }
        base.OnOpen(param);

    }

    public override void OnClose()
    {
        clearList();

        // show the wheel again
        if (BaseLobbyMode.instance.IsGachaPageOpen())
        {
            GachaContentPage gcp = BaseLobbyMode.instance.GetGachaPage();
            gcp.gachaShowWheel.OpenModel();
        }
        base.OnClose();
    }

    /// <summary>
    /// Creates the list on first use; each card is destroyed after a 0.1-second delay and the list
    /// is emptied at once.
    /// </summary>
    public void clearList()
    {
        if (rewardList == null)
        {
            rewardList = new List<GameObject>();
        }

        foreach (var go in rewardList)
        {
            // The short delay means the old objects stay for a moment after the list is cleared.
            Destroy(go, 0.1f);
        }
        rewardList.Clear();
    }

    public void openList()
    {
        StopCoroutine("OpenDailyReward");
        StartCoroutine(OpenDailyReward());
    }

    /// <summary>
    /// Runs clearList first, which also makes sure rewardList exists before GenCard adds to it.
    /// </summary>
    public IEnumerator OpenDailyReward()
    {
        BaseLobbyMode.instance.OpenConnectingPage();
        clearList();

        // 第三個禮拜沒有資料時的處理
        if (ClientData.loginRewards == null || ClientData.loginRewards.Count < 1)
        {
            // Waits for the list to be fetched when it is missing or empty.
            yield return StartCoroutine(ClientData.GetDailyRewardList());
        }

        ClientData.LoginRewardObject bonusObj = null;

        // Entries 0 to 27 become ordinary cards numbered 1 to 28.
        for (int j = 0; j < ClientData.loginRewards.Count; j++)
        {
            // 後面的七天是幸運大獎
            if (j > 27)
            {
                // Index 28 becomes the bonus entry and the loop stops, so any later entries are
                // not shown.
                bonusObj = ClientData.loginRewards[j];
                break;
            }

            var tempObj = ClientData.loginRewards[j];
            RewardCard rc = GenCard(false);
            rc.parent = this;
            
            // The entry's type number is cast to ObjectType.
            rc.Setup((ObjectType)tempObj.type, tempObj.id, tempObj.amount, j + 1);
        }

        if (bonusObj != null)
        {
            RewardCard bonusCard = GenCard(true);
            bonusCard.parent = this;
            // The bonus card is given day number 29.
            bonusCard.Setup((ObjectType)bonusObj.type, bonusObj.id, bonusObj.amount, 29);
        }

        TheGrid.Reposition();
        BaseLobbyMode.instance.CloseConnectingPage();

        // Keeps the coroutine running while the page's object is active.
        while (this.gameObject.activeSelf)
        {
            yield return null;
        }
        yield break;
    }
    //gen
    public RewardCard GenCard(bool isBonus)
    {
        // Picks the bonus or normal prefab, parents it under TheGrid, resets its transform and
        // records it for clearList.
        GameObject go;
        if (!isBonus)
        {
            go = Instantiate(RewardPrefab) as GameObject;
        }else
        {
            go = Instantiate(BonusReward) as GameObject;    
        }
        
        TheGrid.AddChild(go.transform);
        MiscUtilities.ResetLocalTransformation(go.transform);
        // rewardList must already exist here; OpenDailyReward ensures this by calling clearList
        // first.
        rewardList.Add(go);
        go.SetActive(true);
        return go.GetComponent<RewardCard>();
    }
}
