/*
 * Stacks passive-skill hint boxes under Root. Show instantiates a prefab for each skill id that
 * has no live box yet and places each one 125 units below the previous. Reset closes all boxes and
 * restarts the stack. The last component to run Awake becomes the static instance.
 */
using UnityEngine;
using System.Collections.Generic;

public class UIPSkillPanel : MonoBehaviour {

   public GameObject Root;
   public static UIPSkillPanel instance;
   List<TipsHintBox> listObjs;
   int count = 0;
   void Awake()
   {
      instance = this;
      listObjs = new List<TipsHintBox>();
   }
   void Update()
   {
   }
   public void Show(int skill_id, int caster_id)
   {
      if(listObjs == null) return;
      // Skips a skill id that already has a box; destroyed boxes compare as null in Unity and are
      // ignored here.
      if(listObjs.Exists(thb=>thb != null && thb.pSkillID == skill_id)) return;
      GameObject obj = Instantiate(Resources.Load("UI/prefab/ui2/PSkillActiveHit")) as GameObject;
      obj.transform.parent = Root.transform;
      obj.transform.localScale = Vector3.one;
      Vector3 pos = new Vector3(0,0,0);
      // Position follows the count of boxes shown since the last Reset: count 0 gives y 0, count 2
      // gives y -250.
      pos.y = count * -125;
      count++;
      obj.transform.localPosition = pos;
      obj.GetComponent<TipsHintBox>().Show();
      TipsHintBox box = obj.GetComponent<TipsHintBox>();
      box.Setup(TipsHintBox.DisplayType.PSkill, skill_id, false);
      // count is incremented first, so seq_id starts at 1.
      box.seq_id = count;
      obj.SetActive(true);
      listObjs.Add(box);
   }
   [ContextMenu("Reset")]
   public void Reset()
   {
      foreach(var box in listObjs)
      { 
         // Skips boxes already destroyed; the list and counter are reset either way.
         if(box!=null && box.gameObject != null)
            box.Close();
      }

      listObjs.Clear();
      count = 0;   
   }
}
