/*
 * Runs a team screen. The first Update starts Enter, which plays lobby music and freezes the
 * transition while a download window polls preload progress. Enter then builds hidden character
 * cards, when none exist yet, and fades in. Later Updates flip the back button and greeting popup
 * whenever the main menu toggles, and on showing the menu present a random team member's face and
 * greeting. TriggerTutorialEvent plays a story once per flag key, preloading its assets first when
 * asset bundles are enabled.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

public class TeamMode : MonoBehaviour {

	public Transition Transition;
	public Window UpdateWindowObject;
	public GameObject backButton;
    public GameObject mainMenu;
	public static TeamMode instance;
	public MyUnitSprite Face;
    public MyUnitSprite FaceShadow;
    public GameObject StatusBase;
    public UICamera uiCamera;
    [HideInInspector]
    public List<UnitCard> unitCards;
    public UISelectorChar charSelector;
    public UIPanel popup_Root;
    public UILabel popup_Name;
    public UILabel popup_Msg;
    public BaseDialogObject dialogData;

	/// <summary>
	/// Plays the shown face's stage voice, throttled to one call per 2 seconds. Because lastTime
	/// starts at 0, nothing plays until the game clock passes 2 seconds.
	/// </summary>
	public void CV()
	{
		if(Time.time - lastTime > 2f) 
		{
			lastTime = Time.time;
		}
		else
		{
			return;
		}
		// The throttle timer is already reset even when the face is hidden and no voice plays.
		if (Face.texture.gameObject.activeSelf)	{
			CVManager.GetInstance().PlayVoice(Face.ID, SceneController.SpeakEvent.stage, 0);
		}
	} 

	private float lastTime;
	public void Beep()
	{
	}


	private IEnumerator Enter()
	{
		MusicManager.play("BGM/SystemLobby/base2", 1.0f, 1.0f);
		Transition.gameObject.SetActive(true);
		Transition.Freeze(true);

		// The preload runs on CoroutineHub rather than on this component, and the loop below polls
		// it every 0.1 s until DoneLoading is true.
		CoroutineHub.GetInstance().StartCoroutine(AssetManager.GetInstance().PreLoadLobbyMode());
		UpdateWindowObject.Title(Caption.Get("pre_download_data"));
		UpdateWindowObject.Open(false);
		while(true)
		{
			yield return new WaitForSeconds(0.1f);
			UpdateWindowObject.Message(AssetManager.GetInstance().GetPreDownloadNumString(), 
                AssetManager.GetInstance().GetDLProgress());
			if(AssetManager.GetInstance().DoneLoading())
				break;
		}
		UpdateWindowObject.Close();

        GameObject unitCardPrefab = Resources.Load("UI/Prefab/ui2/CharCard") as GameObject;
        if (ClientData.instance.UserData != null && unitCardPrefab != null)
        {
            if (unitCards == null)
            {
                unitCards = new List<UnitCard>();
            }

            // Cards are built only once, and a list filled on an earlier entry is reused as it is.
            if (unitCards.Count == 0)
            {
                UnitCard.lvOneStatus = true;
                CreateCharCard(UnitCard.REMOVE_CARD_ID, unitCardPrefab);

                for (int i = 0; i < ClientData.instance.UserData.unitsLibrary.Count; i++)
                {
                    CreateCharCard(ClientData.instance.UserData.unitsLibrary[i].id, unitCardPrefab);
                    // Yields a frame after every fifth card (i = 4, 9, 14, ...) to spread
                    // instantiation over several frames.
                    if (i % 5 == 0x4)
                    {
                        yield return null;
                    }
                }
                charSelector.grid.Reposition();
            }
        }

		yield return new WaitForSeconds(0.1f);
		Transition.Freeze(false);
		Transition.FadeIn(false, 0.35f);
	}

    /// <summary>
    /// Instantiates a card, sets up its selector node for the unit id, appends it to unitCards and
    /// the selector grid, and leaves it inactive. unitCards must already exist.
    /// </summary>
    private void CreateCharCard(int id, GameObject prefab = null)
    {
        if (prefab == null)
        {
            prefab = Resources.Load("UI/Prefab/ui2/CharCard") as GameObject;
        }
        GameObject go = Instantiate(prefab) as GameObject;
        UISelectorNode node = go.GetComponent<UISelectorNode>();
        UnitCard uCard = go.GetComponent<UnitCard>();
        if (node == null)
        {
            Debug.LogWarning("!!!!!!!!!!!");
        }
        uCard.transform.ResetLocalTransformation();
        node.Setup(ObjectType.Unit, id);

        unitCards.Add(uCard);
        charSelector.grid.AddChild(go.transform, false);
        go.SetActive(false);
    }

	void Start () {
        UpdateWindowObject.gameObject.SetActive(false);
	}

    private bool isFirstUpdate;
    void FirstUpdate()
    {
        isFirstUpdate = true;
        StartCoroutine(Enter());
    }

    void Update()
    {
        if (!isFirstUpdate)
        {
            FirstUpdate();
        }
        // Menu and back button share a state only right after the menu toggles, and setting the
        // button to the opposite state stops this block until the next toggle. For example, when
        // the menu turns on while the button is visible, the button hides, the popup shows and a
        // random member is displayed.
        if (mainMenu.activeSelf == backButton.activeSelf)
        {
            backButton.SetActive(!mainMenu.activeSelf);
            popup_Root.gameObject.SetActive(mainMenu.activeSelf);
            if (mainMenu.activeSelf)
            {
                List<int> teamMembers = ClientData.instance.UserData.GetTeamList(-1);
                // The integer Random.Range excludes its max, so an empty team yields 0 and the
                // bounds check skips it.
                int randIndex = Random.Range(0, teamMembers.Count);
                if (randIndex >= 0 && randIndex < teamMembers.Count)
                {
                    ShowStatusBase(teamMembers[randIndex]);
                    StatusBase.SetActive(mainMenu.activeSelf);
                }
            }
        }
    }

	void Awake ()
	{
		// Only the first instance to wake becomes the static instance.
		if(instance == null)
		{
			instance = this;
		}
	}

	private UnityEngine.Transform storyTrans;

	private int lastGossip = -1;

	private string storyFile = string.Empty;

	public void TriggerTutorialEvent(string key, string fileName, UnityEngine.Transform t)
	{
		// A flag of 0 means the story has not run, so it runs once. Every later call only
		// increments the flag as a counter.
		if(ClientFlag.Get(key) == 0)
		{
			ClientFlag.Set(key, 1);
			storyTrans = t;
			storyFile = fileName;
			StartCoroutine(_triggerEvent());
			return;
		}
		ClientFlag.Set(key, ClientFlag.Get(key) + 1);
	}

	private IEnumerator _triggerEvent()
	{
		if(SystemConfig.instance.global ["isUseAssetBundle"] == "true") 
		{
			Transition.gameObject.SetActive(true);
			Transition.Freeze(true);
			
			IEnumerator ie = AssetManager.GetInstance().PreLoadAllInEvent("Event/" + storyFile, false);
			
			// Steps the preload by hand, one step per frame, so the EventMode below is created
			// only after it finishes.
			while(ie.MoveNext())
				yield return null;
			
			Transition.Freeze(false);
			Transition.FadeIn(false, 0.35f);
		}

		GameObject go = Instantiate(Resources.Load("UI/Prefab/EventMode")) as GameObject;

		go.transform.parent = storyTrans;
		go.transform.localPosition = new Vector3(0,0,0);
		go.transform.localScale = new Vector3(1f, 1f, 1f);

		EventMode em = go.GetComponent<EventMode>();
		em.Load(storyFile);
	}
    /// <summary>
    /// Negative IDs are ignored. The player's main unit is drawn from avatar data, and any other
    /// unit is drawn by its ID. The shadow copy is tinted a dark, almost opaque gray.
    /// </summary>
    public void ShowStatusBase(int ID)
    {
        if (ID < 0)
        {
            return;
        }
        if (UnitDataObject.IsMyMainUnit(ID))
        {
            AvatarObject ao = ClientData.instance.AvatarData;
            Face.Setup(ao);
            FaceShadow.Setup(ao);
        }
        else
        {
            Face.Setup(ID, false);
            FaceShadow.Setup(ID, false);
        }
        FaceShadow.SetColor(new Color(0.27f, 0.273f, 0.285f, 0.99f));
        StopCoroutine("ShowBubble");
        StartCoroutine(ShowBubble(ID));
    }

    /// <summary>
    /// Reuses or adds a GreetingSpeaker on the popup root and hides the popup when the unit has no
    /// greeting. Otherwise it fills the name from caption key "unit_" + ID and plays the tip sound.
    /// </summary>
    public IEnumerator ShowBubble(int ID)
    {
        GreetingSpeaker gSpeak = popup_Root.gameObject.GetComponent<GreetingSpeaker>();
        if (gSpeak == null)
        {
            gSpeak = popup_Root.gameObject.AddComponent<GreetingSpeaker>();
        }
        gSpeak.UnitID = ID;
        gSpeak.Init();
        string gossip = gSpeak.GetGreetingMsg();
        if(string.IsNullOrEmpty(gossip))
        {
            popup_Root.gameObject.SetActive(false);
            yield break;
        }
        popup_Name.text = Caption.Get("unit_" + ID);
        popup_Msg.text = gossip;
        SystemSFX.GetInstance().Play("SFX/System/tip");
    }
}
