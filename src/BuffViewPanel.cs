/*
 * Shows buffs through a pool of BuffViewItems. Both open methods grow the pool to the needed
 * count, hide the surplus items, fill the rest, scroll back to the top and re-sort the grid
 * alphabetically. One lists the current unit's buffs and the other lists every buff by index.
 */
using UnityEngine;
using System.Collections.Generic;

public class BuffViewPanel : MonoBehaviour {

  public BattlePanel battlePanel;
  public UIScrollView buffScrollView;
  public GameObject buffPrefab;
  public UIGrid buffRoot;

  private List<BuffViewItem> buffList = new List<BuffViewItem>();

	// Use this for initialization
	void Start () {}
	
	// Update is called once per frame
	void Update () {}

  public void OpenUnitBuffView() {
    for (int i = buffList.Count; i < battlePanel.totalBuffList.Count; ++i) {
      GameObject tempPrefab = Instantiate(buffPrefab) as GameObject;
      // The two-digit index suffix feeds the alphabetic grid sort, so an item's pool position sets
      // its place in the list.
      tempPrefab.name = tempPrefab.name + i.ToString("D2");
      tempPrefab.transform.parent = buffRoot.transform;
      tempPrefab.transform.localPosition = Vector3.zero;
      tempPrefab.transform.localRotation = Quaternion.identity;
      tempPrefab.transform.localScale = Vector3.one;

      buffList.Add(tempPrefab.GetComponent<BuffViewItem>());
    }

    for (int i = battlePanel.totalBuffList.Count; i < buffList.Count; ++i) {
      buffList[i].gameObject.SetActive(false);
    }

    int j = 0;

    // Only the keys, the buff IDs, are used here. Items are filled in the dictionary's enumeration
    // order.
    foreach (KeyValuePair<int, int> kvp in battlePanel.totalBuffList) {
      buffList[j].gameObject.SetActive(true);
      buffList[j].SetBuff(kvp.Key);
      ++j;
    }

    buffScrollView.verticalScrollBar.value = 0.0f;
    buffRoot.sorting = UIGrid.Sorting.Alphabetic;
    buffRoot.Reposition();
  }

  public void OpenTotalBuffView() {
    for (int i = buffList.Count; i < Buff.GetBuffCount(); ++i) {
      GameObject tempPrefab = Instantiate(buffPrefab) as GameObject;
      tempPrefab.name = tempPrefab.name + i.ToString("D2");
      tempPrefab.transform.parent = buffRoot.transform;
      tempPrefab.transform.localPosition = Vector3.zero;
      tempPrefab.transform.localRotation = Quaternion.identity;
      tempPrefab.transform.localScale = Vector3.one;

      buffList.Add(tempPrefab.GetComponent<BuffViewItem>());
    }

    for (int i = Buff.GetBuffCount(); i < buffList.Count; ++i) {
      buffList[i].gameObject.SetActive(false);
    }

    // Treats buff IDs as the indices 0 to GetBuffCount() - 1.
    for (int i = 0; i < Buff.GetBuffCount(); ++i) {
      buffList[i].gameObject.SetActive(true);
      buffList[i].SetBuff(i);
    }

    buffScrollView.verticalScrollBar.value = 0.0f;
    buffRoot.sorting = UIGrid.Sorting.Alphabetic;
    buffRoot.Reposition();
  }
}
