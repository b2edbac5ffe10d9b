/*
 * Runs a modal message dialog. Each Setup overload fills in the title and message, stores the
 * caller's callbacks, chooses which of the OK, Yes and No buttons to show, and then opens the page
 * through UIFrameManager.GoURL. The three button handlers play a sound, call their stored callback
 * with this page's GameObject, and close the page. Pressing Escape while the page is registered
 * acts like No. The maxUseCount overload also drives a quantity counter: the press handlers arm a
 * timer, Update repeats AmountUp or AmountDown while the button is held, and OnRelease stops it.
 */
using UnityEngine;

public class MessagePage : UIFramePage
{
	public delegate void Callback(GameObject go);

	public UIButton OKButton;

	public UIButton YesButton;

	public UIButton NoButton;

	public UILabel Message;

	public UILabel Title;

	public UIInput InputBox;

	public GameObject InputBoxTweenty;

	public GameObject InputBoxTen;

	public GameObject YesStrLabel;

	public GameObject NoStrLabel;

	public GameObject OKStrLabel;

	public UISprite YesPic;

	public UISprite NoPic;

	/// <summary>
	/// Not read by any code in this class.
	/// </summary>
	public static int NumLimit = 999;

	public bool showing;

	/// <summary>
	/// Filled in by the Setup overloads and read only by the three On*Callback handlers. An
	/// overload that does not set a callback leaves its earlier value in place, except where it
	/// assigns null on purpose.
	/// </summary>
	internal Callback Yes;

	internal Callback No;

	internal Callback Ok;

	public UILabel CountLabel;

	/// <summary>
	/// Upper bound used by AmountUp. The lower bound is always 1.
	/// </summary>
	public int maxUseCounts = 1;

	internal int useCount;

	/// <summary>
	/// Becomes true once a press has lasted startHoldRange seconds. After that, Update repeats the
	/// step every modifiedRate seconds.
	/// </summary>
	private bool onHold;

	private float modifiedRate;

	private int modifiedTimes;

	/// <summary>
	/// Signed step size for the held button: +1 or -1 when a press starts, and +10 or -10 after
	/// more than ten repeats. Zero means no press is active.
	/// </summary>
	private int modifiedRange;

	private float modifiedRate_One = 0.08f;

	private float modifiedRate_Ten = 0.24f;

	private float startHoldRange = 0.5f;

	/// <summary>
	/// float.MaxValue makes Time.realtimeSinceStartup - startPress hugely negative, so Update's
	/// hold checks stay false until a press handler stores a real time.
	/// </summary>
	private float startPress = float.MaxValue;

	/// <summary>
	/// Set just before the page closes itself, so Escape cannot call OnNoCallback a second time
	/// during the close. Cleared in OnClose and OnDisable.
	/// </summary>
	private bool closing;

	private void Start()
	{
		if (OKStrLabel != null)
		{
			OKStrLabel.GetComponent<Localizer>().enabled = true;
		}
	}

	private void Update()
	{
		if (EscKeyDownHandler.CheckEscKeyDownAndOnlyGoDo(base.gameObject) && !closing)
		{
			OnNoCallback();
			return;
		}
		// Example: after OnPressAmountUp at t=2.0, the hold starts at t>=2.5. The same frame also
		// passes the rate check, so the first step happens at once.
		if (!onHold && Time.realtimeSinceStartup - startPress >= startHoldRange)
		{
			onHold = true;
		}
		if (onHold && Time.realtimeSinceStartup - startPress >= modifiedRate)
		{
			startPress = Time.realtimeSinceStartup;
			modifiedTimes++;
			// Steps 1 to 10 move by 1 every 0.08 s. From the 11th step on, each step moves by 10
			// every 0.24 s. From count 5, ten steps reach 15 and the 11th step reaches 25.
			if (modifiedTimes > 10)
			{
				modifiedRate = modifiedRate_Ten;
			}
			if (modifiedRange > 0)
			{
				if (modifiedTimes > 10)
				{
					modifiedRange = 10;
				}
				AmountUp();
			}
			else if (modifiedRange < 0)
			{
				if (modifiedTimes > 10)
				{
					modifiedRange = -10;
				}
				AmountDown();
			}
		}
	}

