/*
 * Shows the player's units, or the unit library, as a scrollable grid of cards, and opens a unit's
 * status view when a card is selected. Open and OpenCharLibrary both run PreOpen and then start
 * AddCardsCoroutine, which moves pooled cards from TeamMode into the grid a few per frame.
 * SortCards and LibraryInitialSort order the cards by renaming them with zero-padded numbers
 * before repositioning the grid. sortingKey, status, filter and filterSkillID persist between
 * openings, and UISelectorSkill sets status, filter and filterSkillID from outside to pick a unit
 * for a skill.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
public class UISelectorChar : UISelector
{

    [HideInInspector]
    public List<int> _tempUnitID = new List<int>();
    public UIView       OpenView;
    public SwitchSelector  Switch;
    public UIGrid grid;

    /// <summary>
    /// When set, only units whose ID passes this predicate are shown; AddCard hides the rest.
    /// </summary>
    public BaseCard.CardPredicate filter;
    public GameObject unitCardPrefab;

    public UIActionCallback OnClose;

    public UIAnchor sortingUIAnchor;
    public UILabel  unitCountLabel;
    public UIButton Cancel;
    /// <summary>
    /// Set by BackLastPage in Skill mode; UISelectorSkill's close handler reads it to decide
    /// whether to reopen the skill list.
    /// </summary>
    public bool goBack = false;


    /// <summary>
    /// PreOpen keeps this value only while a filter is set and the library is not open, which lets
    /// UISelectorSkill keep its Skill mode.
    /// </summary>
    public CharPool status = CharPool.Char_Own;


    private string prop;




    private bool  sorted   = false;

    /// <summary>
    /// Empty until the first PreOpen, which defaults it to "Seniority"; SortCards does nothing
    /// while it is empty.
    /// </summary>
    private string sortingKey = string.Empty;

    [HideInInspector]
    public int  filterSkillID = -1;

    [HideInInspector]
    public bool isCharLibrary = false;

    [HideInInspector]
    public bool showRemoveCard = false;

    /// <summary>
    /// Inactive parent where cards are parked while they are not in the grid, so they stay hidden
    /// without being destroyed.
    /// </summary>
    public Transform disabledCards;

    private List<Transform> list;


    /*--------------------------------------------------------*/

    public void  ShowUnitInfo(UISelectorNode node)
    {
        if (node == null)
        {
            return;
        }

        UnitCard card = node.GetComponent<UnitCard>();

        if (card == null)
        {
            return;
        }


        // OpenView must be a UIStatusView here, or this cast throws.
        UIStatusView statusView  = (UIStatusView)OpenView;

        OpenView.Open();



        statusView.SetUnitID(card.unitID, status);
        // Carries the skill chosen in UISelectorSkill, or -1 when this list was not opened for a
        // skill.
        statusView.directlyEquipSkill = filterSkillID;



        Switch.Close();


        gameObject.SetActive(false);
    }





    void  Awake()
    {
    }

    void  OnEnable()
    {
        // The trash bin is created only once, as an inactive sibling of the grid, so reparenting
        // cards into it hides them.
        if (disabledCards == null)
        {
            GameObject trashBin = new GameObject("TrashBin");

            disabledCards = trashBin.transform;

            disabledCards.parent = grid.transform.parent;

            trashBin.SetActive(false);
        }
        Switch.Open();
        // sorted is cleared so the grid counts as unsorted again after each enable.
        sorted = false;

        ChangeNextProperty();
        InitialPosition();


        if (unitCountLabel != null)
        {
            int currentNum = ClientData.instance.UserData.units.Count;
            int maxNum     = ClientData.instance.UserData.unitCap;

            // For example, 12 owned units with a cap of 50 give "12/50".
            unitCountLabel.text = currentNum + "/" + maxNum;
        }
    }

    void  OnDisable()
    {
        // Only deactivates the cards; they stay children of the grid until the next
        // AddCardsCoroutine parks them.
        foreach (Transform obj in grid.transform)
        {
            obj.gameObject.SetActive(false);
        }


        // Clearing the flag makes a running AddCardsCoroutine stop at its next loop check.
        isAddingCard = false;
    }

    void  Update()
    {
    }



    void  InitialPosition()
    {
        UIScrollView scroll = grid.transform.parent.GetComponent<UIScrollView>();

        if (scroll != null)
        {
            scroll.ResetPosition();
        }
    }

    /// <summary>
    /// Returns a key where smaller means earlier in the grid. The remove card gets 0, so it comes
    /// first, and a unit that cannot be found gets 999999, so it comes last. For "Seniority" the
    /// unit's position p in the owned list gives 999999 - (999999 - (p + 1)) = p + 1, so position 0
    /// maps to 1. For any other key, a property value v gives 999999 - (v + 1), so higher values
    /// come first. "UnitElem" takes the extra flip, so v = 2 gives 3 and elements sort ascending.
    /// </summary>
    int   GetSortIndex(int unitID)
    {
        UserDataObject  userData = ClientData.instance.UserData;
        int             index    = -1;

        if (unitID == UnitCard.REMOVE_CARD_ID)
        {
            index = 999999;
        }
        else
        {
            if (sortingKey == "Seniority")
            {
                index = userData.units.FindIndex(uo => uo.id == unitID);
            }
            else
            {
                UnitObject  unit  = userData.GetUnitObjByID(unitID);


                if (unit == null)
                {
                    Debug.LogWarning(unitID + " !!!!!!!");
                    return  999999;
                }

                else
                {
                    index = unit.GetPropertyByStr(sortingKey);
                }
            }


            // Shifts the result by one so that even position 0 or value 0 stays above the remove
            // card's 0.
            index++;

            if (sortingKey == "UnitElem" || sortingKey == "Seniority")
            {
                index = 999999 - index;
            }
        }

        return  999999 - index;
    }

    public void  SortCards()
    {
        if (sortingKey == string.Empty)
        {
            Debug.LogWarning("!!!!!!!!!!!!!");
            return;
        }

        // Seniority has no value to show on a card, so cards show HP under that key.
        string  sortingKey_Property = (sortingKey != "Seniority") ? sortingKey : ("HP");


        // Every card is renamed to its six-digit sort key followed by its six-digit unit ID.
        // Zero-padding makes string order match numeric order, and the ID breaks ties: key 5 with
        // unit 123 becomes "000005000123".
        foreach (Transform obj in grid.transform)
        {
            UISelectorNode   node = obj.GetComponent<UISelectorNode>();
            UnitCard         card = obj.GetComponent<UnitCard>();

            // card is read without a null check, so each grid child with a node must also carry a
            // UnitCard.
            if (node == null)
            {
                Debug.LogWarning("!!!!!!!!!!!");
                continue;
            }

            int unitIndex = GetSortIndex(card.unitID);


            card.gameObject.name  = string.Format("{0:000000}", unitIndex)  +  card.unitID.ToString("D6");


            card.SetShowProperty(sortingKey_Property);
        }

        grid.Reposition();
        sorted = true;
    }

    public void  ChangeSortingKey()
    {
        // The popup shows a caption; GetPropStrFromCap turns it into the property string used as
        // the key.
        sortingKey = UIPopupList.current.value;
        sortingKey = UserDataObject.GetPropStrFromCap(sortingKey);

        SortCards();


        if (grid.cullUnseen == true)
        {
            grid.CullContent();
        }
    }


    public override void  Open()
    {
        // Must be cleared before PreOpen, because PreOpen sets the status, the card mode and the
        // sort anchor from this flag.
        isCharLibrary = false;
        PreOpen();


        List<int>  unitIDs = new List<int>(); 
        ClientData.instance.UserData.units.ForEach(uo =>    {
            unitIDs.Add(uo.id);
        });

        // The IDs are ordered here before any card exists, so the coroutine can name each card by
        // its position in this list.
        unitIDs.Sort((id1, id2) => GetSortIndex(id1).CompareTo(GetSortIndex(id2)));

        CoroutineHub.GetInstance().StartCoroutine(AddCardsCoroutine(unitIDs, SortCards, true));
    }

    bool    isAddingCard = false;

    IEnumerator AddCardsCoroutine(List<int> list, System.Action sortingFunction, bool sorted = false)
    {
        // Refuses a second run while one is in progress, so two runs never move the same pooled
        // cards at once.
        if (isAddingCard == true)
        {
            Debug.LogWarning("!!!!!!!!!!!!!!!!!");
            yield break;
        }


        isAddingCard = true;

        // Every pooled unit card is parked first, so cards from an earlier opening, or ones the
        // filter now rejects, leave the grid.
        TeamMode.instance.unitCards.ForEach(uc =>  {

            uc.transform.parent = disabledCards;

        });

        yield return null;


        if (showRemoveCard == true)
        {
            AddCard(ObjectType.Unit, UnitCard.REMOVE_CARD_ID, "_000000");

            yield return null;
        }



        // Cards are added three per frame: after i = 2, 5, 8 and so on, the grid is repositioned
        // and culled and the coroutine yields, which spreads the work over frames.
        for (int i = 0; i < list.Count; i++)
        {
            if (isAddingCard == false)
            {
                break;
            }



            // When true, the card's name becomes its position in the already sorted list, such as
            // "000007", so the grid keeps that order.
            string customName = (sorted == true) ? (string.Format("{0:000000}", i)) : (string.Empty);

            AddCard(ObjectType.Unit, list[i], customName);

            if ((i % 3) == 2)
            {
                grid.Reposition();
                grid.CullContent();
                yield return null;
            }
        }

        grid.Reposition();
        grid.CullContent();

        isAddingCard = false;
    }

    void  AddCard(ObjectType type, int id, string customName = null)
    {
        
        // Cards are not instantiated here; each unit's card is taken from TeamMode's pool by unit
        // ID.
        UnitCard card = TeamMode.instance.unitCards.Find(c => c.unitID == id);

        if (card == null)

        {
            Debug.LogWarning("Card id " + id + " not found");
            return;
        }


        // A rejected card is hidden and not recorded in _tempUnitID.
        if (filter != null && !filter(id))
        {
            card.gameObject.SetActive(false);
            return;
        }
        card.CheckReloadThumb();


        string  sortingKey_Property = (sortingKey != "Seniority") ? sortingKey : ("HP");

        card.SetShowProperty(sortingKey_Property);



        if (!string.IsNullOrEmpty(customName))
        {
            card.gameObject.name = customName;
        }



        _tempUnitID.Add(id);

        grid.AddChild(card.transform);


        // Clears any offset the card kept from its previous parent before the grid positions it.
        MiscUtilities.ResetLocalTransformation(card.transform);
        card.gameObject.SetActive(true);
    }

    public override void Close()
    {
        if (OnClose != null)
        {
            // The callback runs before OnSelect is cleared, so the handler can still set up
            // callbacks for the next opening.
            OnClose(this.gameObject);
        }
        // Cleared so that the next PreOpen installs ShowUnitInfo again unless a caller sets
        // another handler.
        OnSelect = null;
        base.Close();
    }

    /// <summary>
    /// Opens the list again in the mode it was last opened in.
    /// </summary>
    public void ReOpen()
    {
        if (isCharLibrary == true)
        {
            OpenCharLibrary();
        }
        else
        {
            Open();
        }
    }

    void  PreOpen()
    {
        if (grid == null)
        {
            Debug.LogWarning("!!!!!!!!!!!!!");
            return;
        }


        UserDataObject userData   = ClientData.instance.UserData;

        // A static flag on UnitCard, so it affects every card and not only the ones in this list.
        UnitCard.lvOneStatus = isCharLibrary;


        _tempUnitID.Clear();


        sortingUIAnchor.gameObject.SetActive(isCharLibrary == false);


        // Returns before base.Open, so in this case the selector is not opened by PreOpen.
        if (isCharLibrary == true && userData.unitsLibrary == null)
        {
            Debug.LogWarning(" !!!!!! don't have units library");
            return;
        }

        if (string.IsNullOrEmpty(sortingKey))
        {
            sortingKey  = "Seniority";
        }




        if (this.filter == null)
        {
            status = CharPool.Char_Own;
        }
        // Library mode always overrides; otherwise the status is Char_Own unless a filter is set,
        // in which case the caller's status stands.
        status   = (isCharLibrary == false) ? (status) : (CharPool.Char_Library);



        if (OnSelect == null)
        {
            OnSelect =   this.ShowUnitInfo;
        }


        // Cancel is shown only in Char_Own and Skill modes, and hidden in library mode.
        Cancel.gameObject.SetActive(status == CharPool.Char_Own || status == CharPool.Skill);
        base.Open();
    }

    public void  OpenCharLibrary()
    {
        isCharLibrary = true;

        PreOpen();


        List<int>  units = new List<int>();
        ClientData.instance.UserData.unitsLibrary.ForEach(u =>    {
            units.Add(u.id);
        });


        // The IDs keep the library's stored order, and each card is named by its position in that
        // order.
        CoroutineHub.GetInstance().StartCoroutine(AddCardsCoroutine(units, LibraryInitialSort, true));
    }

    public void  LibraryInitialSort()
    {
        foreach (Transform obj in grid.transform)
        {
            UISelectorNode   node = obj.GetComponent<UISelectorNode>();
            UnitCard         card = obj.GetComponent<UnitCard>();

            if (node == null)
            {
                Debug.LogWarning("!!!!!!!!!!!");
                continue;
            }




            // If the unit is not in the library, the loop ends with index equal to the library
            // count, which places the card after every listed one.
            int index = -1;


            for (index = 0; index < ClientData.instance.UserData.unitsLibrary.Count; index++)
            {
                if (ClientData.instance.UserData.unitsLibrary[index].id == card.unitID)
                {
                    break;
                }
            }


            // The two subtractions cancel, so the name is the library position itself: position 3
            // becomes "000003".
            index = 999999 - index;
            card.gameObject.name  = string.Format("{0:000000}", 999999 - index);


            card.SetShowProperty("Seniority");
        }

        grid.Reposition();
        sorted = true;
    }


    public  void    CycleDisplayProperty()
    {
        Debug.LogWarning(prop);

        foreach (Transform obj in grid.transform)
        {
            UnitCard        card = obj.GetComponent<UnitCard>();

            // Cards with a negative unitID are skipped.
            if (card.unitID >= 0)
            {
                card.SetShowProperty(prop);
            }
        }

        // prop is advanced after it is applied, so each call shows the property that the previous
        // call prepared.
        ChangeNextProperty();
    }


    void  ChangeNextProperty()
    {
        prop = UserDataObject.GetNextPropStr();


        // Seniority is skipped once, because it is not a value a card can show.
        if (prop.Equals("Seniority") == true)
        {
            prop = UserDataObject.GetNextPropStr();
        }
    }




    public void   BackLastPage()
    {
        if ( status == CharPool.Skill)
        {
            goBack = true;
        }
        Close();
    }

}
