/*
 * Plays a scripted dialogue event in Unity: it gets a list of event nodes from a downloaded JSON
 * text asset or from a caller, links each node to its successor, and then walks the nodes one at a
 * time. A text node shows a speaker name, a message typed out over time, a portrait, music, sound
 * and a background, and then waits; a command node (shake, CG, image, scene change, clear and
 * others) runs and the walk moves on at once, until a text node, a "switch" choice or the end is
 * reached. Load or ShowCustomEvent set EventList and start Show, which fades the panel in and
 * calls Read. Next and NextTo move forward from outside calls, Update drives the typing and shake
 * effects, and Closing fades out and destroys the object.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using LitJson;
using System.Text.RegularExpressions;
using System;

public class EventMode : MonoBehaviour
{
    public UITexture CGFrame;
    public UITexture TexFrame;

	public static EventMode instance;
	public UISprite BG;
	public UITexture background;
    public UISprite BlackBG;
    public UISprite MessageBox;

    public MyUnitSprite FaceLeft;
    public MyUnitSprite FaceRight;

    public UILabel Text;
    public UILabel NameLabel;

    /// <summary>
    /// Set true by Closing and back to false by Show; while true, Update and Rewind do nothing.
    /// </summary>
    private bool IsClose = false;

    /// <summary>
    /// Home positions taken in Start; when a shake ends, Update puts the sprites back here.
    /// </summary>
    public Vector3 LPos;
    public Vector3 RPos;
    public Vector3 BGPos;
    public Vector3 CGPos;

    public UIRecycleScrollView EventOptionScrollView;
    public UIRecycleGrid EventOptionGrid;
    public GameObject EventOptionObject;

    public GameObject LoadingGO;

    public Window TipWin;

    /// <summary>
    /// Seconds of shake left, set to 0.75 by the "impact" command; Next is ignored while it is
    /// above zero.
    /// </summary>
    private float ShakeTime = 0f;
    /// <summary>
    /// True during the first 0.45 s of Show, so Next cannot advance before the first node has been
    /// read.
    /// </summary>
    private bool locking = false;

    MyUnitSprite currentSprite;
    /// <summary>
    /// faceID of the portrait last set up, or -1 for none, so the next face node always sets up a
    /// sprite again.
    /// </summary>
    private int CurrentFace = -1;
    /// <summary>
    /// Side for the next new face: 0 puts it on the right and flips to 1, 1 puts it on the left and
    /// flips to 0.
    /// </summary>
    private int LastFacePosition = 0;
    private List<EventNode> _eventList = null;
    private EventNode currentNode = null;
    private string message = string.Empty;
    /// <summary>
    /// Time gathered since the last typing step; it is reset to zero after each step.
    /// </summary>
    private float _d = 0;
    /// <summary>
    /// Number of characters of message shown so far by the typing effect.
    /// </summary>
    private int strlen = 0;
    /// <summary>
    /// At 60 fps a frame lasts about 0.0167 s, which is more than this value, so the typing effect
    /// takes one step per frame.
    /// </summary>
    private float TypingSpeed = 0.0051f;
    /// <summary>
    /// Position of the speaking sprite when it was picked; the shake offset is added to it.
    /// </summary>
    Vector3 currentFaceLocalPos = Vector3.zero;

    public bool isClose
    {
        get { return IsClose; }
    }

    /// <summary>
    /// The setter links the nodes: it assigns _eventList first, because FindEventNode searches it.
    /// For each node it follows the gender-specific tag of the player's avatar, else the plain "to"
    /// tag. If Next(-1) still gives null, the node falls back to the node after it in the list, and
    /// the last node falls back to null, which ends the event. Options are linked the same way,
    /// with "to" as the fallback.
    /// </summary>
    private List<EventNode> EventList
    {
        get
        { 
            return _eventList;
        }
        set
        {
            _eventList = value;

            if (_eventList != null)
            {
                for (int i = 0; i < _eventList.Count; i++)
                {
                    if (ClientData.instance.AvatarData != null && ClientData.instance.AvatarData.gender == (int)SexType.Female && !string.IsNullOrEmpty(_eventList[i].femaleTo))
                    {
                        _eventList[i].SetNext(FindEventNode(_eventList[i].femaleTo));
                    }
                    else if (ClientData.instance.AvatarData != null && ClientData.instance.AvatarData.gender == (int)SexType.Male && !string.IsNullOrEmpty(_eventList[i].maleTo))
                    {
                        _eventList[i].SetNext(FindEventNode(_eventList[i].maleTo));
                    }
                    else if (!string.IsNullOrEmpty(_eventList[i].to))
                    {
                        _eventList[i].SetNext(FindEventNode(_eventList[i].to));
                    }

                    if (_eventList[i].Next(-1) == null)
                    {
                        _eventList[i].SetNext(((i + 1) >= _eventList.Count)? null: _eventList[i + 1]);
                    }

                    if (_eventList[i].option != null)
                    {
                        for (int j = 0; j < _eventList[i].option.Count; j++)
                        {
                            if (ClientData.instance.AvatarData != null)
                            {
                                if (ClientData.instance.AvatarData.gender == (int)SexType.Female && !string.IsNullOrEmpty(_eventList[i].option[j].femaleTo))
                                {
                                    _eventList[i].option[j].next = FindEventNode(_eventList[i].option[j].femaleTo);
                                }
                                else if (ClientData.instance.AvatarData.gender == (int)SexType.Male && !string.IsNullOrEmpty(_eventList[i].option[j].maleTo))
                                {
                                    _eventList[i].option[j].next = FindEventNode(_eventList[i].option[j].maleTo);
                                }
                            }
                            if (_eventList[i].option[j].next == null)
                            {
                                _eventList[i].option[j].next = FindEventNode(_eventList[i].option[j].to);
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Count of open events, shared by all instances: Show raises it, Closing and a successful
    /// "changeScene" lower it, and eventRunning is true while it is positive.
    /// </summary>
    static int eventRefCount = 0;
    public static bool eventRunning
    {
        get { return eventRefCount > 0; }
    }

    public UILogPanel LogPanel;
    string cacheDir;
    string cacheWWW;

	void Awake()
	{
		// The first instance to wake becomes the static instance, and later ones leave it as it
		// is.
		if (instance == null)
		{
			instance = this;
		}

        

        // The CG texture cache is static, so it is created once and downloaded CGs stay in it
        // after this object is destroyed.
        if (cachedBanners == null)
        {
            cachedBanners = new Dictionary<string, Texture2D>();
        }

        background.enabled = false;
        TexFrame.gameObject.SetActive(false);

        // Downloaded CG files are saved in this folder, and cacheWWW is the same folder as a file
        // URL that WWW can read back.
        cacheDir = Application.persistentDataPath + "/cg/";
        cacheWWW = "file:///" + Application.persistentDataPath + "/cg/" ;

        if (!System.IO.Directory.Exists(cacheDir))
        {
            System.IO.Directory.CreateDirectory(cacheDir);
        }

	}

    /// <summary>
    /// Tags must match exactly, and nodes with an empty tag never match. If no node matches, it
    /// logs an error and returns null; if several match, it logs an error and returns the first.
    /// </summary>
    EventNode FindEventNode(string tag)
    {
        if (_eventList == null)
        {
            return null;
        }

        List<EventNode> q = _eventList.FindAll(node => {
            return (!string.IsNullOrEmpty(node.tag) && node.tag == tag);
        });

        if (q.Count == 0)
        {
            Debug.LogError("Tag:" + tag + " is not exist.");
            return null;
        }

        if (q.Count > 1)
        {
            Debug.LogError("Tag:" + tag + " has 2 or more.(use first)");
            return q[0];
        }

        return q[0];
    }

	void Start () 
	{
        // The home positions are read before Clear so that they hold the layout as placed in the
        // scene.
        LPos = FaceLeft.transform.localPosition;
        RPos = FaceRight.transform.localPosition;
        BGPos = background.transform.localPosition;
        CGPos = CGFrame.transform.localPosition;

        Clear();
	}

    bool isBB = false;
    float lastShakeTime = 0;
	void Update()
    {
        // A closing event does no shake or typing work.
        if (IsClose)
        {
            return;
        }

        if (ShakeTime > 0)
        {
            ShakeTime -= Time.deltaTime;

            // Each axis gets a whole random number from -50 to 49, and the offset shrinks as
            // ShakeTime runs down. For example, with 0.5 s left and an offset of (40, -20), the
            // face moves by (40, -20), the background by (10, -5) and the CG by (19, -9.5).
            Vector3 check = new Vector3(UnityEngine.Random.Range(-50, 50), UnityEngine.Random.Range(-50, 50), 0);
            if (currentSprite != null)
            {
                currentSprite.transform.localPosition = currentFaceLocalPos + check * ShakeTime * 2f;
            }
            background.transform.localPosition = BGPos + check * ShakeTime * 0.5f;
            CGFrame.transform.localPosition = CGPos + check * ShakeTime * 0.95f;
        }

        // On the first frame after the shake runs out, every element goes back to its home
        // position; lastShakeTime holds the value from the previous frame.
        if (lastShakeTime > 0 && ShakeTime <= 0)
        {
            FaceLeft.transform.localPosition = LPos;
            FaceRight.transform.localPosition = RPos;
            background.transform.localPosition = BGPos;
            CGFrame.transform.localPosition = CGPos;
        }

        lastShakeTime = ShakeTime;

        _d += Time.deltaTime;
        if (_d > TypingSpeed)
        {
            // Typing stops once the label equals message. Next can cause this at once by assigning
            // the whole message to the label.
            if (Text.text != message)
            {
                // A "[" starts markup, so the whole tag up to its "]" (30 characters at most) is
                // shown in one step, and isBB flips. For example, in "a[ff0000]b[-]" the step at
                // index 1 jumps strlen from 1 to 9, the next step shows "b", and the "[-]" tag
                // jumps it to 13 and turns isBB off.
                if (message.Length > strlen && message.Substring(strlen, 1) == "[")
                {
                    isBB = !isBB;
                    int rem = 0;
                    do
                    {
                        rem++;
                        strlen++;
                    }
                    while ((message.Length > strlen - 1) && (message.Substring(strlen - 1, 1) != "]" && rem < 30));
                }
                else
                {
                    strlen++;
                }


                // Keeps the Substring below inside the message when a tag skip goes past its end.
                if (message.Length < strlen)
                {
                    strlen = message.Length;
                }

                _d = 0;
                Text.text = message.Substring(0, strlen);

                // While a tag opened by the message is still open, "[-]" is added so the
                // half-typed text closes it.
                if (isBB)
                {
                    Text.text += "[-]";
                }
            }
        }
	}

    private void ToEventStart()
    {
        // With a null or empty list, currentNode stays as it was.
        if ((EventList != null) && (EventList.Count > 0))
        {
            currentNode = EventList[0];
        }
    }

    private bool IsEventEnd()
    {
        return (currentNode == null);
    }

    /// <summary>
    /// Replays the loaded event from its first node, with both portraits and the face tracking
    /// reset.
    /// </summary>
    private void Rewind()
    {
        if (IsClose)
        {
            return;
        }

        Clear();
        CurrentFace = -1;
        LastFacePosition = 0;

        ToEventStart();

        Read();
    }

    private string lastName = null;

    IEnumerator Show()
    {
        // A count that has gone negative is set back to zero before this event counts itself.
        if (eventRefCount < 0)
        {
            eventRefCount = 0;
        }

        eventRefCount++;

        IsClose = false;
        this.gameObject.SetActive(true);

        background.mainTexture = null;

        UIPanel p = this.GetComponent<UIPanel>();
        // The fade-in runs for 1.45 s, but input is locked for only 0.45 s; after that the first
        // node is read while the fade goes on.
        p.alpha = 0;
        
        Holoville.HOTween.TweenParms parms = new Holoville.HOTween.TweenParms();
        parms.Prop("alpha", 1f);
        parms.Ease(Holoville.HOTween.EaseType.EaseOutExpo);
        Holoville.HOTween.HOTween.To(p, 1.45f, parms);

        locking = true;
        yield return new WaitForSeconds(0.45f);
        locking = false;

        Read();
    }

    /// <summary>
    /// The UI, name label and log are cleared at once; the script itself arrives later, in the
    /// coroutine.
    /// </summary>
    public void Load(string name)
	{
        Clear();

        Text.text = string.Empty;
        NameLabel.text = string.Empty;
        LogPanel.Clear();
        locking = false;

        StartCoroutine(_Load(name));
	}

    IEnumerator _Load(string name)
    {
        LoadingGO.SetActive(true);
        yield return new WaitForSeconds(0.4f);

        // The download enumerator is stepped by hand so that its yields pass through this
        // coroutine, and then the loop waits for the AssetManager to finish loading.
        AssetManager.GetInstance().MultiDownloadAllInEvent("Event/" + name + ".txt", false);
        IEnumerator download = AssetManager.GetInstance().StartDownloadQuene();
        while (download.MoveNext())
        {
            yield return download.Current;
        }
        while (!AssetManager.GetInstance().DoneLoading()) yield return null;

        TextAsset temp = AssetManager.GetInstance().LoadAsset("Event/" + name + ".txt", null) as TextAsset;

        lastName = name;

        // If the asset cannot be loaded, EventList keeps the list it had before, and that list is
        // the one shown.
        if (temp != null)
        {
            EventList = LitJson.JsonMapper.ToObject<List<EventNode>>(temp.text);
        }

        TipWin.Close();
        yield return new WaitForSeconds(0.4f);

        LoadingGO.SetActive(false);

        ToEventStart();
        StartCoroutine(Show());
    }

    /// <summary>
    /// Empties message, which stops the typing effect; CurrentFace is not reset here, so callers
    /// that need a new portrait reset it themselves.
    /// </summary>
    private void Clear()
    {
        FaceLeft.Clear();
        FaceRight.Clear();

        message = string.Empty;

        CGFrame.gameObject.SetActive(false);
        TexFrame.gameObject.SetActive(false);

        NameLabel.transform.parent.gameObject.SetActive(false);
    }

    public void ShowLogPanel()
    {
        LogPanel.gameObject.SetActive(true);
    }

    /// <summary>
    /// A null or empty list is ignored; otherwise it runs like a loaded event, without the download
    /// or loading screen.
    /// </summary>
    public void ShowCustomEvent(List<EventNode> nodes)
    {
        if (nodes == null || nodes.Count <= 0)
        {
            return;
        }

        EventList = nodes;

        ToEventStart();
        StartCoroutine(Show());
    }

    IEnumerator Closing()
    {
        // IsClose is set before the fade so that Update stops moving things while the panel
        // disappears.
        IsClose = true;

        UIPanel p = this.GetComponent<UIPanel>();

        Holoville.HOTween.TweenParms parms = new Holoville.HOTween.TweenParms();
        parms.Prop("alpha", 0f);
        parms.Ease(Holoville.HOTween.EaseType.EaseOutExpo);
        Holoville.HOTween.HOTween.To(p, 0.45f, parms);

        yield return new WaitForSeconds(0.45f);

        this.gameObject.SetActive(false);
        // The object is destroyed after the 0.45 s fade, and only then is the counter lowered.
        GameObject.Destroy(this.gameObject);
        Resources.UnloadUnusedAssets();
        eventRefCount--;
    }

    /// <summary>
    /// Puts the player into the text: "&lt;title&gt;" becomes the female title caption for a female
    /// avatar and the male caption for any other gender, and "&lt;name&gt;" becomes the avatar's
    /// name. Without avatar data the input comes back unchanged.
    /// </summary>
    private string RegText(string input)
    {
        if (ClientData.instance.AvatarData == null)
        {
            return input;
        }

        if (input == null)
        {
            return input;
        }

        if (ClientData.instance.AvatarData.gender == (int)SexType.Female)
        {
            input = Regex.Replace(input, "<title>", LanguageLoader.GetInstance().GetCaption("TitleFemale"));
        }
        else
        {
            input = Regex.Replace(input, "<title>", LanguageLoader.GetInstance().GetCaption("TitleMale"));
        }

        input = Regex.Replace(input, "<name>", ClientData.instance.AvatarData.name);

        return input;
    }

    static Dictionary<string, Texture2D> cachedBanners = null;
    /// <summary>
    /// Looks in three places in turn: the static memory cache by URL, then a file in cacheDir named
    /// by the URL's hash code, then the network. A network download is written to that file so
    /// later runs read it from disk. With a null cg it only fills the cache; this is how preloadCG
    /// works.
    /// </summary>
    IEnumerator LoadCG(UITexture cg, string url)
    {
        bool needSave = true;
        Texture2D tex;
        if (!cachedBanners.TryGetValue(url, out tex))
        {
            WWW downloader;
            if (System.IO.File.Exists(cacheDir + url.GetHashCode()))
            {
                downloader = new WWW(cacheWWW + url.GetHashCode());
                needSave = false;
                Debug.Log("[PreloadCG][Cached] " + url);
            }
            else
            {
                Debug.Log("[PreloadCG]" + url);
                downloader = new WWW(url);
            }

            while (!downloader.isDone)
            {
                yield return null;
            }

            // On a failed download nothing is cached and the texture is left unchanged.
            if (downloader.error == null)
            {
                tex = downloader.texture;
                cachedBanners[url] = tex;

                if (needSave)
                {
                    System.IO.BinaryWriter w = new System.IO.BinaryWriter(System.IO.File.OpenWrite(cacheDir + url.GetHashCode()));
                    w.Write(downloader.bytes);
                    w.Flush();
                    w.Close();
                }
            }
            else
            {
                Debug.LogWarning("Download CG failed! url:" + url);
            }


        }

        // A texture already in memory is assigned before the first yield, so it appears during the
        // StartCoroutine call itself.
        if (cg != null && tex != null)
        {
            cg.mainTexture = tex;
        }
    
		yield return null;
	}

    private void Read()
    {
		// Reaching the end of the chain, or having no list, closes the event.
		if (EventList == null || IsEventEnd())
		{
            StartCoroutine(Closing());
			return;
		}

        EventOptionScrollView.gameObject.SetActive(false);

        // A node without a command is a line of dialogue: it resets the typing effect, fills the
        // name plate, writes the line to the log and then waits for Next.
        if(string.IsNullOrEmpty(currentNode.command))
        {
            Text.text = string.Empty;
            strlen = 0;

            string a = string.Empty;
            if(string.IsNullOrEmpty(currentNode.name))
            {
                NameLabel.transform.parent.gameObject.SetActive(false);
            }
            else
            {
                NameLabel.transform.parent.gameObject.SetActive(true);
                NameLabel.text = RegText(currentNode.name);
                a = NameLabel.text;
            }
            
            message = RegText(currentNode.message);

            LogPanel.Add(a, message);

            if (!string.IsNullOrEmpty(currentNode.music))
            {
                MusicManager.play("BGM/" + currentNode.music, 1f, 1f);
            }

            if (!string.IsNullOrEmpty(currentNode.sound))
            {
                SystemSFX.GetInstance().Play("SFX/" + currentNode.sound);
            }

            // The new background slides up from 90 units below its current position over one
            // second.
            if (!string.IsNullOrEmpty(currentNode.background))
            {
                Texture t = AssetManager.GetInstance().LoadAsset("UI/BG/" + currentNode.background, null) as Texture;

                background.mainTexture = t;
                background.enabled = true;

                Holoville.HOTween.TweenParms parms = new Holoville.HOTween.TweenParms();
                parms.Ease(Holoville.HOTween.EaseType.EaseOutCubic);
                Vector3 startPos = background.transform.localPosition;
                startPos.y += -90f;
                parms.Prop("localPosition", background.transform.localPosition);
                background.transform.localPosition = startPos;
                Holoville.HOTween.HOTween.To(background.transform, 1f, parms);

                if(BlackBG != null)
                {
                    // BlackBG is shown only when the background name is the string "0", and hidden
                    // for any other background.
                    BlackBG.gameObject.SetActive(currentNode.background.Equals("0"));
                }
            }

            if (currentNode.faceID >= 0)
            {
                // A portrait is set up only when the face changes, so several lines from the same
                // speaker keep one sprite.
                if (CurrentFace != currentNode.faceID)
                {
                    CurrentFace = currentNode.faceID;

                    currentSprite = null;

                    if (LastFacePosition == 0)
                    {
                        LastFacePosition = 1;
                        currentSprite = FaceRight;
                        currentFaceLocalPos = currentSprite.transform.localPosition;

                        // The other side is dimmed to half grey so the new speaker stands out.
                        FaceLeft.SetColor(new Color(0.5f, 0.5f, 0.5f));
                    }
                    else
                    {
                        LastFacePosition = 0;
                        currentSprite = FaceLeft;
                        currentFaceLocalPos = currentSprite.transform.localPosition;

                        FaceRight.SetColor(new Color(0.5f, 0.5f, 0.5f));
                    }


                    // Checked before Setup: if the chosen sprite already showed this faceID, the
                    // fade-in is skipped.
                    bool same = (currentSprite.ID == currentNode.faceID);

                    // IDs below 2000 draw the player's own avatar from its appearance data, and
                    // nothing is drawn if there is no avatar data; higher IDs are set up by ID at
                    // full brightness.
                    if (currentNode.faceID < 2000)
                    {
                        AvatarObject avatar = ClientData.instance.AvatarData;

                        if (avatar != null)
                        {
                            currentSprite.Setup(avatar.gender, avatar.faceID, avatar.hairID, avatar.eyesColorID, avatar.hairColorID, avatar.skinColorID);
                        }
                    }
                    else
                    {
                        currentSprite.Setup(currentNode.faceID, true);
                        currentSprite.SetColor(Color.white);
                    }

                    if (!same)
                    {
                        currentSprite.Panel.alpha = 0;
                        Holoville.HOTween.TweenParms parms = new Holoville.HOTween.TweenParms();
                        parms.Prop("alpha", 1f);
                        parms.Ease(Holoville.HOTween.EaseType.EaseOutSine);
                        Holoville.HOTween.HOTween.To(currentSprite.Panel, 0.45f, parms);
                    }
                }
            }
        }
		else
		{
            // A switch keeps the previous line on screen above the options, and every other
            // command clears it.
            if (currentNode.command != "switch")
            {
                Text.text = string.Empty;
                strlen = 0;
            }

			switch (currentNode.command)
			{
                case "clear":
                    Clear();
                    CurrentFace = -1;
                    break;
                case "mute":
                    MusicManager.stop(1f);
                    break;
                case "impact":
                    ShakeTime = 0.75f;
                    SystemSFX.GetInstance().Play("SFX/fx_fistHit");
                    break;
                case "clearBG":
                    background.mainTexture = null;

                    break;
                case "changeScene":
                    int sceneIndex = -1;
                    Clear();
                    // The message holds a build index for the scene. A valid index lowers the
                    // counter here, because Closing will not run, loads the scene and returns
                    // without moving on; text that cannot be parsed, or an index out of range,
                    // logs an error and the event goes on.
                    if (currentNode.message != string.Empty && currentNode.message != null)
                    {
                        try
                        {
                            sceneIndex = int.Parse(currentNode.message);
                        }
                        catch (FormatException e)
                        {
                            Debug.LogError(e.Message);
                            sceneIndex = -1;
                        }

                        if (sceneIndex >= 0 && sceneIndex < Application.levelCount)
                        {
                            eventRefCount--;
                            Application.LoadLevel(sceneIndex);
                            return;
                        }
                    }

                    Debug.LogError("Invalid change scene command!!");
                    break;
                // param is a Resources path, and the frame fades in from zero over 1.05 s.
                case "image on":
                    TexFrame.mainTexture = Resources.Load(currentNode.param) as Texture;
                    TexFrame.alpha = 0;
                    TexFrame.gameObject.SetActive(true);

                    Holoville.HOTween.TweenParms parms1 = new Holoville.HOTween.TweenParms();
                    parms1.Prop("alpha", 1f);
                    parms1.Ease(Holoville.HOTween.EaseType.EaseOutExpo);
                    Holoville.HOTween.HOTween.To(TexFrame, 1.05f, parms1);
                    
                    break;
                case "image off":
                    // The frame fades to 0.001 alpha but stays active.
                    TexFrame.alpha = 1;

                    Holoville.HOTween.TweenParms parms2 = new Holoville.HOTween.TweenParms();
                    parms2.Prop("alpha", 0.001f);
                    parms2.Ease(Holoville.HOTween.EaseType.EaseOutExpo);
                    Holoville.HOTween.HOTween.To(TexFrame, 1.05f, parms2);
                    break;
                case "cg":
                    if (!string.IsNullOrEmpty(currentNode.cg))
                    {
                        if (currentNode.cg == "clear")
                        {
                            CGFrame.gameObject.SetActive(false);
                            CGFrame.mainTexture = null;
                        }
                        else
                        {
                            // The old CG is cleared before loading, so the frame fades in empty
                            // until LoadCG assigns a texture, unless the texture is already cached
                            // in memory.
                            CGFrame.mainTexture = null;

                            StartCoroutine(LoadCG(CGFrame, currentNode.cg));

                            CGFrame.gameObject.SetActive(true);
                            CGFrame.alpha = 0;

                            Holoville.HOTween.TweenParms parms = new Holoville.HOTween.TweenParms();
                            parms.Prop("alpha", 1f);
                            parms.Ease(Holoville.HOTween.EaseType.Linear);
                            Holoville.HOTween.HOTween.To(CGFrame, 0.25f, parms);
                        }
                    }
                    if (!string.IsNullOrEmpty(currentNode.preloadCG))
                    {
                        StartCoroutine(LoadCG(null, currentNode.preloadCG));
                    }

                    break;
                case "switch":
                    // With no options, it returns without showing the list and without moving on.
                    if(currentNode.option == null || currentNode.option.Count < 1)
                    {
                        return;
                    }

                    EventOptionScrollView.gameObject.SetActive(true);

                    // The recycling grid keeps only a few live items: new ones are made only while
                    // it holds fewer than 6 and no more than the option count, and otherwise
                    // existing ones are reused by index. For example, 3 options in an empty grid
                    // make 3 items; 8 options make 6 items, and the loop stops at i = 6 because of
                    // the break.
                    EventOptionGrid.AllItemCount = currentNode.option.Count;
                    EventOptionGrid.Reposition();
                    List<UIRecycleScrollViewItem> list = EventOptionGrid.GetChildList(true);
                    for (int i = 0; i < list.Count; i++)
                    {
                        list[i].gameObject.SetActive(false);
                    }

                    for (int i = 0; i < currentNode.option.Count; i++)
                    {
                        GameObject item = null;
                        if (list.Count < 6 && list.Count <= currentNode.option.Count)
                        {
                            item = Instantiate(EventOptionObject) as GameObject;
                            EventOptionGrid.AddChild(item.transform);
                            item.SetActive(true);
                            MiscUtilities.ResetLocalTransformation(item.transform);
                            EventOptionGrid.Reposition();
                            list = EventOptionGrid.GetChildList(false);
                        }
                        else if (i < list.Count)
                        {
                            item = list[i].gameObject;
                            item.SetActive(true);
                            MiscUtilities.ResetLocalTransformation(item.transform);

                        }
                        else
                        {
                            break;
                        }

                        // Each item is deactivated while it is set up and turned on again after.
                        item.SetActive(false);

                        // The zero-padded index becomes the item name, for example "000003" for i
                        // = 3.
                        string idx = string.Format("{0:000000}", i);

                        item.name = idx;

                        EventOptionCard eo = item.GetComponent<EventOptionCard>();

                        if (eo == null)
                        {
                            Debug.LogWarning("!!!!!");
                        }

                        eo.Setup(i, RegText(currentNode.option[i].message));

                        item.SetActive(true);

                    }

                    // Items that scroll into view later are filled by OnOptionRecycleItemChange.
                    EventOptionGrid.onDragChangeItem = OnOptionRecycleItemChange;

                    EventOptionGrid.Reposition();
                    if (EventOptionScrollView != null)
                    {
                        EventOptionScrollView.ResetPosition();
                    }
                    break;
			}

            // Command nodes other than switch advance at once and call Read again, so a run of
            // commands all runs in one call until a text node, a switch or the end.
            if (currentNode.command != "switch")
            {
                currentNode = currentNode.Next(-1);
                Read();
            }
		}
    }

    /// <summary>
    /// Fills a recycled item with the option at index and returns true; past the last option, or
    /// with no options, it returns false.
    /// </summary>
    private bool OnOptionRecycleItemChange(int index, UIRecycleScrollViewItem item)
    {
        if (currentNode == null || currentNode.option == null)
        {
            return false;
        }

        int count = currentNode.option.Count;

        if (index < count)
        {
            item.gameObject.SetActive(true);
            EventOptionCard eo = item.GetComponent<EventOptionCard>();
            if (eo == null)
            {
                Debug.LogWarning("!!!!!");
            }
            eo.Setup(index, currentNode.option[index].message);

            return true;
        }

        return false;
    }

	public void Cancel()
	{
	}

    /// <summary>
    /// Takes a chosen option index. A valid index is logged with the option's name, or with the
    /// player's name when the option has none, and then the walk follows Next(index).
    /// </summary>
    public void NextTo(int index)
    {
        if (currentNode == null)
        {
            Debug.Log("currentNode is null.");
            return;
        }

        SystemSFX.GetInstance().Play("SFX/System/click");
        Text.text = string.Empty;
        strlen = 0;
        isBB = false;

        if (currentNode.option != null && index < currentNode.option.Count)
        {
            string cap = (!string.IsNullOrEmpty(currentNode.option[index].name)) ? currentNode.option[index].name : "<name>";

            cap = RegText(cap);

            string txt = RegText(currentNode.option[index].message);

            LogPanel.Add(cap, txt);
        }

        currentNode = currentNode.Next(index);
        Read();
    }

    /// <summary>
    /// Ignored while input is locked, while shaking, or while the node has options, which must be
    /// picked through NextTo.
    /// </summary>
    public void Next()
    {
        if (currentNode == null)
        {
            Debug.Log("currentNode is null.");
            return;
        }

        if (locking)
        {
            return;
        }

        if (ShakeTime > 0)
        {
            return;
        }

        if (currentNode != null && currentNode.option != null && currentNode.option.Count > 0)
        {
            return;
        }

        // If the line is fully typed, or within one character of the message length, it moves to
        // the next node; otherwise the first press shows the whole line at once. For example, with
        // a 10-character message and 9 characters shown, the difference is 1, so the press moves
        // on.
        if (Text.text == message || Mathf.Abs(Text.text.Length - message.Length) < 2)
        {
            SystemSFX.GetInstance().Play("SFX/System/click");
            isBB = false;
            currentNode = currentNode.Next(-1);
            Read();
        }
        else
        {
            Text.text = message;
        }
    }

    /// <summary>
    /// Closes the event from any point, without reading the rest of the nodes.
    /// </summary>
    public void Skip()
    {
        SystemSFX.GetInstance().Play("SFX/System/cancel");
        StartCoroutine(Closing());
    }
}
