/*
 * Holds the state of a battle: whose turn it is, which input step the player is on, the turn
 * counter, and the unit, skill and grids being acted on. Setting the state, the turn counter or
 * the turn writes captions to the scene's info panel. The caption lists are static, built on the
 * first construction, and read by the State and Turn enum values used as indexes.
 */
using UnityEngine;
using System.Collections.Generic;

public class GameState
{
	public enum Turn
	{
		InProgress = -1,
		Player,
		Guest,
		Neutral,
		Enemy,
		Count
	};
    public static List<string> ActionCaptions;
    public static List<string> ActionTipCaptions;
    public static List<string> TurnCaptions;
	public enum State
	{
		NONE = -1,
		SelectUnit,
		SelectAction,
		SelectActionTarget,
		SelectGrid,
        Moving,
		MeleeAttacking,
        RangedAttacking,
		Count,
	};

    /// <summary>
    /// The caption changes only while the count is at most TurnLimit; with a limit of 6, setting 7
    /// stores 7 but the panel keeps showing "6/6".
    /// </summary>
    public int TurnCount
    {
        get { return _turnCount; }
        set
        {
            _turnCount = value;
            if (_turnCount <= TurnLimit)
                SceneController.GetInstance().panelInfo.TurnCaption.text = TurnCount + "/" + TurnLimit;
        }
    }

    private int _turnCount = 1;
    public int TurnLimit = 6;

    
    public GameState()
    {
        // Built once and shared by every instance, in the order of the enums they are indexed by.
        if (ActionCaptions == null || ActionTipCaptions == null || TurnCaptions == null)
        {
            ActionCaptions = new List<string>();
            ActionTipCaptions = new List<string>();
            TurnCaptions = new List<string>();

            ActionCaptions.Add(Caption.Get("BattleChooseUnit"));
            ActionCaptions.Add(Caption.Get("BattleChooseAction"));
            ActionCaptions.Add(Caption.Get("BattleTargetUnit"));
            ActionCaptions.Add(Caption.Get("BattleTargetCell"));
            ActionCaptions.Add(Caption.Get("BattleMoving"));
            ActionCaptions.Add(Caption.Get("BattleInAction"));
            ActionCaptions.Add(Caption.Get("BattleInAction"));
            // ActionCaptions has eight entries, one for each State value from SelectUnit (0) to
            // Count (7); both attack states share one caption.
            ActionCaptions.Add(string.Empty);    
            

            ActionTipCaptions.Add(Caption.Get("BattleChooseUnitDesc"));
            ActionTipCaptions.Add(Caption.Get("BattleChooseActionDesc"));
            ActionTipCaptions.Add(Caption.Get("BattleTargetUnitDesc"));
            ActionTipCaptions.Add(Caption.Get("BattleTargetCellDesc"));
            ActionTipCaptions.Add(string.Empty);
            ActionTipCaptions.Add(string.Empty);
            ActionTipCaptions.Add(string.Empty);
            ActionTipCaptions.Add(string.Empty);    
            
            TurnCaptions.Add(Caption.Get("BattlePlayerTurn"));
            TurnCaptions.Add(Caption.Get("BattleGuestTurn"));
            TurnCaptions.Add(Caption.Get("BattleNeutralTurn"));
            TurnCaptions.Add(Caption.Get("BattleEnemyTurn"));
            // Player through Enemy map to indexes 0 to 3, and Count to the empty entry at 4.
            TurnCaptions.Add(string.Empty);
        }
		CurrentEffectedGrids = new List<Grid>();
        // Set through the property so the panel shows the SelectUnit captions when a scene
        // controller exists.
        CurrentState = State.SelectUnit;
    }

    public GameState Clone() 
	{
		GameState cloned = null;
		// The copy is shallow: the clone shares CurrentEffectedGrids, the units, the skill and the
		// grid with the original.
		cloned = (GameState)MemberwiseClone();
		return cloned;
	}
	
	public enum Actions
	{
		None,
		Move,
		Skill,
		End ,
        EndTurn,
		Cancel ,
        Stay,
        KeepSinging,
        Back,
        OK ,
		Max
	};

    public State CurrentState
    {
        get { return _currentState; }
        set
        {
            _currentState = value;
            if (SceneController.GetInstance() != null)
            {
                SceneController.GetInstance().panelInfo.ActionCaption.text = ActionCaptions[(int)_currentState];
                SceneController.GetInstance().panelInfo.ActionTipCaption.text = ActionTipCaptions[(int)_currentState];
            }
        }
    } 

	private State _currentState;

    public int CurrentTurn
    {
        get { return _trun; }
        set { _trun = value; }
    }

    /// <summary>
    /// Does nothing if the turn is already current. The default -1 keeps the turn and shows its
    /// captions again; for example, with CurrentTurn at 0 the Player caption is redrawn. The panel
    /// is not touched once the stage has ended.
    /// </summary>
    public void ChangeTurn(int turn = -1)
    {
        if (turn == CurrentTurn)
            return;

        if (turn == -1)
            turn = CurrentTurn;
        else
            CurrentTurn = turn;

        SceneController pSceneController = SceneController.GetInstance();
        if (pSceneController != null && pSceneController.panelInfo != null && !pSceneController.stageEnded)
        {
            pSceneController.UpdatePassive();
            pSceneController.panelInfo.ChangeTurn(CurrentTurn, TurnCaptions[CurrentTurn]);
        }
    }
    
    /// <summary>
    /// Same turn change as ChangeTurn without the panel update, so with -1 it does nothing.
    /// </summary>
    public void ChangeTuntWithoutAnim(int turn = -1)
    {
        if (turn == CurrentTurn)
            return;

        if (turn == -1)
            turn = CurrentTurn;
        else
            CurrentTurn = turn;
    }

	private int _trun;

    public Actions CurrentAction
    {
        get { return _action; }
        set { _action = value; }
    }
    private Actions _action;

	
	//UI data need to cached...
	public Unit.EquipSkill CurrentSkill;
	public Unit CurrentUnit;
	public Unit CurrentTargetUnit;
	public Grid CurrentTargetGrid;
	public List<Grid> CurrentEffectedGrids;
}
