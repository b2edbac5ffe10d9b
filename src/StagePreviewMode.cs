/*
 * Runs a keyboard-driven stage editor on top of the battle scene. Enter loads a quest through
 * SceneController, waits for asset preloading, then copies the quest into per-cell arrays (maps,
 * elements, units, grids, replace_tiles) sized width by height. Update sends key presses,
 * according to the current mode, to editing methods that change those arrays and the matching
 * objects under TileRoot and SelectTileRoot together, at the selected cell. Scene objects are
 * matched to cells by rounded position and by the first letter of their name. output serializes
 * the arrays with LitJson and splices the result over the quest's old block in the area's text
 * file; expand, reset and new-file creation write the file and then reload the StagePreview scene
 * so it is rebuilt from disk.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using LitJson;
using Holoville.HOTween;
using System.Collections;

/// <summary>
/// The per-cell editing arrays are only allocated near the end of Enter, after all of its waits.
/// </summary>
public class StagePreviewMode : MonoBehaviour
{
	public GameObject StageUI;
	public GameObject BattleResultUI;
	public Window UpdateWindowObject;
	public GameObject UIMenuObject;
	public GameObject UIBuffViewObject;
	public GameObject UIBuffRelationObject;
	public UIThinkingTime TimeBoard;
	public GameObject UIParent;
	public Transition transition;
	public MessageBox MsgBox;
	public StageClearPanel StageClearPanel;
	public AddFriendPanel addFriendPanel;
	public LoadingFreeze loadingFreeze;
	public bool shouldContinue;
	public TipsHintBox Tips;
	public Window AllyArriveWindow;

	public UIInput InputAreaId ;
	public UIInput InputStageId ;

	/// <summary>
	/// Set by the first enabled instance only; later instances leave it unchanged.
	/// </summary>
	static public StagePreviewMode instance;

	// UIPanel of each GUI component
	UIPanel uiMenuPanel;
	UIPanel uiBuffViewPanel;
	UIPanel uiBuffRelationPanel;
	public GameObject selectTilePrefab;
	/// <summary>
	/// Tile height per cell, kept within 0 to 3 by mapHeightAdd. A value of 0 means the cell has no
	/// base tile, and units and decors are only placed where it is above 0. It is indexed [x, z]
	/// like every other grid here.
	/// </summary>
	int[,] maps;
	QuestData questData;
	int width;
	int height;
	/// <summary>
	/// One clickable selection cube per cell, built by createSelectTile. Its colour shows the
	/// cell's element id, or red for the selected cell, and a 45 degree turn marks a blocking
	/// decor.
	/// </summary>
	GameObject[,] selectCubes;
	/// <summary>
	/// -1 in both means no cell is selected yet; seleclMove then starts from (0, 0).
	/// </summary>
	int targetX = -1;
	int targetZ = -1;
	/// <summary>
	/// Index into modeList: 0 is map editing, 1 is decor editing and 2 is settings. Update only
	/// reads mode keys for 0 and 1.
	/// </summary>
	int modeIndex = 0;
	/// <summary>
	/// Prefab names of the object folder, filled at the end of createSelectTile and read by
	/// getNextObject.
	/// </summary>
	List<string> objectList;
	public UILabel modeLabel;
	public UIInput assertLabel;
	/// <summary>
	/// The four per-cell arrays from here share the quest's width and height, and expand replaces
	/// all of them together. A null entry means nothing of that kind is at the cell.
	/// </summary>
	public Unit[,] units;
	/// <summary>
	/// Enter gives every cell an element. Its id of 0, 1 or 99 drives road placement and cube
	/// colour.
	/// </summary>
	public element[,] elements;
	public GridDecors[,] grids;
	public RePlaceTile[,] replace_tiles;
	List<string> modeList = new List<string>(){"map","decor","setting"};
	public bool isSkillOpen = false;
	/// <summary>
	/// Current visibility of non-tile objects, flipped by the O key.
	/// </summary>
	bool isenabledAllObj = true;
	public GameObject SkillUI;
	public GameObject mapModelist;
	public GameObject decorModelist;
	public GameObject settingModelist;
	public UIPanel msgPanel;
	public GameObject msgBtn;
	/// <summary>
	/// Click handler that ButtonClick runs for any prompt button. Each showMsg with callbacks, and
	/// inputNewOption, overwrite it, so the last prompt set up decides what every button click
	/// does.
	/// </summary>
	private Callback ret;
	/// <summary>
	/// Callbacks for the YES and NO buttons, read by ret at click time.
	/// </summary>
	private Callback yes;
	private Callback no;
	private SceneController sc;
	/// <summary>
	/// Local positions that OpenSkillList tweens SkillUI between.
	/// </summary>
	Vector3 closePosition = new Vector3(0, 0, 0);
	Vector3 openPosition = new Vector3(0, 210, 0);
	public GameObject NewPanelPrefab;
	/// <summary>
	/// Position in the selected cell's decor list shown by selectDecor. A single index serves all
	/// cells and is wrapped to the list size on each use.
	/// </summary>
	private int objectIndex;
	/// <summary>
	/// Theme folder used in tile, road and object prefab paths. Enter replaces it with the quest's
	/// theme, and output writes it back.
	/// </summary>
	string theme = "VillageNight";
	/// <summary>
	/// Signature of all prompt callbacks; the argument is the clicked button.
	/// </summary>
	public delegate void Callback(GameObject go);
	
	/// <summary>
	/// Enter is started as a coroutine and yields at once, so the rest of this method, including
	/// filling the area and stage inputs, runs before the quest is loaded.
	/// </summary>
	void OnEnable()
	{
		if (instance == null)
		{
			instance = this;
		}

		GlobalStates.CurrentMode = GlobalStates.Mode.StageMode;

		// A non-empty saved string means a battle can be continued, and Enter then restores from
		// it instead of starting fresh.
		shouldContinue = ClientData.instance.saveString !=string.Empty;
		StartCoroutine(Enter());

		uiMenuPanel= UIMenuObject.GetComponent<UIPanel>();
		if (uiMenuPanel == null)
		{
			Debug.LogWarning("UIMenuObject doesn't have UIPanel!!");
		}
		
		uiBuffViewPanel= UIBuffViewObject.GetComponent<UIPanel>();
		if (uiBuffViewPanel == null)
		{
			Debug.LogWarning("UIBuffViewObject doesn't have UIPanel!!");
		}
		
		uiBuffRelationPanel= UIBuffRelationObject.GetComponent<UIPanel>();
		if (uiBuffRelationPanel == null)
		{
			Debug.LogWarning("uiBuffRelationObject doesn't have UIPanel!!");
		}

        // AreaID -1 means no quest was chosen, so the inputs default to area 1, stage 1.
        if(QuestPassData.AreaID == -1)
        {
            InputAreaId.value = "1";
            InputStageId.value = "1";
        }
        else
        {
            InputAreaId.value = QuestPassData.AreaID.ToString();
            InputStageId.value = QuestPassData.StageID.ToString();
        }
	}

	/// <summary>
	/// Sets up master data before Enter reads quests, and loads the BattleResult scene additively
	/// so Start can look for its root object and hide it.
	/// </summary>
	void Awake()
	{
		Screen.sleepTimeout = SleepTimeout.NeverSleep;

		GlobalInputHandler.GetInstance();
		ClientData.instance.SetupMasterData();

		Application.LoadLevelAdditive("BattleResult");
	}
	// Use this for initialization
	void Start ()
	{
		TimeBoard.Close();
	
		// When the root object is not found, BattleResultUI keeps its inspector value.
		GameObject battleResult = GameObject.Find("UIBattleResultScene");
		if (battleResult != null)
		{
			battleResult.SetActive(false);
			BattleResultUI = battleResult;
		}
		UpdateWindowObject.gameObject.SetActive(false);
	}

	public void OnPSkillButton()
	{
	}

	/// <summary>
	/// Shift and O are read in every mode and are checked before the mode keys, so one frame can
	/// both switch mode and run a key of the new mode. In map mode M, E and S add units of type u,
	/// e and s, using default build ids 2000, 4101 and 4000 unless the input field holds an id. In
	/// decor mode S cycles the cell's decors. Mode 2 has no keys of its own.
	/// </summary>
	void Update()
	{
		if(Input.GetKeyDown(KeyCode.LeftShift)){
			changMode();
		}else if(Input.GetKeyDown(KeyCode.O)){
			enabledAllObj();	
		}
		if(modeIndex==0){
			if(Input.GetKeyDown(KeyCode.UpArrow)){
				seleclMove(0,1);		
			}else if(Input.GetKeyDown(KeyCode.DownArrow)){
				seleclMove(0,-1);		
			}else if(Input.GetKeyDown(KeyCode.RightArrow)){
				seleclMove(1,0);	
			}else if(Input.GetKeyDown(KeyCode.LeftArrow)){
				seleclMove(-1,0);	
			}else if(Input.GetKeyDown(KeyCode.U)){
				mapHeightAdd(1);	
			}else if(Input.GetKeyDown(KeyCode.D)){
				mapHeightAdd(-1);	
			}else if(Input.GetKeyDown(KeyCode.P)){
				// P and N add or remove a replacement tile. C, V and X set the element id to 0, 1
				// or 99 and rebuild the roads around the cell.
				addRep(assertLabel.value,targetX,targetZ);
			}else if(Input.GetKeyDown(KeyCode.N)){
				removeRep(targetX,targetZ);
			}else if(Input.GetKeyDown(KeyCode.C)){
				setElement(targetX,targetZ,0,true);
			}else if(Input.GetKeyDown(KeyCode.V)){
				setElement(targetX,targetZ,1,true);
			}else if(Input.GetKeyDown(KeyCode.X)){
				setElement(targetX,targetZ,99,true);
			}else if(Input.GetKeyDown(KeyCode.M)){
				addUnit("u","2000",targetX,targetZ);
			}else if(Input.GetKeyDown(KeyCode.E)){
				addUnit("e","4101",targetX,targetZ);
			}else if(Input.GetKeyDown(KeyCode.S)){
				addUnit("s","4000",targetX,targetZ);
			}else if(Input.GetKeyDown(KeyCode.R)){
				unitRotation();
			}else if(Input.GetKeyDown(KeyCode.Return)){
				editUnit(assertLabel.value,targetX,targetZ);
			}else if(Input.GetKeyDown(KeyCode.Q)){
				delUnit(targetX,targetZ);
			}else if(Input.GetKeyDown(KeyCode.G)){
				// G grows and W shrinks the map by one row or column at the edge holding the
				// selected cell, then saves and reloads.
				expand(1,targetX,targetZ);
			}else if(Input.GetKeyDown(KeyCode.W)){
				expand(0,targetX,targetZ);
			}
		}else if(modeIndex==1){
			if(Input.GetKeyDown(KeyCode.UpArrow)){
				seleclMove(0,1);		
			}else if(Input.GetKeyDown(KeyCode.DownArrow)){
				seleclMove(0,-1);		
			}else if(Input.GetKeyDown(KeyCode.RightArrow)){
				seleclMove(1,0);	
			}else if(Input.GetKeyDown(KeyCode.LeftArrow)){
				seleclMove(-1,0);	
			}else if(Input.GetKeyDown(KeyCode.S)){
				selectDecor(1);
			}else if(Input.GetKeyDown(KeyCode.Space)){
				recover();
			}else if(Input.GetKeyDown(KeyCode.R)){
				decorRotation();
			}else if(Input.GetKeyDown(KeyCode.Q)){
				delDecor(targetX,targetZ);
			}else if(Input.GetKeyDown(KeyCode.Return)){
				changDecorId();
			}else if(Input.GetKeyDown(KeyCode.KeypadPlus)){
				addDecor(assertLabel.value,targetX,targetZ);
			}else if(Input.GetKeyDown(KeyCode.C)){
				setBlock(0);
			}else if(Input.GetKeyDown(KeyCode.B)){
				setBlock(1);
			}
		}
	}
	
	/// <summary>
	/// Reloads saveString from the local save slot, decrypted with fixed key and IV strings, so the
	/// next OnEnable sees the current save state. backToBase empties that slot before leaving.
	/// </summary>
	void OnDisable()
	{
		ClientData.instance.saveString = DeEncode.Decrypt(LocalFileHandler.instance.Load("RC_TacticsSave"), "ENCRYPTION_KEY_PLACEHOLDER", "ENCRYPTION_IV_PLACEHOLDER");
	}
	
	void OnDestroy()
	{
		Screen.sleepTimeout = SleepTimeout.SystemSetting;
	}
	
	/// <summary>
	/// Confirm callback of the retreat prompt: plays a defeat line from a random unit, starts the
	/// return coroutine and destroys the TrashMan object.
	/// </summary>
	public void BackToBase(GameObject go)
	{
		SceneController sc = SceneController.GetInstance();

		CloseMenu();
		StartCoroutine(sc.RandomUnitSpeak(SceneController.SpeakEvent.defeat, -1, -1));	
		
		StartCoroutine(backToBase());
		
		Destroy(TrashMan.instance.gameObject);
	}
	
	public void DoNotExit(GameObject go)
	{
		
	}
	
	/// <summary>
	/// Freezes TableCreator and asks for confirmation. The confirm callback is BackToBase and the
	/// cancel callback has an empty body.
	/// </summary>
	public void Exit()
	{
		TableCreator.Freeze(true);
		
		MsgBox.Show(Caption.Get("RetreatTitle"),
				Caption.Get("RetreatMsg"),
				BackToBase,
				DoNotExit
					);
	}
	
	public void OpenMenu()
	{

	}
	
	public void CloseMenu()
	{

	}
	
	public void OpenBuffRelation()
	{

	}
	
	public void CloseBuffRelation()
	{

	}
	
	public void OpenUnitBuffView()
	{

	}
	
	public void OpenTotalBuffView()
	{

	}

	void OpenBuffView()
	{

	}
	
	public void CloseBuffView()
	{

	}

	/// <summary>
	/// A retreat is committed as a lost battle. Outside the tutorial, when a user is logged in, it
	/// sends CommitBattleResult with result false and zero counts before leaving. The local save
	/// slot is emptied whether the server call fails or succeeds, so the abandoned battle cannot be
	/// continued. On failure the error box's callback loads scene 0 instead of UISystem.
	/// </summary>
	IEnumerator backToBase()
	{
		
		// The tutorial skips the server commit and returns to the Op scene after its events are
		// cleared.
		if(GlobalStates.tutorial)
		{
			IEnumerator ec = SceneController.GetInstance().ClearEvent();
			// Stepping the inner enumerator by hand runs it inside this coroutine, yielding each
			// of its values, rather than as a separate coroutine.
			while(ec.MoveNext())
				yield return ec.Current;
			
			yield return new WaitForSeconds(1.0f);
			
			QuestObject.ForceLoadQuests(QuestPassData.AreaID);
			SceneController.GetInstance().ReleaseVFXCache();
			Application.LoadLevel("Op");
			yield break;
		}
		QuestObject.ForceLoadQuests(QuestPassData.AreaID);
		if(ClientData.instance.UserData != null)
		{
			
			Dictionary<string,object> param = new Dictionary<string, object>();
			param.Add("UID",ClientData.instance.UserData.UID);
			param.Add("openedCount",0);
			param.Add("result","false");
			param.Add("turnCount",0);
			param.Add("skillLog",JsonMapper.ToJson(ClientData.instance.UserData.skills));
			param.Add("allyUID",QuestPassData.allyUID);
			param.Add("numNonEnemyDeath",SceneController.GetInstance().numNonEnemyDeath);
			ServerResponseObject SRO = new ServerResponseObject();
			
			IEnumerator e = ServerUtil.RESTCall("CommitBattleResult",param,SRO);
			while(e.MoveNext())
				yield return e.Current;
			
			if(SRO.IsFailed)
			{
				LocalFileHandler.instance.Save(string.Empty,"RC_TacticsSave");

				yield return new WaitForSeconds(2.0f);
				
	            instance.MsgBox.Show(Caption.Get("Error"),
	                           Caption.Get("error_WithCode", SRO.Result), delegate(GameObject go)
				{
	                SceneController.GetInstance().ReleaseVFXCache();
					Application.LoadLevel(0);
				}, false);
				
				
			}
			else
			{
				LocalFileHandler.instance.Save(string.Empty,"RC_TacticsSave");
				
				
				yield return new WaitForSeconds(2.0f);
				
				SceneController.GetInstance().ReleaseVFXCache();

				Application.LoadLevel("UISystem");
				
				yield return null;
			}
		}
		else
		{
			yield return new WaitForSeconds(2.0f);
			
			SceneController.GetInstance().ReleaseVFXCache();
			
			Application.LoadLevel("UISystem");
			
			yield return null;
		}
	}

	/// <summary>
	/// Drives the whole load: quest selection, asset preloading with a progress window, stage
	/// setup, opening events, and finally building the editor arrays from sc.quest. Each step
	/// relies on the one before it.
	/// </summary>
	IEnumerator Enter()
	{			
		yield return new WaitForSeconds (0.1f);
        sc = SceneController.GetInstance();

		// Co-op takes its settings from QuestPassData.multiData. Otherwise the quest is loaded
		// fresh, or from the continue save.
		sc.IsCoOp = QuestPassData.IsCoOp;

		if(sc.IsCoOp)
		{

			sc.AssignSettingData(QuestPassData.multiData);
            sc.raidCommSwitch.SetActive(true);

		}
		else
		{

			if (shouldContinue)
			{
				sc.LoadQuestObject(shouldContinue, ClientData.instance.saveString);
			}
			else
			{
				sc.LoadQuestObject(shouldContinue);
			}
            sc.raidCommSwitch.SetActive(false);

		}


		Resources.UnloadUnusedAssets();

		// Asset preloads run on CoroutineHub, so they are not tied to this object. Co-op also
		// preloads the unit ids returned by GetCoOpUnitIDs.
		if(sc.IsCoOp)
		{
			List<int> unitIDs = sc.GetCoOpUnitIDs();
			
			CoroutineHub.GetInstance().StartCoroutine(AssetManager.GetInstance().PreLoadUnits(unitIDs));
			
			CoroutineHub.GetInstance().StartCoroutine(AssetManager.GetInstance().PreLoadStageMode());
		}
		else
		{
			CoroutineHub.GetInstance().StartCoroutine(AssetManager.GetInstance().PreLoadStageMode());
		}
		
		UpdateWindowObject.Title(Caption.Get("pre_download_data"));
		UpdateWindowObject.Open();
		// Polls every 0.1 s, updating the window's count text and progress, until the asset
		// manager reports it is done. There is no time limit.
		while (true)
		{
			yield return new WaitForSeconds (0.1f);
			
			UpdateWindowObject.Message(AssetManager.GetInstance().GetPreDownloadNumString(),AssetManager.GetInstance().GetDLProgress());
			
			if (AssetManager.GetInstance().DoneLoading())
				break;
		}		
		UpdateWindowObject.Close ();
		
		TimeBoard.Close();
		
		yield return new WaitForSeconds (0.5f);

		
		// Co-op and playback rebuild from the stored stage setting, and playback also loads its
		// recorded commands. Otherwise a save is continued or a new stage is set up.
		if(sc.IsCoOp)
		{
			sc.SetupFromStageSetting();
		}
		else
		{
			if (sc.playback)
			{
				sc.SetupFromStageSetting();
				sc.LoadStageCmds();
			}
			else if (shouldContinue)
				sc.ContinueStage(ClientData.instance.saveString);
			else
				sc.Setup();
		}
		
		// look at our first unit
		sc.LookAtNext();
		
		yield return null;

		// Only a live single-player run seeds the random table from the clock. At 12.345 s past
		// the minute the seed is 345*10+12 = 3462, passed with 2000. Playback and co-op are not
		// reseeded here.
		if(!sc.playback && !sc.IsCoOp)
		{
			System.DateTime d = DateTime.Now;
			BattleLogic.InitRTable(d.Millisecond*10 + d.Second,2000);
			// do some save here

			if(ClientData.instance.UserData!= null)
			{
				sc.SaveBattleStatus();
			}
		}
		// When recording, the setting built above is baked.
		if (sc.recording)
		{
			sc.BakeStageSetting();
		}
		
		// VF preload
		sc.CacheVFX();	
		
		IEnumerator e = sc.CheckEvent();
		while(e.MoveNext())
			yield return e.Current;

		// On a first attempt at an unpassed quest, the menu is opened and a delayed call, with
		// delay argument 4, closes it if it is still open. The coroutine then waits frame by frame
		// until UIMenuObject is inactive.
		if(ClientData.instance.UserData!= null)
		{

			if(!sc.IsCoOp)
			{
				if (!shouldContinue)
				{
					if (!ClientData.instance.UserData.QuestPassed( QuestPassData.AreaID,QuestPassData.StageID,-1))
					{
						OpenMenu();
						StartCoroutine( MiscUtilities.DelayedLambda0Arg(4,
						                      delegate()
						                      {
							if(UIMenuObject.activeSelf)
							{
								CloseMenu();
							}
						}
						                      ));
						
						while(UIMenuObject.activeSelf)
						{
							yield return null;
						}
					}
				}
			}
		}
		
		// From here the quest is copied into the editor arrays, all width by height and indexed
		// [x, y].
		width = sc.quest.width;
		height = sc.quest.height;
		theme = sc.quest.theme;
		
		units = new Unit[width, height];
		grids = new GridDecors[width,height];
		replace_tiles = new RePlaceTile[width,height];
		elements = new element[width,height];
		for (int i = 0; i < sc.quest.enemys.Count; i++)
		{	
			Debug.Log(sc.quest.enemys[i].levels);
			units[sc.quest.enemys[i].x, sc.quest.enemys[i].y] = new Unit("e", sc.quest.enemys[i]);
		}
		for (int i = 0; i < sc.quest.allies.Count; i++)
		{	
			// Ally slots with id -1 are read back as type u and all others as s. This matches the
			// ids addUnit stores: -1 for u and -2 for s.
			units[sc.quest.allies[i].x, sc.quest.allies[i].y] = new Unit(sc.quest.allies[i].id != -1?"s":"u",sc.quest.allies[i]);
		}
		
		// Decors, replacement tiles, elements, heights and selection cubes are built, and
		// StageStart is called, only when map_decors is present. Without it, maps and selectCubes
		// stay null.
		if(sc.quest.map_decors != null)
		{
			for (int i = 0; i < sc.quest.map_decors.Count; i++)
			{	
				if(grids[sc.quest.map_decors[i].x,sc.quest.map_decors[i].y]==null)
				{
					grids[sc.quest.map_decors[i].x,sc.quest.map_decors[i].y] = new GridDecors();
				}
				GridDecors gd = grids[sc.quest.map_decors[i].x,sc.quest.map_decors[i].y];
				
				Decors decor = new Decors(sc.quest.map_decors[i].id,sc.quest.map_decors[i].x,sc.quest.map_decors[i].y,sc.quest.map_decors[i].dir,sc.quest.map_decors[i].block);
				gd.map_decors.Add(decor);
			}
			
			for (int i = 0; i < sc.quest.replace_tiles.Count; i++)
			{	
				var rpt = sc.quest.replace_tiles[i];
				RePlaceTile rpTile = new RePlaceTile(rpt.id,rpt.x,rpt.y,rpt.dir);
				replace_tiles[rpt.x,rpt.y] = rpTile;
			}
			
			int dx = 0;int dy = 0;
			// map_element is flat and column-major. dx and dy walk it with y changing fastest, so
			// with height 5, entry 7 is cell (1, 2). Values 0, 1 and 99 are element ids. Any other
			// value becomes element 0 plus a decor with that value as its id, direction 6 and no
			// blocking.
			for (int i = 0; i < sc.quest.map_element.Count; i++)
			{	
				if(sc.quest.map_element[i]==0||sc.quest.map_element[i]==1||sc.quest.map_element[i]==99)
				{
					elements[dx,dy] = new element(sc.quest.map_element[i]);
				}
				else
				{
					elements[dx,dy] = new element(0);
					// i / height and i % height give the same cell that dx, dy point at.
					int x = Convert.ToInt32(i/height);
					
					int y = i%height;
					if(grids[x,y]==null)
					{
						grids[x,y] = new GridDecors();
					}
					GridDecors gd = grids[x,y];
					Decors decor = new Decors(sc.quest.map_element[i],x,y,6,0);
					gd.map_decors.Add(decor);
				}
				dy++;
				if(dy>=height){dy=0;dx++;}
			}
		
			maps = new int[width, height];
			// Heights use the same column-major order as map_element.
			for (int i = 0; i < sc.quest.map.Count; i++)
			{
				int x = Convert.ToInt32(i/height);
				int y = i%height;
				maps[x, y] = sc.quest.map[i];
			}
			// createSelectTile needs maps, elements, grids, units and replace_tiles already
			// filled, because it binds the stage's scene objects to them.
			createSelectTile();
			sc.StageStart();
		}
		yield return null;
	}
	
	/// <summary>
	/// Only a selected cell on an edge has an effect. x is tested first, so a corner cell changes
	/// the width, and interior cells do nothing. Growing or shrinking at x = 0 or z = 0 shifts all
	/// content by +1 or -1 through px, py. At the far edge nothing shifts, and the last column or
	/// row is added or dropped. Example: width 4, x = 0, grow gives width 5; old column 0 moves to
	/// column 1, and the new column 0 gets height 1 and element 0.
	/// </summary>
	void expand(int type,int x,int z)
	{
		int ow = width;
		int oh = height;
		int px = 0;
		int py = 0;
		bool doUpdate = true;
		if(x==0){
			if(type==1)
			{
				width++;px = 1;
			}
			else
			{
				width--;px = -1;
			}
			Debug.Log("x0");
		}
		else if(x==width-1)
		{
			if(type==1)
			{
				width++;
			}
			else
			{
				width--;
			}
			Debug.Log("xx");
		}
		else if(z==0)
		{
			if(type==1)
			{
				height++;py = 1;
			}
			else
			{
				height--;py = -1;
			}
			Debug.Log("z0");
		}
		else if(z==height-1)
		{
			if(type==1)
			{
				height++;
			}
			else
			{
				height--;
			}
			Debug.Log("zz");
		}
		else
		{
			doUpdate = false;
		}
		
		if(doUpdate)
		{
			int[,] newMap = new int[width, height];			
			element[,] newElement = new element[width,height];
			Unit[,] newUnit = new Unit[width,height];
			GridDecors[,] newGrid = new GridDecors[width,height];
			RePlaceTile[,] newRePlace = new RePlaceTile[width,height];

			// New cells start at height 1 and element 0, with no units, decors or replacement
			// tiles.
			for(int i = 0;i<width;i++)
			{
				for(int ii = 0;ii<height;ii++)
				{
					newMap[i,ii] = 1;
					newElement[i,ii] = new element(0);
				}
			}	
			
			for(int i = 0;i<ow;i++)
			{
				for(int ii = 0;ii<oh;ii++)
				{
					int nx = i+px;
					int ny = ii+py;
					// Cells pushed outside the new bounds are dropped with their contents, for
					// example column 0 moving to -1 when shrinking at x = 0.
					if(nx<width&&ny<height&&nx>=0&&ny>=0)
					{
						newMap[nx,ny] = maps[i,ii];
						newElement[nx,ny] = elements[i,ii];
						// Stored coordinates are rewritten so that output writes the shifted
						// positions.
						if(units[i,ii]!=null)
						{
							newUnit[nx,ny] = units[i,ii];
							newUnit[nx,ny].data.x = nx;
							newUnit[nx,ny].data.y = ny;
						}
						if(grids[i,ii]!=null)
						{
							newGrid[nx,ny] = grids[i,ii];
							foreach(Decors d in newGrid[nx,ny].map_decors)
							{
								d.x = nx;
								d.y = ny;
							}
						}
						
						if(replace_tiles[i,ii]!=null)
						{
							newRePlace[nx,ny] = replace_tiles[i,ii];
							newRePlace[nx,ny].x = nx;
							newRePlace[nx,ny].y = ny;
						}
					}
				}
			}
			maps = newMap;
			elements = newElement;
			units = newUnit;			
			grids = newGrid;			
			replace_tiles = newRePlace;			

			// The scene objects are not moved here. Instead the arrays are written to the area
			// file and the scene is reloaded, so everything is rebuilt from the file.
			output();
			StartCoroutine(Wait(1000));
			Application.LoadLevel("StagePreview");
		}
	}
	
	/// <summary>
	/// Switches the editor to the area and stage typed in the inputs. Empty inputs do nothing, and
	/// a non-number makes Convert.ToInt32 throw. If the area has no quest with that stage id, a
	/// yes/no prompt is shown, and inputNewOption runs on yes.
	/// </summary>
	public void ChangeStagePreview()
	{
		SceneController sc = SceneController.GetInstance();

		if (string.IsNullOrEmpty(InputAreaId.value) || string.IsNullOrEmpty(InputStageId.value))
        {
            return;
        }
        QuestPassData.AreaID = Convert.ToInt32 (InputAreaId.value);
        QuestPassData.StageID = Convert.ToInt32 (InputStageId.value);
        QuestPassData.isPreview = true;
        QuestPassData.allyIsFriend = true;

        QuestObject.ForceLoadQuests( QuestPassData.AreaID);
        QuestPreviewObject questOBJ = QuestPreviewObject.GetQuestObject (QuestPassData.StageID, QuestPassData.AreaID);

        if(questOBJ == null)
        {
            // ask if you want to create new Option
            showMsg("是否建立新檔", delegate(GameObject g){
                inputNewOption();
            }
            , delegate(GameObject g){
                Debug.Log("NO");
            });

        }
        else
        {
            Application.LoadLevel("StagePreview");
        }
        
	}
	
	/// <summary>
	/// Rebuilds the road object of one cell; with id -1 the element id is kept and only the road is
	/// rebuilt. Heights and element ids are flattened column-major, at index x*height + z, for
	/// RoadPreviewGenerater, which is given z before x. With nineSearch, the 3 by 3 block around
	/// the cell, clipped to the map, is rebuilt with nineSearch off. Neighbouring roads thus follow
	/// the change, and the recursion stops after one level.
	/// </summary>
	void setElement(int x,int z,int id = -1,bool nineSearch = false)
	{
		if(id!=-1)
		{
			elements[x,z].id = id;
			selectCubes[x,z].renderer.material.color = getTileColor(x,z);
		}
			
		if(elements[x,z].obj)
		{
			Destroy(elements[x,z].obj);
		}

		int[] es = new int[width*height];
		int[] hs = new int[width*height];
		int ii = 0;
		for(int i = 0;i<width;i++)
		{
			for(int ii2 = 0;ii2<height;ii2++)
			{
				hs[ii] = maps[i,ii2];
				es[ii] = elements[i,ii2].id;
				ii++;
			}
		}	

		// angle comes back in radians and is converted to degrees.
		float angle = 0f;
		int type = 0;
		UnityEngine.Object tileData = null;
		RoadPreviewGenerater.RoadAngle ra = RoadPreviewGenerater.GetRoadAngle(hs,es,width,height,z,x);
		if(ra!=null)
		{
			type = (int)(ra.type);
			angle = ra.angle/3.1415926f*180f;


			// Type 1 uses four separate prefabs chosen by angle instead of rotating one: below 1°
			// gives _1, below 91° gives _2, below 181° gives _3, and anything else gives _4, so
			// 90° picks _2. Other types load one prefab and rotate it about its local z axis.
			if(type!=1)
			{
				tileData = (UnityEngine.Object)AssetManager.GetInstance().LoadAsset("Tiles/"+theme+"/Object/road/r"+type, typeof(GameObject));	
			}
			else
			{
				string roadId = "Tiles/"+theme+"/Object/road/r"+type+"_";	
				if(angle<1)
				{
					roadId += "1";
				}
				else if(angle<91)
				{
					roadId += "2";
				}
				else if(angle<181)
				{
					roadId += "3";
				}
				else
				{
					roadId += "4";	
				}
				tileData = (UnityEngine.Object)AssetManager.GetInstance().LoadAsset(roadId, typeof(GameObject));	
			}
		}
		if (tileData != null)
		{
			Transform tileRoot = GameObject.Find("TileRoot").transform;
			Quaternion q = new Quaternion();
			q.eulerAngles = new Vector3(270f,0f,0f);
			
			// Same height formula as mapHeightAdd: height 1 places the road at y = 1.0, and height
			// 3 at y = 2.0.
			float y = (hs[z+x*height]+1)*0.5f;
			
			GameObject go = (GameObject)Instantiate(tileData,new Vector3(x,y,z),q);
			
			go.transform.parent = tileRoot;
			if(type!=1)
				go.transform.Rotate(new Vector3(0f, 0f, 1f), angle);

			elements[x,z].obj = go.gameObject;
		}

		if(nineSearch)
		{
			for(int i = -1;i<=1;i++)
			{				
				int nx = x+i;
				for(int ii3 = -1;ii3<=1;ii3++)
				{					
					int nz = z+ii3;
					if(nx<width&&nx>-1&&nz<height&&nz>-1)
					{
						setElement(nx ,nz);
					}
				}
			}
		}
	}
	
	/// <summary>
	/// Destroys the unit model and clears the slot at the selected cell.
	/// </summary>
	void delUnit(int x,int z)
	{
		if(units[targetX,targetZ]!=null)
		{
			Destroy(units[targetX,targetZ].getObj());			
			units[targetX,targetZ] = null;
		}
	}
	
	/// <summary>
	/// Replaces the unit at the selected cell with the model for buildId while keeping its type.
	/// The new slot holds only the parsed id, the position and direction 6, so the old slot's
	/// levels, hp and overrides are not kept.
	/// </summary>
	void editUnit(string buildId,int x,int z)
	{
		GameObject newSelect = newUnit(buildId,x,z);
		if(newSelect==null)
		{
			return;
		}
		
		string type = string.Empty;
		if(units[targetX,targetZ]!=null)
		{
			Destroy(units[targetX,targetZ].getObj());
			type = units[targetX,targetZ].type;
			units[targetX,targetZ] = null;
		}
		else
		{			
			return ;
		}
			
		if( buildId == string.Empty)
		{
            showMsg("id不得空白");
			return;
		}
		assertLabel.value = buildId;
		int thisId = int.Parse(buildId);
		if(units[targetX,targetZ]==null)
		{
			QuestPreviewObject.UnitSlot us = new QuestPreviewObject.UnitSlot();
			us.id = thisId;
			us.x = targetX;
			us.y = targetZ;
			us.dir = 6;
			units[targetX,targetZ] = new Unit( type,us);
		}
		Unit unit =  units[targetX,targetZ];
		unit.setObj(newSelect.gameObject);
	}
	
	/// <summary>
	/// Works as a toggle: pressing the key for the type already at the cell removes that unit,
	/// while a unit of another type is replaced. A non-empty input field overrides the default
	/// buildId. Only type e stores the build id; u stores -1 and s stores -2, which Enter maps back
	/// to the type. Example: E with an empty field loads Unit/4101 and stores id 4101.
	/// </summary>
	void addUnit(string type,string buildId,int x,int z)
	{
		if(units[targetX,targetZ]!=null)
		{
			if(units[targetX,targetZ].type == type)
			{
				Destroy(units[targetX,targetZ].getObj());			
				units[targetX,targetZ] = null;
				return ;
			}
			else
			{
				Destroy(units[targetX,targetZ].getObj());
				units[targetX,targetZ] = null;
			}
		}
		
		int thisId = -1;
		if(assertLabel.value!=string.Empty)
		{
			buildId = assertLabel.value;
		}
		if( buildId == string.Empty)
		{
            showMsg("id不得空白");
			return;
		}
		
		switch(type)
		{
			case "u": thisId = -1; break;
			// int.Parse throws when an e id is not a number.
			case "e": thisId = int.Parse(buildId); break;
			case "s": thisId = -2; break;
		}
		
		GameObject newSelect = newUnit(buildId,targetX,targetZ);
		if(newSelect)
		{
			if(units[targetX,targetZ]==null)
			{
				QuestPreviewObject.UnitSlot us = new QuestPreviewObject.UnitSlot();
				us.id = thisId;
				us.x = targetX;
				us.y = targetZ;
				us.dir = 6;
				units[targetX,targetZ] = new Unit(type,us);
			}
			Unit unit =  units[targetX,targetZ];
			unit.setObj(newSelect.gameObject);
		}
	}
	
	/// <summary>
	/// Puts a replacement tile on a cell that has none. The object is made through addDecor with
	/// isRepTile, so it is not added to the cell's decor list, and its id is buildId without its
	/// first character. It is turned to direction 4 and loses its Grid component. The first base
	/// tile under TileRoot at that cell, a child whose name starts with t, is destroyed so the
	/// replacement stands in its place.
	/// </summary>
	void addRep(string buildId,int x ,int z)
	{
		if( buildId == string.Empty)
		{
            showMsg("物件名稱不得空白");
			return;
		}
		
		if(replace_tiles[x,z]==null)
		{
			Decors tiled = addDecor(buildId,x,z,true);
			if(tiled!=null)
			{
				int thisId = int.Parse(buildId.Substring(1));
				Decors tile = tiled;
				replace_tiles[x,z] = new RePlaceTile(thisId,x,z,4);
				tile.getObj().transform.eulerAngles =  new Vector3(-90,SceneController.RotationFromDir(4), 0);
				replace_tiles[x,z].setObj(tile.getObj().gameObject);
				
				Destroy(tile.getObj().GetComponent<Grid>());
				
				Transform tileRoot = GameObject.Find("TileRoot").transform;
	            foreach (Transform child in tileRoot)
	            {
					Vector3 p = child.gameObject.transform.position;
	                if(p.x==x)
					{
	                	if(child.gameObject.transform.position.z==z && child.gameObject.name.Substring(0,1) == "t")
						{
							Destroy(child.gameObject);
							break;
						}
					}
	            }	
			}
		}
	}
	
	/// <summary>
	/// Removing a replacement tile recreates the base tile from the stored height, because addRep
	/// destroyed the original.
	/// </summary>
	void removeRep(int x,int z)
	{
		if(replace_tiles[x,z]!=null)
		{
			Destroy(replace_tiles[x,z].getObj());			
			replace_tiles[x,z] = null;
			createMap(x,z,maps[x,z]);
		}
	}

	/// <summary>
	/// Places the decor at the selected cell rather than at x, z, and returns null when newDecor
	/// makes no object. A decor list is created for the cell even for a replacement tile. The id is
	/// the text after the first character, so a name such as o12 gives 12; a non-numeric remainder
	/// throws.
	/// </summary>
	Decors addDecor(string buildId ,int x,int z, bool isRepTile = false)
	{
		
		GameObject newDecor__ = this.newDecor(buildId,targetX,targetZ);
		if(newDecor__==null)
		{
			return null;
		}
		 
		if(grids[targetX,targetZ]==null)
		{
			grids[targetX ,targetZ] = new GridDecors();
		}
		GridDecors gd = grids[targetX ,targetZ];
		
		
		int thisId = int.Parse(buildId.Substring(1));
		Decors newDecor = new Decors(thisId,targetX,targetZ,6,0);
		newDecor.setObj(newDecor__.gameObject);
		
		if(!isRepTile)
		{
			gd.map_decors.Add(newDecor);
		}
			
		return newDecor;
	}
	
	/// <summary>
	/// Instantiates a unit prefab under TileRoot at the cell's surface height. Empty or unknown ids
	/// show a message and return null, while a cell of height 0 returns null without a message.
	/// </summary>
	GameObject newUnit(string buildId,int x ,int z)
	{
		if( buildId == string.Empty)
		{
            showMsg("id不得空白");
			return null;
		}
		
		Transform tileRoot = GameObject.Find("TileRoot").transform;
		
		string path = "Unit/"+ buildId;
		
		Quaternion q = new Quaternion();
		q.eulerAngles = new Vector3(0f,0f,0f);
		UnityEngine.Object tileData = (UnityEngine.Object)AssetManager.GetInstance().LoadAsset(path, typeof(GameObject));	
		if(tileData==null)
		{
            showMsg("無效的ID");
			return null;
		}

		if(maps[x,z]>0)
		{
			float y = getHeight(maps[x,z].ToString());
			GameObject newSelect = (GameObject)Instantiate(tileData,new Vector3(x,y,z),q);
			newSelect.transform.parent = tileRoot;
	        return newSelect;
		}
		return null;
	}
	
	/// <summary>
	/// Instantiates an object prefab of the current theme under TileRoot at the cell's surface
	/// height, tilted 270° about x like the tile prefabs. It returns null for an unknown id or a
	/// cell of height 0.
	/// </summary>
	GameObject newDecor(string buildId,int x ,int z)
	{		
		Transform tileRoot = GameObject.Find("TileRoot").transform;
		
		string path = "Tiles/"+theme+"/Object/"+ buildId;
		
		Quaternion q = new Quaternion();
		q.eulerAngles = new Vector3(270f,0f,0f);
		UnityEngine.Object tileData = (UnityEngine.Object)AssetManager.GetInstance().LoadAsset(path, typeof(GameObject));	
		if(tileData==null)
		{
            showMsg("無效的ID");
			return null;
		}

		if(maps[x,z]>0)
		{
			float y = getHeight(maps[x,z].ToString());
			GameObject newSelect = (GameObject)Instantiate(tileData,new Vector3(x,y,z),q);
			newSelect.transform.parent = tileRoot;
	        return newSelect;
		}
		return null;
	}
	
	/// <summary>
	/// Returns the first decor at the selected cell whose object is active. After selectDecor only
	/// the chosen decor is active, so the decor keys act on it.
	/// </summary>
	Decors getDecor()
	{
		if(grids[targetX,targetZ]!=null)
		{
			foreach(Decors d in grids[targetX,targetZ].map_decors)
			{
				if(d.getObj().active)
				{
					return d;
				}
			}
		}
		return null;
	}
	
	/// <summary>
	/// Swaps the model of that decor for the one named in the input field, keeping its direction.
	/// The id is parsed from the name after its first character.
	/// </summary>
	void changDecorId()
	{

		Decors tile = getDecor();
		if(tile!=null)
		{
			GameObject newDecor__ = newDecor(assertLabel.value,targetX,targetZ);
			if(newDecor__)
			{
				Destroy(tile.getObj());
				tile.setObj(newDecor__.gameObject);
				tile.id = int.Parse(assertLabel.value.Substring(1));
				tile.getObj().transform.eulerAngles =  new Vector3(-90,SceneController.RotationFromDir(tile.dir), 0);
			}
		}
	}
	
	/// <summary>
	/// Direction steps through 0 to 8 and wraps to 0 after 8, giving nine values. RotationFromDir
	/// turns it into the yaw.
	/// </summary>
	public void unitRotation()
	{
		if(units[targetX,targetZ]!=null)
		{
		units[targetX,targetZ].data.dir++;
		if(units[targetX,targetZ].data.dir>8)
		{
			units[targetX,targetZ].data.dir = 0;
		}
		units[targetX,targetZ].getObj().transform.eulerAngles =  new Vector3(0,SceneController.RotationFromDir(units[targetX,targetZ].data.dir), 0);
		}
	}
	
	/// <summary>
	/// Removes the decor shown at the selected cell from the list of cell x, z and destroys its
	/// object. Update passes the selected cell.
	/// </summary>
	public void delDecor(int x, int z)
	{				
		Decors tile = getDecor();
		if(tile!=null&&grids[x,z]!=null)
		{
			GridDecors gd = grids[x,z];
			gd.map_decors.Remove(tile);
			Destroy(tile.getObj());	
		}
	}

	/// <summary>
	/// Sets the block flag of every decor in the cell. If the cell has any decors, its selection
	/// cube is turned to 45° for block 1, or back to 0°, the same marking getTileR gives when the
	/// cubes are built.
	/// </summary>
	public void setBlock(int block)
	{
		bool canSet = false;
		if(grids[targetX,targetZ]!=null)
		{
			foreach(Decors tile in grids[targetX,targetZ].map_decors)
			{
				tile.block = block;
				canSet = true;
			}
		}
		if(canSet)
		{
			selectCubes[targetX,targetZ].transform.eulerAngles =  new Vector3(0, block==1?45:0, 0);
		}
	}

	/// <summary>
	/// Same 0 to 8 cycle as unitRotation, keeping the -90° x tilt, which equals the 270° the
	/// objects were spawned with.
	/// </summary>
	public void decorRotation()
	{
		Decors tile = getDecor();
		if(tile==null)
		{
			return;
		}
		tile.dir++;
		if(tile.dir>8)
		{
			tile.dir = 0;
		}
		tile.getObj().transform.eulerAngles =  new Vector3(-90,SceneController.RotationFromDir(tile.dir), 0);
	}
	
	/// <summary>
	/// Hides every decor of the selected cell and shows only the one at objectIndex, after adding
	/// add and wrapping. With three decors, index 2 plus 1 becomes 0, and -1 becomes 2. The shown
	/// object's name, without (Clone), goes into the input field so Return or keypad plus can reuse
	/// it. recover undoes the hiding.
	/// </summary>
	public void selectDecor(int add)
	{
		objectIndex +=add;
		List<GameObject> objs = new List<GameObject>();
		if(grids[targetX,targetZ]!=null)
		{
			foreach(Decors tile in grids[targetX,targetZ].map_decors)
			{
				tile.getObj().SetActive(false);
				objs.Add(tile.getObj());
			}
		}
		

		if(objs.Count==0)
		{
			return ;
		}

		if(objectIndex>=objs.Count)objectIndex = 0;
		if(objectIndex <0)objectIndex = objs.Count -1;
		
		assertLabel.value = objs[objectIndex].name.Replace("(Clone)",string.Empty);
		objs[objectIndex].SetActive(true);
	}
	
	/// <summary>
	/// Toggles every TileRoot child whose name does not start with t, meaning everything except
	/// base tiles. Replacement tile objects are then switched back on, so they stay visible while
	/// other objects are hidden.
	/// </summary>
	public void enabledAllObj()
	{
		isenabledAllObj = !isenabledAllObj;
		Transform tileRoot = GameObject.Find("TileRoot").transform;       
		foreach (Transform child in tileRoot)
        {
			if(child.gameObject.name.Substring(0,2) == "t1" && !child.gameObject.renderer.enabled)
			{
				continue;
			}
            if(child.gameObject.name.Substring(0,1) != "t")
			{
				child.gameObject.SetActive(isenabledAllObj);
			}
        }	
		
		for(int i = 0;i<height;i++)
		{
			for(int ii = 0;ii<width;ii++)
			{
				if(replace_tiles[ii,i]!=null)
				{
					GameObject go = replace_tiles[ii,i].getObj();
					if(go)
					{
						replace_tiles[ii,i].getObj().SetActive(true);
					}
				}
			}
		}
	}
	
	/// <summary>
	/// Reactivates every object at the selected cell whose name starts with o, undoing selectDecor.
	/// selectCubeClicked calls it before the selection moves, so a cell is restored before it is
	/// left.
	/// </summary>
	public void recover()
	{
		Transform tileRoot = GameObject.Find("TileRoot").transform;
		foreach (Transform child in tileRoot)
        {
			Vector3 p = child.gameObject.transform.position;
            if(p.x==targetX)
			{
            	if(child.gameObject.transform.position.z==targetZ && child.gameObject.name.Substring(0,1) == "o")
				{
					child.gameObject.SetActive(true);
				}
			}
        }	
	}
	/// <summary>
	/// Changes the selected cell's height within 0 to 3; a step outside that range is ignored. The
	/// old base tile is destroyed. For a height above 0, a new one is made unless a replacement
	/// tile covers the cell, and the other objects and the selection cube are lifted to
	/// (height+1)*0.5, so height 2 gives 1.5. Height 0 destroys every object at the cell but leaves
	/// its units, grids and replace_tiles entries. Roads in the 3 by 3 block are rebuilt last,
	/// because they depend on heights.
	/// </summary>
	public void mapHeightAdd(int add)
	{
		int newHeight = maps[targetX,targetZ] + add;
		if(newHeight<0)return;
		if(newHeight>3)return;
		maps[targetX,targetZ] = newHeight;
		
		
		Transform tileRoot = GameObject.Find("TileRoot").transform;
		foreach (Transform child in tileRoot)
        {
			Vector3 p = child.gameObject.transform.position;
			if(p.x==targetX)
			{
				if(child.gameObject.transform.position.z==targetZ && child.gameObject.name.Substring(0,1) == "t")
				{
					Destroy(child.gameObject);
					break;
				}
			}
        }	
		
		if(maps[targetX,targetZ]>0)
		{
			float y = (maps[targetX,targetZ]+1)*0.5f;
			if(getReplace_tile(targetX,targetZ)==null)
			{
                createMap(targetX,targetZ,maps[targetX,targetZ]);
			}
			foreach (Transform child in tileRoot)
	        {
				Vector3 p = child.gameObject.transform.position;
	            if(p.x==targetX)
				{
	            	if(child.gameObject.transform.position.z==targetZ && child.gameObject.name.Substring(0,1) != "t")
					{
						child.gameObject.transform.position = new Vector3(child.gameObject.transform.position.x,y,child.gameObject.transform.position.z);
					}
				}
	        }	
			
			
			Transform selectTileRoot = GameObject.Find("SelectTileRoot").transform;
			foreach (Transform child in selectTileRoot)
	        {
				Vector3 p = child.gameObject.transform.position;
	            if(p.x==targetX)
				{
	            	if(child.gameObject.transform.position.z==targetZ && child.gameObject.name.Substring(0,1) != "t")
					{
						child.gameObject.transform.position = new Vector3(child.gameObject.transform.position.x,y,child.gameObject.transform.position.z);
					}
				}
	        }	
		}
		else
		{
			foreach (Transform child in tileRoot)
	        {
				Vector3 p = child.gameObject.transform.position;
	            if(p.x==targetX)
				{
	            	if(child.gameObject.transform.position.z==targetZ)
					{
						Destroy(child.gameObject);
					}
				}
	        }	
		}
		setElement(targetX,targetZ,-1,true);

	}

	/// <summary>
	/// Spawns the theme's base tile prefab t&lt;h&gt; at ground level, adds a PreviewGrid and
	/// disables its Grid. The prefab must carry a Grid component, or the last line throws.
	/// </summary>
	void createMap(int x,int y,int h)
	{
		Transform tileRoot = GameObject.Find("TileRoot").transform;
		Quaternion q = new Quaternion();
		q.eulerAngles = new Vector3(270f,0f,0f);
		GameObject go = (GameObject)Instantiate((UnityEngine.Object)AssetManager.GetInstance().LoadAsset("Tiles/"+theme+"/t"+h),new Vector3(x,0,y),q);
		
		go.transform.parent = tileRoot;
		go.AddComponent<PreviewGrid>();
		go.GetComponent<Grid>().enabled = false;
	}

	/// <summary>
	/// Surface height for placing units and decors: 2 gives 1.6, 3 gives 2.1, and anything else,
	/// including 1, gives 1.1.
	/// </summary>
	float getHeight(string h)
	{
		if(h == "2")
		{
			return 1.6f;
		}
		else if(h == "3")
		{
			return 2.1f;
		}
		return 1.1f;
	}
	
	/// <summary>
	/// Translucent cube colour by element id: 1 is green, 99 is black, and 0 or any other id is
	/// white.
	/// </summary>
	Color getTileColor(int x ,int z)
	{
		switch(elements[x,z].id)
		{
			case 0: return new Color(255, 255, 255, 0.2f);
			case 1: return new Color(0, 255, 0, 0.2f);
			case 99: return new Color(0, 0, 0, 0.2f);
			default: return new Color(255, 255, 255, 0.2f);
		}
	}
	
	/// <summary>
	/// Returns 45 when any decor of the cell blocks, otherwise 0; used as the cube's yaw.
	/// </summary>
	float getTileR(int x ,int z)
	{
		if(grids[x,z]!=null)
		{
			foreach(Decors tile in grids[x,z].map_decors)
			{
				if(tile.block==1)
				{
					return 45;
				}
			}
		}
		return 0;
	}
	
	RePlaceTile getReplace_tile(int x ,int z)
	{		
		return replace_tiles[x,z];
	}
	
	/// <summary>
	/// Builds one selection cube per cell, then binds the objects already under TileRoot, created
	/// by the stage setup, to the editor arrays by rounded position and name prefix. A name
	/// starting with t is a base tile, whose cube is lifted to its height. r is a road for
	/// elements, o is a replacement tile or decor, and any other name is a unit model. A t1 child
	/// with a disabled renderer is skipped.
	/// </summary>
	public void createSelectTile()
	{
		Transform tileRoot = GameObject.Find("SelectTileRoot").transform;
		Quaternion q = new Quaternion();
		q.eulerAngles = new Vector3(0f,0f,0f);
		selectCubes = new GameObject[width,height];
		for(int i = 0;i<height;i++)
        {
			for(int ii = 0;ii<width;ii++)
	        {
				GameObject go = (GameObject)Instantiate(selectTilePrefab,new Vector3(ii,1.1f,i),q);
				go.transform.localScale = new Vector3(0.6f,0.01f,0.6f);
				go.transform.parent = tileRoot;
				SelectCube sc = go.GetComponent<SelectCube>();
				sc.x = ii;
				sc.z = i;
				selectCubes[ii,i] = go;
				go.renderer.material.color = getTileColor(ii,i);
				go.transform.eulerAngles =  new Vector3(0, getTileR(ii,i), 0);
				// Each cube reports clicks to selectCubeClicked with its stored x, z.
				sc.onClicked += selectCubeClicked;
	        }		
		}	
		
		Transform tileRoot2 = GameObject.Find("TileRoot").transform;
        foreach (Transform child in tileRoot2)
        {
        	Debug.Log(child.gameObject.name);
			if(child.gameObject.name.Substring(0,2) == "t1" && !child.gameObject.renderer.enabled)
			{
				continue;
			}
        	Vector3 p = child.gameObject.transform.position;
			int x = Convert.ToInt32(p.x);
			int z = Convert.ToInt32(p.z);
			if(child.gameObject.name.Substring(0,1) == "t")
			{
				Destroy(child.gameObject.GetComponent<Grid>());

				float tileHeight = getHeight(maps[x,z].ToString());
				selectCubes[x,z].transform.position = new Vector3(selectCubes[x,z].transform.position.x,tileHeight,selectCubes[x,z].transform.position.z);
			}
            else if(child.gameObject.name.Substring(0,1) == "r")
			{
				elements[x,z].obj = child.gameObject;
			}
			else if(child.gameObject.name.Substring(0,1) == "o")
			{
				// An o object at a cell with a replacement tile is bound to that tile only when it
				// carries PreviewGrid. Otherwise it is given to each decor at that cell that has
				// no object yet and whose id matches the object's name after the first character,
				// without (Clone).
				bool match = false;
				if(getReplace_tile(x,z)!=null && child.gameObject.GetComponent<PreviewGrid>()!=null)
				{
					match = true;
					Destroy(child.gameObject.GetComponent<Grid>());
					float tileHeight = getHeight(maps[x,z].ToString());
					selectCubes[x,z].transform.position = new Vector3(selectCubes[x,z].transform.position.x,tileHeight,selectCubes[x,z].transform.position.z);
					
					replace_tiles[x,z].setObj(child.gameObject);
				}
				
				if(grids[x,z]!=null && !match)
				{
					foreach(Decors tile in grids[x,z].map_decors)
					{
						if(tile.getObj()==null&& tile.id == int.Parse(child.gameObject.name.Substring(1).Replace("(Clone)",string.Empty)))
						{
							tile.setObj( child.gameObject);
						}
					}
				}
			}
			else
			{
				if(units[x,z]!=null)
				{
					units[x,z].setObj( child.gameObject);
				}
			}
        }	
		
		// The object list is read from the VillageNight folder whatever the quest's theme, and
		// each name is taken after the last backslash of its path.
		objectList = new List<string>();
		string[] fileEntries = Directory.GetFiles(Application.dataPath+"/Bundles/Resources/Tiles/VillageNight/Object", "*.prefab");
		foreach(string fileName in fileEntries)
		{
			string[] listSpit = fileName.Split('\\');
			string ddd = listSpit[listSpit.Length-1];
			ddd = ddd.Replace(".prefab",string.Empty);
			objectList.Add(ddd);
		}
	}
	
	/// <summary>
	/// Returns the name add steps from id in objectList, wrapping at both ends. With five names and
	/// id at index 4, add 1 gives index 0. An id not in the list starts from index Count, so add 1
	/// wraps to 0 and add -1 gives the last name.
	/// </summary>
	string getNextObject(string id, int add)
	{
		int keyIndex = 0;
		for(keyIndex = 0;keyIndex<objectList.Count; keyIndex++)
		{
			if(id == objectList[keyIndex])
			{
				break;
			}
		}
		keyIndex +=add;
		if(keyIndex>=objectList.Count)keyIndex = 0;
		if(keyIndex<0)keyIndex = objectList.Count - 1;
		return objectList[keyIndex];
	}
	
	/// <summary>
	/// Restores the previous cube's element colour and paints the new one opaque red.
	/// </summary>
	void selectCubeClicked(int x,int z){
		recover();
		if(targetX !=-1 && targetZ != -1)
		{			
			selectCubes[targetX,targetZ].renderer.material.color = getTileColor(targetX,targetZ);
		}
		selectCubes[x,z].renderer.material.color = new Color(255, 0, 0, 1);
		targetZ = z;
		targetX = x;
	}
	
	/// <summary>
	/// The first move from no selection picks (0, 0) whatever the direction. Later moves are
	/// clamped to the map, so moving past an edge keeps the edge cell.
	/// </summary>
	void seleclMove(int x, int z)
	{
		if(targetX ==-1 && targetZ ==-1)
		{
			selectCubeClicked(0,  0);
		}
		else
		{
			int ntz = targetZ+z;
			int ntx = targetX+x;
			
			if(ntz<0)
			{
				ntz=0;
			}
			else if(ntz>=height)
			{
				ntz=height-1;
			}
			if(ntx<0)
			{
				ntx=0;
			}
			else if(ntx>=width)
			{
				ntx=width-1;
			}
			selectCubeClicked(ntx,  ntz);
		}
	}
	
	/// <summary>
	/// Cycles 0, 1, 2, 0 and shows the key list of the new mode. In settings mode it fills the
	/// panel's inputs from sc.quest so reset can read them back.
	/// </summary>
	public void changMode()
	{
		modeIndex++;
		if(modeIndex>=modeList.Count)
		{
			modeIndex = 0;
		}
		modeLabel.text =  modeList[modeIndex];
		mapModelist.SetActive(modeIndex==0);
		decorModelist.SetActive(modeIndex==1);
		settingModelist.SetActive(modeIndex==2);
		if(modeIndex==2)
		{
			UIInput name = settingModelist.transform.Find("namePanel").GetComponentInChildren<UIInput>();
			name.value = sc.quest.name;
			
			UIInput theme = settingModelist.transform.Find("themePanel").GetComponentInChildren<UIInput>();
			theme.value = sc.quest.theme;
			
			UIInput wv = settingModelist.transform.Find("widthPanel").GetComponentInChildren<UIInput>();
			wv.value = sc.quest.width.ToString();
			
			UIInput hv = settingModelist.transform.Find("heightPanel").GetComponentInChildren<UIInput>();
			hv.value = sc.quest.height.ToString();
		}
	}
	/// <summary>
	/// Tweens SkillUI between the closed and open positions over 0.47 s; isSkillOpen flips when the
	/// tween starts.
	/// </summary>
	public void OpenSkillList()
	{
		TweenParms parms = new TweenParms();
		if(isSkillOpen)
		{
			parms.Prop("localPosition", closePosition);
			isSkillOpen = false;
		}
		else
		{
			parms.Prop("localPosition", openPosition);
			isSkillOpen = true;
		}
		
		parms.Ease(EaseType.EaseOutQuad);
		HOTween.To(SkillUI.transform,0.47f, parms);
	}
	
	/// <summary>
	/// Builds a QuestData from sc.quest's metadata and the editor arrays, so only the grids, theme,
	/// units, decors and replacement tiles reflect edits. Units of type e go to enemys and all
	/// others to allies. The JSON is reformatted for reading, spliced over the quest's old block in
	/// the area file found by getReplaceString, and written as UTF-8 without a byte order mark.
	/// </summary>
	public void output()
	{
		questData = new QuestData(width,height);
		questData.id = sc.quest.id;
		questData.name = sc.quest.name;
		questData.level = sc.quest.level;
		questData.levels = sc.quest.levels;
		questData.cost = sc.quest.cost;
		questData.theme = theme;
		questData.rewardGolds = sc.quest.rewardGolds;
		questData.firstRewards = sc.quest.firstRewards;
		questData.specialRewards = sc.quest.specialRewards;
		questData.specialRewards_probability = sc.quest.specialRewards_probability;
		questData.normalRewards = sc.quest.normalRewards;
		questData.normalRewards_probability = sc.quest.normalRewards_probability;
		questData.exps = sc.quest.exps;
		questData.MaxTurn = sc.quest.MaxTurn ;
		questData.turnBonusThres = sc.quest.turnBonusThres;
		questData.turnBonusRewardIDs = sc.quest.turnBonusRewardIDs;
		questData.levelBonusThres = sc.quest.levelBonusThres;
		questData.levelBonusRewardIDs = sc.quest.levelBonusRewardIDs;
		questData.events = sc.quest.events;
		questData.prevQuests = sc.quest.prevQuests;
		questData.BG = sc.quest.BG;
		questData.BGM = sc.quest.BGM;
		questData.conditionTypes = sc.quest.conditionTypes;
		questData.conditions = sc.quest.conditions;
		questData.map = maps;
		for (int i = 0; i < width; i++)
		{
			for (int ii = 0; ii < height; ii++)
			{ 
				questData.map_element[i, ii] = elements[i,ii].id;
			}
		}
		
		
		Unit unit;
		Unit[,] units_ = units;
		int length = units_.GetLength(0);
		int length2 = units_.GetLength(1);
		for (int i = 0; i < length; i++)
		{
			for (int ii = 0; ii < length2; ii++)
			{
				unit = units_[i, ii];
				if(unit!=null)
				{
					questData.addUnit(unit.type, new ObjectFormat(unit.data.id,unit.data.x,unit.data.y,unit.data.dir,unit.data.levels,unit.data.hp,unit.data.ud));
				}
			}
		}
		
		GridDecors decor;
		GridDecors[,] grids_ = grids;
		length = grids_.GetLength(0);
		length2 = grids_.GetLength(1);
		for (int i = 0; i < length; i++)
		{
			for (int ii = 0; ii < length2; ii++)
			{
				decor = grids_[i, ii];
				if(decor!=null)
				{
					foreach(Decors tile in decor.map_decors)
					{
						questData.addDecor(tile);
					}
				}
			}
		}
		
		RePlaceTile paceTile;
		RePlaceTile[,] replace_tiles_ = replace_tiles;
		length = replace_tiles_.GetLength(0);
		length2 = replace_tiles_.GetLength(1);
		for (int i = 0; i < length; i++)
		{
			for (int ii = 0; ii < length2; ii++)
			{
				paceTile = replace_tiles_[i, ii];
				if(paceTile!=null)
				{
					questData.replace_tiles.Add(paceTile);
				}
			}
		}
		
		JsonWriter jsWriter = new JsonWriter();
		JsonMapper.ToJson(questData,jsWriter);
		Encoding tmp = new UTF8Encoding(false);
		string outPutStr = jsWriter.ToString();
		// The grids get one line per x column, and the object arrays get one object per line.
		outPutStr = formatOutputStr(outPutStr,"\"map\":[",questData.map,width,height);
		outPutStr = formatOutputStr(outPutStr,"\"map_element\":[",questData.map_element,width,height);
		
		
		outPutStr = formatNormalOutputStr(outPutStr,"\"map_decors\":[");
		outPutStr = formatNormalOutputStr(outPutStr,"\"replace_tiles\":[");
		outPutStr = formatNormalOutputStr(outPutStr,"\"enemys\":[");
		outPutStr = formatNormalOutputStr(outPutStr,"\"allies\":[");
		
		string temp = File.ReadAllText(Application.dataPath+"/Resources/StaticData/QuestData/"+QuestPassData.AreaID+".txt");
		string replaceStr = getReplaceString(temp,questData.name,questData.id);
		// Replace swaps every occurrence of the old block text in the file.
		outPutStr = temp.Replace(replaceStr,outPutStr);
		
		File.WriteAllText(Application.dataPath+"/Resources/StaticData/QuestData/"+QuestPassData.AreaID+".txt", outPutStr, tmp);

        showMsg("儲存成功");
	}

	private string getReplaceString(string temp,string name,int id)
	{
		// The old block runs from the "{" before the first occurrence of the quest name up to the
		// "}" that closes it. When id is at least the quest count of the stage's own area, the
		// block runs to the last character of the file. The name must therefore be unique in the
		// file text.
		QuestPreviewObject[] qpo = QuestPreviewObject.GetQuestObjects(QuestPassData.AreaID);
		int replaceIndex = temp.IndexOf(name);
		replaceIndex = temp.LastIndexOf("{",replaceIndex);
		int replaceEndIndex = 0;
		if(id>= qpo.Length)
		{
			replaceEndIndex = temp.Length-1;
		}
		else
		{
			// The block ends at the "}" that closes its "{": the conditions hold braces of their own.
			int depth = 0;
			// For a block {"n":"a","c":[{"k":1}]}, depth becomes 1 at the first brace and 2 at the
			// inner one. It drops to 1 and then 0 at the last brace, where the loop stops, and the
			// increment after the loop takes that brace into the block.
			for (replaceEndIndex = replaceIndex; replaceEndIndex < temp.Length; replaceEndIndex++)
				if (temp[replaceEndIndex] == '{') depth++;
				else if (temp[replaceEndIndex] == '}' && --depth == 0) break;
			replaceEndIndex++;
		}
		return temp.Substring(replaceIndex,replaceEndIndex-replaceIndex) ;
	}
	
	/// <summary>
	/// Shows msg on the message panel in one of three ways. With no callbacks, the panel fades to
	/// alpha 0 over 0.3 s after 1.2 s. With both callbacks, YES and NO buttons are made. With only
	/// yes, one centred YES button is made. Clicks go through ButtonClick to ret, which destroys
	/// the buttons, hides the panel and calls the callback chosen by the clicked button's name.
	/// </summary>
	void showMsg(string msg, Callback _yes = null, Callback _no = null)
	{
		msgPanel.alpha = 1;
		UILabel label = msgPanel.GetComponentInChildren<UILabel>();
		label.text = msg;
		if(_yes==null&&_no==null)
		{
			TweenParms parms = new TweenParms();
			parms.Ease(EaseType.Linear);
			parms.Prop("alpha",0f);
			parms.Delay(1.2f);
			HOTween.To(msgPanel,0.3f,  parms);
		}
		else if(_yes!=null&&_no!=null)
		{
			GameObject btnYes = createButton("YES");
			GameObject btnNo = createButton("NO");
		
			btnYes.transform.localPosition = new Vector3(320,-145,0);
			btnNo.transform.localPosition = new Vector3(550,-145,0);
			UIEventListener.Get (btnYes).onClick += ButtonClick;
			UIEventListener.Get (btnNo).onClick += ButtonClick;
			// yes and no are assigned after this closure is built; it reads the fields when a
			// button is clicked, not when the closure is created.
			ret = delegate(GameObject g){
				Destroy(btnYes);
				Destroy(btnNo);
				msgPanel.alpha = 0;
				if(g.name=="YES")
				{
					yes(g);
				}
				else
				{
					no(g);
				}

			};
			yes = _yes;
			no = _no;
		}
		else if(_yes!=null)
		{
			GameObject btnYes = createButton("YES");
			btnYes.transform.localPosition = new Vector3(430,-145,0);
			UIEventListener.Get (btnYes).onClick += ButtonClick;
			ret = delegate(GameObject g){
				Destroy(btnYes);
				msgPanel.alpha = 0;
				yes(g);
			};
		}
	}

	/// <summary>
	/// Setting modeIndex to 1 before changMode lands on settings mode, 2. The create button
	/// overwrites the whole area file with numsPanel quests. Slot StageID - 1 gets the entered
	/// size, name, theme and level, and every other slot gets a 4 by 4 default named name1, name2
	/// and so on. Example: stage 2 with 3 quests gives defaults at 1 and 3 and the entered quest at
	/// 2. Cancel only closes the panel.
	/// </summary>
	private void inputNewOption()
	{
        modeIndex = 1;
        changMode();

        GameObject parent = GameObject.Find("EditPanel");
        GameObject newPanel = NGUITools.AddChild(parent, NewPanelPrefab);
        newPanel.transform.localPosition = new Vector3(0,0,0);

		UIInput ww = newPanel.transform.Find("widthPanel").GetComponentInChildren<UIInput>();
		Debug.Log(ww.value);

        GameObject createButton = newPanel.transform.Find("createButton").gameObject; 
        GameObject cancelButton = newPanel.transform.Find("cancelButton").gameObject;

        ret = delegate(GameObject g){
            if(g.name == "createButton")
            {
              string newName =   getNewInputVale(newPanel,"namePanel");
              string newTheme =   getNewInputVale(newPanel,"themePanel");
              // The number fields are parsed with int.Parse, which throws on empty or non-numeric
              // input.
              int newLevel =   int.Parse(getNewInputVale(newPanel,"levelPanel"));
              int currentstageId =   QuestPassData.StageID;
              int newNums =   int.Parse(getNewInputVale(newPanel,"numsPanel"));
              int newWidth =   int.Parse(getNewInputVale(newPanel,"widthPanel"));
              int newHeight =   int.Parse(getNewInputVale(newPanel,"heightPanel"));

              string newString = "[\n";

               for(int i = 0;i<newNums;++i)
               {
                    // create new questData
                    if(currentstageId - 1 == i)
                    {
                        newString += createNewQuestData(newWidth,newHeight,currentstageId,newName,newTheme,newLevel);
                    }
                    else
                    {
                        newString += createNewQuestData(4,4,i+1,"name"+(i+1),"Village",1);
                    }

                    if(i != newNums - 1)
                    {
                        newString += ",\n";
                    }
               }
               newString += "\n]";
               Encoding tmp = new UTF8Encoding(false);
               File.WriteAllText(Application.dataPath+"/Resources/StaticData/QuestData/"+QuestPassData.AreaID+".txt", newString, tmp);

                showMsg("create done");
                StartCoroutine(Wait(10000f));
                Application.LoadLevel("StagePreview");
            }

            Destroy(newPanel);
        };

        UIEventListener.Get (createButton).onClick += ButtonClick;
        UIEventListener.Get (cancelButton).onClick += ButtonClick;
	}

	/// <summary>
	/// Asks for confirmation before reset; choosing no does nothing.
	/// </summary>
	public void resetQuest()
    {
        showMsg("將會全部清空 你確定?", delegate(GameObject g){
            reset();
        }
        , delegate(GameObject g){
            return;
        });
    }

    /// <summary>
    /// Replaces the current quest's block in the area file with a fresh quest built from the
    /// settings panel's name, theme, width and height, keeping the quest id and setting level 1.
    /// Everything else falls back to createNewQuestData's defaults. The old block is located by the
    /// quest name as loaded, not the name typed into the panel.
    /// </summary>
    public void reset()
    {
        string newName = getNewInputVale(settingModelist, "namePanel");
        string newTheme = getNewInputVale(settingModelist, "themePanel");
        int newWidth = int.Parse(getNewInputVale(settingModelist, "widthPanel"));
        int newHeight = int.Parse(getNewInputVale(settingModelist, "heightPanel"));
        string newString = createNewQuestData(newWidth,newHeight,sc.quest.id,newName,newTheme,1);

        string temp = File.ReadAllText(Application.dataPath+"/Resources/StaticData/QuestData/"+QuestPassData.AreaID+".txt");
        string replaceStr = getReplaceString(temp,sc.quest.name,sc.quest.id);
        newString = temp.Replace(replaceStr,newString);

        Encoding tmp = new UTF8Encoding(false);
        File.WriteAllText(Application.dataPath+"/Resources/StaticData/QuestData/"+QuestPassData.AreaID+".txt", newString, tmp);

        showMsg("reset done");
        StartCoroutine(Wait(10000f));
        Application.LoadLevel("StagePreview");
    }

    /// <summary>
    /// Logs the time before and after waiting duration seconds. As a separate coroutine, it does
    /// not hold up the code that starts it.
    /// </summary>
    private IEnumerator Wait(float duration)
    {
        Debug.Log("Start Wait() function. The time is: " + Time.time);
        Debug.Log("Float duration = " + duration);
        yield return new WaitForSeconds(duration);    //Wait
        Debug.Log("End Wait() function and the time is: " + Time.time);
    }

    /// <summary>
    /// Returns the JSON of a default quest: width by height cells, all at height 1 and element 0,
    /// with no units, decors, events or conditions, and three-entry reward, level and bonus lists.
    /// It assigns the questData field, which output also uses.
    /// </summary>
    private string createNewQuestData(int width,int height, int id ,string name,string theme,int level)
    {
        questData = new QuestData(width, height);
        questData.id = id;
        questData.name = name;
        questData.level = level;
        questData.levels = new List<int>() { 1, 2, 3 };
        questData.cost = 1;
        questData.theme = theme;
        questData.rewardGolds = new List<int>() { 100, 200, 300 };
        questData.firstRewards = new List<int>() { 4000, 4000, 4000 };
        questData.specialRewards = new List<int>() { 3000, 3000, 3000 };
        questData.specialRewards_probability = new List<int>() { 375, 500, 625 };
        questData.normalRewards = new List<int>() { 1, 8, 15 };
        questData.normalRewards_probability = new List<int>() { 60, 100, 140 };
        questData.exps = new List<int>() { 300, 624, 1008 };
        questData.MaxTurn = 5;
        questData.turnBonusThres = new List<int>() { 0, 0, 0 };
        questData.turnBonusRewardIDs = new List<int>() { 0, 0, 0 };
        questData.levelBonusThres = new List<int>() { 0, 0, 0 };
        questData.levelBonusRewardIDs = new List<int>() { 0, 0, 0 };
        questData.events = new List<QuestPreviewObject.Event>();
        questData.prevQuests = new List<int>() { 0 };
        questData.BG = "1";
        questData.BGM = string.Empty;
        questData.conditionTypes = new List<int>();
        questData.conditions = new List<QuestConditionContent>();

        questData.map = new int[width, height];
        questData.map_element = new int[width, height];

        for (int i = 0; i < width; i++)
        {
            for (int ii = 0; ii < height; ii++)
            {
                questData.map[i, ii] = 1;
                questData.map_element[i, ii] = 0;
            }
        }

        JsonWriter jsWriter = new JsonWriter();
        JsonMapper.ToJson(questData, jsWriter);
        string outPutStr = jsWriter.ToString();
        outPutStr = formatOutputStr(outPutStr, "\"map\":[", questData.map, width, height);
        outPutStr = formatOutputStr(outPutStr, "\"map_element\":[", questData.map_element, width, height);
        outPutStr = formatNormalOutputStr(outPutStr, "\"map_decors\":[");
        outPutStr = formatNormalOutputStr(outPutStr, "\"replace_tiles\":[");

        return outPutStr;
    }

    /// <summary>
    /// Reads the first UIInput under the named child of the panel.
    /// </summary>
    private string getNewInputVale(GameObject newPanel, string name)
    {
        UIInput input = newPanel.transform.Find(name).GetComponentInChildren<UIInput>();
        return input.value;
    }

    /// <summary>
    /// Adds a prompt button under MsgPanel. Its name is set to its label so that ret can tell YES
    /// from NO.
    /// </summary>
    private GameObject createButton(string msg)
    {
        GameObject parent = GameObject.Find("MsgPanel");
        GameObject yesBtn = NGUITools.AddChild (parent,msgBtn);
        UILabel yesText = yesBtn.GetComponentInChildren<UILabel>();
        yesText.text = msg;
        yesBtn.name = msg;
        
        return yesBtn;
    }
    
    /// <summary>
    /// Shared click handler for every prompt button; it calls whatever ret currently holds.
    /// </summary>
    void ButtonClick (GameObject go) {
        ret(go);
    }
	
	/// <summary>
	/// Takes the text from after searchStr up to the first ] after it, and puts each },{ boundary
	/// on its own line, with line breaks after the [ and before the ]. An empty array is left as it
	/// is. The rewritten text replaces every occurrence of the original text in str.
	/// </summary>
	private string formatNormalOutputStr(string str, string searchStr)
	{
		int startIndex = str.IndexOf(searchStr);
		int endIndex = str.IndexOf("]",startIndex+searchStr.Length);
		string temp = str.Substring(startIndex+searchStr.Length,endIndex-startIndex-searchStr.Length) ;
		if(temp == string.Empty)
		{
			return str;
		}
		string replaceStr =  temp;
		replaceStr = "\n"+replaceStr.Replace("},{","},\n{")+"\n";
		str = str.Replace(temp,replaceStr);
		return str;
	}
	
	/// <summary>
	/// Replaces the text between searchStr and the next ] with the values of data, written as width
	/// lines of height values, x outer and y inner, with no comma after the last value. Example:
	/// width 2 and height 3, with columns 1,1,2 and 1,3,1, give a line break, then "1,1,2," and
	/// "1,3,1" on two lines, then a final line break.
	/// </summary>
	private string formatOutputStr(string str, string searchStr, int[,] data , int width,int height)
	{
		int startIndex = str.IndexOf(searchStr);
		int endIndex = str.IndexOf("]",startIndex+searchStr.Length);
		string temp = str.Substring(startIndex+searchStr.Length,endIndex-startIndex-searchStr.Length) ;
		string replaceStr = "\n";
		for(int i = 0;i<width;i++)
		{
			for(int ii = 0;ii<height;ii++)
			{
				if(i==width-1&&ii==height-1)
				{
					replaceStr += data[i,ii];
				}
				else
				{
					replaceStr += data[i,ii]+",";
				}
			}
			replaceStr +="\n";
		}
		str = str.Replace(temp,replaceStr);
		return str;
	}
	
	/// <summary>
	/// Shape written to the area file; its field names become the JSON keys that the formatting
	/// methods and getReplaceString search for. map stays null until it is assigned, while
	/// map_element is allocated here at the given size. enemys and allies hold dictionaries from
	/// ObjectFormat rather than typed objects.
	/// </summary>
	public class QuestData
	{
		public int id;
		public string name;
		public int level;
		public List<int> levels;
		public int cost;
		public string theme;
		public int width;
		public int height;
		public int[,] map;
		public int[,] map_element;
		public List<Decors> map_decors;
		public List<RePlaceTile> replace_tiles;
		public List<object> enemys;
		public List<object> allies;
		public List<int> rewardGolds;
		public List<int> firstRewards;
		public List<int> specialRewards;
		public List<int> specialRewards_probability ;
		public List<int> normalRewards ;
		public List<int> normalRewards_probability ;
		public List<int> exps;
		public int MaxTurn ;
		public List<int> turnBonusThres;
		public List<int> turnBonusRewardIDs;
		public List<int> levelBonusThres;
		public List<int> levelBonusRewardIDs;
		public List<QuestPreviewObject.Event> events;
		public List<int> prevQuests;
		public string BG;
		public string BGM;
		public List<int> conditionTypes;
		public List<QuestConditionContent> conditions;

		public QuestData(int width,int height)
		{
			this.width = width;
			this.height = height;
			map_decors = new List<Decors>();
			enemys = new List<object>();
			allies = new List<object>();
			replace_tiles = new List<RePlaceTile>();
			
			map_element = new int[width, height];
		}
		
		/// <summary>
		/// Type e goes to enemys; u, s and any other type go to allies.
		/// </summary>
		public void addUnit(string type, ObjectFormat d)
		{
			if(type=="e")
			{
				enemys.Add(d.outputDictionary);
			}
			else
			{
				allies.Add(d.outputDictionary);
			}
		}
		
		public void addDecor( Decors d)
		{
				map_decors.Add(d);
		}
	}

	/// <summary>
	/// Builds the dictionary a unit is written as: id, x, y and dir always, and levels and hp only
	/// when they are set. ud holds one dictionary per override with every public field whose
	/// integer value is not -1.
	/// </summary>
	public class ObjectFormat
	{
		public Dictionary<string,object> outputDictionary = new Dictionary<string,object>();
		
		public List<object> udList = new List<object>();

		public ObjectFormat( int id,int x,int y,int dir,int[] levels,int[] hp,QuestPreviewObject.UnitOverride[] ud)
		{
			outputDictionary.Add("id",id);
			outputDictionary.Add("x",x);
			outputDictionary.Add("y",y);
			outputDictionary.Add("dir",dir);
			if(levels!=null)
				outputDictionary.Add("levels",levels);
			if(hp!=null)
				outputDictionary.Add("hp",hp);
			
			if(ud!=null)
			{
				for(int i = 0;i<ud.Length;i++)
				{
					Dictionary<string,object> _ud = new Dictionary<string,object>();
					
					foreach( System.Reflection.FieldInfo xx in ud[i].GetType().GetFields())
					{
						// Convert.ToInt32 throws for a field that cannot be converted.
						int v = Convert.ToInt32(xx.GetValue(ud[i]));
						if(v!=-1 )
						{	_ud.Add(xx.Name,v);
						}
					}
					udList.Add(_ud);
				}
				outputDictionary.Add("ud",udList);
			}
		}
	}
	/// <summary>
	/// type is u, e or s, as used by addUnit. The scene model is kept apart from the slot data,
	/// which output writes.
	/// </summary>
	public class Unit
	{
		public string type = string.Empty;
		public QuestPreviewObject.UnitSlot data;
		private GameObject _obj;
		
		public Unit(string type, QuestPreviewObject.UnitSlot data)
		{
			this.type = type;
			this.data = data;
		}
		
		public GameObject getObj()
		{
			return _obj;
		}
		
		public void setObj(GameObject o)
		{
			_obj = o;
		}
	}

	/// <summary>
	/// id is 0, 1 or 99, from map_element. obj is the road object setElement placed, or null.
	/// </summary>
	public class element
	{
		public int id;
		public GameObject obj;
	
		 
		public element(int id)
		{
			this.id = id;
		}
	}


	public class GridDecors
	{
		public List<Decors> map_decors = new List<Decors>();
		
		 
		public GridDecors()
		{
		}
	}
	/// <summary>
	/// id, position, direction and block are public and written by output. The scene object stays
	/// in a private field, which LitJson does not read.
	/// </summary>
	public class Decors
	{
		public int id;
		public int x;
		public int y;
		public int dir;
		public int block;
		private GameObject _obj;
		
		public Decors(int id,int x,int y,int dir,int block)
		{
			this.id = id;
			this.x = x;
			this.y = y;
			this.dir = dir;
			this.block = block;
		}
		
		public GameObject getObj()
		{
			return _obj;
		}
		
		public void setObj(GameObject o)
		{
			_obj = o;
		}
	}

	/// <summary>
	/// Written to replace_tiles in the file. addRep gives it direction 4, and its object is the
	/// model that stands in for the base tile.
	/// </summary>
	public class RePlaceTile
	{
		public int id;
		public int x;
		public int y;
		public int dir;
		private GameObject obj;
		
		public RePlaceTile(int id,int x,int y,int dir)
		{
			this.id = id;
			this.x = x;
			this.y = y;
			this.dir = dir;
		}
		
		public GameObject getObj()
		{
			return this.obj;
		}
		
		public void setObj(GameObject obj)
		{
			this.obj = obj;
		}
	}
}
