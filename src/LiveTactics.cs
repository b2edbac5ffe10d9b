/*
 * Tracks at most one active song skill: the skill, the unit singing it, its grid cell and the turn
 * it began. StartSinging fills these fields. isSinging is true only while the skill and unit are
 * set and the turn is non-negative. StopSinging closes the song and buff visuals, resets every
 * field to its empty value and restarts stage music. CreateSkillFX is expected to have set SkillFX
 * before StopSinging runs, because StopSinging calls it directly.
 */
using UnityEngine;

public class LiveTactics
{
	public Skill SongSKill;
	public Point UseUnitPoint;
	public Unit UseUnit;
	public int ActiveTurn;
	
	public SongController SkillFX;
	
	public LiveTactics()
	{
		SongSKill = null;
		// (-1,-1) and turn -1 are the "no song" values, and StopSinging restores the same ones.
		UseUnitPoint = new Point(-1,-1);
		UseUnit = null;
		ActiveTurn = -1;
	}
	
	public bool isSinging{
		get{
			if(SongSKill == null || UseUnit == null || ActiveTurn < 0){
				return false;
			}
			return true;
		}
	}
	
	public void StartSinging(Skill skill, Unit unit, Point gridPos, int turn)
	{
		SongSKill = skill;
		UseUnit = unit;
		UseUnitPoint = gridPos;
		ActiveTurn = turn;
	}
	
	public void StopSinging()
	{
		SkillFX.CloseSong();
		// For each scene unit that holds song buff effects, this closes the effect stored under
		// each buff ID of the current song and then empties the collection; SongSKill must still
		// be set here, so the reset below comes after it.
		for(int i = 0; i < SceneController.GetInstance().Units.Count; i++){
			Unit u = SceneController.GetInstance().Units[i];
			if(u.songBuffsEffect.Count > 0){
				for(int j = 0;j < SongSKill.buffIDs.Count; j++){
					u.songBuffsEffect[SongSKill.buffIDs[j]].BuffFX.CloseBuff();
				}
				u.songBuffsEffect.Clear();
			}
		}
		SongSKill = null;
		UseUnitPoint = new Point(-1,-1);
		UseUnit = null;
		ActiveTurn = -1;
		// With no quest BGM, the track depends on whose turn it is: the ally track on a player
		// turn, otherwise the enemy track.
		if(string.IsNullOrEmpty(QuestPassData.BGM)){
			int turn = SceneController.GetInstance().gameState.CurrentTurn;
			if(Unit.ConvertToFaction(turn) == Unit.Faction.Player){
				MusicManager.play("BGM/SystemStage/ally");
			}else{
				MusicManager.play("BGM/SystemStage/enemy");
			}
		}else{
			MusicManager.play("BGM/"+QuestPassData.BGM);
		}
	}
	
	public void CreateSkillFX(GameObject songPrefab, string songBGMName, Transform singer)
	{
		// Reuses a SongController already on the prefab and adds one only when none is found, then
		// parents the prefab to the singer 0.15 units below its origin.
		SkillFX = songPrefab.GetComponent<SongController>();
		if(SkillFX == null){
			SkillFX = songPrefab.AddComponent<SongController>();
		}
		SkillFX.CreateSong(songBGMName);
		songPrefab.transform.parent = singer;
		songPrefab.transform.localPosition = new Vector3(0,-0.15f,0);
	}
}
