/*
 * Filter panel for achievement titles with a single category choice and a set of status toggles.
 * SetUp takes the caller's status list, category and callback, and the list is changed in place.
 * Each click updates this state, Refresh paints active buttons with activeSName and the rest with
 * normalSName, and nUpdate then receives the category and that same list.
 */
using UnityEngine;
using System.Collections.Generic;
using Holoville.HOTween;

public class AchievementTitleFilterPage : UIFramePage
{
		// called with the new condition whenever the user pushes a filter button on this page
		public delegate void NeedUpdate(string newConditionType, List<AchievementTitleStatusType> newStatus);
		public NeedUpdate nUpdate;

		[SerializeField]
		private List<UIButton> categoryButtons;
		[SerializeField]
		private List<UIButton> statusButtons;
		[SerializeField]
		private UIGrid forCategoryGrid;
		[SerializeField]
		private UIGrid forStatusGrid;
		
		/// <summary>
		/// Per-button caches that Refresh fills on first lookup, so the component searches run once
		/// per button.
		/// </summary>
		private Dictionary<UIButton, UISprite> buttonSprites;
		private Dictionary<UIButton, FilterBtnValue> buttonFilterValues;
		
		private List<AchievementTitleStatusType> status;
		private string conditionType;
		
		private string normalSName = "button_01";
		private string activeSName = "button_02";

		public void SetUp(List<AchievementTitleStatusType> setStatus, string setConditionType, NeedUpdate setCb)
		{
			status = setStatus;
			conditionType = setConditionType;
			nUpdate = setCb;
		}

		public override void OnOpen(string[] param)
		{
			// SetUp must run before this, because Refresh reads status and conditionType.
			Refresh(true);
		}

		// when user push category button
		public void OnClickCategoryButton(FilterBtnValue fbValue)
		{
			// Replaces the category, so only one category button is ever active.
			conditionType = fbValue.titleConditionType;

			CallUpdate();
		}

		// when user push status button
		public void OnClickStatusButton (FilterBtnValue fbValue)
		{
			// Toggles the status: with {A}, clicking A leaves {} and clicking B gives {A, B}.
			if (status.Contains (fbValue.titleStatus))
			{
				status.Remove (fbValue.titleStatus);
			}
			else
			{
				status.Add (fbValue.titleStatus);
			}

			CallUpdate();
		}
		
		
		public void OnClickClose()
		{
				UIFrameManager.CloseURL (URL);
		}

		void Awake ()
		{
		}

		void Start ()
		{
		}
		
		// refresh all buttons
		void Refresh(bool resetPos = false)
		{
			if (buttonSprites == null)
			{
				buttonSprites = new Dictionary<UIButton, UISprite>();
			}

			if (buttonFilterValues == null)
			{
				buttonFilterValues = new Dictionary<UIButton, FilterBtnValue>();
			}

			for(int num = 0; num < categoryButtons.Count; num++)
			{
				FilterBtnValue fbValue = null;
				buttonFilterValues.TryGetValue(categoryButtons[num], out fbValue);
				// On a cache miss the button's FilterBtnValue component is fetched and stored.
				if (fbValue == null)
				{
					fbValue = categoryButtons[num].GetComponent<FilterBtnValue>();

					buttonFilterValues.Add(categoryButtons[num], fbValue);
				}

				UISprite sprite = null;
				buttonSprites.TryGetValue(categoryButtons[num], out sprite);
				if (sprite == null)
				{
					sprite = categoryButtons[num].GetComponentInChildren<UISprite>();
					buttonSprites.Add(categoryButtons[num], sprite);
				}

				// A category button is active when its titleConditionType is equal to the current
				// conditionType string.
				if (conditionType == fbValue.titleConditionType)
				{
					sprite.spriteName = activeSName;
				}
				else
				{
					sprite.spriteName = normalSName;
				}
			}

			for(int num = 0; num < statusButtons.Count; num++)
			{
				FilterBtnValue fbValue = null;
				buttonFilterValues.TryGetValue(statusButtons[num], out fbValue);
				if (fbValue == null)
				{
					fbValue = statusButtons[num].GetComponent<FilterBtnValue>();

					buttonFilterValues.Add(statusButtons[num], fbValue);
				}

				UISprite sprite = null;
				buttonSprites.TryGetValue(statusButtons[num], out sprite);
				if (sprite == null)
				{
					sprite = statusButtons[num].GetComponentInChildren<UISprite>();
					buttonSprites.Add(statusButtons[num], sprite);
				}

				// A status button is active when its status is in the shared list.
				if (status.Contains(fbValue.titleStatus))
				{
					sprite.spriteName = activeSName;
				}
				else
				{
					sprite.spriteName = normalSName;
				}
			}
		}

		// send update condition
		private void CallUpdate()
		{
			// Buttons are repainted before the callback, so they already match the state passed
			// on.
			Refresh();

			if (nUpdate != null)
			{
				nUpdate(conditionType, status);
			}
		}
}
