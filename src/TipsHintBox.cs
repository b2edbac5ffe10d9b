/*
 * Tip box that slides in when shown and closes on click, on a timer, or by sliding out. Show moves
 * the box off to one side, activates it and tweens it back. blockCtrl chooses a slide from the
 * left or from below, and it also freezes TableCreator until OnDisable. Setup fills the labels
 * from caption keys for a class or passive skill. A box with a positive seq_id closes after four
 * seconds. Close either deactivates the box or, while UIPSkillPanel is active, slides it out and
 * destroys it.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using Holoville.HOTween;
public class TipsHintBox:MonoBehaviour
{
    public enum DisplayType {Class = 1,PSkill = 2,None = 3};

    public GameObject go;
    public UILabel NameLabel;
    public UILabel InfoLabel;
    public UILabel DetailLabel;
    public UIScrollView DetailSC;
    public UITable DetailTable;
    public GameObject DetailObj;
    /// <summary>
    /// Seconds since the box appeared, counted only while seq_id is positive.
    /// </summary>
    private float lifeTime;
    public bool SelfDispear = true;
    private List<GameObject> detailList;

    //For SpecialSkill's use
    public bool blockCtrl;          //if true, no further ctrl when showing
    /// <summary>
    /// A positive value turns on the four-second auto-close and lengthens the destroy delay in
    /// _close.
    /// </summary>
    public int seq_id;
    private Vector3 originScale = Vector3.one;

    public int pSkillID;
    public UISprite BackgroundSprite;
    public Color PlayerNameColor;
    public Color PlayerInfoColor;
    public UISprite PlayerSprite;
    public Color EnemyNameColor;
    public Color EnemyInfoColor;
    public UISprite EnemySprite;

    /// <summary>
    /// Offsets added to the position in Show to set where the box slides in from. _close also uses
    /// PSTriggerOriPos as its slide-out target.
    /// </summary>
    private Vector3 PSTriggerOriPos = new Vector3( -820, 0, 0);
    private Vector3 BtnTriggerOriPos = new Vector3( 0, -270, 0);

    // Use this for initialization
    void Start()
    {

    }

    void Update()
    {
        if (seq_id > 0)
        {
            lifeTime += Time.deltaTime;
            // After closing, lifeTime drops to -99999, so about 100003 more seconds must pass
            // before 4 is exceeded again. This keeps Close from repeating every frame.
            if (lifeTime > 4)
            {
                Close();
                lifeTime = -99999;
            }
        }
    }

    public void Show()
    {
        if (go != null)
        {
            // Example: a box at (100, 50, 0) without blockCtrl jumps to (-720, 50, 0), then tweens
            // to (0, 50, 0) over 0.15 s. targetPos keeps its y, and only its x is set to 0.
            Vector3 targetPos = this.gameObject.transform.localPosition;
            if (!blockCtrl)
                this.gameObject.transform.localPosition += PSTriggerOriPos;
            else
                this.gameObject.transform.localPosition += BtnTriggerOriPos;

            this.gameObject.SetActive(true);
            if (blockCtrl)
                TableCreator.Freeze(true);         //Freezing All

            SystemSFX.GetInstance().Play("SFX/System/tip");
            if (!blockCtrl)
                targetPos.x = 0;
            else
                targetPos.y = 0;
            HOTween.To(this.gameObject.transform, 0.15f, new TweenParms().Ease(EaseType.EaseInOutExpo).Prop("localPosition", targetPos));
        }
    }

    void OnEnable()
    {
    }

    public void Close()
    {
        // The slide-out coroutine runs on the UIPSkillPanel instance. Without an active panel, the
        // box is only deactivated, not destroyed.
        if (UIPSkillPanel.instance != null && UIPSkillPanel.instance.gameObject.activeSelf)
            UIPSkillPanel.instance.StartCoroutine(_close());
        else
            this.gameObject.SetActive(false);
    }

    IEnumerator _close()
    {
        TweenParms tp = new TweenParms();
        tp.Ease(EaseType.EaseInOutExpo);
        // Copying the current y makes the slide move along x only, toward -820. The field keeps
        // this y for later Show calls.
        PSTriggerOriPos.y = this.gameObject.transform.localPosition.y;
        tp.Prop("localPosition", PSTriggerOriPos);
        HOTween.To(this.gameObject.transform, 0.15f, tp);
        
        // Scheduled only while the box is active. Example: seq_id 2 gives 0.30 + 0.28 = 0.58 s
        // before deactivation and destroy.
        if ((this.gameObject != null) && this.gameObject.activeSelf)
            StartCoroutine(MiscUtilities.DelayedLambda0Arg(0.30f + (seq_id * 0.14f), delegate
            {
                if (this.gameObject != null)
                {
                    this.gameObject.SetActive(false);
                    Destroy(this.gameObject);
                }
            }));

        yield return null;
    }

    public void OnClick()
    {
        if (SelfDispear)
        {
            SystemSFX.GetInstance().Play("SFX/System/cancel");
            // Detail objects added through AddDetailObjIntoList are destroyed when the box is
            // dismissed.
            if (detailList != null && detailList.Count > 0)
            {
                foreach (var item in detailList)
                {
                    Destroy(item);
                }
                detailList.Clear();
            }

            this.gameObject.SetActive(false);
        }

        // In stage mode, the click is reported to StageInputHandler even when SelfDispear is
        // false.
        if (GlobalStates.CurrentMode == GlobalStates.Mode.StageMode)
            StageInputHandler.GetInstance().ExButtonClickFlag();
    }

    /// <summary>
    /// Runs on every deactivation. It stops this component's coroutines and zeroes the panel alpha,
    /// and for blockCtrl boxes it lifts the freeze set in Show.
    /// </summary>
    void OnDisable()
    {
        StopAllCoroutines();
        GetComponent<UIPanel>().alpha = 0;

        if (blockCtrl)
            TableCreator.Freeze(false);
    }

    public void TrigerOn()
    {
        if (go)
        {
            SystemSFX.GetInstance().Play("SFX/System/add");
            go.SetActive(true);
        }
    }

    /// <summary>
    /// ID is appended to the caption keys. Only PSkill stores the id and, in stage mode, applies
    /// player or enemy colours and sprite.
    /// </summary>
    public void Setup(DisplayType title, int ID, bool isEnemy = false)
    {
        switch (title)
        {
            case DisplayType.Class:
                NameLabel.text = Caption.Get("class_" + ID);
                InfoLabel.text = Caption.Get("class_info_" + ID);
                break;
            case DisplayType.PSkill:
                NameLabel.text = Caption.Get("P_Skill_" + ID);
                InfoLabel.text = Caption.Get("P_Skill_Info_" + ID);
                pSkillID = ID;
                if (GlobalStates.CurrentMode == GlobalStates.Mode.StageMode)
                {
                    PlayerSprite.gameObject.SetActive(false);
                    EnemySprite.gameObject.SetActive(false);

                    if (isEnemy)
                    {
                        NameLabel.gradientTop = EnemyNameColor;
                        InfoLabel.color = EnemyInfoColor;
                        EnemySprite.gameObject.SetActive(true);
                    }
                    else
                    {
                        NameLabel.gradientTop = PlayerNameColor;
                        InfoLabel.color = PlayerInfoColor;
                        PlayerSprite.gameObject.SetActive(true);
                    }

                    // Example: an info label 300 wide gives a background 500 wide.
                    BackgroundSprite.width = InfoLabel.width + 200;
                }
                break;
            default:
                NameLabel.text = Caption.Get("None");
                InfoLabel.text = Caption.Get("None");
                break;
        }
    }

    public void AddDetailObjIntoList(GameObject input) {
        if (detailList == null)
            detailList = new List<GameObject>();
        detailList.Add(input);
    }
}
