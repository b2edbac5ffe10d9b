/*
 * Navigation button for the lobby UI. A click, or the back key when useBackKey is set and no event
 * or window is open, shows the connecting page. It then starts a coroutine that, after a short
 * delay, closes this button's page and goes to goURL, which defaults to "/homepage". The static
 * _bump flag is shared by every button, so while one navigation is pending all other clicks are
 * ignored. OnEnable can also hide the button through a master-data switch keyed by the GameObject
 * name.
 */
using UnityEngine;
using System.Collections;

public class ButtonController : MonoBehaviour
{
	public string goURL = null;  //引入我位置
	public UIFramePage location = null;  //如果有要回報的網址，放在這。

	[SerializeField]
	private bool useBackKey = false;

	public SceneSplitObject Proxy;
	private string[] URLStruct;

	/// <summary>
	/// Set in OnIconClick and cleared only inside the coroutine after its delay.
	/// </summary>
	static bool _bump = false;

	// Use this for initialization
	void Start()
	{
		if (string.IsNullOrEmpty(goURL))
		{
			goURL = "/homepage";
		}
	}

	void Update()
	{
		if (useBackKey && !EventMode.eventRunning)
		{
			if (EscKeyDownHandler.CheckEscKeyDownAndOnlyGoDo(this.gameObject) && !BaseLobbyMode.instance.isWindowOpen())
			{
				if (!_bump)
				{
					this.OnIconClick();
				}
			}
		}
	}

	void OnDisable()
	{
		EscKeyDownHandler.UnregisterDoEscKeyDownGo(this.gameObject);
	}

	/// <summary>
	/// Raises the enable event.
	/// 檢查開關
	/// </summary>
	public void OnEnable()
	{
		if (useBackKey)
			EscKeyDownHandler.RegisterDoEscKeyDownGo(this.gameObject);
		//檢查開關
		ClientData.MasterDataSwitcher data = ClientData.GetMasterData();
		if (data == null || data.homeButtonSwitch == null) return;
		bool showGO = false;
		// When the object's name is not in the switch dictionary, the button keeps its current
		// active state.
		if (!data.homeButtonSwitch.TryGetValue(this.gameObject.name, out showGO)) return;
		this.gameObject.SetActive(showGO);
	}

	IEnumerator _OnIconClick()
	{
		if (Proxy != null)
			Proxy.Init();  //先init好場景
		yield return new WaitForSeconds(.1f);   //等一下再切換

		_bump = false;
		GoQuest();  //恢復背景功能

		// For these pages the connecting overlay is not closed here.
		if (goURL.Contains("selectally") || goURL.Contains("gachapage") || goURL.Contains("librarypage"))
		{
			yield break;
		}
		// If the target page is not found, the overlay closes at once; pages matched by
		// NoConnectPage close it one frame later; any other page leaves it open.
		UIFramePage activePage = UIFrameManager.GetPageFromURL(goURL);
		if (activePage == null)
			BaseLobbyMode.instance.CloseConnectingPage();
		else if (NoConnectPage(goURL))
		{
			yield return null;
			BaseLobbyMode.instance.CloseConnectingPage();
		}
	}

	/// <summary>
	/// Matches by substring, so "/stagepage" hits "stage"; only "/backpackitempage/" needs an exact
	/// match.
	/// </summary>
	bool NoConnectPage(string inputURL)
	{
		if (inputURL.Contains("/homepage"))
		{
			return true;
		}
		else if (inputURL.Contains("/sortingpage"))//排行頁是否關閉連線動畫處理中
		{
			return true;
		}
		else if (inputURL.Contains("/unitdetailpage"))
		{
			return true;
		}
		else if (inputURL.Contains("stage"))
		{
			return true;
		}
		else if (inputURL.Contains("deploy"))
		{
			return true;
		}
		else if (inputURL.Contains("/equipskillpage"))
		{
			return true;
		}
		else if (inputURL.Contains("/knightrequirementmsg"))
		{
			return true;
		}
		else if (inputURL.Equals("/backpackitempage/"))
		{
			return true;
		}
		else if (inputURL.Contains("/equipweaponpage"))//強化
		{
			return true;
		}
		else if (inputURL.Contains("/filterpage"))
		{
			return true;
		}
		else if (inputURL.Contains("/achievementtitlefilterpage"))
		{
			return true;
		}
		return false;
	}

	public void OnIconClick()
	{
		if (_bump) return;
		BaseLobbyMode.instance.OpenConnectingPage();
		_bump = true;
		CoroutineHub.GetInstance().StartCoroutine(_OnIconClick());
	}

	void GoQuest()
	{
		// The current page is closed only when the target page exists and a location is assigned;
		// the jump to goURL happens either way.
		if (UIFrameManager.GetPageFromURL(goURL) != null && location != null)
		{
			UIFrameManager.CloseURL(location.URL);   //1.關掉該頁
			                                         //當關掉內容頁時，需要關掉變更夥伴
			if (goURL.Contains("homepage") && location.URL.Contains("questpage"))
			{
				// Leaving a quest page for home also closes the teammate-change page if it is
				// showing.
				UIFramePage teammatePage = UIFrameManager.GetPageFromURL("/changeteammatepage");
				if (teammatePage != null && teammatePage.gameObject.activeInHierarchy)
					UIFrameManager.CloseURL(teammatePage.URL);
			}
		}

		ButtonSFX.ins.Open();
		UIFrameManager.GoURL(goURL); //3.開啟該頁
	}

	/// <summary>
	/// Splits on '/', so "/homepage/x" gives "", "homepage" and "x"; null or empty input returns
	/// null.
	/// </summary>
	public static string[] GetURLStruct(string fullUrl)
	{
		string[] tmpData = null;

		if (!string.IsNullOrEmpty(fullUrl))
		{
			tmpData = fullUrl.Split('/');
		}

		return tmpData;
	}

	//直接設定要GO的URL
	public void SetGoURL(string gogo)
	{
		goURL = gogo;
	}

	//直接關掉自己
	public void CloseSelf()
	{
		if (location != null)
			UIFrameManager.CloseURL(location.URL);
	}
}
