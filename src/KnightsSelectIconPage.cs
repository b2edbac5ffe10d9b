/*
 * Lets the player pick a unit portrait as the knights (guild) icon, either for a new guild or to
 * change the current one. OnOpen resets the selection, previews the current icon on the shared
 * SwitchContentPage and starts AddCardCoroutine, which fills the grid with cards from the player's
 * unit library and then sorts them. SelectCard swaps the highlighted card, unblocks the confirm
 * button and shows that unit's portrait. ClickConfirmButton then sends either CreateGuild or
 * SetGuildInfo to the server, depending on isCreating. SortUnit also fills the static
 * sortedUnitIDLib with the visible unit IDs in grid order.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using UnityEngine;//application CS mandatory
using LitJson;

public class KnightsSelectIconPage : UIFramePage
{
    public string knightsInfoURL;
    public KnightsInfoPage knightInfoPage;

    //isCreating
    public UILabel createKnightsLabel;
    /// <summary>
    /// When true, the page is picking an icon for a new guild: the current guild icon is neither
    /// previewed nor preselected, and confirming sends CreateGuild.
    /// </summary>
    public bool isCreating=false;

    public ButtonController confirmBtn;
    /// <summary>
    /// Kept active from OnOpen until a card is selected, which it does to block the confirm button.
    /// </summary>
    public GameObject confirmDisableObject;

    //Page
    public UIFramePage RootTabPage;
    public SwitchContentPage RightPage;

    /// <summary>
    /// Currently highlighted card. Its unitID is what confirm sends to the server. OnClose clears
    /// it.
    /// </summary>
    public UnitsCard ActiveSelectCard;

    #region LibraryList

    public UIScrollView TheScroll;
    public UIGrid TheGrid;
    public GameObject ucPrefab;

    public ButtonController sortBtn;


    public UILabel sortKeyLabel;
    int skillElem=0;
    string prop;

    /// <summary>
    /// Static, so the sorted order outlives this page instance. It is created on first OnOpen and
    /// rebuilt by every SortUnit.
    /// </summary>
    public static List<int> sortedUnitIDLib;
    #endregion

    bool isAddingCard;

    void Start()
    {
        skillElem=0;
        //if they don't have sorting key, assign it
        InitialSortKey();
    }

    void Update()
    {

    }

    void InitialSortKey()
    {
        // Only fills in a default when no key has been chosen yet, so a key picked earlier is
        // kept.
        if(string.IsNullOrEmpty(sortingKey))
        {
            sortingKey="ID";
            RefreshSortCap();

            if(sortKeyLabel!=null)
            {
                sortKeyLabel.text=sortCap;
            }
        }
    }

    public override void OnOpen(string[] param)
    {
        // The portrait preview lives on a separate page, found by URL each time this page opens.
        RightPage=UIFrameManager.GetPageFromURL("/switchcontentpage/") as SwitchContentPage;

        //guard
        if(sortedUnitIDLib==null)
        {
            sortedUnitIDLib=new List<int>();
        }

        // Unhighlights any card still set from before, while ActiveSelectCard still points at it.
        SetCard(false);

        confirmDisableObject.SetActive(true);

        #region new portrait
        if(RightPage!=null && !isCreating)
        {
            //prevent infinite loop
            if(!RightPage.gameObject.activeSelf)
            {
                // The preview page is opened only when inactive, so its own opening does not start
                // another open cycle.
                UIFrameManager.GoURL(RightPage.URL+"knights/");
            }

            // While editing an existing guild, the preview starts on the guild's current icon, not
            // on a library card.
            RightPage.SetupPortraits(ClientData.instance.UserData.KnightsGuild.iconID,string.Empty);
            RightPage.CloseDisplayObject();
        }

        #endregion

        openList();

        base.OnOpen(param);

    }

    public void SelectCard(UnitsCard unitCard)
    {
        ButtonSFX.ins.Ok();

        // Order matters: the old card must be unhighlighted while ActiveSelectCard still refers to
        // it, before the new one is stored and highlighted.
        SetCard(false);
        ActiveSelectCard=unitCard;
        SetCard(true);

        confirmDisableObject.SetActive(false);

        if(RightPage!=null && ActiveSelectCard!=null)
        {
            //prevent infinite loop
            if(RightPage!=null && !RightPage.gameObject.activeSelf)
            {
                UIFrameManager.GoURL(RightPage.URL+"knights/");
            }
            RightPage.SetupPortraits(ActiveSelectCard.unitID,string.Empty);
            RightPage.CloseDisplayObject();
        }

    }


    // Method called when the page is closed.
    public override void OnClose()
    {
        // Closing the right page and deactivating the grid children leaves the cards in place for
        // the next open, which reactivates them.
        isAddingCard=false;

        if(RightPage!=null)
        {
            UIFrameManager.CloseURL(RightPage.URL);
        }

        clearList();
        SetCard(false);
        ActiveSelectCard=null;
        base.OnClose();
    }


    public void SetCard(bool open)
    {
        if(ActiveSelectCard==null)
        {
            return;
        }

        // Empty selection is a no-op, so callers may call this before anything is chosen.
        ActiveSelectCard.SelectCard(open);
    }

    public void CycleSortingKey()
    {
        // Does nothing unless the sort button's URL points at the sorting page. The chosen key
        // comes back through the SortUnit callback.
        if(sortBtn==null || !sortBtn.goURL.Contains(BaseLobbyMode.sortingPageURL))
        {
            return;
        }
        BaseLobbyMode.instance.OpenSortingPage(this,sortingKey,SortUnit);
        sortBtn.OnIconClick();
    }


    public void openList()
    {
        clearList();

        // Started by name so this StopCoroutine can end a fill still running from an earlier open
        // before a new one starts.
        StopCoroutine("AddCardCoroutine");
        StartCoroutine("AddCardCoroutine");

    }

    IEnumerator AddCardCoroutine()
    {
        if (ucPrefab != null)
        {
            // The first library open shows a titled window with a progress bar; later opens only
            // show the connecting overlay. Both are closed near the end of this coroutine.
            if(BaseLobbyMode.instance.isFirstTimeOpenLibrary)
            {
                BaseLobbyMode.instance.OpenWindowPage(Caption.Get("CreateCard_Title"),Caption.Get("CreateCard_Msg"));
            }
            else
            {
                BaseLobbyMode.instance.OpenConnectingPage();
            }
        }

        //reinitiate grid
        if (TheScroll != null)
        {
            TheScroll.ResetPosition();
        }

        if (ucPrefab != null)      
        {

            //get unitlibrary list
            List<UnitLibraryObj>   uLib = ClientData.instance.UserData.unitsLibrary;

            //check gender
            bool isFemale = (ClientData.instance.AvatarData.gender == 0);
            List<int> IDList = new List<int>();
            for (int i = 0; i < uLib.Count; i++)
            {
                IDList.Add (uLib [i].id);

            }


            //make sure the cards have been loaded from assetbundle
            IEnumerator e2=BaseLobbyMode.instance.LoadCards(SelectListPage.CheckNeedCreate(IDList));
            while(e2.MoveNext())
            {
                yield return e2.Current;
            }


            for (int i = 0; i < IDList.Count; i++)
            {
                UnitsCard uc = AddCard(IDList [i]);
                uc.parent = this;

                // Cards are set up as head-only portraits, with single choice and no limit
                // display, which is all an icon picker needs.
                uc.Setup(IDList [i], UnitCardType.onlyhead, true, false, string.Empty, null, null);
                uc.isMultiChose=false;

                uc.OpenLimit(false);

                //find cureent icon
                if(!isCreating && ClientData.instance.UserData.KnightsGuild!=null)
                {
                    // When editing, the card that matches the guild's current icon is preselected
                    // as it is added, so confirming without a change reaches the "already set"
                    // branch.
                    if(IDList [i]==ClientData.instance.UserData.KnightsGuild.iconID)
                    {
                        SelectCard(uc);
                    }
                }

                // Progress is the share of cards placed so far, e.g. the 3rd of 10 cards gives
                // 0.3.
                BaseLobbyMode.instance.SetWindowProgress((float)(i+1)/(float)IDList.Count);
                // Yields one frame after i = 4, 24, 44, and so on, so a large library is spread
                // over several frames.
                if(i%20==4)
                {
                    yield return null;
                }
            }

            BaseLobbyMode.instance.SetWindowProgress(1f);
            SortUnit();
        }


        // The grid is repositioned even when no prefab is set, so a list cleared by clearList is
        // laid out again.
        TheGrid.repositionNow = true;
        //reinitiate grid
        if (TheScroll != null)
        {
            TheScroll.ResetPosition();
        }

        if(ucPrefab!=null)
        {
            if(BaseLobbyMode.instance.isFirstTimeOpenLibrary)
            {
                BaseLobbyMode.instance.CloseWindowPage();
                BaseLobbyMode.instance.isFirstTimeOpenLibrary=false;
            }
            BaseLobbyMode.instance.CloseConnectingPage();
        }
        yield return null;
    }

    UnitsCard AddCard(int id)
    {
        // Reuses the card object that BaseLobbyMode already holds for this unit rather than
        // instantiating one. When no such card exists it logs and returns null.
        UnitsCard cur=BaseLobbyMode.instance.unitCards.Find(delegate(UnitsCard uc){return uc.unitID==id;});
        GameObject go=(cur!=null)?cur.gameObject:null;
        if (go == null)
        {
            Debug.LogWarning("Card id " + id + " not found");
            return null;
        }
        SelectListPage.InitialCardSet(ucPrefab,go);

        // Moving the existing card under this grid takes it away from wherever it was shown
        // before, so its local transform is reset right after.
        TheGrid.AddChild(cur.transform, false);

        MiscUtilities.ResetLocalTransformation(cur.transform);


        //initial will not check if its active
        go.SetActive(true);

        ButtonController sb=go.GetComponent<ButtonController>();
        //prevent if lack information
        if(sb!=null)
        {
            sb.location=RootTabPage;
        }

        return cur;
    }

    /// <summary>
    /// Turns a unit into a number used for its card's name. For ID, Seniority and Level, and for
    /// UnitElem, the two inversions cancel and it returns value+1, so unit 5 becomes 999993 inside
    /// and 6 at return: ascending order. For other property keys it returns 999999-(value+1), so a
    /// property of 40 gives 999959 and higher values sort first. The remove card gets 0, and a unit
    /// with no data gets 999999.
    /// </summary>
    int GetSortIndex(int unitID)
    {
        int result=-1;
        if(unitID==UnitCard.REMOVE_CARD_ID)
        {
            result=999999;//for remove card uc
        }
        else
        {
            // These keys sort by the unit ID itself without loading unit data.
            bool isNoOBJ=(sortingKey.Equals("ID") || sortingKey.Equals("Seniority") || sortingKey.Equals("Level"));
            if(isNoOBJ)
            {
                result=unitID;
            }
            else
            {
                UnitDataObject uo=ClientData.GetUnitData(unitID);
                
                if(uo==null)
                {
                    Debug.LogWarning(unitID+" !!!!!!!");
                    return 999999;
                }
                
                result=uo.GetPropertyByStr(sortingKey);
                
            }
            // Adding one keeps a value of zero from colliding with the remove card's index 0.
            result++;//all of them wont ==0
            
            if(sortingKey=="UnitElem" || isNoOBJ)
            {
                result=999999-result;//element is special case, no property for element, for invert element & ID sorting order
            }
        }		
        return (999999-result);
    }

    public void clearList()
    {
        // Cards are hidden, not destroyed, since they are shared objects that AddCard reparents
        // again later.
        foreach (Transform g in TheGrid.GetComponent<Transform>())
        {
            g.gameObject.SetActive(false);
        }
        isAddingCard=false;
    }



    public GameObject InitialCard(GameObject go)
    {
        TheGrid.AddChild(go.transform);
        MiscUtilities.ResetLocalTransformation(go.transform);
        go.SetActive(true);
        return go;
    }

    public void OpenUnitDetailPage(int id)
    {
        UIFramePage pg=UIFrameManager.GetPageFromURL("/unitdetailpage/");
        UnitDetailPage udpage=pg.GetComponent<UnitDetailPage>();

        if(udpage!=null)
        {
            udpage.Setup(id,UnitCardType.fulldetail,true,null,string.Empty);
        }
    }



    public void SortUnit()
    {
        if (TheScroll != null)
        {
            TheScroll.ResetPosition();
        }
        // Only an exactly empty key is rejected here. A null key reaches GetSortIndex.
        if(sortingKey==string.Empty)
        {
            Debug.LogWarning("!!!!!!!!!!!!!");
            return;
        }

        foreach(Transform go in TheGrid.GetComponent<Transform>())
        {
            UnitsCard thisCard = go.GetComponent<UnitsCard>();
            int x=GetSortIndex(thisCard.unitID);
            // The index is zero-padded to six digits, e.g. 6 becomes "000006", so a grid ordered
            // by name places cards in numeric order.
            thisCard.gameObject.name=string.Format("{0:000000}",x);
            // Hidden cards left in the grid by clearList are shown again here, so every card still
            // under the grid takes part in the sort.
            thisCard.gameObject.SetActive(true);
        }

        TheGrid.Reposition();
        TheGrid.repositionNow = true;

        //get unit id list
        List<Transform> gridChildList = TheGrid.GetChildList();
        sortedUnitIDLib.Clear();
        for (int i = 0; i < gridChildList.Count; i++)
        {
            UnitsCard thisCard = gridChildList[i].GetComponent<UnitsCard>();
            
            if (thisCard == null) continue;
            
            //deactivate card to wipe out synopsis (mask rect
            thisCard.gameObject.SetActive(false);
            // Toggling the card off and on refreshes it, and the mask rect of its synopsis is
            // cleared.
            thisCard.gameObject.SetActive(true);
            
            // Cards marked IsNoShow, or still inactive after the toggle, stay out of
            // sortedUnitIDLib.
            if (thisCard.IsNoShow || !thisCard.gameObject.activeSelf) continue;
            
            sortedUnitIDLib.Add(thisCard.unitID);
        }

        if(sortKeyLabel!=null)
        {
            sortKeyLabel.text = sortCap;
        }

        //depend on some component, check manually..
        if(TheGrid.cullUnseen)
        {
            // Culling is run here by hand when the grid has culling on, as it depends on other
            // components and is not triggered by the reposition.
            TheGrid.CullContent();
        }

        if (TheScroll != null)
        {
            TheScroll.ResetPosition();
        }
    }

    #region Confirm

    public void ClickConfirmButton()
    {
        ButtonSFX.ins.Ok();

        StopCoroutine("createKnights");

        //create new knights
        if(isCreating)
        {
            UIFramePage tmpPage = UIFrameManager.GetPageFromURL("/knightsfreemain/");
            if(tmpPage!=null)
            {
                // The guild name comes from the input box on the free-main page when that page can
                // be found; otherwise the label already assigned to createKnightsLabel is used.
                createKnightsLabel=(tmpPage as KnightsFreeMainPage).InputBox.label;
            }
            StartCoroutine(createKnights(createKnightsLabel.text));
        }
        else
        {
            // Picking the icon the guild already has skips the server call and goes straight back
            // to the info page.
            if(ClientData.instance.UserData.KnightsGuild.iconID==ActiveSelectCard.unitID)
            {
                UIFrameManager.CloseURL(this.URL);
                UIFrameManager.GoURL("/knightsinfo/");
            }
            else
            {
                StartCoroutine(SetGuildInfo());
            }
        }
    }

    /// <summary>
    /// Sends the chosen unit ID as the guild's iconID. On "ok" it zeroes
    /// KnightsTabPage.serverCoolDownTime, then closes this page and opens the knights info page.
    /// </summary>
    IEnumerator SetGuildInfo()
    {
        BaseLobbyMode.instance.OpenConnectingPage();
        Dictionary<string,object> param=new Dictionary<string,object>();
        param.Add("UID",ClientData.instance.UserData.UID);
        param.Add("key","iconID");
        param.Add("val",ActiveSelectCard.unitID);

        ServerResponseObject SRO=new ServerResponseObject();
        IEnumerator e=ServerUtil.RESTCall("SetGuildInfo",param,SRO);
        while(e.MoveNext())
        {
            yield return e.Current;
        }
        if(SRO.IsFailed)
        {
            Debug.Log("fail");
            BaseLobbyMode.instance.OpenMsg(Caption.Get("Error"),"Error "+SRO.Result,null);
            BaseLobbyMode.instance.CloseConnectingPage();
            yield break;
        }
        if(SRO.Result=="ok")
        {
            KnightsTabPage.serverCoolDownTime=0;
            UIFrameManager.CloseURL(this.URL);
            UIFrameManager.GoURL("/knightsinfo/");
        }
        else if(SRO.Result.Length > 5 && SRO.Result.Substring(0, 5) == "error")
        {
            Debug.LogWarning(SRO.Result);
            BaseLobbyMode.instance.OpenMsg(Caption.Get("Error"),Caption.Get(SRO.Result),null);
            UIFrameManager.HandleError(SRO.Result);
            BaseLobbyMode.instance.CloseConnectingPage();
        }
    }

    /// <summary>
    /// Creates the guild with the given name and the selected unit as icon. A transport failure or
    /// an "error…" result shows a message and closes the connecting overlay.
    /// </summary>
    IEnumerator createKnights(string mName)
    {
        BaseLobbyMode.instance.OpenConnectingPage();
        Dictionary<string, object> param=new Dictionary<string,object>();
        param.Add("UID",ClientData.instance.UserData.UID);
        param.Add("name",mName);
        param.Add("iconID",ActiveSelectCard.unitID);
        ServerResponseObject SRO=new ServerResponseObject();
        IEnumerator e=ServerUtil.RESTCall("CreateGuild",param,SRO);
        while(e.MoveNext())
        {
            yield return e.Current;
        }
        if(SRO.IsFailed)
        {
            Debug.LogWarning("CreateKnights failed!!!");
            BaseLobbyMode.instance.OpenMsg(Caption.Get("Error"),"Error "+SRO.Result,null);
            BaseLobbyMode.instance.CloseConnectingPage();
            yield break;
        }

        if(SRO.Result.Length > 5 && SRO.Result.Substring(0, 5) == "error")
        {
            BaseLobbyMode.instance.OpenMsg(Caption.Get("Error"),Caption.Get(SRO.Result),null);
            BaseLobbyMode.instance.CloseConnectingPage();
            yield break;
        }
        Debug.Log(SRO.Result);
        // Any other result is parsed as JSON into CreateGuildResult. If that gives an object,
        // clicking confirmBtn moves the UI on.
        CreateGuildResult res=LitJson.JsonMapper.ToObject<CreateGuildResult>(SRO.Result);
        if(res!=null)
        {
            confirmBtn.OnIconClick();
        }
    }


    #endregion
}
