/*
 * Runs one battlefield piece of a grid tactics battle: a MonoBehaviour that holds its stats,
 * skills, buffs and activation state and performs its moves, skill actions, hit reactions and
 * death. Start builds the piece from ClientData (weapon, class animations and sounds, skill list,
 * passive skill) and ends in initUnitValue, which turns level curves plus weapon attributes into
 * base stats. The stat properties layer buffs, a passive effect and, for Attack, Deffence and
 * MagicPower, the live song from SceneController.AliveTactics over those base values. Actions flow
 * through PopActions (filling the static button list shared by all units), Move with
 * MoveCoroutine, and UseSkill with ActionCoroutine, which charges cooldown, morale and stock and
 * then marks the piece active through the IsActived setter. Damage arrives through Wounding, which
 * can end in Death and the fade-out coroutine.
 */
using System.Linq;
using System;
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using CodeStage.AntiCheat.ObscuredTypes;

/// <summary>
/// Start switches the required Rigidbody to kinematic with gravity off, so movement comes only from
/// transform writes and tweens.
/// </summary>
[RequireComponent (typeof (Rigidbody))]
public class Unit : MonoBehaviour {
    /// <summary>
    /// UnitID keys every ClientData lookup for unit data, class and skills; initIdx identifies the
    /// unit in enqueued stage commands; UniqueBattleFieldID is filled with a random positive number
    /// in Start when still -1 and is stamped on buffs this unit gives.
    /// </summary>
    public int UnitID = -1, initIdx = -1, Lv = 1, multiPlayDataIdx = -1, UniqueBattleFieldID = -1;
    /// <summary>
    /// Both convert implicitly to int. Awake sets HP to -1 so that initUnitValue fills it with
    /// MaxHP on first setup.
    /// </summary>
    public ObscuredInt HP = 15, MaxHP = 15;
    /// <summary>
    /// -2 marks the gender as not loaded yet; the gender getter fills it once from unit data.
    /// </summary>
    private int _gender = -2;
    /// <summary>
    /// -1 marks the class as not loaded yet; UnitClass stores -1 again when no unit data exists, so
    /// in that case the lookup repeats on every read.
    /// </summary>
    private int _class = -1;
    /// <summary>
    /// moveSpeed is the raw MOV value; noTurning and comboAbility are lazy caches where -1 means
    /// not computed, 0 false and 1 true.
    /// </summary>
    private int moveSpeed = 2, noTurning = -1, comboAbility = -1;
    public int size = 1;
    /// <summary>
    /// lastGridPos is the cell stored when the unit last activated; Move first returns the unit to
    /// it whenever gridPos differs, so a second move in one activation starts from the original
    /// cell.
    /// </summary>
    public Point gridPos = new Point(0, 0), lastGridPos = new Point(0, 0);
    /// <summary>
    /// May hold several entries with the same id, one per stack; ApplyBuff re-sorts it after every
    /// call.
    /// </summary>
    public List<EquippedBuff> buffs = new List<EquippedBuff> ();
    /// <summary>
    /// These three maps hold the visual effect of a buff id, at most one per id: normal and
    /// passive-skill buffs, song buffs, and tile (place) buffs.
    /// </summary>
    public Dictionary<int, BuffEffect> normalBuffsEffect = new Dictionary<int, BuffEffect>();
    public Dictionary<int, BuffEffect> songBuffsEffect = new Dictionary<int, BuffEffect>();
    public Dictionary<int, BuffEffect> placeBuffsEffect = new Dictionary<int, BuffEffect>();

    public string nameOverride = string.Empty;
    public string title;
    public string ownerUID;
    public bool isProp;
    public bool IsMoved;
    public bool aiTakeOver;
    public bool isSummoned;
    public AI.AIType aiType;
    public UnitNumericalData.TalentType groupType;
    /// <summary>
    /// When bit 1 is set, ConsumeSkill only lowers the local stock and skips the co-op and
    /// shared-inventory updates.
    /// </summary>
    public int miscFlag;
    public EquipSkill defAtkSkill;
    public Collider colliderCache;
    private FXMarker fxMarker;
    public UnitPanel panel;
    public Horse Horse;
    public BattleSpeaker Speaker;
    public bool godOfWarActivated;
    public bool isWounding;
    /// <summary>
    /// Invoked at the end of MoveCoroutine and, for team 0, of ActionCoroutine; UseSkill sets it to
    /// return input to InitialState.
    /// </summary>
    public System.Action actionEndingCallback;
    /// <summary>
    /// DeadCorountine stores the original materials in these lists before swapping in its fade
    /// material.
    /// </summary>
    public List<Material> meshMatCaches;
    public List<Material> skinMeshMatCaches;

    //mapSkillCoolDown
    public List<CDSkill> mapSkillCoolDown = new List<CDSkill>();
    //CoolDown
    public class CDSkill {
        /// <summary>
        /// cd_time is the remaining turns before the skill is ready; ExcuteCD lowers it by one per
        /// call and never below 0.
        /// </summary>
        public int skill_id;
        public int cd_time;
    }

    /// <summary>
    /// Pairs a skill with a stock count and a level. A Num of -2 is unlimited: IsAvailable accepts
    /// it and ConsumeSkill never lowers it. Lv -2 equals Level.NOLIMIT and is what GetMySkillLv
    /// returns when no owned level is found.
    /// </summary>
    public class EquipSkill {
        public enum Level { NOLIMIT = -2 }
        public Skill skill;
        public ObscuredInt Num;
        public ObscuredInt Lv;

        public EquipSkill() {
            skill = null;
            Num = 0;
            Lv = -2;
        }

        /// <summary>
        /// The skill is resolved from its id once, here; a count of -2 makes an unlimited entry,
        /// which Start uses for fixed and weapon skills.
        /// </summary>
        public EquipSkill(int id, int count, int lv = -2) {
            skill = Skill.GetSkill(id);
            Num = count;
            Lv = lv;
        }

        /// <summary>
        /// The equipped skill can resolve to a different skill for this user and target cell;
        /// ActionCoroutine, Wounding and PrepareAttack all act on the resolved skill, not the
        /// equipped one.
        /// </summary>
        public Skill GetAffectSkill(Unit user, Point target) {
            return Skill.GetSwitchSkill(skill, user, user.gridPos, target);
        }

        /// <summary>
        /// True for a positive stock or the unlimited value -2; 0 and every other negative count
        /// are unavailable.
        /// </summary>
        public bool IsAvailable {
            get {
                return (int)Num > 0 || (int)Num == -2;
            }
        }
    }

    public enum AddBuffType {
        Normal = 1,
        Pskill = 2,
        Place = 3
    }

    /// <summary>
    /// Remaining God of War triggers: ResetGodOfWar fills it from the passive power and
    /// TriggerGodOfWar spends one.
    /// </summary>
    private int godOfWarCount;

    /// <summary>
    /// The flag lets the next ActionCoroutine finish without marking the unit active, provided it
    /// still has HP; ActionCoroutine clears it after that one use.
    /// </summary>
    public void TriggerGodOfWar() {
        godOfWarActivated = true;
        godOfWarCount--;
    }

    public bool CanTriggerGodOfWar() {
        return godOfWarCount > 0;
    }

    /// <summary>
    /// Leaves the count unchanged when the passive skill has no God of War effect; passiveSkills
    /// must already be assigned.
    /// </summary>
    public void ResetGodOfWar() {
        PassiveSkill.Effect ef = passiveSkills.getSpecialEffect(PassiveSkill.Special.GodOfWar);
        if (ef!=null)
            godOfWarCount = ef.GetPower();
    }

    /// <summary>
    /// Castable only with no cooldown left and team morale covering the skill cost; morale 3
    /// against a cost of 4 refuses even at cooldown 0.
    /// </summary>
    public bool CanSkillCast(int skillID) {
        //check CoolDown
        int result = GetSkillCDTime(skillID);
        int cd_time = Skill.GetSkill(skillID).CDTime;
        if (result <= 0) {
            //check morale
            var morale = SceneController.GetInstance().GetMorale(this.Team);
            if (morale >= Skill.GetSkill(skillID).MoraleCost) {
                return true;
            }else{
                return false;
            }
        }else{ //CoolDown
            return false;
        }
    }

    /// <summary>
    /// Same morale test as CanSkillCast, without the cooldown check.
    /// </summary>
    public bool HasEnoaghMorale(int skillID) {
        var morale = SceneController.GetInstance().GetMorale(this.Team);
        if (morale >= Skill.GetSkill(skillID).MoraleCost) {
            return true;
        }else{
            return false;
        }
    }

    /// <summary>
    /// Skills never put on cooldown report 0, which CanSkillCast treats as ready.
    /// </summary>
    public int GetSkillCDTime(int skill_id) {
        foreach (var skillCooldownMap in mapSkillCoolDown) {
            if (skillCooldownMap.skill_id == skill_id)
                return skillCooldownMap.cd_time;
        }

        return 0;
    }

    /// <summary>
    /// Adds to an existing entry instead of replacing it: a skill with 1 turn left that is set
    /// again with 3 ends at 4. An unknown skill gets a new entry starting at time.
    /// </summary>
    public void SetSkillCDTime(int skill_id,int time) {
        bool check = false;
        foreach (var skillCooldownMap in mapSkillCoolDown) {
            if (skillCooldownMap.skill_id == skill_id) {
                skillCooldownMap.cd_time += time;
                check = true;
            }
        }
        if (!check) {
            CDSkill tempMapSkill = new CDSkill();
            tempMapSkill.cd_time = time;
            tempMapSkill.skill_id = skill_id;
            mapSkillCoolDown.Add(tempMapSkill);
        }
    }

    /// <summary>
    /// Counts each cooldown down by one, clamped at 0, and keeps the entry in the list; a skill set
    /// to 3 is ready again after three calls.
    /// </summary>
    public void ExcuteCD() {
        foreach (var eachSkillCooldownMap in mapSkillCoolDown) {
            eachSkillCooldownMap.cd_time -= 1;
            if (eachSkillCooldownMap.cd_time < 0)
                eachSkillCooldownMap.cd_time = 0;
        }
    }

    /// <summary>
    /// Takes a GameObject so it can be handed to the message box as its close callback in
    /// CheckingWinLoseCondition. It refreshes buffs, checks win and loss and turn end, then
    /// unfreezes the table.
    /// </summary>
    public static void CheckEveryThing(GameObject go) {
        SceneController.GetInstance().UpdateBuff();
        SceneController.GetInstance().CheckWinLoseCondition();
        SceneController.GetInstance().panelInfo.actionList.CheckTurnOver();
        TableCreator.Freeze(false);
    }

    /// <summary>
    /// Tint and global lighting level applied while isActived is true, versus the normal look.
    /// </summary>
    private static Color activatedColor = new Color (0.35f, 0.35f, 0.35f), inactiveColor = Color.white;
    private static float activatedGA = 0.5f, inactiveGA = 1.0f;
    /// <summary>
    /// Runs on every activation. A chest on the unit's cell with no prop on it is picked up;
    /// otherwise only the general checks run. Player-faction units open the next chest, other
    /// factions show a loss message whose close callback runs the same checks.
    /// </summary>
    private void CheckingWinLoseCondition() {
        SceneController sc = SceneController.GetInstance();

        // check pick chest
        if (sc.CheckChest(gridPos.X, gridPos.Y) && sc.GetProp(gridPos) == null) {
            // The freeze is lifted by TableCreator.Freeze(false) at the end of CheckEveryThing,
            // which both branches below reach, the second one when the message box closes.
            TableCreator.Freeze(true);

            GameObject clone = Instantiate(
                                        sc.GetVFXPrefab("FX/GetItem"),
                                        Vector3.zero,
                                        Quaternion.identity) as GameObject;
            clone.transform.position = new Vector3 (
                transform.position.x,
                transform.position.y,
                transform.position.z);

            if (GetFaction() == Faction.Player) {
                // open chest
                DropItem dropItem = ClientData.instance.stageCache.chest[QuestPassData.OpenedChest];
                int rarity = dropItem.GetRarity();
                sc.panelInfo.AddChest(QuestPassData.OpenedChest, rarity);

                QuestPassData.OpenedChest++;
                CheckEveryThing(null);
            } else {
                StageMode.instance.MsgBox.Show(
                    Caption.Get("LostItemInBattleCaption"),
                    Caption.Get("LostItemInBattle"),
                    CheckEveryThing);
            }
        } else {
            CheckEveryThing(null);           
        }
    }

    /// <summary>
    /// Drops buffs registered as tile buffs and, if the unit is alive, re-applies the buffs of the
    /// cell it stands on as Place buffs with a 2-turn duration. ActionCoroutine calls it so tile
    /// buffs match the current cell.
    /// </summary>
    public void CheckPlaceBuff ()
    {
        if (buffs != null && placeBuffsEffect != null)
            for (int i = 0; i < buffs.Count; i++) {
                if (placeBuffsEffect.ContainsKey(buffs[i].id)) {
                    placeBuffsEffect [buffs [i].id].BuffFX.CloseBuff ();
                    placeBuffsEffect.Remove (buffs [i].id);
                    // Stepping i back after RemoveAt keeps the buff that slid into index i from
                    // being skipped.
                    buffs.RemoveAt (i);
                    i--;
                }
            }

        // Dead units keep no tile buffs; the map lookup below is not reached for them.
        if (HP < 1)
            return;
        Grid grid = MapContainer.GetInstance ().GetGrid (gridPos);
        if (grid.GridBuffs.Count == 0)
            return;
        for (int i = 0; i < grid.GridBuffs.Count; i++) {
            for (int j=0; j<grid.GridBuffs[i].buffId.Count; j++)
            {
                int buffId = grid.GridBuffs [i].buffId [j];
                // No source unit is passed, so ApplyBuff logs the buff as coming from no unit;
                // AddBuffType.Place routes its effect into placeBuffsEffect.
                ApplyBuff (null, buffId,
                    Buff.GetPropertyMultitpier(buffId),
                    Buff.GetPropertyAdder(buffId),
                    Buff.GetHpEffectValue(buffId), AddBuffType.Place, 2);
            }
        }
    }

    /// <summary>
    /// Tints the skinned mesh material and passes the lighting level to every avatar body, head and
    /// weapon slot so the whole figure changes together. sRenderer must already be set, which the
    /// IsActived setter ensures before calling.
    /// </summary>
    private void SetColorAndGA(Color c, float ga)
    {
        sRenderer.material.color = c;
        AvatarConfig avc = GetComponent<AvatarConfig>();
        if (avc != null)
            avc.SetGlobalLighting(ga);

        AvatarBody[] bodies = GetComponentsInChildren<AvatarBody>();
        if (bodies != null)
        {
            foreach (AvatarBody bd in bodies)
                bd.SetGA(ga);
        }

        HeadSlot head = GetComponentInChildren<HeadSlot>();
        if (head != null)
            head.SetGA(ga);
        
        WeaponSlot[] weapons = GetComponentsInChildren<WeaponSlot>();
        foreach (WeaponSlot ws in weapons)
            ws.SetGA(ga);
    }

