/*
 * Shows the player's raid buffs and raid score. On open, every buff card is hidden, and then
 * OpeningList refreshes the buff list and the rank together, stepping both enumerators each frame.
 * Afterwards it fills one card per buff in list order and writes the score and rank label.
 */
using System.Collections;
using System.Collections.Generic;
using LitJson;
using UnityEngine;

public class RaidInfoPage : UIFramePage
{
    public List<RaidBuffCard> purchaseBuffList;

    public UILabel RankScoreLabel;
    public UILabel RankScoreInfoLabel;

    void Start()
    {
    }

    void Update()
    {
    }

    public override void OnOpen(string[] param)
    {
        // Hides every card first, so slots with no buff stay hidden.
        foreach (RaidBuffCard go in purchaseBuffList)
        {
            go.gameObject.SetActive(false);
        }

        OpenList();

        base.OnOpen(param);
    }

    public override void OnClose()
    {
        base.OnClose();
    }

    public void ShowRewardTips()
    {
        ButtonSFX.ins.Click();
    }

    private void OpenList()
    {
        StopCoroutine("OpeningList");
        StartCoroutine(OpeningList());
    }

    private IEnumerator OpeningList()
    {
        BaseLobbyMode.instance.OpenConnectingPage();

        IEnumerator eIe = ClientData.UpdatingRaidBuffList();
        IEnumerator uIe = UpdatingRaidPoint();

        bool eEnd = false;
        bool uEnd = false;

        int temp = 0;

        // Steps both enumerators until both are finished, yielding their current values back to
        // Unity.
        while (true)
        {
            if (eEnd == false)
            {
                eEnd = eIe.MoveNext() == false;
            }

            if (uEnd == false)
            {
                uEnd = uIe.MoveNext() == false;
            }

            if (eEnd == true && uEnd != false)
            {
                break;
            }

            if (eEnd == true)
            {
                yield return uIe.Current;
            }

            yield return eIe.Current;

            Debug.LogWarning(temp++);
        }

        // open UI
        int buffCardIdx = 0;
        foreach (RaidBuffObject raidBuffData in ClientData.GetRaidBuffObject())
        {
            // Cards are matched to buffs by position; inactive buffs hide their card but still use
            // up a slot.
            RaidBuffCard buffCard = purchaseBuffList[buffCardIdx++];

            if (raidBuffData.Active == false)
            {
                buffCard.gameObject.SetActive(false);
                continue;
            }

            buffCard.gameObject.SetActive(true);

            buffCard.Setup(raidBuffData.id, true, true);
        }

        if (ClientData.instance.UserData.raidPoint != null)
        {
            // Shows the points, a line break and then "#" with the rank.
            RankScoreLabel.text = ClientData.instance.UserData.raidPoint.point + "\n#" + ClientData.instance.UserData.raidPoint.rank;
        }
        else
        {
            RankScoreLabel.text = "--\n#---";
        }

        BaseLobbyMode.instance.CloseConnectingPage();
    }

    private IEnumerator UpdatingRaidPoint()
    {
        Dictionary<string, object> param = new Dictionary<string, object>();
        ServerResponseObject sro = new ServerResponseObject();
        for (IEnumerator e = ServerUtil.RESTCall("GetRaidRank", param, sro); e.MoveNext(); )
        {
            yield return e.Current;
        }

        Debug.Log("GetRaidRank" + sro.Result);

        // On failure the previous raidPoint is kept; an empty reply gives 0 points and rank 99999.
        if (sro.IsFailed == true)
        {

        }
        else if (string.IsNullOrEmpty(sro.Result) == false)
        {
            ClientData.instance.UserData.raidPoint = JsonMapper.ToObject<RaidPoint>(sro.Result);
        }
        else
        {
            ClientData.instance.UserData.raidPoint = new RaidPoint();
            ClientData.instance.UserData.raidPoint.point = 0;
            ClientData.instance.UserData.raidPoint.rank = 99999;
        }
    }
}
