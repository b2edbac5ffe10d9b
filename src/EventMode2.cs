/*
 * Plays a scripted dialogue scene from an array of EventNode entries. It draws speaker faces, the
 * name, message text, background, CG and overlay images, plays music and sounds, and keeps a log
 * of shown lines. Load, updateList and ShowCustomEvent fill EventQueue and start Show, which fades
 * the panel in and calls Read. Read shows one dialogue node, or runs command nodes until the next
 * dialogue node, and Next advances on each player input. jump replays the queue from the start up
 * to endIndex for the event editor, and Skip starts Closing, which fades out and destroys the
 * object.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Holoville.HOTween;
using LitJson;
using UnityEngine;

public class EventMode2 : MonoBehaviour
{
	public static EventMode2 instance;

	public UITexture CGFrame;
	public UITexture TexFrame;

	public UISprite BG;
	public UITexture background;
	public UISprite BlackBG;
	public UISprite MessageBox;
	public MyUnitSprite FaceLeft;
	public MyUnitSprite FaceRight;

	public UIInput Text;
	public UILabel NameLabel;

	/// <summary>
	/// -1 means no face is on screen, so the next node with a faceID of 0 or more always places a
	/// face.
	/// </summary>
	private int CurrentFace = -1;

	/// <summary>
	/// Seconds left of the current screen shake; set by the "impact" command, and while above zero
	/// Next ignores input.
	/// </summary>
	private float ShakeTime = 0;
	private MyUnitSprite currentSprite;

	public bool IsClose=false;

	public bool isClose { get { return IsClose; } }

	public Vector3 LPos, RPos, BGPos, CGPos;

	/// <summary>
	/// Side for the next new face: 0 puts it on FaceRight and flips to 1, and 1 puts it on FaceLeft
	/// and flips back.
	/// </summary>
	int LastFacePosition = 0;
	public EventNode[] EventQueue = null;
	private string message = string.Empty;
	private float TypingSpeed = 0.0051f;
	/// <summary>
	/// Index of the next EventQueue node that Read will handle, not the one on screen.
	/// </summary>
	public int count = 0;
	private float _d = 0.0f;
	private int strlen = 0;
	/// <summary>
	/// Target node when fast-forwarding; Next keeps calling itself while count is at most this
	/// value.
	/// </summary>
	public int endIndex = 0;

	/// <summary>
	/// Rest position of the speaking face, used as the shake origin for currentSprite.
	/// </summary>
	private Vector3 currentFaceLocalPos;

	/// <summary>
	/// True while any shown event has opened and not yet finished closing; the first Show of a
	/// panel adds one and Closing takes one away.
	/// </summary>
	public static bool eventRunning
	{
		get	{ return eventRefCount > 0; }
	}
	private static int eventRefCount = 0;
	/// <summary>
	/// Keeps one instance from adding to eventRefCount twice when Show runs again for a new queue.
	/// </summary>
	private bool eventCounted = false;
	
	private void Awake()
	{
		// Only the first instance becomes the static instance; later ones leave the old reference
		// in place.
		if (instance == null)
			instance = this;
		// The CG texture cache is static, so downloaded textures stay in memory across instances.
		if (cachedBanners == null)
			cachedBanners = new Dictionary<string, Texture2D>();

		background.enabled = false;
		TexFrame.gameObject.SetActive(false);

		// The disk cache folder, plus the same folder as a file URL that WWW can load.
		cacheDir = Application.persistentDataPath + "/cg/";
		cacheWWW = "file:///" + Application.persistentDataPath + "/cg/";

		if (!Directory.Exists(cacheDir))
		{
			Directory.CreateDirectory(cacheDir);
		}
	}
	
	private void Start()
	{
		// Rest positions captured before any shake; Update puts every element back to these when a
		// shake ends.
		LPos = FaceLeft.transform.localPosition;
		RPos = FaceRight.transform.localPosition;
		BGPos = background.transform.localPosition;
		CGPos = CGFrame.transform.localPosition;

		Clear();
	}
	
	private void Update()
	{
		if (IsClose)
			return;

		if (ShakeTime > 0)
		{
			// While a fast-forward target is still ahead (count at most endIndex), the shake is
			// dropped and the replay goes on at once.
			if (endIndex - count >= 0)
			{
				ShakeTime = 0;
				Next(true);
			}
		
			ShakeTime -= Time.deltaTime;
			// The random offset is scaled by the time left, so the shake fades out; e.g. p = (40,
			// -20) with 0.5 s left moves the face by (40, -20), the background by (10, -5) and the
			// CG by (19, -9.5).
			Vector3 p = new Vector3(UnityEngine.Random.Range(-50, 50), UnityEngine.Random.Range(-50, 50), 0.0f);
			if (currentSprite != null)
				currentSprite.transform.localPosition = currentFaceLocalPos + p * ShakeTime * 2.0f;
		
			background.transform.localPosition = BGPos + p * ShakeTime * 0.5f;
			CGFrame.transform.localPosition = CGPos + p * ShakeTime * 0.95f;
		}

		// Runs only on the frame the shake ends, restoring all rest positions.
		if (lastShakeTime > 0 && ShakeTime <= 0)
		{
			FaceLeft.transform.localPosition = LPos;
			FaceRight.transform.localPosition = RPos;
			background.transform.localPosition = BGPos;
			CGFrame.transform.localPosition = CGPos;
		}
		
		lastShakeTime = ShakeTime;
	}

	/// <summary>
	/// Resets faces and counters and shows the queue again from the first node; does nothing while
	/// closing.
	/// </summary>
	private void Rewind()
	{
		if (IsClose)
			return;
		
		Clear();
		CurrentFace = -1;
		LastFacePosition = 0;
		count = 0;
		Read();
	}

	private IEnumerator Show()
	{
		// Keeps the shared counter from staying negative before this instance is counted.
		if (eventRefCount < 0)
			eventRefCount = 0;
		if (!eventCounted)
		{
			eventCounted = true;
			eventRefCount++;
		}

		IsClose = false;
		gameObject.SetActive(true);
		background.mainTexture = null;
		UIPanel p = GetComponent<UIPanel>();
		// The panel starts fully transparent and tweens to opaque over 1.45 s; Read is called
		// after 0.45 s, while the fade is still running.
		p.alpha = 0;
		
		TweenParms parms = new TweenParms();
		parms.Prop("alpha", 1.0f);
		parms.Ease(EaseType.EaseOutExpo);
		HOTween.To(p, 1.45f, parms);
		
		yield return new WaitForSeconds(.45f);
		
		Read();
	}
	
	/// <summary>
	/// Reads the event file with this name from the Bundles/Resources/Event folder under the data
	/// path, parses it as a JSON array of EventNode, and returns the raw text.
	/// </summary>
	public string Load(string name)
	{
		Clear();
		LogPanel.Clear();
		string src = File.ReadAllText(Application.dataPath + "/Bundles/Resources/Event/" + name + ".txt");
		lastName = name;
		if (src != null)
		{
			EventQueue = JsonMapper.ToObject<EventNode[]>(src);
		}
		count = 0;
		
		StartCoroutine(Show());
		
		return src;

	}

	/// <summary>
	/// Same as Load, but parses the JSON given in data instead of reading a file.
	/// </summary>
	public void updateList(string data)
	{
		Clear();
		LogPanel.Clear();
		EventQueue = JsonMapper.ToObject<EventNode[]>(data);
		count = 0;
		
		StartCoroutine(Show());
	}

	private void Clear()
	{
		FaceLeft.Clear();
		FaceRight.Clear();
		message = string.Empty;
		CGFrame.gameObject.SetActive(false);
		TexFrame.gameObject.SetActive(false);
		NameLabel.transform.parent.gameObject.SetActive(false);
	}

	public UILogPanel LogPanel;
	public void ShowLogPanel()
	{
		LogPanel.gameObject.SetActive(true);
	}

	/// <summary>
	/// Unlike Load, it keeps the current faces and log; a null or empty array is ignored.
	/// </summary>
	public void ShowCustomEvent(EventNode[] nodes)
	{
		if (nodes == null || nodes.Length <= 0)
			return;
		EventQueue = nodes;
		count = 0;

		StartCoroutine (Show ());
	}

	/// <summary>
	/// Sets IsClose first, so Update, Rewind and jump stop at once; after 0.45 s the object is
	/// deactivated and destroyed and its count is removed from eventRefCount.
	/// </summary>
	private IEnumerator Closing()
	{
		IsClose = true;
		UIPanel p = GetComponent<UIPanel>();
		
		TweenParms parms = new TweenParms();
		parms.Prop("alpha", 0.0f);
		parms.Ease(EaseType.EaseOutExpo);
		HOTween.To(p, 0.55f, parms);
		
		yield return new WaitForSeconds(.45f);
		gameObject.SetActive(false);
		GameObject.Destroy(gameObject);
		Resources.UnloadUnusedAssets();
		if (eventCounted)
		{
			eventCounted = false;
			eventRefCount--;
		}
	}

	/// <summary>
	/// Replaces every "&lt;title&gt;" token with a gendered title caption and every "&lt;name&gt;"
	/// token with a fixed text; returns the input unchanged when there is no avatar data or the
	/// input is null.
	/// </summary>
	private string RegText(string input)
	{
		if (ClientData.instance.AvatarData == null)
			return input;
		if (input == null)
			return input;
		
		if (ClientData.instance.AvatarData.gender == 0)	// female
		{
			input = Regex.Replace(input, "<title>", LanguageLoader.GetInstance().GetCaption("TitleFemale"));
		}
		else // male
		{
			input = Regex.Replace(input, "<title>", LanguageLoader.GetInstance().GetCaption("TitleMale"));
		}
		
		input = Regex.Replace(input, "<name>", "CHAPI");

		return input;
	}
	
	private static Dictionary<string, Texture2D> cachedBanners;
	/// <summary>
	/// Gets the texture for url from the memory cache, else from a disk file named after url's hash
	/// code, else from the network. It puts the texture on cg when cg is not null; a null cg only
	/// preloads.
	/// </summary>
	IEnumerator LoadCG(UITexture cg, string url)
	{
		bool needSave = true;
		Texture2D tex;
		if (!cachedBanners.TryGetValue(url, out tex))
		{
			WWW downloader;

			// A disk hit is loaded through a file URL and is not saved again.
			if (File.Exists(cacheDir + url.GetHashCode().ToString()))
			{
				downloader = new WWW(cacheWWW + url.GetHashCode().ToString());
				needSave = false;
				Debug.Log("[PreloadCG][Cached] " + url);
			}
			else
			{
				Debug.Log("[PreloadCG]" + url);
				downloader = new WWW(url);
			}
		
			// Polls once per frame until the request finishes.
			while (!downloader.isDone)
			{
				yield return null;
			}
			
			if (downloader.error == null)
			{
				tex = downloader.texture;
				cachedBanners[url] = tex;

				// Only network downloads are written to disk, as the raw downloaded bytes.
				if (needSave)
				{
					BinaryWriter bw = new BinaryWriter(File.OpenWrite(cacheDir + url.GetHashCode().ToString()));
					bw.Write(downloader.bytes);
					bw.Flush();
					bw.Close();
				}
			}
			else
			{
				// On failure nothing is cached and cg keeps the null texture that Read set before
				// starting the load.
				Debug.LogWarning("Download CG failed! url:" + url);
			}
		}
		
		if (cg == null)
		{
		}
		else
		{
			if (tex != null)
			{
				cg.mainTexture = tex;
			}
		}

		yield return null;
	}

	string cacheDir;
	string cacheWWW;
	/// <summary>
	/// With test set, as during jump, the editor selects the node only when it is the endIndex
	/// node. Commands also stop chaining into further Read calls, because Next's own loop drives
	/// the replay.
	/// </summary>
	private void Read(bool test = false)
	{
		Text.value = string.Empty;
		strlen = 0;

		// Past the end of the queue, Read only clears the text box.
		if (EventQueue == null || count >= EventQueue.Length)
			return;

		EventEditor manager = EventEditor.instance;

		if (test)
		{
			if (count == endIndex)
				manager.selectCurrectDIalog(count);
		}
		else
			manager.selectCurrectDIalog(count);
	

		// A node with no command is a dialogue line: it sets the name, message, log entry, music,
		// sound, background and face, then stops.
		if (string.IsNullOrEmpty(EventQueue[count].command))
		{
			string nn = string.Empty;
			if (string.IsNullOrEmpty(EventQueue[count].name))
			{
				NameLabel.transform.parent.gameObject.SetActive(false);
			}
			else
			{
				NameLabel.transform.parent.gameObject.SetActive(true);
				NameLabel.text = RegText(EventQueue[count].name);
				nn = NameLabel.text;
			}

			message = RegText(EventQueue[count].message);
			// The log gets the shown name, or an empty name when the node has none.
			LogPanel.Add(nn, message);
			Text.value = message;
	
			if (!string.IsNullOrEmpty(EventQueue[count].music))
				MusicManager.play("BGM/" + EventQueue[count].music);
	
			if (!string.IsNullOrEmpty(EventQueue[count].sound))
				SystemSFX.GetInstance().Play("SFX/" + EventQueue[count].sound);

			if (!string.IsNullOrEmpty(EventQueue[count].background))
			{
				Texture t = AssetManager.GetInstance().LoadAsset("UI/BG/" + EventQueue[count].background) as Texture;
				background.mainTexture = t;
				background.enabled = true;

				if (BlackBG != null)
				{
					// The black backdrop is shown only when the background name is "0".
					BlackBG.gameObject.SetActive(EventQueue[count].background.Equals("0"));
				}

				TweenParms parms = new TweenParms();
				parms.Ease(EaseType.EaseOutCubic);
				// The background is moved 90 units lower and then tweened back up to its original
				// position over 1 s.
				Vector3 tmp = background.transform.localPosition;
				tmp.y += -90;
				parms.Prop("localPosition", background.transform.localPosition, false);
				background.transform.localPosition = tmp;
				HOTween.To(background.transform, 1.0f, parms);
			}

			if (EventQueue[count].faceID >= 0)
			{
				// A node that repeats the current speaker changes nothing; a new speaker takes the
				// other side, and the previous side is dimmed to half grey.
				if (CurrentFace != EventQueue[count].faceID)
				{
					CurrentFace = EventQueue[count].faceID;

					currentSprite = null;
					if (LastFacePosition == 0)
					{
						LastFacePosition = 1;
						currentSprite = FaceRight;
						currentFaceLocalPos = currentSprite.transform.localPosition;
						FaceLeft.SetColor(new Color(0.5f, 0.5f, 0.5f));
					}
					else
					{
						LastFacePosition = 0;
						currentSprite = FaceLeft;
						currentFaceLocalPos = currentSprite.transform.localPosition;
						FaceRight.SetColor(new Color(0.5f, 0.5f, 0.5f));
					}
					{
						// The fade-in is skipped when the chosen sprite already showed this face,
						// as when two speakers alternate.
						bool isTheSameFace = (currentSprite.ID == EventQueue[count].faceID);
						currentSprite.Setup(EventQueue[count].faceID, true);
						currentSprite.SetColor(new Color(1.0f, 1.0f, 1.0f));
						if (!isTheSameFace)
						{
							currentSprite.Panel.alpha = 0.0f;
							TweenParms parms = new TweenParms();
							parms.Prop("alpha", 1.0f);
							parms.Ease(EaseType.EaseOutSine);
							HOTween.To(currentSprite.Panel, 0.45f, parms);
						}
					}
				}
			}
			
			// count moves on only after the line is shown, so it now points past the node on
			// screen.
			count++;
		}
		else
		{
			// Each command changes state; outside test mode, Read then continues with the next
			// node, so a run such as mute, impact, line is handled in one call and ends on the
			// line.
			if (EventQueue[count].command == "clear")
			{
				Clear();
				CurrentFace = -1;
			}
			else if (EventQueue[count].command == "mute")
			{
				MusicManager.stop(1.0f);
			}
			else if (EventQueue[count].command == "impact")
			{
				// The shake lasts 0.75 s; Update runs it, and Next is blocked until it ends.
				ShakeTime = 0.75f;
				SystemSFX.GetInstance().Play("SFX/fx_fistHit");
			}
			else if (EventQueue[count].command == "clearBG")
			{
				background.mainTexture = null;
			}
			else if (EventQueue[count].command == "changeScene")
			{
				int index = -1;
				Clear();
				
				if (!string.IsNullOrEmpty(EventQueue[count].message))
				{
					try
					{
						// The scene index comes from the message field; text that is not a number
						// logs the error and falls through to the invalid-command log.
						index = Int32.Parse(EventQueue[count].message);
					}
					catch(System.FormatException e)
					{
						Debug.LogError(e.Message);
						index = -1;
					}
					// Only a valid build index loads a level, and it returns without advancing
					// count; any other value logs an error and the queue moves on.
					if (index >= 0 && index < Application.levelCount)
					{
						Application.LoadLevel(index);
						return;
					}
				}
			
				Debug.LogError("Invalid change scene command!!");
			}
			else if (EventQueue[count].command == "image on")
			{
				TexFrame.mainTexture = Resources.Load(EventQueue[count].param) as Texture;
				TexFrame.alpha = 0f;
				TexFrame.gameObject.SetActive(true);
				TweenParms parms = new TweenParms();
				parms.Prop("alpha", 1f);
				parms.Ease(EaseType.EaseOutExpo);
				HOTween.To(TexFrame, 1.05f, parms);
			}
			else if (EventQueue[count].command == "image off")
			{
				TexFrame.alpha = 1f;
				TweenParms parms = new TweenParms();
				// Fades to nearly zero alpha and leaves the frame active; Clear hides it later.
				parms.Prop("alpha", 0.001f);
				parms.Ease(EaseType.EaseOutExpo);
				HOTween.To(TexFrame, 1.05f, parms);
			}
			else if (EventQueue[count].command == "cg")
			{
				if (!string.IsNullOrEmpty(EventQueue[count].cg))
				{
					if (EventQueue[count].cg == "clear")
					{
						CGFrame.gameObject.SetActive(false);
						CGFrame.mainTexture = null;
					}
					else
					{
						// The old CG is removed before the load starts, and the frame fades in
						// over 0.25 s while LoadCG fills it, possibly on a later frame.
						CGFrame.mainTexture = null;

						StartCoroutine(LoadCG(CGFrame, EventQueue[count].cg));

						CGFrame.gameObject.SetActive(true);
						UITexture cg = CGFrame;
						cg.alpha = 0f;
						TweenParms parms = new TweenParms();
						parms.Prop("alpha", 1f);
						parms.Ease(EaseType.Linear);
						HOTween.To(cg, 0.25f, parms);
					}
				}
				
				// preloadCG is fetched into the caches without being shown.
				if (!string.IsNullOrEmpty(EventQueue[count].preloadCG))
				{
					StartCoroutine(LoadCG(null, EventQueue[count].preloadCG));
				}
			}
			
			count++;
			if (!test)
				Read();
		}
	}

	public void Cancel()
	{
	}

	bool isBB;
	float lastShakeTime;
	string lastName;
	/// <summary>
	/// Writes the text box content back into the node at endIndex, so edits made in the editor
	/// change the queue, and returns that text.
	/// </summary>
	public string fixText()
	{
		if (Text.value != EventQueue[endIndex].message)
		
			EventQueue[endIndex].message = Text.value;
		
		return Text.value;
	}

	public string fixName()
	{
		string nn = NameLabel.text;
		// The literal text "null" and one fixed label are stored as an empty name.
		if (nn == "null" || nn == "小劇場")
		{
			nn = string.Empty;
		}

		if (nn !=  EventQueue[endIndex].name)
		{
			EventQueue[endIndex].name = nn;
		}

		return nn;
	}

	public void jump(int index)
	{
		if (EventQueue == null || index >= EventQueue.Length)
			return;
		
		if (IsClose)
			return;
		
		Clear();
		CurrentFace = -1;
		LastFacePosition = 0;
		count = 0;
		Read(true);
		endIndex = index;
		
		if (count <= endIndex)
			Next(true);
	}

	public void Next(bool test = false)
	{
		if (ShakeTime > 0)
			return;

		// Input moves to the next node when the text is shown in full, or its length is within one
		// character of the message length.
		if (Text.value == message || Mathf.Abs(Text.value.Length - message.Length) < 2)
		{
			SystemSFX.GetInstance().Play("SFX/System/click");

			Text.value = string.Empty;
		
			strlen = 0;
			isBB = false;
			Read(test);
		}
		else
		{
			// A partly typed line is completed first, without advancing.
			Text.value = message;
		}

		// Keeps advancing while a jump target is ahead; when endIndex is below count, this does
		// nothing.
		if (count <= endIndex)
			Next(true);
	}

	/// <summary>
	/// Plays the cancel sound and closes the whole event, whatever node is on screen.
	/// </summary>
	public void Skip()
	{
		SystemSFX.GetInstance().Play("SFX/System/cancel");
		StartCoroutine(Closing());
	}
}