    /// <summary>
    /// Grants one more activation and makes the unit ready again. The new count is taken before
    /// IsActived is cleared and written after, because clearing IsActived on a team-0 unit resets
    /// activeTimes to its base value; activeTimes 0 thus ends at 1 whatever the reset wrote.
    /// </summary>
    public void BeingLead()
    {
        if(this.activeTimes < 0)
            this.activeTimes = 0;

        int TempInt = this.activeTimes + 1;

        IsActived = false;

        this.activeTimes = TempInt;

        IsMoved = false;
    }

    public int BypassGetActiveTimes() {
        return this.activeTimes;
    }

    /// <summary>
    /// Activations a team-0 unit has left: set from the TimeBackTrack passive (1 without it) and
    /// counted down in the IsActived setter.
    /// </summary>
    private int activeTimes = 0;
    private SkinnedMeshRenderer sRenderer;
    private ObscuredBool isActived = false;
    public bool IsActived {
        get { 
            return isActived;
        }

        // Setting the current value, or setting it on an inactive object or one without a
        // SkinnedMeshRenderer, changes nothing at all, the stored flag included.
        set {
            if (isActived == value)
                return;

            if (gameObject == null)
                return;

            if (!gameObject.activeSelf)
                return;

            if (sRenderer == null)
               sRenderer = gameObject.GetComponentInChildren<SkinnedMeshRenderer>();
            if (sRenderer == null)
                return;

            SceneController instance = SceneController.GetInstance();
            isActived = value;

            // For team 0, marking active spends one activation, and while activations remain and
            // the unit lives it stays ready. With activeTimes 2, the first set to true leaves 1
            // and the unit ready; the second reaches 0 and it stays active. Clearing resets
            // activeTimes to 1, or to the TimeBackTrack power when that effect occurs.
            if (Team == 0)
            {
                if (value)
                {
                    if((activeTimes= activeTimes -1) > 0 && HP > 0)
                        isActived = false;
                    // ActivatedStuff runs on each attempt, even one that left the unit ready, so
                    // the cell is committed and the chest and win/lose checks run every time.
                    ActivatedStuff();
                }
                else
                {
                    PassiveSkill.Effect ef = passiveSkills.getSpecialEffect(PassiveSkill.Special.TimeBackTrack);
                    int realTimes = 1;
                    if (ef != null && ef.isOccurrence())
                        realTimes = ef.GetPower();
                    this.activeTimes = realTimes ;
                }
            }

            // Other teams go through ActivatedStuff only when set active; any unit that ends up
            // inactive gets the normal tint and lighting back.
            if (isActived && Team != 0)
                ActivatedStuff();
            else if (!isActived)
                SetColorAndGA(inactiveColor, inactiveGA);

            // The thumbnail mirrors the state only outside co-op and only for team 0.
            if (!instance.IsCoOp && Team == 0)
                BattleThumbnail.SetActive(this, isActived);
        }
    }

    /// <summary>
    /// Stores the current cell as lastGridPos, records the activation as a stage command with the
    /// turn number, greys the unit if it stayed active, checks chests and win/lose, then returns
    /// input to InitialState.
    /// </summary>
    private void ActivatedStuff() {
        SceneController sc = SceneController.GetInstance();
        lastGridPos = gridPos;
        SceneController.GetInstance().EnqueueCommand(
            StageCommand.BakeActivatedCommand(initIdx, sc.gameState.TurnCount));
        if (isActived)
            SetColorAndGA(activatedColor, activatedGA);
        
        CheckingWinLoseCondition();
        StageInputHandler.GetInstance().ChangeState<InitialState>();
    }

    private float height = 1f;
    public float rawHeight { get { return height; } }
    /// <summary>
    /// Meant for props: reading it on a non-prop only logs a warning, and a prop with no HP left
    /// reports 0 instead of its height.
    /// </summary>
    public float Height {
        get {
            if (!isProp)
                Debug.LogWarning ("Getting height of non-prop unit!!");
            if (HP > 0)
                return height;
            else
                return 0f;
        }

        set {
            height = value;
        }
    }

    
    /// <summary>
    /// Inverse of the shared moveTimeScale: with 1.75 it is about 0.571, so a 0.35 s run step in
    /// MoveCoroutine lasts about 0.2 s.
    /// </summary>
    public float waitingTimeFactor {
        get { return 1f / moveTimeScale; }
    }

    private bool aiRandom = false;
    public bool GetAIRandom() {
        return aiRandom;
    }

    public void SetAIRandom(bool b) {
        aiRandom = b;
    }
  
    /// <summary>
    /// Outside co-op every unit counts as one's own; in co-op only units whose ownerUID matches the
    /// signed-in user.
    /// </summary>
    public bool IsOwnUnitInCoOp() {
        return !SceneController.GetInstance().IsCoOp ||
        (ownerUID == ClientData.instance.UserData.UID);
    }

    public Element unitElement;
    /// <summary>
    /// The first ElementNullify or ElementReverse buff in the sorted buff list decides. Reverse
    /// swaps Earth with Fire and Water with Wind and leaves other elements as they are; the setter
    /// writes the base element directly.
    /// </summary>
    public Element UnitElement {
        get {
            for (int i = 0; i < buffs.Count; i++) {
                if (buffs[i].type == Buff.Type.ElementNullify)
                    return Element.None;

                if (buffs[i].type == Buff.Type.ElementReverse) {
                    switch (unitElement) {
                        case Element.Earth:
                            return Element.Fire;
                        case Element.Water:
                            return Element.Wind;
                        case Element.Fire:
                            return Element.Earth;
                        case Element.Wind:
                            return Element.Water;
                        default:
                            return unitElement;
                    }
                }
            }

            return unitElement;
        }

        set {
            unitElement = value;
        }
    }
    
    /// <summary>
    /// Empty and All are markers outside the real elements; None is 0 and the six real elements run
    /// from 1 (Light) to 6 (Wind).
    /// </summary>
    public enum Element {
        Empty = -5566,
        All = -1,
        None = 0,
        Light,
        Darkness,
        Earth,
        Water,
        Fire,
        Wind
    }

    /// <summary>
    /// ConvertToFaction maps team numbers onto the first three; it never returns Invalid.
    /// </summary>
    public enum Faction {
        Player = 0,
        Neutral,
        Enemy,
        Invalid
    }

    /// <summary>
    /// GetAttitudeFlags combines these bits, so tests against them use a bitwise AND with a mask
    /// such as All.
    /// </summary>
    [Flags]
    public enum Attitude {
        Ignore = 0,
        Self = 1 << 0,
        Friendly = 1 << 1,
        Hostile = 1 << 2,
        Neutral = 1 << 3,
        All = Self | Friendly | Hostile | Neutral
    }

    /// <summary>
    /// Values 1 to 10 match the weapon attribute keys that initUnitValue adds to the same stats,
    /// e.g. key 3 goes to Attack. SS_CriRate and Dummy_00 both equal 22.
    /// </summary>
    public enum Property {
        None = -5566,
        All = -1,
        HP = 0,
        MaxHP,
        MOV,
        Attack,
        Deffence,
        HitRate,
        Dodge,
        Critical,
        Counter,
        Block,
        MagicPower,
        Max,
        Lv,
        Rare,
        SS_PAtk, // show score property
        SS_PDef,
        SS_MagAtk,
        SS_MagDef,
        SS_Heal,
        SS_Recover,
        SS_HitRate,
        SS_DodgeRate,
        SS_CriRate,
        Dummy_00 = 22,
        Dummy_01,
        Dummy_02,
        Dummy_03,
        Dummy_04,
        Dummy_05,
        Dummy_06,
        Dummy_07,
        Temp_Value_00 = 30,
        Temp_Value_01,
        Temp_Value_02,
        Temp_Value_03,
        Temp_Value_04,
        Temp_Value_05,
        Temp_Value_06,
        Temp_Value_07,
        Temp_Value_08,
        Temp_Value_09,
        Temp_Value_10,
        Temp_Value_11,
        Temp_Value_12,
        Temp_Value_13,
        Temp_Value_14,
        Temp_Value_15,
        Temp_Value_16,
        CounterRange = 90
    }

    /// <summary>
    /// Read from unit data on first use; missing data caches 0.
    /// </summary>
    public int gender {
        get {
            if (_gender == -2) {
                UnitDataObject udo = ClientData.GetUnitData (UnitID);
                _gender = (udo != null) ? udo.gender : 0;
            }
            
            return _gender;
        }
    }

    public enum Type {
        None = 0,
        Infanter,
        Lancer,
        Knight,
        Mage,
        Archer
    }
    
    
    public int UnitClass {
        get {
            if (_class == -1) {
                UnitDataObject udo = ClientData.GetUnitData(UnitID);
                _class = (udo != null) ? udo._class : -1;
            }
            
            return _class;
        }
    }
    
    /// <summary>
    /// Each matching ModifyProperty buff and the chosen passive effect add their excess multiplier
    /// and their adder, so multipliers stack by sum, not product: base 10 with two 1.5 buffs
    /// (adders 3 and 2) gets multiplier 2.0 and adder 5, giving 20 and then 25.
    /// </summary>
    public int CalcBuffAndPSkill(int r, Property property) {
        int result = r;
        float propertyAdder = 0f;
        float propertyMultiplier = 1f;
        for (int i = 0; i < buffs.Count; i++) {
            if (buffs[i].type == Buff.Type.ModifyProperty && buffs[i].affectedProperty == property) {
                propertyMultiplier +=buffs[i].propertyMultiplier - 1.0f;
                propertyAdder+= buffs[i].propertyAdder;
            }
        }
        // At most one passive effect joins in, the one GetBasicProp picks.
        PassiveSkill.Effect pef = GetBasicProp(property);
        if (pef != null) {
            propertyMultiplier += pef.GetRatio() - 1.0f;
            propertyAdder += pef.GetAdder();
        }

        result = CalcBuffProp(result, propertyMultiplier, propertyAdder);
        return result;
    }
    
    private int magicPower = 0;
    public int MagicPower {
        get
        {
            int TempResult = magicPower;

            TempResult = CalcBuffAndPSkill(TempResult, Property.MagicPower);

            LiveTactics aliveSong = SceneController.GetInstance().AliveTactics;
            // A song counts on its start turn and the two after it: started on turn 5 it affects
            // turns 5, 6 and 7 and stops at 8. A song usable on both sides affects every unit, an
            // enemy-only song only units not friendly to the singer, an ally-only song only the
            // singer's side.
            if (aliveSong.isSinging && SceneController.GetInstance().gameState.TurnCount - SceneController.GetInstance().AliveTactics.ActiveTurn < 3) {
                if (Skill.UsageEnemy(aliveSong.SongSKill.usage) && Skill.UsageAlly(aliveSong.SongSKill.usage)) {
                    TempResult = UseLiveSongBuffValue(TempResult, Property.MagicPower, aliveSong.SongSKill.buffIDs);

                } else if (Skill.UsageEnemy(aliveSong.SongSKill.usage)) {
                    if (!IsFriendly(SceneController.GetInstance().AliveTactics.UseUnit)) {
                        TempResult = UseLiveSongBuffValue(TempResult, Property.MagicPower, aliveSong.SongSKill.buffIDs);
                    }

                } else if (Skill.UsageAlly(aliveSong.SongSKill.usage) && IsFriendly(SceneController.GetInstance().AliveTactics.UseUnit)) {
                    TempResult = UseLiveSongBuffValue(TempResult, Property.MagicPower, aliveSong.SongSKill.buffIDs);
                }
            }

            return TempResult;
        }

        set
        {
            magicPower = value;
        }
    }
    
    public int MOV {
        get
        {
            // Buffs and passives only; unlike Attack, no song modifier is applied to movement.
            int result = moveSpeed;
            result = CalcBuffAndPSkill(result, Property.MOV);
            return result;
        }
        
        set
        {
            moveSpeed = value;
        }
    }
    
    private int attack = 0;
    public int Attack {
        get
        {
            int TempResult = attack;

            TempResult = CalcBuffAndPSkill(TempResult, Property.Attack);

            LiveTactics aliveSong = SceneController.GetInstance().AliveTactics;
            // Same three-turn window and side rules as MagicPower.
            if (aliveSong.isSinging && SceneController.GetInstance().gameState.TurnCount - SceneController.GetInstance().AliveTactics.ActiveTurn < 3) {
                if (Skill.UsageEnemy(aliveSong.SongSKill.usage) && Skill.UsageAlly(aliveSong.SongSKill.usage)) {
                    TempResult = UseLiveSongBuffValue(TempResult, Property.Attack, aliveSong.SongSKill.buffIDs);

                } else if (Skill.UsageEnemy(aliveSong.SongSKill.usage)) {
                    if (!IsFriendly(SceneController.GetInstance().AliveTactics.UseUnit)) {
                        TempResult = UseLiveSongBuffValue(TempResult, Property.Attack, aliveSong.SongSKill.buffIDs);
                    }

                } else if (Skill.UsageAlly(aliveSong.SongSKill.usage) && IsFriendly(SceneController.GetInstance().AliveTactics.UseUnit)) {
                    TempResult = UseLiveSongBuffValue(TempResult, Property.Attack, aliveSong.SongSKill.buffIDs);
                }
            }

            return TempResult;
        }

        set
        {
            attack = value;
        }
    }
    
    private int defence = 0;
    public int Deffence {
        get
        {
            int TempResult = defence;

            TempResult = CalcBuffAndPSkill(TempResult, Property.Deffence);

            LiveTactics aliveSong = SceneController.GetInstance().AliveTactics;
            // Same three-turn window and side rules as MagicPower.
            if (aliveSong.isSinging && SceneController.GetInstance().gameState.TurnCount - SceneController.GetInstance().AliveTactics.ActiveTurn < 3) {
                if (Skill.UsageEnemy(aliveSong.SongSKill.usage) && Skill.UsageAlly(aliveSong.SongSKill.usage)) {
                    TempResult = UseLiveSongBuffValue(TempResult, Property.Deffence, aliveSong.SongSKill.buffIDs);

                } else if (Skill.UsageEnemy(aliveSong.SongSKill.usage)) {
                    if (!IsFriendly(SceneController.GetInstance().AliveTactics.UseUnit)) {
                        TempResult = UseLiveSongBuffValue(TempResult, Property.Deffence, aliveSong.SongSKill.buffIDs);
                    }

                } else if (Skill.UsageAlly(aliveSong.SongSKill.usage) && IsFriendly(SceneController.GetInstance().AliveTactics.UseUnit)) {
                    TempResult = UseLiveSongBuffValue(TempResult, Property.Deffence, aliveSong.SongSKill.buffIDs);
                }
            }
            
            return TempResult;
        }
        
        set
        {
            defence = value;
        }
    }
    