	private void OnDisable()
	{
		closing = false;
		// Pairs with the registration in OnOpen, so a hidden page no longer takes Escape presses.
		EscKeyDownHandler.UnregisterDoEscKeyDownGo(base.gameObject);
	}

	public override void OnOpen(string[] param)
	{
		EscKeyDownHandler.RegisterDoEscKeyDownGo(base.gameObject);
		base.OnOpen(param);
	}

	public override void OnClose()
	{
		// Undoes the inEventMode flag that every Setup overload sets in stage mode.
		if (GlobalStates.CurrentMode == GlobalStates.Mode.StageMode)
		{
			SceneController.GetInstance().inEventMode = false;
		}
		if (closing)
		{
			closing = false;
		}
		base.OnClose();
	}

	public void Setup(string title, string msg, Callback ok)
	{
		Title.text = title;
		Message.text = msg;
		Ok = ok;
		// OK-only dialog. No is cleared so that Escape closes the page without calling a stale No
		// callback.
		No = null;
		if (GlobalStates.CurrentMode == GlobalStates.Mode.StageMode)
		{
			SceneController.GetInstance().inEventMode = true;
		}
		if (OKButton != null)
		{
			OKButton.gameObject.SetActive(true);
		}
		if (YesButton != null)
		{
			YesButton.gameObject.SetActive(false);
		}
		if (NoButton != null)
		{
			NoButton.gameObject.SetActive(false);
		}
		UIFrameManager.GoURL(URL);
	}

	public void Setup(string title, string msg, Callback yes, Callback no)
	{
		if (Title != null)
		{
			Title.text = title;
		}
		if (Message != null)
		{
			Message.text = msg;
		}
		Yes = yes;
		No = no;
		if (GlobalStates.CurrentMode == GlobalStates.Mode.StageMode)
		{
			SceneController.GetInstance().inEventMode = true;
		}
		if (OKButton != null)
		{
			OKButton.gameObject.SetActive(false);
		}
		if (YesButton != null)
		{
			YesButton.gameObject.SetActive(true);
		}
		if (NoButton != null)
		{
			NoButton.gameObject.SetActive(true);
		}
		// SetupYesNo writes custom text and turns these Localizer components off. Turning them
		// back on here undoes that for the standard Yes and No labels.
		if (YesStrLabel != null)
		{
			Localizer localizer = YesStrLabel.GetComponent<Localizer>();
			if (localizer != null)
			{
				localizer.enabled = true;
			}
		}
		if (NoStrLabel != null)
		{
			Localizer localizer2 = NoStrLabel.GetComponent<Localizer>();
			if (localizer2 != null)
			{
				localizer2.enabled = true;
			}
		}
		// Standard labels use 240-wide button sprites. SetupYesNo uses 260.
		if ((bool)YesPic)
		{
			YesPic.width = 240;
		}
		if ((bool)NoPic)
		{
			NoPic.width = 240;
		}
		UIFrameManager.GoURL(URL);
	}

