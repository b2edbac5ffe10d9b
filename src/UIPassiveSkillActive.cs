/*
 * Popup announcing a unit's passive skill. Show fills captions from the unit and skill ids, sets
 * the unit sprite from the avatar or the unit id, opens the popup and then yields each frame until
 * Close is called, so a caller can wait on it. Close marks the popup closed at once and
 * deactivates the object 0.2 seconds later.
 */
using UnityEngine;
using System.Collections;

public class UIPassiveSkillActive : MonoBehaviour 
{
    public UILabel Title;
    public UILabel Name;
    public UILabel SkillName;
    public UILabel Info;
    public MyUnitSprite unitSprite;
   // Use this for initialization
   void Start()
   {
      
   }
    /// <summary>
    /// Starts true, and only Open sets it false, so Show waits only on a popup it opened itself.
    /// </summary>
    bool closed = true;
    public IEnumerator Show(int unitID, int pSkillID, AvatarObject ao)
    {
        string t = Caption.Get("title_" + unitID.ToString());
        string n = Caption.Get("unit_" + unitID.ToString());
        string p = Caption.Get("P_Skill_" + pSkillID.ToString());
        string pi = Caption.Get("P_Skill_Info_" + pSkillID.ToString());
        // The avatar takes precedence; without one, the sprite is built from the unit id.
        if(ao != null)
            unitSprite.Setup(ao);
        else
            unitSprite.Setup(unitID, false);
        Open(t,n,p,pi);
        while(!closed)
            yield return null;
    }

    [ContextMenu("Open")]
    public void Open(string title, string name, string skillname, string info)
    {
        closed = false;
        Title.text = title;
        Name.text = name;
        SkillName.text = skillname;
        Info.text = info;
        gameObject.SetActive(true);
    }

    public void Sound() {
        SystemSFX.GetInstance().Play("SFX/fx_skill_active2");
    }

    public void Close()
    {
        closed = true;
        // Runs on SceneController because a coroutine on this object would stop when the object is
        // deactivated.
        SceneController.GetInstance().StartCoroutine(_closeSelf());
        
    }
    IEnumerator _closeSelf()
    {
        yield return new WaitForSeconds(0.2f);
        gameObject.SetActive(false);
    }
   // Update is called once per frame
   void Update()
   {
      
   }
}
