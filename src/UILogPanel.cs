/*
 * Scrolling list of name and text log rows. Add clones a template row under the grid and
 * repositions it, Clear destroys every row, and each enable repositions the grid and fades the
 * rows in after scrolling.
 */
using System.Collections;
using System.Collections.Generic;

using UnityEngine;

public class UILogPanel : MonoBehaviour
{
    /// <summary>
    /// Created lazily by Clear; null until the first Clear or Add.
    /// </summary>
    List<UILogObject> UILogObjects;

    public UILogObject UILogObjectTemplate;
    public UIGrid Grid;
    public UIScrollBar Scroll;

    public void Clear()
    {
        if (UILogObjects != null)
        {
            foreach (UILogObject log in UILogObjects)
                Destroy(log.gameObject);
            UILogObjects.Clear();
        }
        // Clear always leaves a fresh empty list, even on the first call.
        UILogObjects = new List<UILogObject>();
    }
    public void Add(string name, string log)
    {
        // Lets Add work before any Clear by creating the list first.
        if (UILogObjects == null)
            Clear();
        GameObject obj = Instantiate(UILogObjectTemplate.gameObject) as GameObject;
        // The clone is activated explicitly, so the template itself may be kept inactive.
        obj.SetActive(true);
        UILogObject uilog = obj.GetComponent<UILogObject>();
        uilog.transform.parent = Grid.transform;
        // Scale is copied from the template after reparenting under the grid.
        uilog.transform.localScale = UILogObjectTemplate.transform.localScale;
        uilog.NameLabel.text = name;
        uilog.Label.text = log;
        UILogObjects.Add(uilog);
        Grid.Reposition();
    }
    public void Close()
    {
        gameObject.SetActive(false);
    }
    // Use this for initialization
    void Start()
    {
    }
    void OnEnable()
    {
        Grid.repositionNow = true;
        Grid.Reposition();
        StartCoroutine(Roll());
    }
    /// <summary>
    /// Rows are kept almost transparent while the scroll bar moves to value 1 after 0.1 seconds, so
    /// the jump is not seen; then they are shown.
    /// </summary>
    IEnumerator Roll()
    {
        if (UILogObjects != null)
        {
            foreach (UILogObject log in UILogObjects)
            {
                log.NameLabel.alpha = 0.01f;
                log.Label.alpha = 0.01f;
            }
        }
        yield return new WaitForSeconds(0.1f);
        Scroll.value = 1;
        if (UILogObjects != null)
        {
            foreach (UILogObject log in UILogObjects)
            {
                log.NameLabel.alpha = 1;
                log.Label.alpha = 1;
            }
        }
    }
    // Update is called once per frame
    void Update()
    {
    }
}