    private int hitRate = 0;
    public int HitRate {
        get
        {
            int result = hitRate;
            result = CalcBuffAndPSkill(result, Property.HitRate);
            return result;
        }
        
        set
        {
            hitRate = value;
        }
    }

    private int dodge = 0;
    public int Dodge {
        get
        {
            int result = dodge;
            result = CalcBuffAndPSkill(result, Property.Dodge);
            return result;
        }
        
        set
        {
            dodge = value;
        }
    }
    
    private int criticalHit = 0;
    public int Critical{
        get
        {
            int result = criticalHit;
            result = CalcBuffAndPSkill(result, Property.Critical);
            return result;
        }
        
        set
        {
            criticalHit = value;
        }
    }
    
    private int block = 0;
    public int Block{
        get
        {
            int result = block;
            result = CalcBuffAndPSkill(result, Property.Block);
            return result;
        }
        
        set
        {
            block = value;
        }
    }
    
    private int counterAtk = 0;
    public int CounterAtk {
        get
        {
            int result = counterAtk;
            result = CalcBuffAndPSkill(result, Property.Counter);
            return result;
        }
        
        set
        {
            counterAtk = value;
        }
    }
    
    private WeaponObject weapon;
    public WeaponObject Weapon {
        get
        {
            return weapon;
        }
        
        set
        {
            weapon = value;
        }
    }
    
    public int Team = 0;
    public const float DEFAULT_BLENDING = 0.3f;

    /// <summary>
    /// Truncates after multiplying and again after adding: 7 * 1.5 = 10.5 becomes 10, then 10 + 2.9
    /// becomes 12.
    /// </summary>
    private int CalcBuffProp(int value, float pm, float pa) {
        value = (int)(value * pm);
        value =(int)( value + pa);
        return value;
    }

    /// <summary>
    /// A UnitPresent effect counts only while some unit on the field has a UnitID listed in its
    /// param; when it does not, the InBattle effect for the property is tried. Returns null when
    /// the unit has no passive skill.
    /// </summary>
    private PassiveSkill.Effect GetBasicProp(Property target) {
        if (passiveSkills != null) {
            SceneController instant = SceneController.GetInstance();

            //unit present
            PassiveSkill.Effect ef = passiveSkills.getPSEffect(Faction.Player, PassiveSkill.TriggerTime.UnitPresent, PassiveSkill.Type.Property, target);
            if (ef != null) {
                bool match = false;
                if (instant != null && ef.param != null) {
                    match = instant.Units.Exists(u => ef.param.Contains(u.UnitID));
                }
                if (match)
                    return ef;
            }

            //global
            ef = passiveSkills.getPSEffect(Faction.Player, PassiveSkill.TriggerTime.InBattle, PassiveSkill.Type.Property, target);
            if (ef != null)
                return ef;
        }

        return null;
    }
    
    public AvatarObject aoOverride = null;
    public QuestObject.UnitOverride udOverride = null;
    
    /// <summary>
    /// Core stats come back buffed, Lv raw, rarity from unit data, the show-score values from
    /// ClientData; anything unhandled below 22, such as Max, returns -1.
    /// </summary>
    public int GetProperty(Property p) {
        if (p == Property.HP)           return (int)HP;
        if (p == Property.MaxHP)        return (int)MaxHP;
        if (p == Property.MOV)          return MOV;
        if (p == Property.Attack)       return Attack;
        if (p == Property.Deffence)     return Deffence;
        if (p == Property.HitRate)      return HitRate;
        if (p == Property.Dodge)        return Dodge;
        if (p == Property.Critical)     return Critical;
        if (p == Property.Block)        return Block;
        if (p == Property.MagicPower)   return MagicPower;
        if (p == Property.Counter)      return CounterAtk;
        
        if (p == Property.Lv)           return Lv;

        // Rarity is read from unit data on every call, not cached.
        if (p == Property.Rare)         
        {
            UnitDataObject udo = ClientData.GetUnitData (UnitID);
            return udo.rare;
        }
        
        if (p == Property.SS_PAtk) {
            int r = ClientData.GetSSPAtk(null, this);
            return r;
        }

        if (p == Property.SS_PDef) {
            int r = ClientData.GetSS_PDef(null, this);
            return r;
        }
        
        if (p == Property.SS_MagAtk) {
            int r = ClientData.GetSS_MagAtk(null, this);
            return r;
        }
        
        if (p == Property.SS_MagDef) {
            int r = ClientData.GetSS_MagDef(null, this);
            return r;
        }
        
        if (p == Property.SS_Heal) {
            int r = ClientData.GetSS_Heal(null, this);
            return r;
        }
        
        if (p == Property.SS_Recover) {
            int r = ClientData.GetSS_Recover(null, this);
            return r;
        }
        
        if (p == Property.SS_HitRate) {
            int r = ClientData.GetSS_HitRate(null, this);
            return r;
        }
        
        if (p == Property.SS_DodgeRate) {
            int r = ClientData.GetSS_DodgeRate(null, this);
            return r;
        }
        
        if (p == Property.SS_CriRate) {
            int r = ClientData.GetSS_CriRate(null, this);
            return r;
        }
        
        // Every value from 22 up (Dummy, Temp_Value and CounterRange) starts from 100 and takes
        // buffs and passives, so a 1.5 multiplier reads 150. Value 22 itself is caught earlier as
        // SS_CriRate.
        if (p >= Property.Dummy_00) {
            int r =0;
            r = CalcBuffAndPSkill(100, p);            
            return r;
        }
    
        return -1;
    }

    /// <summary>
    /// Stored values with no buffs, passives or songs; properties other than these eleven return
    /// -1.
    /// </summary>
    public int GetRowProperty(Property p)
    {
        if (p == Property.HP) return (int)HP;
        if (p == Property.MaxHP) return (int)MaxHP;
        if (p == Property.MOV) return moveSpeed;
        if (p == Property.Attack) return attack;
        if (p == Property.Deffence) return defence;
        if (p == Property.HitRate) return hitRate;
        if (p == Property.Dodge) return dodge;
        if (p == Property.Critical) return criticalHit;
        if (p == Property.Block) return block;
        if (p == Property.MagicPower) return magicPower;
        if (p == Property.Counter) return counterAtk;

        return -1;
    }

    /// <summary>
    /// Props are friendly to nobody, themselves included; otherwise units are friendly when their
    /// teams map to the same faction, so teams 0 and 1 are allies.
    /// </summary>
    public bool IsFriendly(Unit subject)
    {
        if (subject == null)
            return false;

        if (isProp || subject.isProp)
            return false;

        return (GetFaction() == subject.GetFaction());
    }

    public Faction GetFaction() {
        return ConvertToFaction(Team);
    }

    /// <summary>
    /// Team 0, 1 and any negative team map to Player, 2 to Neutral, and anything above 2 to Enemy.
    /// </summary>
    public static Faction ConvertToFaction(int team) {
        if (team <= 1)
            return Faction.Player;

        if (team == 2)
            return Faction.Neutral;

        return Faction.Enemy;
    }

    /// <summary>
    /// A non-prop unit compared with itself gets Self plus Friendly, value 3. When either side is
    /// Neutral, such as a prop (Start moves props to team 2), Neutral replaces Friendly or Hostile.
    /// </summary>
    public static int GetAttitudeFlags(Unit A, Unit B) {
        int res = 0;
        if (A == B)
            res |= (int)Attitude.Self;
        if (A.GetFaction() == Faction.Neutral || B.GetFaction() == Faction.Neutral)
            res |= (int)Attitude.Neutral;
        else
            res |= A.IsFriendly(B) ? (int)Attitude.Friendly : (int)Attitude.Hostile;
        return res;
    }

    /// <summary>
    /// Cached from unit data on first read; when true, MoveCoroutine does not turn the unit toward
    /// each next cell.
    /// </summary>
    public bool dontTurn {
        get {
            if (noTurning < 0) {
                UnitDataObject udo = ClientData.GetUnitData(UnitID);
                noTurning = (udo.noTurn) ? 1 : 0;
            }

            return noTurning >= 1;
        }
    }

    /// <summary>
    /// This getter and ComboTrigger run the same scan once and share comboAbility and comboSkill,
    /// so whichever is read first fills both; skills added to Skills later are not seen.
    /// </summary>
    public bool IsComboable {
        get {
            if (comboAbility < 0) {
                comboAbility = 0;
                foreach (var es in Skills) {
                    if (es.skill.CanTriggerCombo) {
                        comboSkill = es;
                        comboAbility = 1;
                        break;
                    }
                }
            }
            
            return comboAbility == 1;
        }
    }
    
    EquipSkill comboSkill = null;
    /// <summary>
    /// Null when no equipped skill can trigger a combo.
    /// </summary>
    public EquipSkill ComboTrigger {
        get {
            if (comboAbility < 0) {
                comboAbility = 0;
                foreach (var es in Skills) {
                    if (es.skill.CanTriggerCombo) {
                        comboSkill = es;
                        comboAbility = 1;
                        break;
                    }
                }
            }

            return comboSkill;
        }
    }
    
    public bool isBorrowed = false;
    public Animation animCache;
    public Vector3 LastPostion;
    public AudioClip SFXJump;
    public AudioClip SFXFall;
    public AudioClip SFXStep;
    public AudioClip SFXWhoop;
    public AudioClip SFXHit;
    public AudioClip SFXCriticalHit;
    public AudioClip SFXBlock;
    public bool HitFlag = false;
    
    public List<EquipSkill> Skills;
    /// <summary>
    /// Counts entries with this id, one per stack held.
    /// </summary>
    public int GetBuffStack(int buffID)
    {
        int result = 0;
        for (int i = 0; i < buffs.Count; i++) {
            if (buffs[i].id == buffID)
                result++;
        }
        return result;
    }

    public PassiveSkill passiveSkills;
    public SongController questGoal;
	
    /// <summary>
    /// Adds or refreshes one buff. A Normal buff of type PSkill is not stored itself: effects 0 and
    /// 1 of the passive named by its param are applied as Pskill buffs with its duration. Otherwise
    /// entries with the same id are refreshed, a stack is added while below the stack limit, the
    /// first stack gets a visual effect, and the list is re-sorted.
    /// </summary>
    public void ApplyBuff(Unit FromUnit, int buffID, float propMult, int propAdd, int hpEffValue,
        AddBuffType addBuffType = AddBuffType.Normal, int durationTurns = 0) {
        SceneController sc = SceneController.GetInstance();
        if (addBuffType == AddBuffType.Normal && Buff.GetType(buffID) == Buff.Type.PSkill) {
            PassiveSkill.Effect ef = PassiveSkill.GetPassive(Buff.GetParam(buffID)).getEffectById(0);
            if (ef != null) 
                ApplyBuff(FromUnit, ef.getTargetParam(0), propMult, propAdd, hpEffValue, AddBuffType.Pskill, Buff.GetDurationTurns(buffID));

            ef = PassiveSkill.GetPassive(Buff.GetParam(buffID)).getEffectById(1);
            if (ef != null) 
                ApplyBuff(FromUnit, ef.getTargetParam(0), propMult, propAdd, hpEffValue, AddBuffType.Pskill, Buff.GetDurationTurns(buffID));
		
            return;
        }

        bool foundStackedAbility = false;
        int numBuffSameTag = 0;

        // Taunt, SkillAbsorb, SkillReduce and SkillCounter allow one buff per type: every held
        // buff of that type, the same id included, is removed, and the stack count is reset so the
        // new buff is always added.
        bool clearBuffReferToTagOnly = (Buff.GetType(buffID) == Buff.Type.Taunt) ||
            (Buff.GetType(buffID) == Buff.Type.SkillAbsorb) || (Buff.GetType(buffID) == Buff.Type.SkillReduce) ||
            (Buff.GetType(buffID) == Buff.Type.SkillCounter);

        List<int> outBuffList = new List<int>();

        // One timestamp for refreshed and new entries alike, so they sort as equally recent.
        long binaryTime = DateTime.UtcNow.ToBinary();

        for (int i=0; i<buffs.Count; i++)
        {
            if (clearBuffReferToTagOnly && (Buff.GetType(buffs[i].id) == Buff.GetType(buffID))) {
                outBuffList.Add(buffs[i].id);
                continue;
            }
		
            if (buffs[i].id == buffID) {
                numBuffSameTag++;

                // Countdown buffs keep their original activation turn when re-applied; all other
                // types restart from the current turn.
                if (buffs[i].type != Buff.Type.Countdown)
                    buffs[i].activationTurn = SceneController.GetInstance().gameState.TurnCount;

                foundStackedAbility = true;

                buffs[i].applyTime = binaryTime;

                Buff.Type buffType = Buff.GetType(buffID);

                if (Buff.GetMaxStackCount(buffID) == 1) {
                    if (buffType == Buff.Type.ModifyProperty)
                        continue;
                
                    // With a stack limit of 1 the refreshed entry is the only copy, so for
                    // HP-over-time buffs the HP effect becomes MiscUtilities.AbsMax of the held
                    // and the new value instead of a second stack.
                    if (buffType == Buff.Type.AffectHPOverTime)
                        buffs[i].hpEffectValue = MiscUtilities.AbsMax(buffs[i].hpEffectValue, hpEffValue);
                }
            }
        } 

        for(int i=0; i<outBuffList.Count; i++)
            RemoveBuff(outBuffList[i]);

        if (clearBuffReferToTagOnly)
            numBuffSameTag = 0;


        if (FromUnit == null)
            sc.LogBattle(3, 0, 3, buffID, 0, UnitID);
        else
            sc.LogBattle(0, FromUnit.UnitID, 3, buffID, 0, UnitID);

        // A stack is added only below the limit: with a limit of 3 and two copies held a third is
        // added; with three held the call only refreshes them.
        if (numBuffSameTag < Buff.GetMaxStackCount(buffID)) {
            EquippedBuff newBuff = new EquippedBuff();
            if (FromUnit != null)
                newBuff.UniqueBattleFieldIDFrom = FromUnit.UniqueBattleFieldID;
            newBuff.id = buffID;
            newBuff.activationTurn = sc.gameState.TurnCount;
            newBuff.timesUsed = 0;
            // Non-Normal buffs start at TurnCount minus the absolute gap between the buff's own
            // duration and durationTurns: on turn 10 a 3-turn buff applied with 2 or with 4 gets
            // activation turn 9.
            if (addBuffType != AddBuffType.Normal) {
                if (durationTurns < newBuff.durationTurns)
                    newBuff.activationTurn = durationTurns - newBuff.durationTurns + sc.gameState.TurnCount;
                else
                    newBuff.activationTurn = newBuff.durationTurns - durationTurns + sc.gameState.TurnCount;
            }
            newBuff.hpEffectValue = hpEffValue;
            newBuff.applyTime = binaryTime;
            buffs.Add(newBuff);
            // Effects are created for the first stack only. Without a configured BuffFX the
            // default song effect prefab is used. Place buffs register in placeBuffsEffect, all
            // others in normalBuffsEffect, where CheckPlaceBuff and the Remove methods find them
            // to close.
            if (!foundStackedAbility) {
                if (string.IsNullOrEmpty(newBuff.BuffFX)) {
                    BuffEffect newBuffFX = new BuffEffect((UnityEngine.Object.Instantiate(sc.GetVFXPrefab("FX/Skill/Song4")) as GameObject), transform);
                    if (!normalBuffsEffect.ContainsKey(newBuff.id) && addBuffType != AddBuffType.Place)
                        normalBuffsEffect.Add(newBuff.id, newBuffFX);
                    if (!placeBuffsEffect.ContainsKey(newBuff.id) && addBuffType == AddBuffType.Place)
                        placeBuffsEffect.Add(newBuff.id, newBuffFX);
                } else {
                    BuffEffect newBuffFX = new BuffEffect((UnityEngine.Object.Instantiate(sc.GetVFXPrefab(newBuff.BuffFX)) as GameObject), transform);
                    if (!normalBuffsEffect.ContainsKey(newBuff.id) && addBuffType != AddBuffType.Place)
                        normalBuffsEffect.Add(newBuff.id, newBuffFX);
                    if (!placeBuffsEffect.ContainsKey(newBuff.id) && addBuffType == AddBuffType.Place)
                        placeBuffsEffect.Add(newBuff.id, newBuffFX);
                }
            }
        }

        // Lower priority values come first; equal priorities put the most recently applied first.
        // This order decides, for instance, which element buff UnitElement sees.
        buffs.Sort((a, b) => {
            int result = a.priority.CompareTo(b.priority);
            if (result == 0)
                return a.applyTime.CompareTo(b.applyTime)*-1;

            return result;
        });
    }
    
