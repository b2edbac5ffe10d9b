/*
 * A skill card that shows one Skill's name and icon and plays its effects on the preview scene.
 * UseSkill toggles: when no song is running it starts UseSkillFX, otherwise CloseSkillFX, and
 * isSkillActive plus the songFX field carry that state between the two coroutines.
 */
using UnityEngine;
using System.Collections;

public class MP_SkillCard : MonoBehaviour {

    public int skillID;
    public UISprite skillClass;
    public UILabel skillName;
    public Skill skillObj;
	  public bool isSkillActive;
	
	public UISprite activeTips;
	private SongController songFX;

    public delegate bool CardPredicate(Skill sk);

    public void UseSkill(){
		if(isSkillActive){
			StartCoroutine(CloseSkillFX());
		}
		else {
			StartCoroutine(UseSkillFX());
		}
    }

    public void SetSkill(Skill s) {
        if(s == null) {
            return;
        }

        skillID = s.id;
        skillName.text = Caption.Get("Skill_" + s.id);
        skillClass.spriteName = StuffsCard.GetSkillIconName(s.id);
		StuffsCard.CheckSkillIcon(skillClass, s.id);
        skillObj = s;
    }
	
	public IEnumerator UseSkillFX(){
		PreviewMode pMode = PreviewMode.instance;
		ModelRoot mRoot = pMode.SceneRoot;
        Vector3 hitPos = pMode.SkillPositon.transform.position;
		
		PreviewMode.instance.SceneRoot.SetSkillAnim(skillObj);
		
		string tFX =skillObj.GetTargetFX(-1);
		if(!string.IsNullOrEmpty(tFX)){
			GameObject hit = Instantiate(Resources.Load(tFX)) as GameObject;
	        // The target effect sits at ground height under the skill position.
	        hit.transform.position = new Vector3(hitPos.x, 0, hitPos.z);
			FXCallback fc = hit.GetComponent<FXCallback>();
			if(fc != null) {
				fc.targetPos = pMode.SkillPositon.transform;
				// The caster is myUnit when it exists and is active, else UnitModel.
				if(mRoot.myUnit != null && mRoot.myUnit.gameObject.activeInHierarchy){
					fc.casterPos = mRoot.myUnit.transform;
				}
				else {
					fc.casterPos = mRoot.UnitModel.transform;
				}
			}			
			
		}
		// Only skills with a song effect set isSkillActive, so skills without one never enter the
		// closing branch.
		songFX = null;
		string sFX =skillObj.GetSongFX(-1);
		if(!string.IsNullOrEmpty(sFX)){
			isSkillActive = true;
			GameObject song = Instantiate(Resources.Load(sFX)) as GameObject;
			songFX = song.GetComponent<SongController>();
			if(songFX == null)
				songFX = song.AddComponent<SongController>();
			
			songFX.CreateSong(skillObj.SongBGMName);
			
			Transform pos;
			
			//attach char
			if(mRoot.myUnit != null && mRoot.myUnit.gameObject.activeInHierarchy){
				pos = mRoot.myUnit.transform;
			}
			else {
				pos = mRoot.UnitModel.transform;
			}
			songFX.transform.parent = pos;
			// The song effect follows the caster as a child, placed 0.5 units below its origin.
			songFX.transform.position = new Vector3(pos.position.x, pos.position.y - 0.5f, pos.position.z);
		}
		
		// The hit effect appears 0.47 seconds after the animation starts.
		yield return new WaitForSeconds(0.47f);
		
		string hFX = skillObj.GetHitFX(-1);
		if(!string.IsNullOrEmpty(hFX)){
			GameObject hit = Instantiate(Resources.Load(hFX), hitPos, Quaternion.identity) as GameObject;
		}
	}
	
	public IEnumerator CloseSkillFX(){
		if(songFX != null){
			
	        // With no song started this does nothing; otherwise the song closes after the same
	        // 0.47-second delay.
	        yield return new WaitForSeconds(0.47f);
			
			songFX.CloseSong();
			isSkillActive = false;
		}
	}

    void Start () {
        
    }
}
