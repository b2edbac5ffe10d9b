/*
 * List entry with a label name and a dialog index; select opens that dialog index through
 * EventEditor, or opens the named entry when index is -1.
 */
using UnityEngine;


public class DialogCard : MonoBehaviour 
{
	public delegate bool CardPredicate( Skill sk );
	
	public string name;
    public UILabel skillName;

    public int index;
	public void select()
    {
        EventEditor ed = EventEditor.instance;
        if(index != -1)
            ed.openDialog(index);
        else
            EventEditor.instance.openFiel(name);
            
    }
	public void SetSkill( string name )
	{	
		this.name = name;
		skillName.text = name;
	}
	
	
	void Start () {
	
	}
}
