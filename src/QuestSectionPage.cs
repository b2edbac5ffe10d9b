/*
 * Lists the quest groups for one tab as section cards. The openList coroutine shows a connecting
 * page, clears the old cards, gathers unit ids for the branch tab, and loads banner images from a
 * disk cache or the network. It then fills either a plain grid or a recycling grid, and finally
 * hides the connecting page. IsAvalibleQuest decides which groups appear, by tab, id range, time,
 * prerequisites, and two toggles that hide completed or passed groups. The toggle states are
 * stored as client flags, and isLock ignores toggle clicks while a rebuild is running.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Holoville.HOTween;

public class QuestSectionPage : UIFramePage
{
	#region instance

	public QuestPanel.QuestTab questTab;

	public GameObject CardPrefab;
	
	public UIScrollView TheScrollView;
	public UIGrid TheGrid;
	
	public UIButton completeBtn;
	public UISprite completeCheckSprite;
	public UISprite passedCheckSprite;
	public string visibleFlagKeyComplete;
	public string visibleFlagKeyPassed;

	public UILabel emptyQuestLabel;
	public UIPanel SharedPanel;

	[SerializeField]
	UIRecycleScrollView recycleScrollView;

	[SerializeField]
	UIRecycleGrid recycleGrid;
	
	/// <summary>
	/// True from the start of openList until its last frame; CloseCompleteArea and ClosePassedArea
	/// do nothing while it is set.
	/// </summary>
	private bool isLock = false;

	/// <summary>
	/// Filled with the user's unit ids below 5000 when the branch tab opens. A branch group is
	/// listed only when its group id is one of these ids. clearList empties it, so it is rebuilt on
	/// every open.
	/// </summary>
	public List<int> memberIds = new List<int>();
	private List<QuestSectionCard> SectionLists = new List<QuestSectionCard>();
	private List<QuestGroupObject> avalibleQuestGroupList = new List<QuestGroupObject>();
	/// <summary>
	/// Banner textures keyed by image URL. They survive list rebuilds, so each URL is loaded once
	/// per page instance unless the load failed.
	/// </summary>
	private Dictionary<string, Texture2D> images = new Dictionary<string, Texture2D>();
	/// <summary>
	/// cacheDir and cacheWWW name the same folder, one as a file path for File/Directory calls and
	/// one as a file URL for WWW; both are set in Awake.
	/// </summary>
	private string cacheDir = string.Empty;
	private string cacheWWW = string.Empty;

	/// <summary>
	/// Has no backing field: each read and write goes through the client flag.
	/// </summary>
	public bool isCompleteAreaOpen 
	{
		get 
		{
			return _isCompleteAreaOpen;
		}

		set 
		{
			_isCompleteAreaOpen = value;
		}
	}

	private bool _isCompleteAreaOpen
	{		
		get
		{
			// A flag value of 0 means the area is open (completed groups shown). Any other value
			// means closed, and the setter writes 1 for closed.
			int pickupid = ClientFlag.Get(visibleFlagKeyComplete);
			if (pickupid == 0) 
			{
				return true;
			}
			return false;
		}
		
		set
		{
			if (value) 
			{
				ClientFlag.Set(visibleFlagKeyComplete, 0);
			} 
			else 
			{
				ClientFlag.Set(visibleFlagKeyComplete, 1);
			}
		}
	}

	public bool isPassedAreaOpen 
	{
		get 
		{
			return _isPassedAreaOpen;
		}
		
		set 
		{
			_isPassedAreaOpen = value;
		}
	}
	
	private bool _isPassedAreaOpen
	{		
		get
		{
			// Same encoding as the complete flag: 0 means passed groups are shown, and 1 hides
			// them.
			int pickupid = ClientFlag.Get(visibleFlagKeyPassed);
			if (pickupid == 0) 
			{
				return true;
			}
			return false;
		}
		
		set
		{
			if (value) 
			{
				ClientFlag.Set(visibleFlagKeyPassed, 0);
			} 
			else 
			{
				ClientFlag.Set(visibleFlagKeyPassed, 1);
			}
		}
	}
	#endregion
	
	#region monobehaviors

	void Awake() {
		cacheDir = Application.persistentDataPath + "/basebanner/";
		cacheWWW = "file:///" + Application.persistentDataPath + "/basebanner/";
	}

	void Update () {
	}
	
	#endregion

	public override void OnOpen( string[] param )
	{
		if (null != completeCheckSprite) 
		{
			// The check sprite is shown when the area is closed, that is, when those groups are
			// hidden.
			completeCheckSprite.gameObject.SetActive(!isCompleteAreaOpen);
		}

		if (null != passedCheckSprite) 
		{
			passedCheckSprite.gameObject.SetActive(!isPassedAreaOpen);
		}

		if (null != completeBtn) 
		{
			EnableCompleteBtn();
		}
		// Starts the rebuild coroutine; the cards appear over the following frames, after
		// base.OnOpen has run.
		OpenList();
		
		base.OnOpen( param );
	}
	
	public override void OnClose()
	{		
		// Destroys only plain-grid cards. Recycle-grid items are not tracked in SectionLists and
		// stay for reuse.
		clearList();
		if (null != SharedPanel)
		{
			SharedPanel.gameObject.SetActive(false);
		}
		
		base.OnClose();
	}
	
	public void OpenList()
	{
		StartCoroutine(openList());
	}
	
	private IEnumerator openList()
	{
		isLock = true;
		BaseLobbyMode.instance.OpenConnectingPage();
		// Waits one frame so the connecting page is drawn before the work starts.
		yield return null;
		if (null != SharedPanel) 
		{
			SharedPanel.gameObject.SetActive(true);
		}
		
		clearList();
		
		// memberIds was just emptied by clearList, so this refills it on every branch-tab rebuild.
		if ( questTab == QuestPanel.QuestTab.BRANCH && memberIds.Count == 0 )
		{
			foreach( UnitObject uobj in ClientData.instance.UserData.units )
			{
				if ( uobj.id > 4999 )
				{
					continue;
				}
				
				memberIds.Add( uobj.id );				
			}
		}
		yield return null;

		Dictionary<string, int> questProgress = ClientData.instance.UserData.questProgress;

		if (null != TheScrollView) 
		{
			TheScrollView.ResetPosition();
		}

		if (null != recycleScrollView) 
		{
			recycleScrollView.ResetPosition();
		}
		// This is the last index, not a count: a single group gives 0, and cache setup runs
		// whenever at least one group exists.
		int dataSize = QuestGroupObject.GetQuestGroups().Length - 1;
		if (dataSize >= 0) {
			if (null == images) {
				images = new Dictionary<string, Texture2D>();
			}
			if (!Directory.Exists(cacheDir)) {
				Directory.CreateDirectory(cacheDir);
			}
		}
		for (int i = dataSize; i >= 0; i--)
		{
			QuestGroupObject qgo = QuestGroupObject.GetQuestGroups()[i];
			bool isAvalible = IsAvalibleQuest(qgo, questTab, questProgress);
			if (!isAvalible) continue;
			if (qgo.imgUrl == null || qgo.imgUrl == string.Empty) continue;
			// Set to false when the image comes from the disk cache, so only network downloads get
			// written back.
			bool needSave = true;
			Texture2D tex = null;
			if (!images.TryGetValue(qgo.imgUrl, out tex))
			{
				WWW loader = null;
				// The cache file name is the URL's string hash code in decimal. If that file
				// exists, it is read through the file URL instead of downloading.
				if (File.Exists(cacheDir + qgo.imgUrl.GetHashCode().ToString())) {
					loader = new WWW(cacheWWW + qgo.imgUrl.GetHashCode().ToString());
					needSave = false;
				} else {
					loader = new WWW(qgo.imgUrl);
				}
				// Suspends the coroutine until the WWW request finishes.
				yield return loader;
				// A failed load is logged and not stored, so the card shows no texture and the
				// next rebuild tries again.
				if (loader.error == null) {
					tex = loader.texture;
					images.Add(qgo.imgUrl, tex);
					
					if (needSave) {
						// cache file
						BinaryWriter bw = new BinaryWriter(File.OpenWrite(cacheDir + qgo.imgUrl.GetHashCode().ToString()));
						bw.Write(loader.bytes);
						bw.Flush();
						bw.Close();
					}
				} else {
					Debug.LogWarning("Download Quest Img Failed! URL = " + qgo.imgUrl);
				}
			}
		}

		int openQuestCount = 0;
		if (null != TheGrid) 
		{
			// Walks from the last group to the first, so cards are added in reverse order of
			// GetQuestGroups.
			for( int i = dataSize ; i >= 0 ; --i )
			{
				QuestGroupObject qgo = QuestGroupObject.GetQuestGroups()[i];
				bool isAvalible = IsAvalibleQuest(qgo, questTab,questProgress);
				if (!isAvalible) continue;
				GameObject go = Instantiate(CardPrefab) as GameObject;
				TheGrid.AddChild(go.transform);
				MiscUtilities.ResetLocalTransformation(go.transform);				
				QuestSectionCard sectioninfo = go.GetComponent<QuestSectionCard>();
				sectioninfo.SectionID = qgo.groupId;
				sectioninfo.theParent = this;
				Texture2D tex = null;
				if (qgo.imgUrl != null && qgo.imgUrl != string.Empty && images.TryGetValue(qgo.imgUrl, out tex)) {
					sectioninfo.mapTextureSource = tex;
				}
				SectionLists.Add(sectioninfo);
				openQuestCount++;
				// Yields a frame whenever i is a multiple of 10, spreading card creation over
				// several frames.
				if (i % 10 == 0) {
					yield return null;
				}
			}
			TheGrid.repositionNow = true;
		} else if (null != recycleGrid) {

			List<UIRecycleScrollViewItem> itemList = recycleGrid.GetChildList();

			List<QuestGroupObject> dataList = new List<QuestGroupObject>(QuestGroupObject.GetQuestGroups());
			// Stored in a field because OnRecycleItemChange reads it later, while the list is
			// dragged.
			avalibleQuestGroupList = dataList.FindAll(qgo => IsAvalibleQuest(qgo, questTab, questProgress));
			dataSize = avalibleQuestGroupList.Count - 1;
			// Receives the last index, not the count: 12 available groups give 11.
			recycleGrid.AllItemCount = dataSize;
			recycleGrid.Reposition();
			recycleScrollView.ResetPosition();

			// Every existing item is hidden first; the loop below reactivates the ones it fills.
			for (int i = 0; i < itemList.Count; i++) {
				itemList[i].gameObject.SetActive(false);
			}

			for( int i = dataSize ; i >= 0 ; --i )
			{
				GameObject go = null;

				// At most 41 recycled items are created; existing items are reused by position
				// before any new one is added.
				if (dataSize - i >= itemList.Count && itemList.Count < 41 && itemList.Count <= dataSize)
				{
					go = Instantiate(CardPrefab) as GameObject;
					recycleGrid.AddChild(go.transform);

					go.AddComponent<UIRecycleScrollViewItem>();
					MiscUtilities.ResetLocalTransformation(go.transform);
					recycleGrid.Reposition();
					itemList = recycleGrid.GetChildList();
				} 
				else if (dataSize - i < itemList.Count) 
				{
					// Item position is dataSize - i, so with 12 groups item 0 shows
					// avalibleQuestGroupList[11], the last one.
					go = itemList[dataSize - i].gameObject;
				}
				else 
				{
					// Stops once no existing item is left at this position and no new one may be
					// created.
					break;
				}
				go.SetActive(true);
				// index is index in array, i is datasource fixed index
				QuestGroupObject qgo = avalibleQuestGroupList[i];
				QuestSectionCard sectioninfo = go.GetComponent<QuestSectionCard>();
				sectioninfo.SectionID = qgo.groupId;
				sectioninfo.theParent = this;
				Texture2D tex = null;
				if (qgo.imgUrl != null && qgo.imgUrl != string.Empty && images.TryGetValue(qgo.imgUrl, out tex)) {
					sectioninfo.mapTextureSource = tex;
				}
				openQuestCount++;
			}
			// Items scrolled into view later are filled by OnRecycleItemChange.
			recycleGrid.onDragChangeItem = OnRecycleItemChange;
		}
		if (null != emptyQuestLabel) 
		{
			// The empty-list label shows when no card was filled on either path.
			emptyQuestLabel.gameObject.SetActive(openQuestCount <= 0);
		}

		if (null != TheScrollView) 
		{
			// Waits a frame so the reset sees the grid after the repositioning requested above.
			yield return null;
			TheScrollView.ResetPosition();
		}

		if (null != recycleScrollView) 
		{
			recycleScrollView.ResetPosition();
		}

		yield return null;
		BaseLobbyMode.instance.CloseConnectingPage();
		isLock = false;
	}	

	/// <summary>
	/// Returns false at the first failed check. Groups without a category fall back to id ranges:
	/// below 2000 for MAIN, 2000 to 2999 for BRANCH, and 5000 and above for IRREGULAR. GAIDEN and
	/// GUILD need their category.
	/// </summary>
	private bool IsAvalibleQuest(QuestGroupObject qgo, QuestPanel.QuestTab questTab, Dictionary<string, int> questProgress) 
	{
		switch (questTab) 
		{
		case QuestPanel.QuestTab.MAIN:
			if (qgo.groupCategory == QuestGroupObject.QuestCategory.none)
			{
				if ( qgo.groupId > 1999 )
					return false;					
			}
			else if (qgo.groupCategory != QuestGroupObject.QuestCategory.main) 
			{
				return false;
			}
			break;
		case QuestPanel.QuestTab.BRANCH:
			if (qgo.groupCategory == QuestGroupObject.QuestCategory.none)
			{			
				if ( !(2000 <= qgo.groupId && qgo.groupId <= 2999) )
					return false;			
			}
			else if (qgo.groupCategory != QuestGroupObject.QuestCategory.branch) 
			{
				return false;
			}
			
			// The group id must equal one of the user's unit ids below 5000.
			if ( memberIds.Contains(qgo.groupId) == false ) // no member
				return false;
			
			break;	
		case QuestPanel.QuestTab.IRREGULAR:
			if (qgo.groupCategory == QuestGroupObject.QuestCategory.none)
			{
				// Id 5000 and above, plus Time
				if ( qgo.groupId < 5000 || qgo.IsQuestTimeOK() == false )
					return false;
			}
			else if (qgo.groupCategory != QuestGroupObject.QuestCategory.irregular) 
			{
				return false;
			}
			break;
		case QuestPanel.QuestTab.GAIDEN:
			if (qgo.groupCategory != QuestGroupObject.QuestCategory.gaiden) 
			{
				return false;
			}
			break;
		case QuestPanel.QuestTab.GUILD:
			if (qgo.groupCategory != QuestGroupObject.QuestCategory.guild) 
			{
				return false;
			}
			break;
		}

		// The time window applies to every tab, so IRREGULAR groups without a category pass this
		// same check twice.
		if ( qgo.IsQuestTimeOK() == false )
			return false;
		
		if( qgo.groupCondition == 0 ) // dead quest
			return false;
		
		if( qgo.BossTag ) // Boss Quest 
			return false;
		
		QuestObject[] qos = QuestObject.GetQuestObjects(qgo.groupId);
		
		if ( qos == null ) // no q nodes
			return false;
		
		
		bool goodQuest = true;
		
		// Each prerequisite group needs stored progress at least equal to its stage count. For
		// example, a prerequisite with 5 stages needs questProgress["1003"] >= 5 if its id is
		// 1003. A missing key counts as 0.
		foreach( int preLine in qgo.prevQuests)
		{				
			int progress = 0;
			Dictionary<string, int> progs = questProgress;
			if (null != progs && progs.ContainsKey(preLine.ToString()))
			{
				progress = progs[preLine.ToString()];
			}
			
			QuestObject[] sqos = QuestObject.GetQuestObjects(preLine);
			
			// A prerequisite with no stage data also blocks the group.
			if( null == sqos || progress < sqos.Length)
			{
				goodQuest = false;
				break;
			}
		}
		
		if ( goodQuest == false )
			return false;


		//check complete visibility
		Dictionary<string, int[]> compProgs = ClientData.instance.UserData.questComplete;
		if (null != compProgs)
		{
			// With completed groups hidden, a group is dropped when entry 0 of its record reaches
			// the total levels of all its stages. Stages with 2, 3 and 3 levels give a total of 8.
			if (!isCompleteAreaOpen && compProgs.ContainsKey(qgo.groupId.ToString()))
			{
				int totcomp = 0;
				
				for (int i = 0 ; i < qos.Length ; ++i)
				{
					totcomp += qos[i].levels.Count;
				}
				
				if (compProgs[qgo.groupId.ToString()][0] >= totcomp)
				{
					return false;
				}
			}
			
			
			//check passed
			if (!isPassedAreaOpen && compProgs.ContainsKey(qgo.groupId.ToString()))
			{
				// Counts the entries from index 1 onward that are positive. The group is hidden
				// once that count reaches its stage count, for example 4 positive entries for 4
				// stages.
				int totpassed = 0;
				int[] progresses = compProgs[qgo.groupId.ToString()];
				
				for (int i = 1 ; i < progresses.Length ; ++i )
				{
					if (progresses[i] > 0)
						totpassed += 1;
				}
				if (totpassed >= qos.Length)
				{
					return false;
				}
			}
		}

		return true;
	}

	/// <summary>
	/// index counts from the end of the available list: with 12 groups, index 0 shows entry 11. It
	/// returns false past the list, and the item is left as it was.
	/// </summary>
	private bool OnRecycleItemChange(int index, UIRecycleScrollViewItem item) {
		int lastIndex = avalibleQuestGroupList.Count - 1;
		if (index <= lastIndex) {
			item.gameObject.SetActive(true);

			int fixedIndex = lastIndex - index;
			QuestGroupObject qgo = avalibleQuestGroupList[fixedIndex];
			QuestSectionCard sectioninfo = item.gameObject.GetComponent<QuestSectionCard>();
			sectioninfo.SectionID = qgo.groupId;
			sectioninfo.theParent = this;
			Texture2D tex = null;
			if (qgo.imgUrl != null && qgo.imgUrl != string.Empty && images.TryGetValue(qgo.imgUrl, out tex)) {
				sectioninfo.mapTextureSource = tex;
			}
			return true;
		}
		return false;
	}
	
	public void clearList()
	{		
		foreach( QuestSectionCard go in SectionLists )
		{
			Destroy(go.gameObject);
		}
		
		SectionLists.Clear();


		// Clears the member ids and the available list too, so the next openList recomputes both.
		memberIds.Clear();
		avalibleQuestGroupList.Clear();
	}
	
	public void CloseCompleteArea()
	{
		#region some subtle treatment
		// Ignores the click while a rebuild is running; otherwise it flips the flag and its check
		// sprite, then rebuilds the list.
		if(isLock) return;
		if( isCompleteAreaOpen )
		{				
			completeCheckSprite.gameObject.SetActive(true);
			isCompleteAreaOpen = false;
		}
		else
		{
			completeCheckSprite.gameObject.SetActive(false);
			isCompleteAreaOpen = true;
		}

		StartCoroutine(openList());
		
		#endregion
	}
	
	
	public void ClosePassedArea()
	{
		#region some subtle treatment
		// Same toggle as the complete area, but it also updates the complete button, whose state
		// depends on the passed flag.
		if(isLock) return;
		if( isPassedAreaOpen )
		{				
			passedCheckSprite.gameObject.SetActive(true);
			isPassedAreaOpen = false;
		}
		else
		{
			passedCheckSprite.gameObject.SetActive(false);
			isPassedAreaOpen = true;
		}
		
		EnableCompleteBtn(); // isPassedAreaOpen affect  
		StartCoroutine(openList());
		
		#endregion
	}

	/// <summary>
	/// When passed groups are hidden, the complete button is disabled and fades from 1 to 0.33 over
	/// 0.2 seconds. When they are shown, it is enabled and fades back to 1. The start alpha is set
	/// first, so each tween covers the full range.
	/// </summary>
	private void EnableCompleteBtn()
	{
		UIWidget btnWidget = completeBtn.gameObject.GetComponent<UIWidget>();
		if (null != btnWidget && !isPassedAreaOpen) 
		{
			completeBtn.isEnabled = false;
			btnWidget.alpha = 1.0f;
			TweenParms parm = new TweenParms();
			parm.Ease(EaseType.EaseOutCubic);
			parm.Prop("alpha", 0.33f);
			HOTween.To(btnWidget, 0.2f, parm);			
		} 
		else if (null != btnWidget && isPassedAreaOpen) 
		{
			completeBtn.isEnabled = true;
			btnWidget.alpha = 0.33f;
			TweenParms parm = new TweenParms();
			parm.Ease(EaseType.EaseOutCubic);
			parm.Prop("alpha", 1);
			HOTween.To(btnWidget, 0.2f, parm);			
		}
	}
	/// <summary>
	/// A group with no time data is rejected; otherwise the approximate server time is checked
	/// against its window.
	/// </summary>
	private static bool isQuestTimeOK( QuestGroupObject obj )
	{
		if ( obj.time == null )
			return false;
		
		System.DateTime dt = ClientData.GetApproxServerTime(false);
		
		return obj.time.IsInTime(dt);
	}
}