    /// <summary>
    /// Removes every debuff entry and closes its effect found in normalBuffsEffect; tile and song
    /// effect maps are not touched.
    /// </summary>
    public void RemoveAllDebuff() {
        if (buffs == null || normalBuffsEffect == null)
            return;

        buffs.RemoveAll(eb => {
            if (eb.effectType != Buff.EffectType.debuff)
                return false;
            if (normalBuffsEffect.ContainsKey(eb.id)) {
                normalBuffsEffect [eb.id].BuffFX.CloseBuff ();
                normalBuffsEffect.Remove (eb.id);
            }
            return true;
        });
    }

    /// <summary>
    /// Removes every stack of the id at once and closes its normal effect.
    /// </summary>
    public void RemoveBuff(int buffID) {
        buffs.RemoveAll (eb => {
			if (buffID == eb.id) {
				if (normalBuffsEffect.ContainsKey (eb.id)) {
					normalBuffsEffect [eb.id].BuffFX.CloseBuff ();
					normalBuffsEffect.Remove (eb.id);
				}
				return true;
			} else {
				return false;
			}
		});
    }

    /// <summary>
    /// Empties the whole list, closing each effect found in normalBuffsEffect.
    /// </summary>
    public void RemoveAllBuff() {
        buffs.RemoveAll(eb => {
            if (normalBuffsEffect.ContainsKey(eb.id)) {
                normalBuffsEffect [eb.id].BuffFX.CloseBuff ();
                normalBuffsEffect.Remove (eb.id);
            }
            return true;
        });
    }
    
    /// <summary>
    /// Song buffs read their multiplier as a percentage: 40 with multiplier 150 and adder 5 gives
    /// 40 * 150 / 100 = 60, then 65. Each matching buff in the list applies in turn to the running
    /// result.
    /// </summary>
    public int UseLiveSongBuffValue(int TempResult, Property Application, List<int> TempBuffIDList) {
        //Get Three Turn Song Buff
        for (int i = 0; i < TempBuffIDList.Count; ++i) {
            int TempID = TempBuffIDList[i];

            if (Buff.GetBuff(TempID).type == Buff.Type.ModifyProperty && Buff.GetBuff(TempID).affectedProperty == Application) {
                TempResult = (int)(TempResult * Buff.GetBuff(TempID).propertyMultiplier / 100f);
                TempResult += Buff.GetBuff(TempID).propertyAdder;
            }
        }

        return TempResult;
    }

