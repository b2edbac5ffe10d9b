/*
 * Lists a passive skill's detail lines as a pool of label objects inside a table within a scroll
 * view. Setup hides the whole pool through Close, then reuses or instantiates one label per line,
 * sets its text and collider, and asks the table and scroll view to re-layout. The reset flag
 * makes OnEnable repeat that layout when the panel is shown again.
 */
using System.Collections.Generic;
using UnityEngine;

public class PSkillInfoObj : MonoBehaviour
{
	public UILabel InfoLabel;

	public GameObject propObj;

	public UIScrollView PsScroll;

	public UITable PsTable;

	public Vector3 propScale = new Vector3(1.17f, 1.17f, 1.17f);

	private int PSkillID;

	private List<GameObject> propLists;

	private bool reset;

	private void Start()
	{
	}

	private void Update()
	{
	}

	private void OnEnable()
	{
		if (reset)
		{
			PsTable.repositionNow = true;
			PsScroll.ResetPosition();
		}
	}

	public void Setup(int psID)
	{
		// Must run first: it also creates propLists on first use, and the loop below reads that
		// list.
		Close();
		InfoLabel.text = Caption.Get("P_Skill_Info_" + psID);
		List<string> detailedList = PassiveSkill.GetDetailedList(psID);
		if (detailedList == null)
		{
			return;
		}
		PsScroll.ResetPosition();
		for (int i = 0; i < detailedList.Count; i++)
		{
			GameObject gameObject;
			// The pool grows only when there are more lines than pooled labels. Extra labels stay
			// hidden from Close.
			if (i >= propLists.Count)
			{
				gameObject = CreateProp();
			}
			else
			{
				gameObject = propLists[i];
			}
			if (!(gameObject == null))
			{
				gameObject.SetActive(true);
				MiscUtilities.ResetLocalTransformation(gameObject.transform);
				UILabel component = gameObject.GetComponent<UILabel>();
				if (component != null)
				{
					component.text = detailedList[i];
					// Resizes the label's collider to fit the new text.
					NGUITools.UpdateWidgetCollider(component.gameObject, true);
				}
			}
		}
		// With no detail lines, the first pooled label shows the "None" caption instead.
		if (detailedList.Count == 0 && propLists.Count > 0)
		{
			GameObject gameObject2;
			if (propLists.Count == 0)
			{
				gameObject2 = CreateProp();
			}
			else
			{
				gameObject2 = propLists[0];
			}
			if (gameObject2 != null)
			{
				gameObject2.SetActive(true);
				UILabel component2 = gameObject2.GetComponent<UILabel>();
				component2.text = Caption.Get("None");
				NGUITools.UpdateWidgetCollider(component2.gameObject, true);
			}
		}
		PsTable.repositionNow = true;
		PsScroll.ResetPosition();
		reset = true;
	}

	public void Close()
	{
		if (propLists == null)
		{
			propLists = new List<GameObject>();
		}
		foreach (GameObject propList in propLists)
		{
			propList.SetActive(false);
		}
	}

	private GameObject CreateProp()
	{
		// Returns null if the instantiated object is not a GameObject. A created label is parented
		// to the table and kept in the pool.
		GameObject gameObject = Object.Instantiate(propObj) as GameObject;
		if (gameObject == null)
		{
			return null;
		}
		gameObject.transform.parent = PsTable.transform;
		propLists.Add(gameObject);
		return gameObject;
	}
}