	/// <summary>
	/// Yes/No dialog with caller-supplied button captions instead of the localized ones.
	/// </summary>
	public void SetupYesNo(string title, string msg, string yesLabel, string noLabel, Callback yes, Callback no)
	{
		if (Title != null)
		{
			Title.text = title;
		}
		if (Message != null)
		{
			Message.text = msg;
		}
		Yes = yes;
		No = no;
		if (GlobalStates.CurrentMode == GlobalStates.Mode.StageMode)
		{
			SceneController.GetInstance().inEventMode = true;
		}
		if (OKButton != null)
		{
			OKButton.gameObject.SetActive(false);
		}
		if (YesButton != null)
		{
			YesButton.gameObject.SetActive(true);
		}
		if (NoButton != null)
		{
			NoButton.gameObject.SetActive(true);
		}
		if (YesStrLabel != null)
		{
			UILabel component = YesStrLabel.GetComponent<UILabel>();
			if (component != null)
			{
				component.text = yesLabel;
			}
			// Disabled so that the Localizer component does not replace the custom caption written
			// just above.
			Localizer component2 = YesStrLabel.GetComponent<Localizer>();
			if (component2 != null)
			{
				component2.enabled = false;
			}
		}
		if (NoStrLabel != null)
		{
			UILabel component3 = NoStrLabel.GetComponent<UILabel>();
			if (component3 != null)
			{
				component3.text = noLabel;
			}
			Localizer component4 = NoStrLabel.GetComponent<Localizer>();
			if (component4 != null)
			{
				component4.enabled = false;
			}
		}
		if ((bool)YesPic)
		{
			YesPic.width = 260;
		}
		if ((bool)NoPic)
		{
			NoPic.width = 260;
		}
		UIFrameManager.GoURL(URL);
	}

	public void Setup(string title, string content, Callback yes, Callback no, string defaultInput, bool showInputTip = true, int characterLimit = 15)
	{
		Title.text = title;
		Message.text = content;
		Yes = yes;
		No = no;
		// A limit above 15 selects the wider input box. For example, 20 uses InputBoxTweenty and
		// the default 15 uses InputBoxTen. InputBox is then re-pointed at the chosen box's
		// UIInput.
		bool flag = characterLimit > 15;
		InputBoxTweenty.gameObject.SetActive(flag);
		InputBoxTen.gameObject.SetActive(!flag);
		if (flag)
		{
			InputBox = InputBoxTweenty.GetComponent<UIInput>();
		}
		else
		{
			InputBox = InputBoxTen.GetComponent<UIInput>();
		}
		InputBox.characterLimit = characterLimit;
		// Fills both the placeholder and the current value, so the box opens already holding
		// defaultInput.
		InputBox.defaultText = defaultInput;
		InputBox.value = defaultInput;
		if (GlobalStates.CurrentMode == GlobalStates.Mode.StageMode)
		{
			SceneController.GetInstance().inEventMode = true;
		}
		OKButton.gameObject.SetActive(false);
		YesButton.gameObject.SetActive(true);
		NoButton.gameObject.SetActive(true);
		InputTextNum component = InputBox.GetComponent<InputTextNum>();
		if (component != null)
		{
			component.SetVisiable(showInputTip);
		}
		UIFrameManager.GoURL(URL);
	}

	public void Setup(string title, string msg, Callback ok, Callback yes, Callback no)
	{
		if (Title != null)
		{
			Title.text = title;
		}
		if (Message != null)
		{
			Message.text = msg;
		}
		Yes = yes;
		No = no;
		Ok = ok;
		if (GlobalStates.CurrentMode == GlobalStates.Mode.StageMode)
		{
			SceneController.GetInstance().inEventMode = true;
		}
		OKButton.gameObject.SetActive(true);
		YesButton.gameObject.SetActive(true);
		NoButton.gameObject.SetActive(true);
		UIFrameManager.GoURL(URL);
	}

	/// <summary>
	/// Quantity dialog. The counter restarts at 1 and is shown right away, and AmountUp keeps it at
	/// or below maxUseCount.
	/// </summary>
	public void Setup(string title, string msg, Callback yes, Callback no, int maxUseCount)
	{
		maxUseCounts = maxUseCount;
		Title.text = title;
		Message.text = msg;
		Yes = yes;
		No = no;
		if (GlobalStates.CurrentMode == GlobalStates.Mode.StageMode)
		{
			SceneController.GetInstance().inEventMode = true;
		}
		YesButton.gameObject.SetActive(true);
		NoButton.gameObject.SetActive(true);
		useCount = 1;
		RefreshCount();
		UIFrameManager.GoURL(URL);
	}

