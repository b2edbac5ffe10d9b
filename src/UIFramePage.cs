/*
 * Implements a UI page that adds itself to UIFrameManager's page list unless a page with the same
 * URL is already registered, and fades its UIPanel in each time it is enabled. Its sort key is
 * stored in ClientFlag under a name chosen by matching substrings of URL. On the first enable,
 * that stored key becomes a display caption in sortCap. OnOpen arms a flag that OnClose checks:
 * for the connecting and daily-reward URLs, OnClose fades the panel out on a shared coroutine host
 * and only then deactivates it.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using Holoville.HOTween;
using Holoville.HOTween.Core;

public class UIFramePage : MonoBehaviour {

    public string URL;
    public string positionURL;

	void Update () {
	}
    
    /// <summary>
    /// Set by OnOpen and cleared by OnClose, so the closing fade runs only for a page that was
    /// opened since it was last closed.
    /// </summary>
    private bool isOK = false;
   
    public void RegisterPage()
    {
        // Duplicate URLs are skipped, so the page registered first stays the one found for that
        // URL.
        UIFramePage existPage = UIFrameManager.GetPageFromURL(this.URL);
        if (existPage == null)
        {
            UIFrameManager.ins.Pages.Add(this);
        }
    }

    private void show()
    {
        UIPanel panel = GetComponent<UIPanel>();
        // Alpha is reset to zero before tweening, so the 0.2 second fade always starts from fully
        // transparent, even if a closing fade was interrupted.
        panel.alpha = 0.0f;
        TweenParms parms1 = new TweenParms();
        parms1.Ease(EaseType.EaseOutCubic);
        parms1.Prop("alpha", 1);
        HOTween.To(panel, 0.2f, parms1);
    }

    private string skillKeyFile = "SkillSortKey";
    private string unitKeyFile = "UnitSortKey";
    private string friendKeyFile = "FriendSortKey";
    private string unitLibKeyFile = "UnitLibSortKey";
    private string skillLibKeyFile = "SkillLibSortKey";

    internal virtual string sortingKey
    {
        get
        {
            return _sortKey;
        }
        set
        {
            _sortKey = value;
        }
    }

    private string _sortKey
    {
        get
        {
            // The equip skill page has no stored key: the getter yields empty (RefreshSortCap then
            // leaves sortCap unset) and the setter stores nothing.
            if (URL == "/equipskillpage/")
            {
                return string.Empty;
            }
            string tag;
            // The order of the tests matters: the friend test runs first, so a URL containing both
            // "ally" and "skill" reads the friend key. "lib" only picks between the two skill keys
            // or the two unit keys.
            if(URL.Contains("ally") || URL.Contains("friends"))
            {
                tag = ClientFlag.GetStr(friendKeyFile);
            }else if (URL.Contains("skill"))
            {
                if (URL.Contains("lib"))
                {
                    tag = ClientFlag.GetStr(skillLibKeyFile);
                }
                else
                {
                    tag = ClientFlag.GetStr(skillKeyFile);
                }
            }else if (URL.Contains("unit"))
            { 
                if (URL.Contains("lib"))
                {
                    tag = ClientFlag.GetStr(unitLibKeyFile);
                }
                else
                {
                    tag = ClientFlag.GetStr(unitKeyFile);
                }
            }else if (URL.Contains("backpackskillpage"))
            {
                tag = ClientFlag.GetStr("backpackskillpage");
            }else
            {
                // Any other page gets a key derived from its URL, for example "/shop/" becomes
                // "_shop_".
                string URLTitle = URL.Replace("/", "_");
                tag = ClientFlag.GetStr(URLTitle);
            }
            return tag;
        }
        set
        {
            if (URL == "/equipskillpage/")
            {
                return;
            }
            if (URL.Contains("ally") || URL.Contains("friends"))
            {
                ClientFlag.SetStr(friendKeyFile, value);
            }else if (URL.Contains("skill"))
            {
                if (URL.Contains("lib"))
                {
                    ClientFlag.SetStr(skillLibKeyFile, value);
                }
                else
                {
                    ClientFlag.SetStr(skillKeyFile, value);
                }
            }else if (URL.Contains("unit"))
            { 
                if (URL.Contains("lib"))
                {
                    ClientFlag.SetStr(unitLibKeyFile, value);
                }
                else
                {
                    ClientFlag.SetStr(unitKeyFile, value);
                }
            }else if (URL.Contains("backpackskillpage"))
            {
                ClientFlag.SetStr("backpackskillpage", value);
            }else
            {
                string URLTitle = URL.Replace("/", "_");
                ClientFlag.SetStr(URLTitle, value);
            }
        }
    }
    /// <summary>
    /// Makes RefreshSortCap run only on the first OnEnable. Later refreshes must be called
    /// explicitly.
    /// </summary>
    private bool isInitialKey = true;

    private void OnEnable()
    {
        if (isInitialKey)
        {
            RefreshSortCap();
            isInitialKey = false;
        }
       
        show();
    }

    public delegate void SendBack();
    public SendBack Back;
    internal string sortCap;


    public virtual void OnOpen(string[] param)
    {
        isOK = true;
    }

    public virtual void OnClose()
    {
        // Both the slash and no-slash forms are matched. Other URLs only have isOK cleared here.
        if (URL == "/connecting" || URL == "/connecting/"
            || URL == "/dailyrewardpage" || URL == "/dailyrewardpage/")
        {
            if (!isOK)
            {
                return;
            }
            // The object is kept active during the fade. The coroutine runs on CoroutineHub rather
            // than on this object, so deactivating this object does not stop the fade.
            gameObject.SetActive(true);
            CoroutineHub.GetInstance().StartCoroutine(closing());
        }
        isOK = false;
    }

    IEnumerator closing()
    {
        UIPanel panel = GetComponent<UIPanel>();
        panel.alpha = 1.0f;
        TweenParms parms1 = new TweenParms();
        parms1.Ease(EaseType.EaseOutCubic);
        parms1.Prop("alpha", 0);
        HOTween.To(panel, 0.3f, parms1);
        // The wait matches the 0.3 second tween, so the object is hidden only after it has faded
        // out.
        yield return new WaitForSeconds(0.3f);
        // Unity's overloaded equality reports a destroyed component as null. This skips SetActive
        // if the page was destroyed during the wait.
        if (this != null)
        {
            gameObject.SetActive(false);
        }
        
        
    }
    
    public void RefreshSortCap()
    {
        // The sortingKey getter reads ClientFlag on each access, so this method reflects whatever
        // key is currently stored.
        if (string.IsNullOrEmpty(sortingKey))
        {
            return;
        }
        if (sortingKey.Equals("ID"))
        {
            // For friend lists, "ID" is shown with the "UserID" caption. Elsewhere the raw text
            // "ID" is shown untranslated.
            if (URL.Contains("friend") || URL.Contains("selectally"))
            {
                sortCap = Caption.Get("UserID");
            }
            else
            {
                sortCap = sortingKey;
            }
        }else if (sortingKey.Equals("HP"))
        {
            sortCap = Caption.Get("UnitProp_0");
        }
        else
        {
            sortCap = Caption.Get(sortingKey);
        }
    }
}
