/*
 * Routes slash-separated URL strings to the registered pages by matching the second segment of the
 * requested URL against the second segment of each page's own URL. The first manager to be enabled
 * becomes the static instance, and its page list serves every static lookup. GoURL and CloseURL
 * show or hide the matched page, call its OnOpen with the split segments or its OnClose, and
 * record the last requested URL. HandleError uses the same lookup to leave the knights page.
 */
using UnityEngine;
using System.Collections.Generic;

[ExecuteInEditMode]
public class UIFrameManager : MonoBehaviour
{
    public List<UIFramePage> Pages;
    public string HomepageURL;
    public static UIFramePage activePage;
    public static UIFrameManager ins;

    /// <summary>
    /// Set by every GoURL call, even when no page matched; CloseURL clears it only on an exact
    /// string match.
    /// </summary>
    static string currentURL = string.Empty;
    void OnEnable()
    {
        init(this);
    }
    static void init(UIFrameManager r)
    {
        if (ins == null)
        {
            ins = r;
        }
    }
    public void Init()
    {
        if (ins == null)
        {
            ins = this;
        }
        else
        {
            Debug.LogError("UIFrameManager must be unique.");
        }

    }
	// Use this for initialization
	void Start () 
    {
	
	}
	
	// Update is called once per frame
	void Update () 
    {
	
	}
    public void Open()
    {

    }
    /// <summary>
    /// Returns the first page whose second segment matches; for example, "/knightspage/" splits
    /// into "", "knightspage", "" and matches a page whose URL is "/knightspage". Returns null when
    /// there is no instance or when the url does not start with '/'.
    /// </summary>
    public static UIFramePage GetPageFromURL(string url)
    {
        if (ins == null)
            return null;
        string[] s = url.Split('/');
        if (s[0] == string.Empty)
        {
            foreach (var p in ins.Pages)
            {
                if (p == null)
                    continue;
                string[] ss = p.URL.Split('/');
                if (ss.Length > 1)
                {
                    if (ss[0] == string.Empty)
                    {

                        if (ss[1] == s[1])
                        {
                            return p;
                        }


                    }
                }
            }
        }

        return null;
    }
    /// <summary>
    /// Uses the same match as GetPageFromURL, acts on the first matching page only and reports
    /// whether one was found.
    /// </summary>
    static bool SetURL(bool on, string url)
    {
        string[] s = url.Split('/');
        if (s[0] == string.Empty)
        {
            foreach (var p in ins.Pages)
            {
                if (p == null)
                    continue;
                string[] ss = p.URL.Split('/');
                if (ss.Length > 1)
                {
                    if (ss[0] == string.Empty)
                    {

                        if (ss[1] == s[1])
                        {
                            if (on)
                            {
                                if (!string.IsNullOrEmpty(p.positionURL))
                                {
                                    activePage = p;
                                }
                                p.gameObject.SetActive(true);
                                // The page receives every segment, so "/aprecoverpage/x/5" passes
                                // {"", "aprecoverpage", "x", "5"}.
                                p.OnOpen(s);

                             
                                // Opening any page whose URL contains "homepage" also unloads
                                // unreferenced assets.
                                if (p.URL.Contains("homepage"))
                                {
                                    Debug.LogWarning("Unload resources");

                                    Resources.UnloadUnusedAssets();
                                }
                            }
                            else 
                            {
                                p.gameObject.SetActive(false);
                                p.OnClose();
                            }
                            return true;
                        }


                    }
                }
            }
        }

        return false;
    }

    public static void CloseURL(string url)
    {
        SetURL(false, url);
        if (currentURL.Equals(url))
            currentURL = string.Empty;
    }
    public static string GetCurrentURL()
    {
        return currentURL;
    }
    public static void GoURL(string url)
    {
        SetURL(true, url);
        currentURL = url;
    }

    public static void OpenApRecoverPage(string needCloseURL = "/", int needAP = -1)
    {
        // With the defaults this gives "/aprecoverpage//-1", which still matches on
        // "aprecoverpage".
        GoURL("/aprecoverpage" + needCloseURL + "/" + needAP);
    }

    public static void HandleError(string errMsg)
    {
        if(errMsg == "error_notInAGuild")
        {
            UIFramePage knightsPage = GetPageFromURL("/knightspage/");
            if(knightsPage != null)
            {
                // The back button's location page is closed only when its target URL resolves to a
                // page.
                if (GetPageFromURL((knightsPage as KnightsTabPage).backButton.goURL) != null
                    && (knightsPage as KnightsTabPage).backButton.location != null)
                {
                    UIFrameManager.CloseURL((knightsPage as KnightsTabPage).backButton.location.URL);
                }
                GoURL((knightsPage as KnightsTabPage).backButton.goURL);
                // Reopening the knights page last reactivates it and runs its OnOpen again,
                // leaving currentURL at "/knightspage/".
                GoURL("/knightspage/");
            }
        }
    }
}