    /// <summary>
    /// Banned when the skill's type is listed by one of the unit's InvalidateSkillType buffs, or by
    /// such a buff in the active song that reaches this unit under the side rules used by the stat
    /// getters. The song part checks only isSinging, not the turn count.
    /// </summary>
    public bool SkillIsBanned(Skill skill) {
        for (int i = 0; i < buffs.Count; ++i) {
            if (buffs[i].type == Buff.Type.InvalidateSkillType) {
                for (int n = 0; n < buffs[i].invalidSkillType.Count; ++n) {
                    if (skill.skillType == buffs[i].invalidSkillType[n])
                        return true;
                }
            }
        }

        //Check Three Turn Song Buff;
        LiveTactics aliveSong = SceneController.GetInstance().AliveTactics;
        if (aliveSong.isSinging) {
            for (int i = 0; i < aliveSong.SongSKill.buffIDs.Count; ++i) {
                int TempID = aliveSong.SongSKill.buffIDs[i];

                if (Buff.GetBuff(TempID).type == Buff.Type.InvalidateSkillType) {
                    for (int n = 0; n < Buff.GetBuff(TempID).invalidSkillType.Count; ++n) {
                        if (skill.skillType == Buff.GetBuff(TempID).invalidSkillType[n]) {
                            if (Skill.UsageEnemy(aliveSong.SongSKill.usage) && Skill.UsageAlly(aliveSong.SongSKill.usage)) {
                                return true;
                            }

                            if (Skill.UsageEnemy(aliveSong.SongSKill.usage)) {
                                if (!IsFriendly(aliveSong.UseUnit))
                                    return true;
                            } else if (Skill.UsageAlly(aliveSong.SongSKill.usage) && IsFriendly(aliveSong.UseUnit))
                                return true;
                        }
                    }
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Animation event handlers: the whoop, step, landing and jump events play the clips loaded in
    /// LoadClassConfig through this unit's AudioSource.
    /// </summary>
    public void WhoopCallback() {
        SystemSFX.GetInstance().Play(audio, SFXWhoop);
    }
    
    public void HitCallback() {
        // Set by the hit animation event; nothing in this class clears it.
        HitFlag = true;
    }
    
    public void StepCallback() {
        SystemSFX.GetInstance().Play(audio, SFXStep);
    }
    
    public void LandingCallback() {
        SystemSFX.GetInstance().Play(audio, SFXFall);
    }
    
    public void JumpCallback() {
        SystemSFX.GetInstance().Play(audio, SFXJump);
    }

    public void CastCallback() {
    }

    /// <summary>
    /// Base stats come from unit data (prop data for props): each stat's level curve at Lv plus the
    /// matching weapon attribute, with every bonus 0 without a weapon. HP is filled only while
    /// still negative, so a unit created with HP already set keeps it.
    /// </summary>
    private void initUnitValue()
    {
        UnitDataObject udo = !isProp ? ClientData.GetUnitData(UnitID) : ClientData.GetPropData(UnitID);

        Dictionary<int, int> weaponAttr = new Dictionary<int, int>();

        if (Weapon != null)
        {
            weaponAttr = ClientData.instance.weaponSystem.GetWeaponAttr(Weapon);
        }

        if (udo != null)
        {
            this.MaxHP = (int)UnitNumericalData.getNewHp(udo.maxHP, (UnitNumericalData.TalentType)udo.curveHP, Lv)
                     + (weaponAttr.ContainsKey(1) ? weaponAttr[1] : 0);

            if (this.HP < 0)
                this.HP = this.MaxHP;

            this.MagicPower = (int)UnitNumericalData.getNewMp(udo.maxMag, (UnitNumericalData.TalentType)udo.curveMag, Lv)
                     + (weaponAttr.ContainsKey(10) ? weaponAttr[10] : 0);

            this.Attack = (int)UnitNumericalData.getNewAtk(udo.maxAtk, (UnitNumericalData.TalentType)udo.curveAtk, Lv)
                     + (weaponAttr.ContainsKey(3) ? weaponAttr[3] : 0);

            this.Deffence = (int)UnitNumericalData.getNewDef(udo.maxDef, (UnitNumericalData.TalentType)udo.curveDef, Lv)
                    + (weaponAttr.ContainsKey(4) ? weaponAttr[4] : 0);

            this.HitRate = (int)UnitNumericalData.getNewHit(udo.maxHit, (UnitNumericalData.TalentType)udo.curveHit, Lv)
                    + (weaponAttr.ContainsKey(5) ? weaponAttr[5] : 0);

            this.Dodge = UnitNumericalData.getNewDod(udo.maxDod, (UnitNumericalData.TalentType)udo.curveDod, Lv)
                     + (weaponAttr.ContainsKey(6) ? weaponAttr[6] : 0);

            this.Critical = UnitNumericalData.getNewCrt(udo.maxCri, (UnitNumericalData.TalentType)udo.curveCri, Lv)
                      + (weaponAttr.ContainsKey(7) ? weaponAttr[7] : 0);

            this.Block = udo.block + (weaponAttr.ContainsKey(9) ? weaponAttr[9] : 0);

            this.CounterAtk = udo.counter + (weaponAttr.ContainsKey(8) ? weaponAttr[8] : 0);

            this.MOV = udo.move + (weaponAttr.ContainsKey(2) ? weaponAttr[2] : 0);

            this.UnitElement = (Element)udo.element;

            this.size = udo.size;
        }

        // postInitAction runs after the stats are written, so values it changes are not
        // overwritten here.
        if(postInitAction != null)
            postInitAction(this);

        // passiveSkills must already be assigned; Start sets it right before calling this.
        PassiveSkill.Effect ef = passiveSkills.getSpecialEffect(PassiveSkill.Special.TimeBackTrack);
        int realTimes = 1;
        if (ef != null && ef.isOccurrence())
            realTimes = ef.GetPower();
        this.activeTimes = realTimes ;
    }

    bool isDead = false;
    public delegate void PostUnitInitCallback(Unit u);
    public PostUnitInitCallback postInitAction;

    /// <summary>
    /// Makes sure audio and animation components exist, resets the skill list and HP, and empties
    /// the static action button list shared by every unit. Colliders are disabled in StageMode and
    /// enabled in other modes.
    /// </summary>
    void Awake() {
        // AudioSource
        AudioSource asr = GetComponent<AudioSource>();
        if (asr == null)
            gameObject.AddComponent<AudioSource>();

        animCache = GetComponent<Animation>();
        if (animCache == null)
            animCache = gameObject.AddComponent<Animation>();

        animCache.cullingType = AnimationCullingType.AlwaysAnimate;

        // Init skills
        Skills = new List<EquipSkill>();
        // -1 tells initUnitValue to fill HP with MaxHP.
        HP = -1;
        defAtkSkill = null;

        if (actionButtons == null) {
            actionButtons = new List<ActionButton>();
        }
        actionButtons.Clear();

        colliderCache = collider;
        if (colliderCache == null) {
            colliderCache = gameObject.AddComponent<BoxCollider> ();
        }
        if (GlobalStates.CurrentMode == GlobalStates.Mode.StageMode) {
            colliderCache.enabled = false;
        } else {
            colliderCache.enabled = true;
        }
    }

    /// <summary>
    /// Builds grid selection flags from the class's static type: type 2 adds IgnoreGeoLimit and
    /// IgnoreEnemy, every other type IsPropBlockable, and type 3 adds IgnoreEnemy as well.
    /// </summary>
    public int GetMoveOptionFlag() {
        SceneController.GridSelectionFlag f =
            SceneController.GridSelectionFlag.Ordinary;

        int uclass = ClientData.GetUnitData(UnitID)._class;
        int cl = ClientData.instance.StaticClassData[uclass].type;

        if (cl == 2) {
            f |= SceneController.GridSelectionFlag.IgnoreGeoLimit;
            f |= SceneController.GridSelectionFlag.IgnoreEnemy;
        } else {
            f |= SceneController.GridSelectionFlag.IsPropBlockable;
        }

        if (cl == 3)
            f |= SceneController.GridSelectionFlag.IgnoreEnemy;

        return (int)f;
    }
    
    /// <summary>
    /// Static and shared by all units, so one menu exists at a time; PushBackActionButton refuses
    /// buttons beyond 7.
    /// </summary>
    public static int actionButtonCountMax = 7;
    public static List<ActionButton> actionButtons;
    /// <summary>
    /// Destroys every button object still alive and empties the list, creating the list on first
    /// use.
    /// </summary>
    public static void ClearActionButtons() {
        if (actionButtons == null) {
            actionButtons = new List<ActionButton> ();
            return;
        }

        foreach (ActionButton ab in actionButtons) {
            if (ab != null && ab.gameObject != null) {
                Destroy (ab.gameObject);
            }
        }

        actionButtons.Clear ();
    }

    public void CloseActions() {
        ClearActionButtons();
    }

    public static bool fireUnitClick = false;
    /// <summary>
    /// Returns false when the list is full, TrashMan.instance is missing, instantiation fails or a
    /// Skill button lacks its EquipSkill. Ordinary buttons sit at offset times their index; End and
    /// Stay always take slot 4.
    /// </summary>
    public bool PushBackActionButton(GameState.Actions ac, bool animate = true, EquipSkill es = null) {
        if (actionButtons.Count >= actionButtonCountMax || TrashMan.instance == null)
            return false;

        bool isSpecialAction = (ac == GameState.Actions.End || ac == GameState.Actions.Stay);

        GameObject abp = ActionButton.GetPrefabRef();
        Transform anchor = SceneController.GetInstance().panelInfo.actionList.gameObject.transform;
        GameObject go = null;
        string skillName = string.Empty;
        int skillNumInt = -1;

        go = Instantiate (
            abp,
            anchor.position,
            Quaternion.identity) as GameObject;
        if (go == null)
            return false;
        go.transform.parent = SceneController.GetInstance().panelInfo.actionList.gameObject.transform;
        go.transform.localScale = ActionButton.scale;
        if (!isSpecialAction) {
            go.transform.localPosition = ActionButton.offset * (float)actionButtons.Count;
        } else {
            go.transform.localPosition = ActionButton.offset * (float)4.0f;
        }

        ActionButton tnc = go.GetComponent<ActionButton>();
        tnc.Actions = ac;

        tnc.cap.color = ActionButton.normalC;

        if (tnc.Actions != GameState.Actions.Skill) {
            tnc.Icon.gameObject.SetActive(false);
        }

        if (ac == GameState.Actions.Skill) {
            bool banned = false;
            
            if (es == null) {
                Debug.LogError("Please setup EquipSkill for this button");
                return false;
            }

            skillName = es.skill.Name;

            UnitDataObject udo = ClientData.GetUnitData(UnitID);

            WeaponObject weapon = Weapon == null ? null : Weapon;

            // Fixed skills and the weapon's skill show no count and use the fixed colours, banned
            // or not.
            if (udo.fixedSkill.Contains(es.skill.id)) {
                tnc.IsFixedSkill = true;
                banned = SkillIsBanned (es.skill);
                tnc.cap.color = (!banned) ? ActionButton.fixedC : ActionButton.bannedFixedC;
                skillNumInt = -1;
            } else if (weapon != null && weapon.skill == es.skill.id) {
                tnc.IsFixedSkill = true;
                banned = SkillIsBanned (es.skill);
                tnc.cap.color = (!banned) ? ActionButton.fixedC : ActionButton.bannedFixedC;
                skillNumInt = -1;
            } else {
                tnc.IsFixedSkill = false;

                SceneController sc = SceneController.GetInstance ();
                // Borrowed units leave skillNumInt at -1, so no count text shows, while banning
                // still follows es.Num. In co-op the count comes from SceneController and is
                // written back into es.Num.
                if (!isBorrowed) {
                    if (sc.IsCoOp) {
                        skillNumInt = sc.GetSkillCountCoOp (this, es.skill.id);
                        es.Num = skillNumInt;
                    } else
                        skillNumInt = es.Num;
                }

                if ((es.Num <= 0) || SkillIsBanned (es.skill)) {
                    banned = true;
                }
            }

            tnc.equippedSkill = es;
            tnc.Setup(ac, es.skill.id, banned);
        } else {
            tnc.Setup(ac, -1, false);
        }

        // A count of 3 shows as x3; -1 shows nothing.
        tnc.Num.text = skillNumInt >= 0 ? "x" + skillNumInt.ToString() : string.Empty;
        actionButtons.Add(tnc);
        
        // The tween target Y is taken at the final slot, then the button is moved by
        // tweenStartOffset so it eases back; each later button waits one more delayDelta.
        if (animate) {
            Holoville.HOTween.TweenParms parms;
            parms = new Holoville.HOTween.TweenParms();
            parms.Ease(Holoville.HOTween.EaseType.EaseOutCubic);
            parms.Prop("localPosition", new Holoville.HOTween.Plugins.PlugVector3Y(go.transform.localPosition.y));
            parms.Delay(ActionButton.delay + ActionButton.delayDelta * actionButtons.Count);
            
            Holoville.HOTween.HOTween.To(go.transform, ActionButton.delayDelta * 2f, parms);
            go.transform.localPosition += ActionButton.tweenStartOffset;
        }
        return true;
    }

    /// <summary>
    /// Replaces the menu with a single Back button, shown without animation.
    /// </summary>
    public void PopActionCancel() {
        CloseActions();

        SceneController.GetInstance().panelInfo.actionList.gameObject.SetActive(true);
        PushBackActionButton(GameState.Actions.Back, false);
    }

    /// <summary>
    /// A singing unit gets KeepSinging and End instead of its skills; the camera centres near it
    /// and the state becomes SelectAction.
    /// </summary>
    public void PopSongActions() {
        CloseActions();

        SceneController.GetInstance().MainCamera.LookAt(ShiftCameraPos(transform.position), false);

        SceneController.GetInstance().gameState.CurrentState = GameState.State.SelectAction;
        if (actionButtons == null) {
            actionButtons = new List<ActionButton> ();
        }
        SceneController.GetInstance().panelInfo.actionList.gameObject.SetActive(true);

        PushBackActionButton(GameState.Actions.KeepSinging, true);

        PushBackActionButton(GameState.Actions.End);
    }

    public void PopCheckActions() {
        CloseActions();

        SceneController.GetInstance().panelInfo.actionList.gameObject.SetActive(true);

        PushBackActionButton(GameState.Actions.OK, false);
        PushBackActionButton(GameState.Actions.Cancel, false);
    }

    /// <summary>
    /// Only the unit currently singing gets the song menu.
    /// </summary>
    public void PopActions() {
        if (SceneController.GetInstance().AliveTactics.isSinging && SceneController.GetInstance().AliveTactics.UseUnit == this)
            PopSongActions();
        else
            PopNormalActions();
    }

    /// <summary>
    /// Steps back from the unit along the camera's forward flattened onto the ground: a forward of
    /// (0, -0.7, 0.7) becomes (0, 0, 1), so the look point is the position minus (0, 0, 0.8).
    /// </summary>
    public Vector3 ShiftCameraPos(Vector3 oPos) {
        Vector3 v = SceneController.GetInstance().MainCamera.transform.forward;
        v.y = 0f;
        v.Normalize();
        Vector3 t = oPos - v * 0.8f;
        return t;
    }

    /// <summary>
    /// One button per equipped skill in Skills order, then Stay; buttons past the 7 limit are
    /// dropped by PushBackActionButton without notice.
    /// </summary>
    public void PopNormalActions() {
        CloseActions();

        SceneController.GetInstance().MainCamera.LookAt(ShiftCameraPos(transform.position), false);

        SceneController.GetInstance().gameState.CurrentState = GameState.State.SelectAction;
        if (actionButtons == null) {
            actionButtons = new List<ActionButton> ();
        }
        SceneController.GetInstance().panelInfo.actionList.gameObject.SetActive(true);

        foreach (EquipSkill es in Skills)
            PushBackActionButton(GameState.Actions.Skill, true, es);

        PushBackActionButton(GameState.Actions.Stay);
    }

    /// <summary>
    /// Invalid or unstandable cells are logged but still used. Props go to the raw cell position,
    /// other units to GetPosWithProp.
    /// </summary>
    public void SetPosition(Point p) {
        if (!MapContainer.GetInstance().IsValidGridPos(p))
            Debug.LogError("Invalid cell pos " + p.ToString());
        if (!MapContainer.GetInstance().IsStandable(p.X, p.Y))
            Debug.LogError("Un-standable cell pos " + p.ToString());

        gridPos = p;

        if (isProp)
            transform.position = MapContainer.GetInstance().GetPosRaw(p);
        else
            transform.position = MapContainer.GetInstance().GetPosWithProp(p);
    }

    /// <summary>
    /// Target cell of the move in progress, read by MoveCoroutine.
    /// </summary>
    int moveX = 0, moveY = 0;
    /// <summary>
    /// Shared by all units: it sets the Jump and Run animation speed, and its inverse
    /// waitingTimeFactor scales every move wait.
    /// </summary>
    public static float moveTimeScale = 1.75f;
    
    /// <summary>
    /// Does nothing on an inactive object. The move command is enqueued before the coroutine
    /// starts, and gridPos stays on the start cell until the walk ends.
    /// </summary>
    public void Move(Point p) {
        if (!gameObject.activeSelf)
            return;

        if (gridPos != lastGridPos)
            SetPosition(lastGridPos);
        
        SceneController sc = SceneController.GetInstance();
        GameState gameState = sc.gameState;
        gameState.CurrentAction = GameState.Actions.Move;
        moveX = p.X;
        moveY = p.Y;
        gameState.CurrentState = GameState.State.Moving;
        sc.SetGridCallback(null);

        sc.EnqueueCommand(
            StageCommand.BakeMoveCommand(initIdx, 
            ref p, gameState.TurnCount));
        StartCoroutine(MoveCoroutine());
    }

    /// <summary>
    /// Slides a friendly unit 0.2 along x and z out of the mover's way in about a sixth of a
    /// second, holds for passTime seconds, slides back in about a fifth and ends exactly at its
    /// start.
    /// </summary>
    private IEnumerator PassShift(float passTime) {
        float interval = 0f;
        Vector3 o = transform.position;
        while (interval < 1.0f) {
            interval += Time.deltaTime * 6f;
            Vector3 pos = o;
            pos += new Vector3(1f, 0f, 1f) * 0.2f * interval;
            transform.position = pos;
            yield return null;
        }

        yield return new WaitForSeconds(passTime);

        interval = 0f;
        while (interval < 1.0f) {
            interval += Time.deltaTime * 5f;
            Vector3 pos = o + new Vector3(1f, 0f, 1f) * 0.2f * (1f - interval);
            transform.position = pos;
            yield return null;
        }
        transform.position = o;
    }

    /// <summary>
    /// False when the skill is not equipped or its stock is used up. Weapon skills and unlimited
    /// (-2) entries succeed without spending; otherwise stock 3 becomes 2.
    /// </summary>
    public bool ConsumeSkill(int id) {
        EquipSkill ef = Skills.Find(es => es.skill.id == id);
        
        if (ef == null)
            return false;

        if (weapon != null && weapon.skill == id)
            return true;
        
        if (ef.Num == -2)
            return true;
        
        if (ef.Num <= 0) {
            return false;
        }

        ef.Num--;

        // Stock is synced only for own units without bit 1 of miscFlag. In co-op the count
        // returned by SceneController wins; in single-player team 0 the new count from ClientData
        // is copied to every other eligible team-0 unit holding the skill, unless it is negative.
        if (!isBorrowed && (miscFlag & 1) == 0) {
            SceneController sc = SceneController.GetInstance();
            if (sc.IsCoOp) {
                ef.Num = sc.ComsumeSkillCoOp(this, id);
            } else {
                if (Team == 0) {
                    int newNum = ClientData.instance.ConsumeSkill(id);
                    for (int i = 0; i < sc.Units.Count; i++) {
                        if (sc.Units[i] == null || sc.Units[i] == this)
                            continue;

                        if (sc.Units[i].Team != 0 || sc.Units[i].isBorrowed || (sc.Units[i].miscFlag & 1) != 0)
                            continue;

                        sc.Units[i].Skills.ForEach(es => {
                            if (es.skill.id == id && newNum >= 0)
                                es.Num = newNum;
                        });
                    }
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Plays out the current skill: charges cooldown, morale and stock, logs and enqueues the
    /// command, pays any HP cost, refreshes tile buffs, then starts a song or picks a cutscene and
    /// runs it inline. Afterwards it plays speech, marks the unit active unless God of War applies,
    /// and for team 0 moves the turn on.
    /// </summary>
    public System.Collections.IEnumerator ActionCoroutine() {
        
        SceneController sc = SceneController.GetInstance();
        sc.isKnockEnemy = false;
        EnemyAI.unitIsActing = true;
        BattlePanel.CurrentUnit = null;
        CloseActions();
        sc.TurnOffCells();
        GameState gameState = sc.gameState;
        Skill skill = gameState.CurrentSkill.skill;
        // Cooldown and morale are charged from the selected skill's id, not the resolved skill's.
        SetSkillCDTime(skill.id, Skill.GetSkill(skill.id).CDTime); // cur unit set skill cooldown
        SceneController.GetInstance().SetMorale(Team, SceneController.GetInstance().GetMorale(Team) - Skill.GetSkill(skill.id).MoraleCost);

        sc.LogBattle(0, UnitID, 2, skill.id, 0, 0);
        sc.FinalizeMoveCmd();

        sc.EnqueueCommand(
            StageCommand.BakeSkillCommand(gameState.CurrentUnit.initIdx, 
            ref gameState.CurrentTargetGrid.pos, skill.id, gameState.TurnCount));

        UnitDataObject udo = ClientData.GetUnitData(UnitID);

        if (!ConsumeSkill(skill.id))
            Debug.LogWarning("Failed to consume skill " + skill.id);

        HandleCutInOrCV(skill);
        System.Collections.IEnumerator steps = null;

        Skill affectskill = gameState.CurrentSkill.GetAffectSkill(this, gameState.CurrentTargetGrid.pos);
        
        // Skills that use HP charge HP * extra[0] + extra[1], with a negative rate read as 0: at
        // HP 100 with extra [0.1, 5] the cost is 10 + 5 = 15, leaving 85.
        if (Skill.UsageUseHP(affectskill.usage) && affectskill.extra != null) {
            float rate = 0f;
            int value = 0;
            if (affectskill.extra.Count > 0) {
                rate = affectskill.extra[0];
                if (rate < 0)
                    rate = 0;
            }
            
            if (affectskill.extra.Count > 1)
                value = (int)affectskill.extra[1];
            
            int cost = (int)(HP * rate) + value;
            // The cost is capped at HP - 1 and the clamp keeps HP at least 1: HP 10 with cost 12
            // pays 9 and keeps 1.
            if(cost >= HP)            
                cost = HP - 1;
            if (cost > 0) {
                HP = Mathf.Clamp(HP - cost, 1, MaxHP);

                BattleLogic.BattleInfo info = new BattleLogic.BattleInfo();
                info.Damage = DeEncode.BattleEncryptFast(cost);
                info.Result = BattleLogic.BattleInfo.BattleResult.Damage;
                sc.PopDamageDisplay(this, info);
            }
        }

        if (affectskill.IsBuffZone)
            steps = ActionCutscene.BuffZone();

        // Tile buffs are refreshed here because the unit may have moved during this activation.
        CheckPlaceBuff();

        // Skills whose IDName contains LeadlikeS_ grant the user an extra activation, so the
        // IsActived set below leaves it ready to act again.
        if( affectskill.IDName.Contains("LeadlikeS_") )
        {
            BeingLead();	
        }


        // A new song stops any running one, including another unit's. Each song buff's effect is
        // attached to every unit the selected skill's usage reaches, everyone when it targets both
        // sides, skipping the singer when IsReduceSelf is set. Buffs without an effect name get
        // the default song effect written into the shared buff data.
        if (affectskill.skillType == Skill.Type.Song) {
            LiveTactics aliveSong = sc.AliveTactics;
            if (aliveSong.isSinging)
                aliveSong.StopSinging();

            aliveSong.StartSinging(affectskill, this, gridPos, sc.gameState.TurnCount);

            string songFX = affectskill.GetSongFX((int)gameState.CurrentSkill.Lv);

            if (!string.IsNullOrEmpty(songFX)) {
                aliveSong.CreateSkillFX(Instantiate(SceneController.GetInstance().GetVFXPrefab(songFX)) as GameObject,
                    affectskill.SongBGMName, transform);
            }

            for (int BuffIndex = 0; BuffIndex < affectskill.buffIDs.Count; ++BuffIndex) {
                int TempID = affectskill.buffIDs[BuffIndex];
                if (string.IsNullOrEmpty(Buff.GetBuff(TempID).buffFX)) {
                    Buff.GetBuff(TempID).buffFX = "FX/Skill/Song4";
                }

                for (int UnitIndex = 0; UnitIndex < sc.Units.Count; ++UnitIndex) {
                    Unit TargetUnit = sc.Units[UnitIndex];

                    if (affectskill.IsReduceSelf && TargetUnit == this)
                        continue;

                    if (Skill.UsageEnemy(skill.usage) && Skill.UsageAlly(skill.usage)) {

                    } else {
                        if (Skill.UsageEnemy(skill.usage) && TargetUnit.IsFriendly(this)) {
                            continue;
                        } else if (Skill.UsageAlly(skill.usage) && !TargetUnit.IsFriendly(this)) {
                            continue;
                        }
                    }

                    BuffEffect newBuffFX = new BuffEffect((UnityEngine.Object.Instantiate(SceneController.GetInstance().GetVFXPrefab(Buff.GetBuff(TempID).buffFX)) as GameObject), TargetUnit.transform);
                    // Dictionary.Add throws if the unit already holds an effect under this buff
                    // id.
                    TargetUnit.songBuffsEffect.Add(TempID, newBuffFX);
                }
            }

            steps = ActionCutscene.SongAction();
        } else {

            // Any non-song skill ends this unit's own song.
            if (sc.AliveTactics.UseUnit == this)
                sc.AliveTactics.StopSinging();

            // Picks the cutscene: pure heals, Lead, magic, summons, tactical skills, or melee.
            // Blink, Teleport and the non-magic buff zone case keep steps as set above, the
            // BuffZone cutscene or none.
            if (Skill.UsageHeal(affectskill.usage) && !Skill.UsageDamage(affectskill.usage)) {
                steps = ActionCutscene.HealAction();
            } else if (affectskill.IDName.Equals("Lead")) {
                steps = ActionCutscene.LeadAction();
            } else if (affectskill.IDName.Equals("Blink")) {
                // do nothing
            } else if (affectskill.IDName.Equals("Teleport")) {
                // do nothing
            } else if (affectskill.IsMagic) {	// for magic
                steps = ActionCutscene.MagicAttack();
            } else if(affectskill.skillType == Skill.Type.Summon) {
                steps = ActionCutscene.SummonAction();
            } else if (affectskill.IsBuffZone) {// for debuff area
                // do nothing
            } else if (affectskill.skillType == Skill.Type.Tactical) {
                steps = ActionCutscene.MagicAttack();
            } else {
                steps = ActionCutscene.MeleeAttack();
            }
        }

        // Running the cutscene inline makes everything below wait until it finishes.
        while (steps != null && steps.MoveNext())
            yield return steps.Current;

        if (affectskill.skillType != Skill.Type.Song) {
            if (Skill.UsageDamage(skill.usage) || Skill.UsageDebuff(skill.usage)) {
                if (sc.isKnockEnemy) {
                    StartCoroutine(sc.RandomUnitSpeak(SceneController.SpeakEvent.knockEnemy, UnitID));
                } else {
                    StartCoroutine(sc.RandomUnitSpeak(SceneController.SpeakEvent.afterAttack, UnitID));
                }
            }
        }

        LineScript.Close();
        gameState.CurrentState = GameState.State.SelectUnit;
        // With God of War triggered and the unit alive it is not marked active, and lastGridPos
        // moves to the current cell so a next move starts here; the flag is spent in both cases.
        if (!godOfWarActivated || HP <= 0) {
            IsActived = true;
        } else {
            lastGridPos = gridPos;
        }
        godOfWarActivated = false;

        // Only team 0 advances the turn: outside co-op, unless the turn is over, the next unit is
        // selected, or this unit again when it is still ready.
        if (Team == 0) {
            if (actionEndingCallback != null) {
                actionEndingCallback();
            }
            
            if (!sc.IsCoOp) {
                if (!sc.panelInfo.actionList.CheckTurnOver()) {
                    if (IsActived)
                        sc.SelectNextUnit();
                    else
                        StageInputHandler.GetInstance().SelectUnitBypass(this);
                }
            } else {
                StageInputHandler.GetInstance().ChangeState<InitialState>();
            }
        }

        EnemyAI.unitIsActing = false;
        yield return null;
    }

    /// <summary>
    /// With a speaker and a roll of 0 to 50 out of 0 to 99, the unit shows its own line: a buff
    /// line for ally buffs or heals that do not also damage, otherwise an attack line that is also
    /// voiced. When no line is shown, a random unit speaks with a buff or before-attack event
    /// instead.
    /// </summary>
    void HandleCutInOrCV(Skill skill) {
        SceneController sc = SceneController.GetInstance();
        int rand = UnityEngine.Random.Range(0, 100);
        if (rand > -10) {
            bool cvHandled = false;
            if (rand <= 50 && Speaker != null) {
                string cv;
                bool tryToBattle = false;
                if (Skill.UsageAlly(skill.usage) && (Skill.UsageBuff(skill.usage) || Skill.UsageHeal(skill.usage)) &&
                    !(Skill.UsageHeal(skill.usage) && Skill.UsageDamage(skill.usage))) {
                    cv = BattleSpeaker.GetDialog(Speaker.DialogData.buff);
                } else {
                    cv = BattleSpeaker.GetDialog(Speaker.DialogData.CVAttack);
                    tryToBattle = true;
                }

                if (!string.IsNullOrEmpty(cv)) {
                    LineScript.Show(UnitID, cv);
                    if (tryToBattle) {
                        sc.SpeakerID_BeforeAtk = UnitID;
                        CVManager.GetInstance().CVSpeak(SceneController.SpeakEvent.CVAttack, this, cv);
                    }
                    cvHandled = true;
                }
            }

            if (!cvHandled) {
                if (Skill.UsageAlly(skill.usage) && (Skill.UsageBuff(skill.usage) || Skill.UsageHeal(skill.usage)) &&
                    !(Skill.UsageHeal(skill.usage) && Skill.UsageDamage(skill.usage)))
                    StartCoroutine(sc.RandomUnitSpeak(SceneController.SpeakEvent.buff, UnitID));
                else {
                    sc.SpeakerID_BeforeAtk = UnitID;
                    CVManager.GetInstance().CVSpeak(SceneController.SpeakEvent.beforeAttack, this, string.Empty);
                    StartCoroutine(sc.RandomUnitSpeak(SceneController.SpeakEvent.beforeAttack, UnitID));
                }
            }
        }
    }

    /// <summary>
    /// Walks the A* path one cell at a time, running or jumping by height, nudging friendly units
    /// aside and keeping the camera on the unit, then writes the target into gridPos and calls
    /// actionEndingCallback.
    /// </summary>
    System.Collections.IEnumerator MoveCoroutine() {
        SceneController sc = SceneController.GetInstance();
        GameState gameState = sc.gameState;
        Animation HorseAnim = null;
        Transform trans = transform;
        if (Horse != null)
            HorseAnim = Horse.animation;

        Point movTarget = new Point(moveX, moveY);
        SpatialAStar<Grid, Grid> pf = new SpatialAStar<Grid, Grid>(MapContainer.GetInstance().Grids);
        // The path runs from the current cell to the target; a null result logs and ends the
        // coroutine before anything moves.
        System.Collections.Generic.LinkedList<Grid> path = pf.Search(gridPos, movTarget, null, this);

        if (path == null) {
            Debug.LogError("Cell unreachable!!!!!!!!!!!!!!!");
            yield break;
        }
        yield return new WaitForSeconds(0.151f * waitingTimeFactor); // waiting for all removing cells

        foreach (Grid g in path)
            g.LitSwitch(true);
        // Every path cell lights up except the start, which is then dropped so the loop walks only
        // the cells to enter; each cell goes dark as it is reached.
        path.First.Value.LitSwitch(false);

        path.RemoveFirst();

        Vector3 target = transform.position;
        Vector3 origin = transform.position;
        float moveTime = 0.42f * waitingTimeFactor;
        float elaspedTime = 0f;

        while (path.Count > 0) {
            Grid g = path.First.Value;

            Vector3 dest = g.transform.position;
            target = new Vector3(dest.x, transform.position.y, g.transform.position.z);
            if (!dontTurn) {
                transform.LookAt(target);
            }
            path.RemoveFirst();

            bool isJump = false;
            // A height gap over 0.3 between the next cell and the current footing makes a jump: a
            // 0.55 step time, the Jump animation and a 0.3 s wait before the hop; otherwise a 0.35
            // run step.
            if (Mathf.Abs(g.Height - origin.y) > 0.3f) {
                moveTime = 0.55f * waitingTimeFactor;
                animCache.CrossFade("Jump", 0.2f * waitingTimeFactor);
                animation["Jump"].speed = moveTimeScale;
                animation["Run"].speed = moveTimeScale;
                if (HorseAnim != null) {
                    HorseAnim.CrossFade("Jump", 0.2f * waitingTimeFactor);
                    HorseAnim["Jump"].speed = moveTimeScale;
                    HorseAnim["Run"].speed = moveTimeScale;
                }

                yield return new WaitForSeconds(0.3f);
                isJump = true;
            } else {
                moveTime = 0.35f * waitingTimeFactor;
                animCache.CrossFade("Run", 0.3f * waitingTimeFactor);
                animation["Jump"].speed = moveTimeScale;
                animation["Run"].speed = moveTimeScale;
                if (HorseAnim != null) {
                    HorseAnim.CrossFade("Run", 0.3f * waitingTimeFactor);
                    HorseAnim["Jump"].speed = moveTimeScale;
                    HorseAnim["Run"].speed = moveTimeScale;
                }
            }

            Unit pass_unit = sc.GetUnit(g.pos);
            // A friendly unit on the cell sidesteps, holding 1.5 s for a jump and 0.6 s for a run.
            if (pass_unit != null && pass_unit != this && pass_unit.IsFriendly(this)) {
                if (isJump)
                    pass_unit.StartCoroutine(pass_unit.PassShift(1.5f));
                else
                    pass_unit.StartCoroutine(pass_unit.PassShift(0.6f));
            }

            elaspedTime = 0f;
            
            // Jumps are driven by tweens: up to 0.85 above the higher of the two heights during
            // the first 45% of the step, then down to the cell height over the next 65%, with x
            // and z moving linearly over the whole step.
            if (isJump) {
                Holoville.HOTween.TweenParms tp = new Holoville.HOTween.TweenParms();
                tp.Ease(Holoville.HOTween.EaseType.EaseOutCubic);
                tp.Prop("position", new Holoville.HOTween.Plugins.PlugVector3Y(Mathf.Max(g.Height, origin.y) + 0.85f));
                Holoville.HOTween.HOTween.To(trans, moveTime * 0.45f, tp);

                tp = new Holoville.HOTween.TweenParms();
                tp.Prop("position", new Holoville.HOTween.Plugins.PlugVector3Y(g.Height));
                tp.Ease(Holoville.HOTween.EaseType.EaseInCubic);
                tp.Delay(moveTime * 0.45f);
                Holoville.HOTween.HOTween.To(trans, moveTime * 0.65f, tp);

                tp = new Holoville.HOTween.TweenParms();
                tp.Prop("position", new Holoville.HOTween.Plugins.PlugVector3X(target.x));
                tp.Ease(Holoville.HOTween.EaseType.Linear);
                Holoville.HOTween.HOTween.To(trans, moveTime, tp);

                tp = new Holoville.HOTween.TweenParms();
                tp.Prop("position", new Holoville.HOTween.Plugins.PlugVector3Z(target.z));
                tp.Ease(Holoville.HOTween.EaseType.Linear);
                Holoville.HOTween.HOTween.To(trans, moveTime, tp);
            }

            // Runs are interpolated here frame by frame; for jumps the tweens move the unit and
            // this loop only keeps the camera following.
            while (elaspedTime < moveTime) {
                elaspedTime += Time.deltaTime;
                float inter = Mathf.Min(1f, elaspedTime / moveTime);
                Vector3 pos = origin + inter * (target - origin);
                if (!isJump)
                    trans.position = pos;

                sc.MainCamera.LookAt(ShiftCameraPos(trans.position), false);

                yield return null;
            }

            if (isJump)
                yield return new WaitForSeconds(0.21f * waitingTimeFactor);

            // Snapping to the exact cell position and height keeps each step starting from the
            // true cell rather than the last interpolated frame.
            target.y = g.Height;
            trans.position = target;
            origin = target;
            g.LitSwitch(false);

            if (isJump) {
                yield return new WaitForSeconds(0.2f * waitingTimeFactor);
                animCache.CrossFade("Idle", 0.12f);
                if (HorseAnim != null)
                    HorseAnim.CrossFade("Idle", 0.12f);
                yield return new WaitForSeconds(0.351f * waitingTimeFactor);
            }
        }

        sc.MainCamera.LookAt(transform.position, false);

        animCache.CrossFade("Idle", 0.3f * waitingTimeFactor);
        if (HorseAnim != null)
            HorseAnim.CrossFade("Idle", 0.3f * waitingTimeFactor);

        gridPos.X = moveX;
        gridPos.Y = moveY;
        
        // EnemyAI.unitIsActing is cleared here when CurrentTurn is not 0, in co-op, playback or
        // auto-play; otherwise it is left for other code.
        if (gameState.CurrentTurn != 0
        || sc.IsCoOp || sc.playback
            || sc.IsInAutoPlay) {
            EnemyAI.unitIsActing = false;
        }

        if (actionEndingCallback != null) {
            actionEndingCallback();
        }
    }

    /// <summary>
    /// Applies one battle result to u: heal, damage with optional life steal, block or dodge, each
    /// with display, effects, animation and battle log, then death when HP reached 0 and checkDeath
    /// is set.
    /// </summary>
    public IEnumerator Wounding(BattleLogic.BattleInfo info, Unit u, bool checkDeath = true, int skillID = -1) {
        SceneController sc = SceneController.GetInstance();
        isWounding = true;
        GameState gs = sc.gameState;
        Unit caster = sc.GetUnitWithIdx(info.SubjectUnitIdx);
        Skill skill = null;
        // The skill used for hit effects is the current skill resolved for the caster at the
        // target cell, unless a skillID is given.
        if (skillID < 0) {
            skill = gs.CurrentSkill.GetAffectSkill(caster, gs.CurrentTargetGrid.pos);
        } else {
            skill = Skill.GetSkill(skillID);
        }


        if (info.Result == BattleLogic.BattleInfo.BattleResult.Heal) {
            u.HP = Mathf.Clamp(
                 (int)u.HP + DeEncode.BattleDecryptFast(info.Damage), 0, (int)u.MaxHP);
            if (caster != null)
                sc.LogBattle(0, caster.UnitID, 1, DeEncode.BattleDecryptFast(info.Damage), 0, u.UnitID);
            else
                sc.LogBattle(0, -1, 1, DeEncode.BattleDecryptFast(info.Damage), 0, u.UnitID);
            string fxName = skill.GetHitFX((int)gs.CurrentSkill.Lv);
            if (!string.IsNullOrEmpty(fxName)) {
                GameObject hit = Instantiate(sc.GetVFXPrefab(fxName), u.transform.position, Quaternion.identity) as GameObject; // hit normal effect
            }

            if (!string.IsNullOrEmpty(info.extraFXName)) {
                GameObject hit = Instantiate(sc.GetVFXPrefab(info.extraFXName), u.transform.position, Quaternion.identity) as GameObject; // hit additional effect
            }

            // A false return from PopDamageDisplay ends the coroutine at once, skipping everything
            // below.
            if (!sc.PopDamageDisplay(u, info))
                yield break;
        }

        if (info.isDealingDamage()) { // Lose HP
            if (sc.AliveTactics.UseUnit == this)
                sc.AliveTactics.StopSinging();

            // Sudden death becomes damage of MaxHP + 1, so the clamp takes HP to 0 from any HP up
            // to MaxHP.
            if (info.isSuddenDeath()) {
                info.Damage = DeEncode.BattleEncryptFast(u.MaxHP + 1);
            }
            u.HP = Mathf.Clamp(
                 (int)u.HP - DeEncode.BattleDecryptFast(info.Damage), 0, (int)u.MaxHP);

            if (!sc.PopDamageDisplay(u, info))
                yield break;
            // Life steal heals the acting unit based on half the damage: a hit of 40 passes 20
            // with the stealer's recover score to BattleLogic.HealCalculator.
            if (info.Result == BattleLogic.BattleInfo.BattleResult.LifeSteal) {
                Unit lifeStealTarget = sc.gameState.CurrentUnit;

                if (lifeStealTarget != null) {
                    int oldHP = (int)lifeStealTarget.HP;
                    int realDamage = DeEncode.BattleDecryptFast(info.Damage);
                    BattleLogic.BattleInfo.BattleResult br = info.Result; 
                    int healPoint = BattleLogic.HealCalculator(DeEncode.BattleDecryptFast(info.Damage) / 2f, 
						ClientData.GetSS_Recover(null, lifeStealTarget), lifeStealTarget);
                    // When the stealer's passive turns heals into damage for this skill, the same
                    // amount is taken from it instead.
                    if (lifeStealTarget.passiveSkills.isHealGiveDamage(skill)) {
                        lifeStealTarget.HP = Mathf.Clamp((int)lifeStealTarget.HP - healPoint, 0, (int)lifeStealTarget.MaxHP);
                        // change to damage
                        info.BPassiveSkillId = lifeStealTarget.passiveSkills.id;
                        info.Result = BattleLogic.BattleInfo.BattleResult.Damage;
                        info.Damage = DeEncode.BattleEncryptFast(oldHP - (int)lifeStealTarget.HP);
                    } else {
                        lifeStealTarget.HP = Mathf.Clamp((int)lifeStealTarget.HP + healPoint, 0, (int)lifeStealTarget.MaxHP);
                        info.Result = BattleLogic.BattleInfo.BattleResult.Heal;
                        info.Damage = DeEncode.BattleEncryptFast((int)lifeStealTarget.HP - oldHP);
                    }
                    if (!sc.PopDamageDisplay(lifeStealTarget, info))
                        yield break;

                    // Restores the original result and damage so the effects and the battle log
                    // below report the target's loss.
                    info.Result = br;
                    info.Damage = DeEncode.BattleEncryptFast(realDamage);

                    GameObject hit = Instantiate(sc.GetVFXPrefab("FX/Skill/Heal4"), lifeStealTarget.transform.position, Quaternion.identity) as GameObject;
                }
            }

            if (DeEncode.BattleDecryptFast(info.Damage) > 0) {
                u.PlayAnimation("Wound");
            }

            
            // A skill counter plays a trigger effect named after its buff id when that prefab
            // exists, otherwise the generic one.
            if (info.skillCounterBuffID > -1) {
                GameObject skillCounterFX = sc.GetVFXPrefab("extFX0/SkillCounterTrigger_" + info.skillCounterBuffID);

                if (skillCounterFX == null) {
                    GameObject hit = Instantiate(sc.GetVFXPrefab("extFX0/SkillCounterTrigger"), u.transform.position, Quaternion.identity) as GameObject; // hit additional effect
                } else {
                    GameObject hit = Instantiate(skillCounterFX, u.transform.position, Quaternion.identity) as GameObject; // hit additional effect
                }
            }
			
            string fxName = skill.GetHitFX((int)gs.CurrentSkill.Lv);
            if (!string.IsNullOrEmpty(fxName)) {
                GameObject hit = Instantiate(sc.GetVFXPrefab(fxName), u.transform.position, Quaternion.identity) as GameObject; // hit normal effect
            }

            if (!string.IsNullOrEmpty(info.extraFXName)) {
                GameObject hit = Instantiate(sc.GetVFXPrefab(info.extraFXName), u.transform.position, Quaternion.identity) as GameObject; // hit additional effect
            }

            if (caster != null) {
                sc.LogBattle(0, caster.UnitID, 0, DeEncode.BattleDecryptFast(info.Damage), 0, u.UnitID);
            } else {
                sc.LogBattle(0, -1, 0, DeEncode.BattleDecryptFast(info.Damage), 0, u.UnitID);
            }

            yield return new WaitForSeconds(0.51f);
            u.PlayAnimation("Idle");
        }

        if (info.Result == BattleLogic.BattleInfo.BattleResult.Block) {

            if (!sc.PopDamageDisplay(u, info))
                yield break;
            u.animCache.CrossFade("Block", 0.2f * waitingTimeFactor);
            
            SceneController.GetInstance().MainCamera.Shake();
            SystemSFX.GetInstance().Play(audio, SFXBlock);
            yield return new WaitForSeconds(0.6f);
            u.animCache.CrossFade("Idle", 0.3f * waitingTimeFactor);
        }

        if (info.Result == BattleLogic.BattleInfo.BattleResult.Flee) {

            if (!sc.PopDamageDisplay(u, info))
                yield break;
            u.animCache.CrossFade("Dodge", 0.2f * waitingTimeFactor);
            yield return new WaitForSeconds(1.1f);
            u.animCache.CrossFade("Idle", 0.3f * waitingTimeFactor);
        }

        // Deferring death with checkDeath false leaves a unit at 0 HP on the field until something
        // else calls Death.
        if (checkDeath && u.HP <= 0) {
            Death(u);
        }

        isWounding = false;
        sc.UpdateGvEUI();
    }
    
    // Pure Remove Unit, no dead animation
    public void DeathNoAnim(Unit u) {
        // Removes a unit at once with no speech, dead-unit record or fade: props through
        // RemoveProp with a refresh of their cell's effects, others through RemoveUnit. The quest
        // goal, normal buff effects, song effects and place buffs are cleared on this instance;
        // debuffs and deactivation on u.
        if (u.isProp) {
            SceneController.GetInstance().RemoveProp(u);
            MapContainer.GetInstance().Grids[u.gridPos.X, u.gridPos.Y].UpdateFXGridPos();
        } else {
            SceneController.GetInstance().RemoveUnit(u);
        }

        if (questGoal != null)
            questGoal.enabled = false;


        if (normalBuffsEffect != null)
            foreach (KeyValuePair<int, BuffEffect> bPair in normalBuffsEffect) {
                bPair.Value.BuffFX.CloseBuff();
            }

        BattleThumbnail.Disable(this);
        u.RemoveAllDebuff();
        if (songBuffsEffect != null)
            songBuffsEffect.Clear();
        if (u.Team == 0)
            SceneController.GetInstance().numNonEnemyDeath++;
        u.gameObject.SetActive(false);

        // Every buff is dropped here, closing place buff effects along the way.
        if (buffs != null && placeBuffsEffect != null) {
            buffs.RemoveAll(eb => {
                if (placeBuffsEffect.ContainsKey(eb.id)) {
                    placeBuffsEffect [eb.id].BuffFX.CloseBuff ();
                    placeBuffsEffect.Remove (eb.id);
                }
                return true;
            });
        }
    }
    
    /// <summary>
    /// Handles a death: a speaker may react, the unit is recorded for the turn and removed, its
    /// effects and buffs are cleared, the fade-out may start, and friendly units' AllyDead passives
    /// fire. As in DeathNoAnim, some cleanup acts on this instance and some on u.
    /// </summary>
    public void Death(Unit u) {
        SceneController sc = SceneController.GetInstance();
        Unit speaker = sc.RandomSpeakingUnit();
        if (speaker != null) {
            if (!speaker.IsFriendly(u)) {
                sc.isKnockEnemy = true;
                CoroutineHub.GetInstance().StartCoroutine(sc.UnitSpeak(speaker, SceneController.SpeakEvent.allyKnockEnemy));
            } else if (speaker == u) {
                CoroutineHub.GetInstance().StartCoroutine(sc.UnitSpeak(speaker, SceneController.SpeakEvent.retreat));
            }
        }

        // Recorded once per turn however often Death runs for it.
        if (!sc.CurrentTurnDeadUnits.Contains(u))
            sc.CurrentTurnDeadUnits.Add(u);

        if (u.isProp) {
            sc.RemoveProp(u);
            MapContainer.GetInstance().Grids[u.gridPos.X, u.gridPos.Y].UpdateFXGridPos();
        } else {
            sc.RemoveUnit(u);
        }

        BattleThumbnail.Disable(this);

        if (questGoal != null)
            questGoal.enabled = false;


        if (normalBuffsEffect != null)
            foreach (KeyValuePair<int, BuffEffect> bPair in normalBuffsEffect) {
                bPair.Value.BuffFX.CloseBuff();
            }

        u.RemoveAllDebuff();
        if (songBuffsEffect != null)
            songBuffsEffect.Clear();
        if (u.Team == 0)
            sc.numNonEnemyDeath++;
        // The fade-out starts at most once at a time, and not when the game is ending while
        // MiscUtilities.BitFlagAnd(sc.quest.miscFlag, 1) holds.
        if (!dying) {
            if (!sc.gameIsEnding || !MiscUtilities.BitFlagAnd(sc.quest.miscFlag, 1))
                CoroutineHub.GetInstance ().StartCoroutine (u.DeadCorountine ());
        }
        

        if (buffs != null && placeBuffsEffect != null) {
            buffs.RemoveAll(eb => {
                if (placeBuffsEffect.ContainsKey(eb.id)) {
                    placeBuffsEffect [eb.id].BuffFX.CloseBuff ();
                    placeBuffsEffect.Remove (eb.id);
                }
                return true;
            });
        }

        // AllyDead passives fire once per unit, guarded by isDead: each other friendly unit whose
        // effect occurs gets the buffs listed in the effect's params, skipping negative ids, as
        // both giver and target.
        if (!isDead) {
            foreach (Unit u0 in sc.Units) {
                if (u0.IsFriendly (u) && u0 != u) {
                    int passiveEnabled = u0.passiveSkills.id;
                    PassiveSkill.Effect passiveEffect = null;
                    List<int> param = null;

                    passiveEffect = u0.passiveSkills.getPSEffect (Faction.Player, PassiveSkill.TriggerTime.AllyDead, PassiveSkill.Type.Buff, PassiveSkill.TypeEffect.Giving);
                    if (passiveEffect != null && passiveEffect.isOccurrence ()) {
                        param = passiveEffect.getParam();
                        if (param == null || param.Count <= 0)
                            return;

                        sc.panelInfo.SetPassiveSkills(passiveEnabled, -1);

                        for (int i = 0; i < param.Count; ++i) {
                            if (param [i] < 0)
                                continue;

                            BattleLogic.HandleBuff (u0, u0, param [i]);
                        }
                    }
                }
            }
        }

        isDead = true;
    }

    private bool dying = false;
    
    /// <summary>
    /// Plays the Dead animation for non-props, spawns the dead effect just above the unit, swaps
    /// every material for one shared additive material (keeping the originals in the cache lists),
    /// fades it out and deactivates the object.
    /// </summary>
    private IEnumerator DeadCorountine() {
        dying = true;
        if (!isProp)
            animCache.CrossFade("Dead", 0.3f * waitingTimeFactor);
        yield return new WaitForSeconds(0.5f);
        GameObject hit = Instantiate(SceneController.GetInstance().GetVFXPrefab("FX/Dead")) as GameObject;
        if (hit != null) {
            hit.transform.position = transform.position;
            hit.transform.Translate(new Vector3(0, 0.1f, 0));
        }
        yield return new WaitForSeconds(0.5f);
        MeshRenderer[] MeshRenderers = gameObject.GetComponentsInChildren<MeshRenderer>();
        SkinnedMeshRenderer[] SkinnedMeshRenderers = gameObject.GetComponentsInChildren<SkinnedMeshRenderer>();
        Shader shader = Shader.Find("Particles/Additive");
        Material mat = new Material(shader);

        if (meshMatCaches == null) {
            meshMatCaches = new List<Material> ();
        }
        if (skinMeshMatCaches == null) {
            skinMeshMatCaches = new List<Material> ();
        }
        meshMatCaches.Clear();
        skinMeshMatCaches.Clear();

        foreach (MeshRenderer m in MeshRenderers) {
            meshMatCaches.Add(m.material);
            m.material = mat;
        }
        foreach (SkinnedMeshRenderer m in SkinnedMeshRenderers) {
            skinMeshMatCaches.Add(m.material);
            m.material = mat;
        }

        GameObject go = this.gameObject;
        float f = 1f;
        // Alpha drops by half per second, so the fade lasts about two seconds.
        while (f > 0f) {
            f -= Time.deltaTime * 0.5f;
            mat.SetColor("_TintColor", new Color(1f, 1f, 0.3f, f));
            yield return null;
        }

        yield return new WaitForSeconds(0.15f);

        if (go != null) {
            gameObject.SetActive(false);
            isWounding = false;
            dying = false;
        }
    }
    
    /// <summary>
    /// Lights the cells the resolved skill would hit, the whole map's valid cells for songs,
    /// collects them into CurrentEffectedGrids and aims the camera halfway between the unit and the
    /// first effected cell at its height. No effect cells only logs a warning.
    /// </summary>
    public void PrepareAttack(Point target) {
        SceneController sc = SceneController.GetInstance();
        GameState gs = sc.gameState;
        Skill atkSkill = gs.CurrentSkill.GetAffectSkill(
            this,
            target);
        if (atkSkill.IsSong)
            sc.LightUpGlobalCells(atkSkill.usage, this, Grid.FXState.EffectCell);
        else
            sc.LightUpEffectCells(this, target, atkSkill);
			
        if (gs.CurrentEffectedGrids == null) {
            gs.CurrentEffectedGrids = new List<Grid> ();
        }

        sc.GetCellsOfState(ref gs.CurrentEffectedGrids, Grid.FXState.EffectCell);

        if (gs.CurrentEffectedGrids.Count == 0) {
            Debug.LogWarning("No effect cells!!");
            return;
        }

        Vector3 destCenter = gs.CurrentEffectedGrids[0].transform.position;
        destCenter.y += gs.CurrentEffectedGrids[0].Height;
        Vector3 cent = (destCenter + transform.position) / 2f;

        sc.MainCamera.LookAt(cent, false);
    }

    /// <summary>
    /// Relies on effect cells lit earlier, normally by PrepareAttack. Input stays disabled until
    /// the action's ending callback restores InitialState.
    /// </summary>
    public void UseSkill() {
        GameState gs = SceneController.GetInstance().gameState;
        if (gs.CurrentEffectedGrids == null) {
            gs.CurrentEffectedGrids = new List<Grid> ();
        }
        SceneController.GetInstance().GetCellsOfState(ref gs.CurrentEffectedGrids, Grid.FXState.EffectCell);

        if (gs.CurrentEffectedGrids.Count == 0) {
            Debug.LogError("No effect cells!!");
            return;
        }

        Vector3 destCenter = gs.CurrentEffectedGrids[0].transform.position;
        destCenter.y += gs.CurrentEffectedGrids[0].Height;
        Vector3 cent = (destCenter + transform.position) / 2f;

        SceneController.GetInstance().MainCamera.LookAt(cent, false);
        StageInputHandler.GetInstance().ChangeState<DisabledState>();

        actionEndingCallback = () => {
            StageInputHandler.GetInstance().ChangeState<InitialState>();
        };
        StartCoroutine(ActionCoroutine());
    }

    /// <summary>
    /// Skips clips the unit does not have; the horse follows only when it has the same clip.
    /// </summary>
    public void PlayAnimation(string animName, float crossFadeTime = 0.3f) {
        if (animation.GetClip(animName) == null)
            return;

        animation.CrossFade(animName, crossFadeTime);

        if (Horse != null && Horse.animation.GetClip(animName) != null)
            Horse.animation.CrossFade(animName, crossFadeTime);
    }
    
    /// <summary>
    /// -2 for units off team 0, without user data, or whose skill is not owned.
    /// </summary>
    private int GetMySkillLv(int id) {
        if (Team != 0 || ClientData.instance.UserData == null)
            return -2;

        SkillObject skillObj = ClientData.instance.UserData.skillObjs.Find(so => so.id == id);
        if (skillObj == null)
            return -2;

        return skillObj.GetLv();
    }
    
    /// <summary>
    /// Physics is set for every unit; in StageMode it then resolves the weapon, adds the shadow,
    /// team ring and unit panel, the speaker, class config, skill list and passive skill, and
    /// finally computes stats in initUnitValue.
    /// </summary>
    public void Start() {
        if (UniqueBattleFieldID==-1) {
           //if no id, create id
           UniqueBattleFieldID = UnityEngine.Random.Range(1, 2147483646);
        }
        rigidbody.isKinematic = true;
        rigidbody.useGravity = false;
        // Outside StageMode setup stops after the physics settings.
        if (GlobalStates.CurrentMode != GlobalStates.Mode.StageMode)
            return;

        //weapon
        if ( ClientData.instance.UserData != null ) {
            // Own team-0 units take the weapon from their own unit record; other team 0 or 1 units
            // not owned by AI take the cached leader equipment unless a weapon was already set.
            if(Team == 0 && ownerUID == ClientData.instance.UserData.UID ) { // my unit
                UnitObject obj = ClientData.instance.GetUnit(UnitID);
                Weapon = obj == null || string.IsNullOrEmpty( obj.weapon ) ? null : ClientData.instance.weaponSystem.GetEquipment( obj.weapon, UnitID);
            } else if ( Team == 0 || Team == 1 ) { //other player's unit
                if( ownerUID != "AI" && Weapon == null ) {
                    Weapon = ClientData.instance.weaponSystem.GetUserCacheLeaderEquipment( ownerUID, UnitID ) ;
                }
            }
        }
                    
        gameObject.AddComponent<FS_ShadowSimple>();

        GameObject unitPanel = null;
        panel = null;
        if (buffs == null) {
            buffs = new List<EquippedBuff> ();
        }
        SceneController sc = SceneController.GetInstance();
        
        if (sc != null) {
            collider.enabled = false;

            GameObject go = (UnityEngine.Object.Instantiate(sc.GetVFXPrefab("FX/TeamRing")) as GameObject);
            fxMarker = go.GetComponent<FXMarker>();
            fxMarker.transform.position = transform.position;
            Vector3 markerLPos = fxMarker.transform.localPosition;
            // The team ring sits 0.42 above the unit's origin and is parented so it follows the
            // unit.
            markerLPos.y += 0.42f;
            fxMarker.transform.localPosition = markerLPos;
            fxMarker.transform.parent = transform;
            fxMarker.Team = Team;

            unitPanel = Instantiate(sc.GetVFXPrefab("UI/Prefab/UnitPanel")) as GameObject;   
            unitPanel.transform.parent = SceneController.GetInstance().UnitPanelLayer.transform;

            panel = unitPanel.GetComponent<UnitPanel>();
            panel.Owner = this;
            panel.Camera = SceneController.GetInstance().MainCamera.gameObject.GetComponent<Camera>();
        } else {
            // summon in battlefield, generate from summon skill
            Horse horse = GetComponentInChildren<Horse>();
            if (horse != null)
                Destroy(horse.gameObject);
            Destroy(this);
            return;
        }
        
        if (UnitID < 0) {
            Debug.LogError("Invalid unit ID!!");
            return;
        }
        
        Speaker = gameObject.AddComponent<BattleSpeaker>();
        Speaker.UnitID = UnitID;
        Speaker.Init();
        // A speaker that fails to init is removed; with Speaker null, HandleCutInOrCV skips
        // personal lines.
        if (Speaker.IsFailed) {
            Destroy(Speaker);
            Speaker = null;
        }
        
        UnitDataObject udo = !isProp ? ClientData.GetUnitData(UnitID) : ClientData.GetPropData(UnitID);

        // Props load no class config and join team 2, the Neutral faction.
        if (!isProp) {
            if (udo != null)
                LoadClassConfig(udo._class);
        } else
            Team = 2;
        
        if (udo == null) {
            Debug.LogError("Missing unit data for " + UnitID);
            return;
        }

        if (Skills == null) { // New EquipSkills, init Skills.
            Skills = new List<EquipSkill>();
        }
        // Skills are built only when nothing was assigned before: fixed skills with unlimited
        // stock; then, when user and unit records exist on team 0, the three equipped slots not
        // already fixed, each with its owned count or 0; then the weapon skill, unlimited.
        if (Skills.Count == 0) {

            for (int i = 0; i < udo.fixedSkill.Count; ++i)
                Skills.Add(new EquipSkill(udo.fixedSkill[i], -2, GetMySkillLv(udo.fixedSkill[i])));

            UserDataObject uo = ClientData.instance.UserData;
            UnitObject uoo = ClientData.instance.GetUnit(UnitID);
            if (uo != null && uoo != null && Team == 0) {
                int[] skillEquip = new int[] { uoo.skill1, uoo.skill2, uoo.skill3 };
                for (int i = 0; i < skillEquip.Length; ++i) {
                    int uoSkill = skillEquip[i];
                    int count = 0;

                    if (uoSkill < 0 || udo.fixedSkill.Contains(uoSkill))
                        continue;

                    ObjectContainer oc = uo.skills.Find(p => p.id == uoSkill);
                    
                    if (oc != null) {
                        count = oc.num;
                    }

                    Skills.Add(new EquipSkill(uoSkill, count, GetMySkillLv(uoSkill)));
                }
            } 

            // add weapon skill
            WeaponObject wo = Weapon == null ? null : Weapon;

            if (wo != null && wo.skill >= 0)
                Skills.Add( new EquipSkill( wo.skill, -2, GetMySkillLv(wo.skill)));

        } else if ( Team == 0 || Team == 1 ) {
            WeaponObject wo = Weapon == null ? null : Weapon;

            if( wo != null && wo.skill >= 0) {
                EquipSkill wos = Skills.Find( s => s.skill.id == wo.skill );
                if( wos == null )
                    Skills.Add( new EquipSkill( wo.skill, -2, GetMySkillLv(wo.skill)));
            }
        }

        
        // Must precede initUnitValue, which reads the TimeBackTrack effect from it.
        passiveSkills = PassiveSkill.GetPassive(udo.passiveSkill);
        
        initUnitValue();
    }

    /// <summary>
    /// Loads the class's sounds, falling back to default clips for whoop, hit, block and critical,
    /// and adds its animation clips under their names, remapped by unit and weapon type when
    /// StaticAnimSetting exists. GetWeaponTypeAndEquip also fits the weapon models, so Weapon must
    /// already be set.
    /// </summary>
    private void LoadClassConfig(int classID) {
        Animation anim = GetComponent<Animation>();
        if (anim == null) {
            Debug.LogError("Unit " + UnitID + " need anim component");
            return;
        }

        ClientData.ClassConfig ccf = ClientData.instance.BakeClassConfig(classID);

        if (ccf != null) {
            if (ccf.sfx != null) {
                if (!string.IsNullOrEmpty(ccf.sfx.Jump))
                    SFXJump = AssetManager.GetInstance().LoadAudioClip(ccf.sfx.Jump);
                if (!string.IsNullOrEmpty(ccf.sfx.fall))
                    SFXFall = AssetManager.GetInstance().LoadAudioClip(ccf.sfx.fall);
                if (!string.IsNullOrEmpty(ccf.sfx.step))
                    SFXStep = AssetManager.GetInstance().LoadAudioClip(ccf.sfx.step);
                if (!string.IsNullOrEmpty(ccf.sfx.whoop))
                    SFXWhoop = AssetManager.GetInstance().LoadAudioClip(ccf.sfx.whoop);
                else
                    SFXWhoop = AssetManager.GetInstance().LoadAudioClip("SFX/Whoop");
                if (!string.IsNullOrEmpty(ccf.sfx.hit))
                    SFXHit = AssetManager.GetInstance().LoadAudioClip(ccf.sfx.hit);
                else
                    SFXHit = AssetManager.GetInstance().LoadAudioClip("SFX/Hit");
                if (!string.IsNullOrEmpty(ccf.sfx.block))
                    SFXBlock = AssetManager.GetInstance().LoadAudioClip(ccf.sfx.block);
                else
                    SFXBlock = AssetManager.GetInstance().LoadAudioClip("SFX/Block");
                if (!string.IsNullOrEmpty(ccf.sfx.critical))
                    SFXCriticalHit = AssetManager.GetInstance().LoadAudioClip(ccf.sfx.critical);
                else
                    SFXCriticalHit = AssetManager.GetInstance().LoadAudioClip("SFX/CriHit");
            }
            
            int wType = GetWeaponTypeAndEquip();
            Dictionary<string, string> overrideMap = null;
            overrideMap = ClientData.instance.StaticAnimSetting != null ? ClientData.instance.StaticAnimSetting.OverrideMapping(UnitID, wType, ccf.animation) : ccf.animation;
            if (overrideMap != null) {
                foreach (KeyValuePair<string, string> kvp in overrideMap) {
                    AnimationClip acp = AssetManager.GetInstance().LoadAnimClip(kvp.Value);

                    if (acp == null)
                        Debug.LogError("AnimClip \"" + kvp.Value + "\" not found!!");
                    else
                        anim.AddClip(acp, kvp.Key);
                }
            }
        }

        anim.Play("Idle");
        // Starting Idle at a random point up to 80% into the clip keeps neighbouring units from
        // idling in step.
        StartCoroutine(MiscUtilities.DelayedLambda0Arg(0.02f, () => {
                float f = UnityEngine.Random.Range(0f, 0.8f);
                AnimationState state = anim["Idle"];
                state.normalizedTime = f;
            }));
    }
    
    /// <summary>
    /// Returns the weapon's design type, or -1 without a weapon or design data, and fits the main
    /// and sub models onto the matching weapon slots.
    /// </summary>
    private int GetWeaponTypeAndEquip() {
        int weaponType = -1;
        WeapenModelName weaponModel = null;

        UnitObject obj = ClientData.instance.GetUnit(UnitID);
        string weaponID = null;
        if (obj != null)
            weaponID = obj.weapon;

        WeaponObject wo = Weapon == null ? null : Weapon;
        if (wo != null ) {
            WeaponDesignData wdd = ClientData.instance.weaponDesignTable.GetWeaponDesignData( wo.id );
            if (wdd != null) {
                weaponType = wdd.type;
            }
            weaponModel = ClientData.instance.weaponSystem.GetWeaponModelName( wo );
        } 
        
        if (weaponModel != null) {
            WeaponSlot[] ws = GetComponentsInChildren<WeaponSlot>();
            if (ws != null && ws.Length > 0) {
                for (int i = 0; i < ws.Length; ++i) {
                    if (ws[i].isMainHand) {
                        ws[i].EquipWeapon(weaponModel.mainMoedl); // mainModel		    
                    } else {
                        ws[i].EquipWeapon(weaponModel.subModel); // submodel						
                    }
                }       
            }
        }
        
        return weaponType;
    }
    
    void Update() {
    
    }

    void OnMouseDown() {
    }

    void OnMouseUp() {
    }

}
