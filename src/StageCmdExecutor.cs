/*
 * Replays StageCommand records against the live scene. ExecuteCommand finds the subject unit by
 * its initial index and makes it the battle panel's current unit. It then dispatches on the
 * command type to a move, a skill use, or marking the unit as having acted. The scene controller
 * is fetched on the first call and cached, and the two helpers read that cache, so they depend on
 * ExecuteCommand running first.
 */
using UnityEngine;
using System.Collections.Generic;

public class StageCmdExecutor : MonoBehaviour {

	List<StageCommand> commands;
	SceneController sc;

	public StageCmdExecutor()
	{
	}

	public void SetCommands(List<StageCommand> cmds)
	{
		commands = cmds;
	}

	public bool ExecuteCommand(StageCommand cmd)
	{
		if(sc==null)sc= SceneController.GetInstance();
		if(cmd==null)return false;

		Unit sub = sc.GetUnitWithInitIdx(cmd.subUnitIdx);

		// A negative subUnitIdx leaves BattlePanel.CurrentUnit unchanged.
		if(cmd.subUnitIdx >=0 ) BattlePanel.CurrentUnit = sub;

		// The move and skill helpers' results are not passed on: once a command is dispatched,
		// ExecuteCommand returns true.
		if(cmd.type == StageCommand.CommandType.Move){
			ExecuteMoveCmd(cmd);
		}else if(cmd.type == StageCommand.CommandType.Skill){
			ExecuteSkillCmd(cmd);
		}else if(cmd.type == StageCommand.CommandType.Activated){
			if(sub==null)return false;
			// An Activated command only marks the unit when its team matches the current turn;
			// otherwise it is ignored but still reports true.
			if(sub.Team == sc.gameState.CurrentTurn){
				sub.IsActived = true;
			}
		}else if(cmd.type == StageCommand.CommandType.ChangeTurn){
			Debug.LogWarning("Not implemented yet");
		}
		return true;
	}

	bool ExecuteMoveCmd(StageCommand cmd)
	{
		Unit sub = sc.GetUnitWithInitIdx(cmd.subUnitIdx);
		if(sub==null) {
			Debug.LogError("Missing unit!! idx:" + cmd.subUnitIdx);
			return false;
		}
		// Raises the shared acting flag before the unit starts its move.
		EnemyAI.unitIsActing = true;
		Point cell = new Point(cmd.objCellX, cmd.objCellY);
		sub.Move(cell);
		return true;
	}

	bool ExecuteSkillCmd(StageCommand cmd)
	{
		Unit sub = sc.GetUnitWithInitIdx(cmd.subUnitIdx);
		if(sub==null) {
			Debug.LogError("Missing unit!! idx:" + cmd.subUnitIdx);
			return false;
		}
		EnemyAI.unitIsActing = true;
		Point cell = new Point(cmd.objCellX, cmd.objCellY);
		// The game state's target grid, acting unit and skill must all be set before PrepareAttack
		// and the action coroutine run on the unit; if no equipped skill has sklID, Find yields
		// the default value.
		sc.gameState.CurrentTargetGrid = MapContainer.GetInstance().GetGrid(cell);
		sc.gameState.CurrentUnit = sub;
		sc.gameState.CurrentSkill = sub.Skills.Find((Unit.EquipSkill es)=>{return es.skill.id == cmd.sklID;});
		sub.PrepareAttack(cell);
		sub.StartCoroutine(sub.ActionCoroutine());
		return true;
	}

	// Use this for initialization
	void Start () {
	
	}
	
	// Update is called once per frame
	void Update () {
	
	}
}