	/// <summary>
	/// Draw dialog with two buttons. The Yes button carries gacha1 and the OK button carries
	/// gacha10. isCombo shows the OK button and onlyTen hides the Yes button.
	/// </summary>
	public void Setup(string title, string msg, bool isCombo, bool onlyTen, Callback gacha1, Callback gacha10, Callback no)
	{
		Title.text = title;
		Message.text = msg;
		Yes = gacha1;
		Ok = gacha10;
		No = no;
		if (GlobalStates.CurrentMode == GlobalStates.Mode.StageMode)
		{
			SceneController.GetInstance().inEventMode = true;
		}
		OKButton.gameObject.SetActive(isCombo);
		YesButton.gameObject.SetActive(!onlyTen);
		NoButton.gameObject.SetActive(true);
		UIFrameManager.GoURL(URL);
	}

	public void OnOkCallback()
	{
		ButtonSFX.ins.Ok();
		if (Ok != null)
		{
			// The callback runs before CloseURL, so it can still read page state such as InputBox
			// or useCount.
			Ok(base.gameObject);
		}
		closing = true;
		UIFrameManager.CloseURL(URL);
	}

	public void OnNoCallback()
	{
		ButtonSFX.ins.Cancel();
		if (No != null)
		{
			No(base.gameObject);
		}
		closing = true;
		UIFrameManager.CloseURL(URL);
	}

	public void OnYesCallback()
	{
		ButtonSFX.ins.Ok();
		if (Yes != null)
		{
			Yes(base.gameObject);
		}
		closing = true;
		UIFrameManager.CloseURL(URL);
	}

	public void AmountUp()
	{
		// With no active hold, modifiedRange is 0 and the step is 1. Otherwise the held step is
		// used, for example +10.
		useCount = ((modifiedRange != 0) ? (useCount + modifiedRange) : (useCount + 1));
		bool flag = false;
		// Example: max 30, count 25, step +10 gives 35, which is clamped to 30. The flag then ends
		// the hold through OnRelease and plays the cancel sound instead of the OK sound.
		if (useCount > maxUseCounts)
		{
			useCount = maxUseCounts;
			flag = true;
		}
		if (useCount < 1)
		{
			useCount = 1;
			flag = true;
		}
		RefreshCount();
		if (flag)
		{
			OnRelease();
			ButtonSFX.ins.Cancel();
		}
		else
		{
			ButtonSFX.ins.Ok();
		}
	}

	public void AmountDown()
	{
		// Uses the absolute value because modifiedRange is negative while Down is held. Only the
		// lower bound of 1 is enforced here.
		useCount = ((modifiedRange != 0) ? (useCount - Mathf.Abs(modifiedRange)) : (useCount - 1));
		bool flag = false;
		if (useCount < 1)
		{
			useCount = 1;
			flag = true;
		}
		RefreshCount();
		if (flag)
		{
			OnRelease();
			ButtonSFX.ins.Cancel();
		}
		else
		{
			ButtonSFX.ins.Ok();
		}
	}

	/// <summary>
	/// Only arms the repeat timer. The count itself changes in Update once the hold threshold has
	/// passed.
	/// </summary>
	public void OnPressAmountUp()
	{
		startPress = Time.realtimeSinceStartup;
		modifiedTimes = 0;
		modifiedRange = 1;
		modifiedRate = modifiedRate_One;
	}

	public void OnPressAmountDown()
	{
		startPress = Time.realtimeSinceStartup;
		modifiedTimes = 0;
		modifiedRange = -1;
		modifiedRate = modifiedRate_One;
	}

	public void OnRelease()
	{
		// Resets every piece of hold state, so Update does nothing until the next press.
		startPress = float.MaxValue;
		onHold = false;
		modifiedTimes = 0;
		modifiedRange = 0;
	}

	public void RefreshCount()
	{
		if (!(CountLabel == null))
		{
			CountLabel.text = useCount.ToString();
		}
	}

	public MessagePage()
	{
	}
}
