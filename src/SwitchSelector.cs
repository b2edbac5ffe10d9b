/*
 * Shows this object together with the GOListEnable objects while hiding the GOListDisable objects.
 * Close undoes every part of that. CloseSelf hides only this object and GOListEnable, and leaves
 * GOListDisable hidden.
 */
using UnityEngine;

public class SwitchSelector : MonoBehaviour
{
    public GameObject[] GOListDisable;
    public GameObject[] GOListEnable;

    public void Close()
    {
        foreach (GameObject obj2 in this.GOListDisable)
        {
            obj2.SetActive(true);
        }
        foreach (GameObject obj3 in this.GOListEnable)
        {
            obj3.SetActive(false);
        }
        base.gameObject.SetActive(false);
    }

    /// <summary>
    /// Unlike Close, this does not re-show GOListDisable.
    /// </summary>
    public void CloseSelf()
    {
        foreach (GameObject obj2 in this.GOListEnable)
        {
            obj2.SetActive(false);
        }
        base.gameObject.SetActive(false);
    }

    public void Open()
    {
        base.gameObject.SetActive(true);
        foreach (GameObject obj2 in this.GOListDisable)
        {
            obj2.SetActive(false);
        }
        foreach (GameObject obj3 in this.GOListEnable)
        {
            obj3.SetActive(true);
        }
    }

    private void Start()
    {
    }

    private void Update()
    {
    }
}
