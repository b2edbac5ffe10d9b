/*
 * Stages combat skill actions on the grid map as Unity coroutines: camera moves, unit animations,
 * one-time cutscenes, timed pauses, and the applying of BattleLogic results through Unit.Wounding,
 * morale changes and voice lines. The public entry points read the acting unit, skill, target grid
 * and affected grids from SceneController's GameState. MeleeAttack sorts its targets and hands
 * them to PhysicalAttackAct, which runs hits, counters and combos. Nested coroutines are driven
 * inline by pumping MoveNext and re-yielding Current, so a counter or combo plays in order inside
 * the caller's coroutine. The static handledUnits set and actionEndingCallback are shared by every
 * entry point.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Holoville.HOTween;

/// <summary>
/// Combat Actions Cutscene and Execution
/// </summary>
public class ActionCutscene
{
    /// <summary>
    /// Called once and then cleared at the end of SongAction, HealAction, MagicAttack, BuffZone and
    /// SummonAction; MeleeAttack and LeadAction neither call nor clear it, so a callback set before
    /// them stays pending for the next action that does.
    /// </summary>
    public static Action actionEndingCallback = null;

    /// <summary>
    /// Units already handled while scanning affected grids, so a unit standing on several affected
    /// grids is processed once; each scanning entry point clears it before its loop.
    /// </summary>
    private static HashSet<Unit> handledUnits = new HashSet<Unit>();

    /// <summary>
    /// Plays one physical skill from attacker against targets. With no battleInfos it computes
    /// every hit's result up front, collecting counters, skill counters and special counters.
    /// Special counters play first; then the cutscene, animation and hit replay run, followed by
    /// any combo, skill counters, normal counters and a buff voice line. Counters call this method
    /// again with the counterer as attacker and a one-element target list.
    /// </summary>
    public static IEnumerator PhysicalAttackAct(Unit attacker, Unit.EquipSkill eSkill, List<Unit> targets, Grid targetGrid, List<BattleLogic.BattleInfo> battleInfos = null)
    {
        // A dead attacker does nothing; this also ends a queued counter whose counterer died
        // earlier in the exchange.
        if (attacker.HP <= 0)
        {
            yield break;
        }
        // This edits the caller's list in place, so MeleeAttack's later passive checks only see
        // targets that were alive when the attack began.
        targets.RemoveAll(u => u.HP <= 0);
        if (targets.Count == 0)
        {
            yield break;
        }

        MapContainer mc = MapContainer.GetInstance();
        SceneController sc = SceneController.GetInstance();

        // Results, animation name, multi-hit and move values come from this affect skill, while
        // SkillBoard and the cutscene use eSkill.skill.
        Skill skill = eSkill.GetAffectSkill(attacker, targetGrid.pos);

        // When supplied, infos is the caller's own list; the replay loop below reads it in the
        // same hit-major layout that the precompute loop writes.
        List<BattleLogic.BattleInfo> infos = battleInfos ?? new List<BattleLogic.BattleInfo>();
        // Stays -1 unless the precompute loop runs with a SelfMove skill, so supplied results
        // never make the attacker dash.
        int assultIndex = -1;
        List<Unit> sCounteringUnits = null;

        // Each unit list is parallel to the info list declared with it: counteringUnits[k] goes
        // with counterInfos[k], and skillCounteringUnits likewise.
        List<Unit> counteringUnits = new List<Unit>();
        List<BattleLogic.BattleInfo> counterInfos = new List<BattleLogic.BattleInfo>();

        List<Unit> skillCounteringUnits = new List<Unit>();
        List<BattleLogic.BattleInfo> skillCounterInfos = new List<BattleLogic.BattleInfo>();

        // Filled during the first pass of the replay loop and handed to ComboAttackAct, which
        // reads all three lists by the same position.
        List<Unit> comboUnits = new List<Unit>();
        List<Skill> comboSkills = new List<Skill>();
        List<BattleLogic.BattleInfo> comboInfos = new List<BattleLogic.BattleInfo>();
        
        // Running damage per target, in step with targets; it is passed into every GetResult call,
        // including combo results, so later hits can take earlier damage into account.
        List<int> totalDamages = new List<int>();
        for (int i = 0; i < targets.Count; i++)
        {
            totalDamages.Add(0);
        }

        // Responses such as counters, combos and support shots are marked here; the flag is passed
        // on to GetResult and also blocks combo gathering.
        bool notCounterable = skill.IDName.Equals("Counter Attack") || skill.IDName.Equals("Combo Attack") || skill.IDName.Equals("Support Shot");
        bool isCounter = skill.IDName.Equals("Counter Attack");
        // Keeps the hit count between 1 and 50: a skill with multiHit 0 hits once, one with 80
        // hits 50 times.
        int multiHit = Mathf.Clamp(skill.multiHit, 1, 50);

        // The precompute phase and its camera and SkillBoard setup only run when the caller
        // supplied no results.
        if (battleInfos == null)
        {
            SkillBoard.Show(eSkill.skill.id);

            // The attacker's own height is used so that LookAt only turns the unit around its
            // vertical axis.
            Vector3 targetPos = new Vector3(targetGrid.transform.position.x, attacker.transform.position.y, targetGrid.transform.position.z);
            if (!attacker.dontTurn)
            {
                attacker.transform.LookAt(targetPos);
            }
            sc.MainCamera.LookAt(targetPos, false);
            // Narrows the field of view by 3 from the original; Zoom(0.0f) after the hits restores
            // it.
            sc.MainCamera.Zoom(sc.MainCamera.OriginalFoV - 3);

            GameState gs = SceneController.GetInstance().gameState;
            // Results are stored hit-major: with 2 targets and 3 hits, the second hit on target 0
            // lands at index 0 + 1 * 2 = 2, which is the index the replay loop reads.
            for (int hitIndex = 0; hitIndex < multiHit; hitIndex++)
            {               
                for (int i = 0; i < targets.Count; i++)
                {
                    Unit u = targets[i];
                    // The sixth argument is true for response skills and for every hit after the
                    // first; the running total for this target is passed along.
                    BattleLogic.BattleInfo new_info = BattleLogic.GetResult(attacker, u, (int)eSkill.Lv, skill, isCounter, notCounterable || hitIndex != 0, totalDamages[i], false);
                    // A special-counter target is recorded without counter info; it strikes back
                    // before the attack animation starts, while its info is still stored for
                    // replay.
                    if (new_info.Result == BattleLogic.BattleInfo.BattleResult.SpecialCounter)
                    {
                        if (sCounteringUnits == null)
                        {
                            sCounteringUnits = new List<Unit>();
                        }
                        sCounteringUnits.Add(u);
                    }
                    else if(new_info.Result == BattleLogic.BattleInfo.BattleResult.Counter)
                    {
                        counteringUnits.Add(u);
                        counterInfos.Add(new_info);
                    }else if (new_info.Result == BattleLogic.BattleInfo.BattleResult.Damage)
                    {
                        // Only Damage results add to the running total; a Counter result adds
                        // nothing even if it carries damage.
                        totalDamages[i] += DeEncode.BattleDecryptFast(new_info.Damage, DeEncode.encodeWords);
                    }
                    // Checked apart from Result, so one target can both counter and skill-counter.
                    if(new_info.skillCounterBuffID > -1)
                    {
                        skillCounteringUnits.Add(u);
                        skillCounterInfos.Add(new_info);
                    }
                    // This is set on every iteration, so it ends as the index of the last target.
                    // It is used below as targets[assultIndex].
                    if (skill.SelfMove > 0)
                    {
                        assultIndex = i;
                    }
                    // Every result is stored, whatever its outcome, so the index layout used in
                    // the replay stays intact.
                    infos.Add(new_info);
                }
            }

            // Each special counterer attacks the original attacker alone, aiming at the attacker's
            // current grid, before the attacker's own animation plays.
            if(sCounteringUnits != null && sCounteringUnits.Count > 0)
            {
                var attackerList = new List<Unit>();
                Grid g = mc.Grids[attacker.gridPos.X, attacker.gridPos.Y];
                attackerList.Add(attacker);
                for (int i = 0; i < sCounteringUnits.Count; i++)
                {
                    // A counter skill is wrapped in a fresh EquipSkill from Skill.GetCounterSkill;
                    // the recursive call computes its own results.
                    Unit.EquipSkill sCounter = new Unit.EquipSkill(Skill.GetCounterSkill(sCounteringUnits[i]).id, -2, -2);
                    IEnumerator e = PhysicalAttackAct(sCounteringUnits[i], sCounter, attackerList, g);
                    while (e.MoveNext())
                    {
                        yield return e.Current;
                    }
                }
            }
        }else if(targets[0].HP <= 0)
        {
            // With supplied results only the first target is checked; if it is dead nothing plays.
            yield break;
        }

        // The attacker may have been killed by a special counter above.
        if (attacker.HP <= 0)
        {
            yield break;
        }


        // ShowCutscene returns null when the cutscene was already shown or does not exist, and
        // then a fixed 0.57 s pause stands in for it.
        CutsceneAction CA = ShowCutscene(attacker, eSkill.skill);
        if (CA != null)
        {
            SceneController.GetInstance().SetUnitPanelVisbility(false);
            while (!CA.IsFinished)
            {
                yield return null;
            }
        }
        else
        {
            yield return new WaitForSeconds(0.57f);
        }
        // The unit panel is shown again on both paths, since only the cutscene path hid it.
        SceneController.GetInstance().SetUnitPanelVisbility(true);

        // HitFlag is cleared after the animation starts; the animation is expected to set it at
        // its impact frame.
        attacker.PlayAnimation(skill.animName, Unit.DEFAULT_BLENDING);
        attacker.HitFlag = false;

        // The attacker dashes toward the last recorded target, up to skill.Range cells, starting
        // after the blending delay.
        if (assultIndex >= 0)
        {
            Point assultDir = targets[assultIndex].gridPos - attacker.gridPos;
            KnockOrAssult(attacker, assultDir, skill.Range, Unit.DEFAULT_BLENDING, true);
        }

        float animStart = Time.realtimeSinceStartup;
        // Waits at most 4 seconds of real time, which is not affected by Time.timeScale, if the
        // animation never raises HitFlag.
        while (!attacker.HitFlag && (Time.realtimeSinceStartup - animStart) < 4.0f)
        {
            yield return null;
        }
        attacker.HitFlag = false;

        // Ori plays the skill's unique effect at the attacker and waits for its length, or returns
        // at once if the skill has none.
        IEnumerator e2 = Ori(skill, eSkill.Lv, attacker);
        while (e2.MoveNext())
        {
            yield return e2.Current;
        }

        List<int> allyIDBuffDebuff = new List<int>();
        List<int> allyIDBeenAttack = new List<int>();
        bool handleCombo = false;
        int multiHitCounter = 0;
        bool isComboListCompleted = false;
        // Once a hit with positive damage has applied morale, later hits in this action apply
        // none.
        bool isCalMorale = false;
        int hitTime = 0;
        // Replays the stored results in the same order they were computed: every target for hit 0,
        // then every target for hit 1, and so on.
        while (hitTime < multiHit)
        {    
            for (int i = 0; i < targets.Count; i++)
            {
                Unit u = targets[i];
                // Props and units flagged dontTurn keep their facing.
                if(!u.isProp && !u.dontTurn)
                {
                    u.transform.LookAt(new Vector3(attacker.transform.position.x, u.transform.position.y, attacker.transform.position.z));
                }
                // Reads the result computed for target i on this hit, using the hit-major layout.
                BattleLogic.BattleInfo info = infos[i + (hitTime * targets.Count)];
                sc.panelInfo.SetPassiveSkills(info.APassiveSkillId, info.BPassiveSkillId);
                if (info.isDealingDamage())
                {
                    sc.MainCamera.Shake();
                    SystemSFX.GetInstance().Play(attacker.audio, info.IsCriticalHit ? attacker.SFXCriticalHit : attacker.SFXHit);
                    // Knockback pushes away from the attacker by default.
                    if (info.isKnockback())
                    {
                        Point center = attacker.gridPos;
                        if (skill.Pattern == Skill.AttackPattern.BombAE || skill.Pattern == Skill.AttackPattern.BombXAE)
                        {
                            // For bomb patterns with an area, units off the target grid are pushed
                            // away from the target grid; a unit on the target grid is still pushed
                            // away from the attacker.
                            if (skill.EffectedRange > 0 && u.gridPos != sc.gameState.CurrentTargetGrid.pos)
                            {
                                center = sc.gameState.CurrentTargetGrid.pos;
                            }
                        }
                        // KnockOrAssult reduces the offset to a unit step per axis and moves up to
                        // info.targetMove cells.
                        KnockOrAssult(u, (u.gridPos - center), info.targetMove);
                    }
                }
                // Combo gathering runs once, during the first replayed hit, and only for a
                // single-target attack.
                if (targets.Count == 1 && !isComboListCompleted)
                {
                    bool comboPreReq = info.isComboable();
                    // A target with an occurring Analysis effect shows its passive and blocks the
                    // combo.
                    PassiveSkill.Effect prop = u.passiveSkills.getSpecialEffect(PassiveSkill.Special.Analysis);
                    if (comboPreReq && prop != null && prop.isOccurrence())
                    {
                        sc.panelInfo.SetPassiveSkills(u.passiveSkills.id, -1);
                        comboPreReq = false;
                    }
                    if(comboPreReq)
                    {
                        // Response skills and skills without CanTriggerCombo never start a combo.
                        if (notCounterable || !skill.CanTriggerCombo)
                        {
                            comboPreReq = false;
                        }
                        else if (targets.Count != 1 || i != 0)
                        {
                            comboPreReq = false;
                            Debug.LogError("Multiple target, no combo");
                        }
                    }
                    if (comboPreReq)
                    {
                        bool comboInterrupted = false;
                        List<Unit> meleeComboer = new List<Unit>();
                        List<Unit> rangedComboer = new List<Unit>();
                        // Candidates are the attacker's friendly units, other than the attacker,
                        // that have a ComboTrigger skill; those whose trigger ignores the geo
                        // limit form the second, ranged group.
                        for (int j = 0; j < sc.Units.Count; j++)
                        {
                            Unit comboer = sc.Units[j];
                            if (comboer == attacker || !attacker.IsFriendly(comboer))
                            {
                                continue;
                            }
                            Unit.EquipSkill es = comboer.ComboTrigger;
                            if (es == null)
                            {
                                continue;
                            }
                            if (!es.skill.IgnoreGeoLimit)
                            {
                                meleeComboer.Add(comboer);
                            }
                            else
                            {
                                rangedComboer.Add(comboer);
                            }
                        }

                        // Melee comboers are tried before ranged ones, each in sc.Units order.
                        foreach (Unit comboer in meleeComboer)
                        {
                            // A comboer joins only if one of its combo-capable skills reaches the
                            // cell recorded as the target's last grid position.
                            int comboType = ComboTriggered(comboer, ref u.lastGridPos);
                            if (comboType == 0)
                            {
                                continue;
                            }
                            Skill comboSkill = Skill.GetComboSkill(comboer, false);
                            // The combo result is computed now from the running damage total and
                            // played later by ComboAttackAct; -1 is passed as the skill level.
                            BattleLogic.BattleInfo comboInfo = BattleLogic.GetResult(comboer, u, -1, comboSkill, false, true, totalDamages[i], true);
                            comboUnits.Add(comboer);
                            comboSkills.Add(comboSkill);
                            comboInfos.Add(comboInfo);
                            if (comboInfo.Result == BattleLogic.BattleInfo.BattleResult.Damage)
                            {                                
                                totalDamages[i] += DeEncode.BattleDecryptFast(comboInfo.Damage, DeEncode.encodeWords);
                            }
                            // A non-comboable result ends the melee chain, and the ranged group is
                            // then skipped entirely.
                            if (!comboInfo.isComboable())
                            {
                                comboInterrupted = true;
                                break;
                            }
                        }

                        if (!comboInterrupted)
                        {
                            foreach (Unit comboer in rangedComboer)
                            {
                                int comboType = ComboTriggered(comboer, ref u.lastGridPos);
                                if (comboType == 0)
                                {
                                    continue;
                                }
                                Skill comboSkill = Skill.GetComboSkill(comboer, true);
                                BattleLogic.BattleInfo comboInfo = BattleLogic.GetResult(comboer, u, -1, comboSkill, false, true, totalDamages[i], true);
                                comboUnits.Add(comboer);
                                comboSkills.Add(comboSkill);
                                comboInfos.Add(comboInfo);
                                if (comboInfo.Result == BattleLogic.BattleInfo.BattleResult.Damage)
                                {
                                    totalDamages[i] += DeEncode.BattleDecryptFast(comboInfo.Damage, DeEncode.encodeWords);
                                }
                                if (!comboInfo.isComboable())
                                {
                                    // A non-comboable ranged result stops the remaining ranged
                                    // comboers.
                                    break;
                                }
                            }
                        }
                    }
                    // Set once; from here on every replayed hit on this target uses the combo
                    // wounding path.
                    handleCombo = comboUnits != null && comboUnits.Count > 0;
                    isComboListCompleted = true;
                }

                // Morale applies for each result up to and including the first one with positive
                // damage: a miss then a hit applies both, two hits apply only the first.
                if(!isCalMorale)
                {
                    CaleMorale(info, attacker, u);
                    if(DeEncode.BattleDecryptFast(info.Damage, DeEncode.encodeWords) > 0)
                    {
                        isCalMorale = true;
                    }
                }

                // On the combo path each wound is started with false for its third argument, and
                // every nonzero damage adds to the combo counter.
                if (handleCombo)
                {
                    Debug.Log("Combo");
                    u.StartCoroutine(u.Wounding(info, u, false, skill.id));
                    if (DeEncode.BattleDecryptFast(info.Damage, DeEncode.encodeWords) != 0)
                    {
                        TotalComboPanel.GetInstance().UpdateCount(DeEncode.BattleDecryptFast(info.Damage, DeEncode.encodeWords));
                    }
                }
                else if (comboUnits != null && comboUnits.Count > 0)
                {
                    Debug.Log("Combo");
                    u.StartCoroutine(u.Wounding(info, u, false, skill.id));
                    if (DeEncode.BattleDecryptFast(info.Damage, DeEncode.encodeWords) != 0)
                    {
                        TotalComboPanel.GetInstance().UpdateCount(DeEncode.BattleDecryptFast(info.Damage, DeEncode.encodeWords));
                    }
                }
                else
                {
                    // Without a combo the counter only adds damage for multi-hit skills, and
                    // wounds are started with true.
                    Debug.Log("Non-Combo");
                    if (multiHit > 1 && DeEncode.BattleDecryptFast(info.Damage, DeEncode.encodeWords) != 0)
                    {
                        TotalComboPanel.GetInstance().UpdateCount(DeEncode.BattleDecryptFast(info.Damage, DeEncode.encodeWords));
                    }
                    u.StartCoroutine(u.Wounding(info, u, true, skill.id));
                }

                // The first target of each hit after the first waits 1.2 / multiHit seconds, e.g.
                // 0.3 s for 4 hits; every other step waits 0.17 s.
                if(multiHit > 1 && multiHitCounter != hitTime)
                {
                    multiHitCounter = hitTime;
                    yield return new WaitForSeconds(1.2f / multiHit);
                }
                else
                {
                    yield return new WaitForSeconds(0.17f);
                }

                // Collects every target once as a candidate for the buff or debuff voice line at
                // the end.
                if (!allyIDBuffDebuff.Contains(u.UnitID))
                {
                    allyIDBuffDebuff.Add(u.UnitID);
                }
                // Each damaged unit speaks its been-attacked line only once, even across several
                // hits.
                if (info.isDealingDamage() && !allyIDBeenAttack.Contains(u.UnitID))
                {
                    allyIDBeenAttack.Add(u.UnitID);
                    CVManager.GetInstance().CVSpeak(SceneController.SpeakEvent.beenAttacked, u);
                }
            }
            hitTime++;
        }
        isCalMorale = false;

        // One unit chosen at random from the damaged ones also gets a been-attacked speech line.
        if (allyIDBeenAttack.Count > 0)
        {
            sc.StartCoroutine(sc.RandomUnitSpeak(SceneController.SpeakEvent.beenAttacked, allyIDBeenAttack[UnityEngine.Random.Range(0, allyIDBeenAttack.Count)]));
        }

        // The attacker returns to Idle 0.1 s later, while its wounded targets are still reacting.
        attacker.StartCoroutine(MiscUtilities.DelayedLambda0Arg(0.1f, () =>
        {
            attacker.PlayAnimation("Idle");
        }));


        // The gathered combo plays only after all hits of the main attack have been replayed.
        if (handleCombo)
        {
            Grid comboTargetGrid = mc.GetGrid(targets[0].gridPos);
            IEnumerator e = ComboAttackAct(comboUnits, comboSkills, targets[0], comboTargetGrid, comboInfos);
            while (e.MoveNext())
            {
                yield return e.Current;
            }
        }

        sc.MainCamera.Zoom(0.0f);
        FX.LightScene(0.6f);
        yield return new WaitForSeconds(0.67f);

        SkillBoard.Close();

        // Counters aim at the attacker's grid as it is after any dash.
        Grid g2 = mc.Grids[attacker.gridPos.X, attacker.gridPos.Y];
        for (int i = 0; i < skillCounteringUnits.Count; i++)
        {
            // Once the attacker is dead the remaining skill counters are skipped.
            if(attacker.HP <= 0)
            {
                continue;
            }
            // The skill counter reuses the attacker's own equipped skill, with the countering unit
            // as caster and the original attacker as target.
            IEnumerator e = SkillCounterAttackAct(skillCounteringUnits[i], eSkill, attacker, g2, skillCounterInfos[i]);
            while (e.MoveNext())
            {
                yield return e.Current;
            }
        }

        List<Unit> units = new List<Unit>();
        units.Add(attacker);
        for (int i = 0; i < counteringUnits.Count; i++)
        {
            // Normal counters run after skill counters; each recursive call drops a dead attacker
            // from its target list and then ends at once.
            Unit.EquipSkill counterSkill = new Unit.EquipSkill(Skill.GetCounterSkill(counteringUnits[i]).id, -2, -2);
            IEnumerator e = PhysicalAttackAct(counteringUnits[i], counterSkill, units, g2);
            while (e.MoveNext())
            {
                yield return e.Current;
            }
        }
       
        // The attacker is left out of the buff voice candidates.
        if (allyIDBuffDebuff.Contains(attacker.UnitID))
        {
            allyIDBuffDebuff.Remove(attacker.UnitID);
        }
        // Picks a random buff id from the skill and a random affected unit, and plays a
        // receive-buff or receive-debuff line for that unit by the buff's effect type; no buff is
        // applied here.
        if (allyIDBuffDebuff.Count > 0 && skill.buffIDs.Count > 0)
        {
            int buffID = skill.buffIDs[UnityEngine.Random.Range(0, skill.buffIDs.Count)];
            int index = UnityEngine.Random.Range(0, allyIDBuffDebuff.Count);
           
            int buffedUnitID = allyIDBuffDebuff[index];
            Unit buffedUnit = sc.Units.Find(u => u.UnitID == buffedUnitID);
            if (Buff.GetBuff(buffID) != null && buffedUnit != null)
            {
                if (Buff.GetBuff(buffID).effectType == Buff.EffectType.buff)
                {
                    CVManager.GetInstance().CVSpeak(SceneController.SpeakEvent.receiveBuff, buffedUnit);
                }
                else if (Buff.GetBuff(buffID).effectType == Buff.EffectType.debuff)
                {
                    CVManager.GetInstance().CVSpeak(SceneController.SpeakEvent.receiveDebuff, buffedUnit);
                }
            }
        }
    }

    /// <summary>
    /// Returns 0 when none of comboer's combo-capable skills reach the unit at target, 1 when the
    /// first skill that reaches it keeps the geo limit, and 2 when it ignores it. It finds reach by
    /// lighting each skill's range on the board and reading the lit cells back, then puts the
    /// earlier highlight back.
    /// </summary>
    public static int ComboTriggered(Unit comboer, ref Point target)
    {
        if (comboer == null)
        {
            return 0;
        }

        MapContainer mc = MapContainer.GetInstance();
        SceneController sc = SceneController.GetInstance();

        int dis = -1;
        // The unit is looked up by grid point, and an empty point returns 0 with a warning.
        Unit targetUnit = SceneController.GetInstance().GetUnit(target);
        if (targetUnit == null)
        {
            Debug.LogWarning("Grid " + target.ToString() + " is not occupied!");
            return 0;
        }
        int targetUnitSize = targetUnit.size;
        dis = comboer.gridPos.ManhattanDistance(targetUnit.gridPos);

        List<Grid> comboGrids = new List<Grid>();
        List<Grid> onGrids = new List<Grid>();
        List<Grid> effectedGrids = new List<Grid>();

        // Saves which cells were in skill or effect state, since the probing below clears the
        // board.
        sc.GetCellsOfState(ref onGrids, Grid.FXState.SkillCell);
        sc.GetCellsOfState(ref effectedGrids, Grid.FXState.EffectCell);

        sc.TurnOffCells();
        int checkFlag = 0;
        // The first combo-capable skill, in the order of comboer.Skills, that reaches the target
        // decides the result.
        foreach (Unit.EquipSkill es in comboer.Skills)
        {
            if (!es.skill.CanTriggerCombo)
            {
                continue;
            }
            // Lights the skill's range as seen by comboer's team with the skill's option flag,
            // reads the lit cells and clears them again.
            sc.LightUpCells(comboer.gridPos, es.skill.GetRange(), (GameState.Turn)comboer.Team, es.skill.GetOptionFlag(), Grid.FXState.SkillCell);
            sc.GetCellsOfState(ref comboGrids, Grid.FXState.SkillCell);
            sc.TurnOffCells();
            for (int i = 0; i < comboGrids.Count; i++)
            {
                Unit unit = SceneController.GetInstance().GetUnit(comboGrids[i].pos);
                // Any lit cell holding the target unit counts, so a unit spanning several cells
                // can be reached through any of them.
                if (unit == targetUnit)
                {
                    checkFlag = es.skill.IgnoreGeoLimit ? 2 : 1;
                    break;
                }
            }
            if (checkFlag != 0)
            {
                break;
            }
        }

        // Only the saved skill and effect cells are restored; any other highlight state cleared by
        // TurnOffCells stays cleared.
        onGrids.ForEach(g => g.FXGridState = Grid.FXState.SkillCell);
        effectedGrids.ForEach(g => g.FXGridState = Grid.FXState.EffectCell);
        return checkFlag;
    }

    /// <summary>
    /// Adds the result's morale deltas to each side's team morale, e.g. OwnMorale 5 on a team at 40
    /// gives 45. Block and Flee results change no morale, and zero deltas or null units are
    /// skipped.
    /// </summary>
    public static void CaleMorale(BattleLogic.BattleInfo battleInfo, Unit attacker, Unit target)
    {
        SceneController sc = SceneController.GetInstance();
        if (battleInfo.Result == BattleLogic.BattleInfo.BattleResult.Block || battleInfo.Result == BattleLogic.BattleInfo.BattleResult.Flee)
        {
            return;
        }
        if (attacker != null && battleInfo.OwnMorale != 0)
        {
            sc.SetMorale(attacker.Team, sc.GetMorale(attacker.Team) + battleInfo.OwnMorale);
        }
        if (target != null && battleInfo.TargetMorale != 0)
        {
            sc.SetMorale(target.Team, sc.GetMorale(target.Team) + battleInfo.TargetMorale);
        }
    }

    /// <summary>
    /// Plays a skill counter: attacker uses eSkill on target, with the result from
    /// GetSkillCounterResult seeded by the incoming battleInfo's skillCounterValue. If this result
    /// carries a skill-counter buff of its own, the method calls itself again with the roles
    /// swapped, so the exchange continues until a result carries none.
    /// </summary>
    public static IEnumerator SkillCounterAttackAct(Unit attacker, Unit.EquipSkill eSkill, Unit target, Grid targetGrid, BattleLogic.BattleInfo battleInfo)
    {
        if (attacker.HP <= 0)
        {
            yield break;
        }

        MapContainer mc = MapContainer.GetInstance();
        SceneController sc = SceneController.GetInstance();

        Unit skillCounteringUnit = null;
        BattleLogic.BattleInfo skillCounterInfo = new BattleLogic.BattleInfo();

        Skill skill = eSkill.GetAffectSkill(attacker, targetGrid.pos);

        int totalDamage = 0;

        bool notCounterable = skill.IDName.Equals("Counter Attack") || skill.IDName.Equals("Combo Attack") || skill.IDName.Equals("Support Shot");
        bool isCounter = skill.IDName.Equals("Counter Attack");

        Vector3 targetPos = new Vector3(targetGrid.transform.position.x, attacker.transform.position.y, targetGrid.transform.position.z);
        if (!attacker.dontTurn)
        {
            attacker.transform.LookAt(targetPos);
        }
        sc.MainCamera.LookAt(targetPos, false);
        sc.MainCamera.Zoom(sc.MainCamera.OriginalFoV - 3);

        GameState gs = SceneController.GetInstance().gameState;
        // The previous result's skillCounterValue is fed into this result.
        BattleLogic.BattleInfo new_info = BattleLogic.GetSkillCounterResult(attacker, target, skill, false, true, battleInfo.skillCounterValue);

        if (new_info.skillCounterBuffID > -1)
        {
            // The target becomes the next skill counterer when this result also has a
            // skill-counter buff.
            skillCounteringUnit = target;
            skillCounterInfo = new_info;
        }

        if (attacker.HP <= 0)
        {
            yield break;
        }

        // No cutscene is shown for a skill counter; a fixed 0.57 s pause takes its place.
        yield return new WaitForSeconds(0.57f);


        SceneController.GetInstance().SetUnitPanelVisbility(true);

        attacker.HitFlag = false;

        IEnumerator e2 = Ori(skill, eSkill.Lv, attacker);
        while (e2.MoveNext())
        {
            yield return e2.Current;
        }

        // Magic skills either spawn a target effect at the target grid and wound when it reports a
        // hit, or wound straight away; other skills wound straight away.
        if (skill.IsMagic)
        {
            FXCallback fxCallback = null;
            float time = skill.delay;
            UIPSkillPanel.instance.Reset();
            // The effect's level is read from the game state's current skill, not from eSkill.
            var tFX = skill.GetTargetFX(gs.CurrentSkill.Lv);

            // Only skills without a unique effect time spawn a per-target effect; skills with one
            // have already played it through Ori.
            if (!string.IsNullOrEmpty(tFX) && skill.UniqueFXAnimationTime <= 0)
            {
                GameObject hit = UnityEngine.Object.Instantiate(sc.GetVFXPrefab(tFX)) as GameObject;

                hit.transform.position = new Vector3(targetGrid.transform.position.x, targetGrid.Height, targetGrid.transform.position.z);

                fxCallback = hit.GetComponent<FXCallback>();

                if (fxCallback != null)
                {
                    fxCallback.Target = null;

                    if (target != null)
                    {
                        // NcAutoDestruct is told to wait for the callback, so the effect object is
                        // not removed before it reports a hit.
                        NcAutoDestruct autoDes = hit.GetComponent<NcAutoDestruct>();
                        if (autoDes != null)
                        {
                            autoDes.SetWaitFXCallback(true);
                        }
                        fxCallback.Target = target;
                    }
                    fxCallback.TargetGrid = targetGrid;
                    fxCallback.Caster = attacker;
                }
            }
            else
            {
                if (target != null)
                {
                    if (!target.isProp && !target.dontTurn)
                    {
                        target.transform.LookAt(new Vector3(attacker.transform.position.x, target.transform.position.y, attacker.transform.position.z));
                    }
                    target.StartCoroutine(target.Wounding(new_info, target, true, skill.id));
                }
            }

            // Each fixed 0.17 s step is deducted from the skill's delay so that the final wait
            // only covers what remains.
            time -= 0.17f + Time.deltaTime;
            yield return new WaitForSeconds(0.17f);

            int idx = 0;
            // Polls each frame until the effect reports a hit, then wounds the target once and
            // destroys the effect object; if no effect was spawned the loop is skipped.
            while (fxCallback != null)
            {
                if (fxCallback.IsHit)
                {
                    if (target != null)
                    {
                        if (!target.dontTurn)
                        {
                            target.transform.LookAt(new Vector3(attacker.transform.position.x, target.transform.position.y, attacker.transform.position.z));
                        }
                        target.StartCoroutine(target.Wounding(new_info, target, true, skill.id));
                    }
                    if (fxCallback.gameObject != null)
                    {
                        UnityEngine.Object.Destroy(fxCallback.gameObject);
                    }
                    fxCallback = null;
                }
                yield return null;
            }
            yield return null;

            // Waits out the rest of skill.delay frame by frame; a delay of 1.0 s leaves about 0.83
            // s here, less the frames already spent.
            while (time > 0)
            {
                time -= Time.deltaTime;
                yield return null;
            }

            attacker.PlayAnimation("Idle");
        }
        else
        {
            // Non-magic counters wound at once and return the caster to Idle 0.1 s later.
            attacker.StartCoroutine(MiscUtilities.DelayedLambda0Arg(0.1f, () =>
            {
                attacker.PlayAnimation("Idle");
            }));
            target.StartCoroutine(target.Wounding(new_info, target, true, skill.id));
        }
        sc.panelInfo.SetPassiveSkills(new_info.APassiveSkillId, new_info.BPassiveSkillId);


        sc.MainCamera.Zoom(0.0f);
        FX.LightScene(0.6f);
        yield return new WaitForSeconds(0.67f);

        SkillBoard.Close();

        Grid g2 = mc.Grids[attacker.gridPos.X, attacker.gridPos.Y];

        // The next link of the chain swaps roles and passes this result on as the incoming info.
        if (skillCounteringUnit != null)
        {
            IEnumerator e = SkillCounterAttackAct(skillCounteringUnit, eSkill, attacker, g2, new_info);
            while (e.MoveNext())
            {
                yield return e.Current;
            }
        }
    }

    /// <summary>
    /// Plays the combo hits gathered by PhysicalAttackAct one comboer at a time against a single
    /// target, using the precomputed results. Each hit waits for the comboer's impact frame, then
    /// applies combo count, morale, sound and wounding; the target's death is handled after all
    /// hits. battleInfos must hold at least one entry per attacker.
    /// </summary>
    public static IEnumerator ComboAttackAct(List<Unit> attackers, List<Skill> skills, Unit target, Grid targetGrid, List<BattleLogic.BattleInfo> battleInfos)
    {
        // Without results there is nothing to play, so the combo is abandoned.
        if (battleInfos == null)
        {
            Debug.LogError("WTF!!!!!");
            yield break;
        }
        
        MapContainer mc = MapContainer.GetInstance();
        SceneController sc = SceneController.GetInstance();

        // The target's position is reused with each comboer's own height, so every comboer turns
        // only around its vertical axis.
        Vector3 targetPos = target.transform.position;
        foreach (Unit u in attackers)
        {
            if(u.dontTurn)
            {
                continue;
            }
            Vector3 attackerPos = u.transform.position;
            targetPos.y = attackerPos.y;
            u.transform.LookAt(targetPos);
        }

        for(int i = 0; i < attackers.Count; i++)
        {
            Unit attacker = attackers[i];
            Skill skill = null;
            // A missing skill falls back to the comboer's melee combo skill, while its result
            // still comes from battleInfos.
            if (i >= skills.Count)
            {
                Debug.LogError("Combo skill miss!!");
                skill = Skill.GetComboSkill(attacker, false);
            }
            else
            {
                skill = skills[i];
            }

            SkillBoard.Show(skill.id);

            // The camera aims halfway between this comboer and the target.
            Vector3 targetPos2 = new Vector3((attacker.transform.position.x + targetPos.x) * 0.5f, attacker.transform.position.y, (attacker.transform.position.z + targetPos.z) * 0.5f);
            sc.MainCamera.LookAt(targetPos2, false);

            //Set passive skill
            sc.panelInfo.SetPassiveSkills(battleInfos[i].APassiveSkillId, battleInfos[i].BPassiveSkillId);

            attacker.HitFlag = false;
            attacker.PlayAnimation(skill.animName, Unit.DEFAULT_BLENDING);

            float t = 0.0f;
            // The impact wait is capped at about 3 seconds of game time by forcing HitFlag on,
            // then clearing it.
            while (!attacker.HitFlag)
            {
                t += Time.deltaTime;
                if (t > 3.0f)
                {
                    attacker.HitFlag = true;
                }
                yield return null;
            }
            attacker.HitFlag = false;
            // Every nonzero combo damage adds to the combo counter panel.
            if (DeEncode.BattleDecryptFast(battleInfos[i].Damage, DeEncode.encodeWords) != 0)
            {
                TotalComboPanel.GetInstance().UpdateCount(DeEncode.BattleDecryptFast(battleInfos[i].Damage, DeEncode.encodeWords));
            }

            if (!target.isProp && !target.dontTurn)
            {
                target.transform.LookAt(new Vector3(attacker.transform.position.x, target.transform.position.y, attacker.transform.position.z));
            }
            CVManager.GetInstance().CVSpeak(SceneController.SpeakEvent.beforeAttack, attacker);
            sc.MainCamera.Shake();
            // Morale is applied for every combo hit, unlike the main attack, which stops after the
            // first damaging one.
            CaleMorale(battleInfos[i], attacker, target);
            SystemSFX.GetInstance().Play(attacker.audio, attacker.SFXHit);
            target.StartCoroutine(target.Wounding(battleInfos[i], target, false, skill.id));
            Unit attacker1 = attacker;
            attacker.StartCoroutine(MiscUtilities.DelayedLambda0Arg(0.1f, () =>
            {
                if (attacker1 != null)
                {
                    attacker1.PlayAnimation("Idle");
                }
            }));
        }
        // Waits until the target has finished all wound reactions before checking for death.
        while(target.isWounding)
        {
            yield return null;
        }
        // Death is triggered here when combo damage brought HP to zero or below.
        if (target.HP <= 0)
        {
            target.Death(target);
        }
        yield return new WaitForSeconds(0.37f);
        SkillBoard.Close();
    }

    /// <summary>
    /// Moves unit u by a tween in a clamped direction: an assault steps cell by cell up to
    /// maxRange, a knockback jumps straight maxRange cells. If the destination fails the checks the
    /// unit does not move. gridPos and lastGridPos change at once, while the scene's grid record is
    /// updated when the tween ends.
    /// </summary>
    static void KnockOrAssult(Unit u, Point dir, int maxRange, float delay = 0, bool isAssult = false)
    {
        // Each axis is reduced to -1, 0 or 1, so an offset of (3,-2) becomes the diagonal step
        // (1,-1).
        dir.X = Mathf.Clamp(dir.X, -1, 1);
        dir.Y = Mathf.Clamp(dir.Y, -1, 1);
        Point destPos = u.gridPos;

        MapContainer mc = MapContainer.GetInstance();
        SceneController sc = SceneController.GetInstance();

        float lastHeight = mc.GetGridHeight(u.gridPos);
        float curHeight = 0.0f;
        if (isAssult)
        {
            // An assault stops before an occupied cell, an invalid cell, a rise of more than 0.6,
            // or once maxRange cells are covered: from (2,2) with step (1,0) and range 3 it ends
            // at (5,2).
            while (sc.GetUnit(destPos + dir) == null)
            {
                curHeight = mc.GetGridHeight(destPos);
                float assultHeight = mc.GetGridHeight(destPos + dir);
                //Game Design : Assult check ground height!
                if (!mc.IsValidGridPos(destPos + dir) || (assultHeight - curHeight) > 0.6f || u.gridPos.ManhattanDistance(destPos) >= maxRange)
                {
                    break;
                }
                destPos += dir;
            }
        }
        else
        {
            // A knockback skips the cells in between and only checks the landing cell.
            destPos += dir * maxRange;
        }
        curHeight = mc.GetGridHeight(destPos);
        // The landing cell must be standable and free of units and props; a knockback may also
        // rise no more than 0.5 from the start, so moving from height 1.0 to 1.4 passes but to 1.6
        // fails.
        bool validDest = mc.IsStandable(destPos.X, destPos.Y) &&
            (isAssult || (curHeight - lastHeight) <= 0.5) && sc.GetUnit(destPos) == null && sc.GetProp(destPos) == null;
        if (validDest)
        {
            TweenParms tp = new TweenParms();
            tp.Ease(Holoville.HOTween.EaseType.EaseOutCubic);
            // Tweens the transform to the destination's world position over 0.5 s with cubic
            // ease-out after the given delay.
            tp.Prop("position", mc.GetPosRaw(destPos));
            tp.OnComplete(new Holoville.HOTween.Core.TweenDelegate.TweenCallback(() =>
            {
                sc.SetUnitGridPos(u, destPos);
            }
            )).Delay(delay);
            // The grid position is set before the tween runs, so any later lookup during the move
            // already sees the unit at its destination.
            u.lastGridPos = destPos;
            u.gridPos = u.lastGridPos;
            HOTween.To(u.transform, 0.5f, tp);
        }
    }

    /// <summary>
    /// Runs a melee attack for the game state's current unit and skill: it collects the units and
    /// props on the affected grids that the skill's usage allows, orders them by distance, passes
    /// them to PhysicalAttackAct, and then checks the God of War and killing-blow passives for the
    /// targets.
    /// </summary>
    public static IEnumerator MeleeAttack()
    {
        FX.DarkScene(0.5f);
        yield return new WaitForSeconds(0.57f);

        UIPSkillPanel.instance.Reset();

        MapContainer mc = MapContainer.GetInstance();
        SceneController sc = SceneController.GetInstance();
        GameState gameState = sc.gameState;

        Unit CurrentUnit = gameState.CurrentUnit;
        Point targetPoint = gameState.CurrentTargetGrid.pos;

        Skill affectSkill = gameState.CurrentSkill.GetAffectSkill(CurrentUnit, targetPoint);

        var targets = new List<Unit>();
        // Cleared so units from an earlier scan do not block this one.
        handledUnits.Clear();
        if (gameState.CurrentEffectedGrids == null)
        {
            Debug.LogWarning("WTF?????????????????");
        }
        // A grid's unit is used, or its prop when there is no unit.
        foreach (Grid g in gameState.CurrentEffectedGrids)
        {
            Unit u = sc.GetUnit(g.pos);
            if (u == null)
            {
                u = sc.GetProp(g.pos);
            }
            // Skills not usable on allies skip friendly units, and skills not usable on enemies
            // skip the rest.
            if (!Skill.UsageAlly(gameState.CurrentSkill.skill.usage) && CurrentUnit.IsFriendly(u))
            {
                continue;
            }
            if (!Skill.UsageEnemy(gameState.CurrentSkill.skill.usage) && !CurrentUnit.IsFriendly(u))
            {
                continue;
            }
            // A unit covering several affected grids is added once, and a lead-type skill leads it
            // once.
            if (u != null && !handledUnits.Contains(u))
            {
                targets.Add(u);
                handledUnits.Add(u);

                // Each targeted unit is led once.
                if (affectSkill.IDName.Contains("Leadlike_"))
                {
                    u.BeingLead();
                }
            }
        }

        //Game-Design: Sort by distance order.
        Skill currentSkill = affectSkill;
        // The sort center is the attacker, or the target grid for bomb patterns with an area when
        // the skill moves its targets.
        Point center = CurrentUnit.gridPos;
        if(currentSkill.TargetMove != 0)
        {
            if (currentSkill.Pattern == Skill.AttackPattern.BombAE || currentSkill.Pattern == Skill.AttackPattern.BombXAE)
            {
                if (currentSkill.EffectedRange > 0)
                {
                    center = gameState.CurrentTargetGrid.pos;
                }
            }
        }
        // Nearest first by Manhattan distance: with center (0,0), a unit at (0,1), distance 1,
        // comes before one at (1,2), distance 3.
        targets.Sort((Unit a, Unit b) =>
        {
            int distanceA = a.gridPos.ManhattanDistance(center);
            int distanceB = b.gridPos.ManhattanDistance(center);
            return distanceA.CompareTo(distanceB);
        });

        // For skills that push targets the order becomes farthest first; knockbacks in
        // PhysicalAttackAct follow this order and each landing cell must be free of units.
        if(currentSkill.TargetMove > 0)
        {
            targets.Reverse();
        }
        IEnumerator e = PhysicalAttackAct(CurrentUnit, gameState.CurrentSkill, targets, gameState.CurrentTargetGrid);
        while (e.MoveNext())
        {
            yield return e.Current;
        }
        bool hasShow = false;

        // The killing-blow passive only shows its panel when God of War did not already show one.
        hasShow = CheckGodOfWar(CurrentUnit, targets);
        hasShow = CheckKillingBlowPassive(CurrentUnit, targets, !hasShow);
    }

    /// <summary>
    /// Applies the killing-blow passive once per dead target, with no panel per target, and then
    /// shows the unit's passive panel once if any of them fired and show is true.
    /// </summary>
    private static bool CheckKillingBlowPassive(Unit CurrentUnit, List<Unit> targets, bool show)
    {
        bool result = false;
        foreach (Unit target in targets)
        {
            if(CheckKillingBlowPassive(CurrentUnit, target))
            {
                result = true;
            }
        }
        if(result)
        {
            if (show)
            {
                SceneController.GetInstance().panelInfo.SetPassiveSkills(CurrentUnit.passiveSkills.id, -1);
            }
        }
        return result;
    }

    /// <summary>
    /// Fires when the unit's killing-blow giving-buff effect occurs and the target is dead; every
    /// non-negative parameter is applied as a buff id from the unit to itself.
    /// </summary>
    private static bool CheckKillingBlowPassive(Unit CurrentUnit, Unit target ,bool show = false)
    {
        SceneController sc = SceneController.GetInstance();
        if (CurrentUnit == null || CurrentUnit.passiveSkills == null)
        {
            return false;
        }
        int passiveUnitId = CurrentUnit.passiveSkills.id;
        PassiveSkill.Effect p = null;

        p = CurrentUnit.passiveSkills.getPSEffect(Unit.Faction.Player, PassiveSkill.TriggerTime.KillingBlow, PassiveSkill.Type.Buff, PassiveSkill.TypeEffect.Giving);
        if (p != null && p.isOccurrence() && target.HP <= 0)
        {
            List<int> param = null;
            param = p.getParam();
            // An effect without parameters counts as not fired.
            if (param == null || param.Count <= 0)
            {
                return false;
            }
            if (show)
            {
                sc.panelInfo.SetPassiveSkills(passiveUnitId, -1);
            }
            for (int i=0;i < param.Count; i++)
            {
                // Negative parameter entries are skipped.
                if (param[i] < 0)
                {
                    continue;
                }
                BattleLogic.HandleBuff(CurrentUnit, CurrentUnit, param[i]);
            }
            return true;
        }
        return false;
    }

    /// <summary>
    /// Stops at the first target that triggers God of War, so it fires at most once per call.
    /// </summary>
    private static bool CheckGodOfWar(Unit CurrentUnit, List<Unit> targets)
    {
        foreach (Unit target in targets)
        {
            if(CheckGodOfWar(CurrentUnit, target))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Fires when the God of War effect occurs, the target is dead, the unit can still trigger it
    /// and is itself alive; it shows the passive panel and calls TriggerGodOfWar.
    /// </summary>
    private static bool CheckGodOfWar(Unit CurrentUnit, Unit target)
    {
        SceneController sc = SceneController.GetInstance();
        PassiveSkill.Effect p = CurrentUnit.passiveSkills.getSpecialEffect(PassiveSkill.Special.GodOfWar);
        if (p != null && p.isOccurrence() && target.HP <= 0 && CurrentUnit.CanTriggerGodOfWar() && CurrentUnit.HP > 0)
        {
            sc.panelInfo.SetPassiveSkills(CurrentUnit.passiveSkills.id, -1);
            CurrentUnit.TriggerGodOfWar();
            return true;
        }
        return false;
    }

    /// <summary>
    /// Plays a song skill for the current unit: it marks the action as a skill, lights the skill's
    /// global area, stores the lit cells as the affected grids, and plays voice lines, camera
    /// moves, the cast animation and any cutscene. No BattleLogic result is computed here; the
    /// method ends by calling actionEndingCallback.
    /// </summary>
    public static IEnumerator SongAction()
    {
        MapContainer mc = MapContainer.GetInstance();
        SceneController sc = SceneController.GetInstance();
        GameState gs = sc.gameState;

        Unit usingSkillUnit = sc.gameState.CurrentUnit;

        BattlePanel.CurrentUnit = usingSkillUnit;

        GameState gameState = sc.gameState;
        // The state is set to MeleeAttacking, the same state the other skill flows run under.
        gameState.CurrentAction = GameState.Actions.Skill;
        gameState.CurrentState = GameState.State.MeleeAttacking;
        Skill skill = gameState.CurrentSkill.skill;

        // The global area comes from the skill's usage and is read back from the effect-cell
        // highlight.
        sc.LightUpGlobalCells(skill.usage, usingSkillUnit, Grid.FXState.EffectCell);
        if (gameState.CurrentEffectedGrids == null)
        {
            gameState.CurrentEffectedGrids = new List<Grid>();
        }
        sc.GetCellsOfState(ref gameState.CurrentEffectedGrids, Grid.FXState.EffectCell);
        List<int> allyIDBuffDebuff = new List<int>();
        foreach (Grid g in gameState.CurrentEffectedGrids)
        {
            Unit findAllyUnit = sc.GetUnit(g.pos);
            // Units with Team 3 are left out of the voice candidates.
            if (findAllyUnit != null && findAllyUnit.Team != 3)
            {             
                allyIDBuffDebuff.Add(findAllyUnit.UnitID);
            }
        }

        if (allyIDBuffDebuff.Contains(gameState.CurrentUnit.UnitID))
        {
            allyIDBuffDebuff.Remove(gameState.CurrentUnit.UnitID);
        }
        // A random buff id and unit pick the voice line; buff lines are spoken directly and also
        // started as a random speech coroutine, debuff lines only as the coroutine.
        if (allyIDBuffDebuff.Count > 0 && gs.CurrentSkill.skill.buffIDs.Count > 0)
        {
            int buffID = gs.CurrentSkill.skill.buffIDs[UnityEngine.Random.Range(0, gs.CurrentSkill.skill.buffIDs.Count)];
            int index = UnityEngine.Random.Range(0, allyIDBuffDebuff.Count);
            if (Buff.GetBuff(buffID) != null && Buff.GetBuff(buffID).effectType == Buff.EffectType.buff)
            {
                CVManager.GetInstance().CVSpeak(SceneController.SpeakEvent.receiveBuff, SceneController.GetInstance().Units.Find(u => u.UnitID == allyIDBuffDebuff[index]));
                sc.StartCoroutine(sc.RandomUnitSpeak(SceneController.SpeakEvent.receiveBuff, allyIDBuffDebuff[index]));
            }
            if (Buff.GetBuff(buffID) != null && Buff.GetBuff(buffID).effectType == Buff.EffectType.debuff)
            {
                sc.StartCoroutine(sc.RandomUnitSpeak(SceneController.SpeakEvent.receiveDebuff, allyIDBuffDebuff[index]));
            }
        }

        // The first affected grid is indexed without a check, so the lit area must contain at
        // least one cell.
        Vector3 pos = gameState.CurrentEffectedGrids[0].transform.position;
        pos.y += gameState.CurrentEffectedGrids[0].Height;
        Vector3 look = (pos + usingSkillUnit.transform.position) / 2;
        sc.MainCamera.LookAt(look, false);
        sc.TurnOffCells();

        Debug.Log("SongAction");
        SkillBoard.Show(-1);

        FX.DarkScene(0.5f);
        usingSkillUnit.HitFlag = false;
        yield return new WaitForSeconds(0.57f);

        // The singer turns toward the grid at the middle of the map array.
        int xLength = mc.Grids.GetLength(0);
        int yLength = mc.Grids.GetLength(1);
        float LookAtCenterX = mc.Grids[xLength / 2, yLength / 2].transform.position.x;
        float LookAtCenterZ = mc.Grids[xLength / 2, yLength / 2].transform.position.z;
        if (!usingSkillUnit.dontTurn)
        {
            usingSkillUnit.transform.LookAt(new Vector3(LookAtCenterX, usingSkillUnit.transform.position.y, LookAtCenterZ));
        }

        sc.MainCamera.LookAt(new Vector3(usingSkillUnit.transform.position.x, usingSkillUnit.transform.position.y, usingSkillUnit.transform.position.z), false);
        sc.MainCamera.Zoom(sc.MainCamera.OriginalFoV + 5);
        yield return new WaitForSeconds(0.57f);
        usingSkillUnit.PlayAnimation(skill.animName, Unit.DEFAULT_BLENDING);
        CutsceneAction CA = ShowCutscene(usingSkillUnit, skill);
        if (CA != null)
        {
            SceneController.GetInstance().SetUnitPanelVisbility(false);
            while (!CA.IsFinished)
            {
                yield return null;
            }
        }
        else
        {
            yield return new WaitForSeconds(0.57f);
        }
        SceneController.GetInstance().SetUnitPanelVisbility(true);
        

        usingSkillUnit.PlayAnimation("Idle", Unit.DEFAULT_BLENDING);
        FX.LightScene(0.6f);
        yield return new WaitForSeconds(0.67f);

        SkillBoard.Close();

        // The callback is cleared after it runs, so it fires only once.
        if (actionEndingCallback != null)
        {
            actionEndingCallback();
            actionEndingCallback = null;
        }
    }

    /// <summary>
    /// Plays a heal-type skill for the current unit on every unit in the affected grids, computing
    /// each result as it goes. Heals and other results are shown with a 0.47 s pause per unit;
    /// results carrying a skill-counter buff are queued and played after the board closes. Damaging
    /// results also update morale and check God of War and killing-blow passives.
    /// </summary>
    public static IEnumerator HealAction()
    {
        Debug.Log("HealAction");
        SkillBoard.Show(-1);
        MapContainer mc = MapContainer.GetInstance();
        SceneController sc = SceneController.GetInstance();

        List<int> cvUnitsID = new List<int>();

        FX.DarkScene(0.5f);
        yield return new WaitForSeconds(0.57f);
        GameState gs = sc.gameState;
        Unit CurrentUnit = gs.CurrentUnit;
        Skill affectSkill = gs.CurrentSkill.GetAffectSkill(CurrentUnit, gs.CurrentTargetGrid.pos);

        if (!CurrentUnit.dontTurn)
        {
            CurrentUnit.transform.LookAt(new Vector3(gs.CurrentTargetGrid.transform.position.x, CurrentUnit.transform.position.y, gs.CurrentTargetGrid.transform.position.z));
        }
        sc.MainCamera.LookAt(new Vector3(gs.CurrentTargetGrid.transform.position.x, CurrentUnit.transform.position.y, gs.CurrentTargetGrid.transform.position.z), false);
        sc.MainCamera.Zoom(sc.MainCamera.OriginalFoV + 5);
        yield return new WaitForSeconds(0.57f);

        CurrentUnit.PlayAnimation(affectSkill.animName, Unit.DEFAULT_BLENDING);
        CurrentUnit.HitFlag = false;
        CutsceneAction CA = ShowCutscene(CurrentUnit, gs.CurrentSkill.skill);
        
        if (CA != null)
        {
            SceneController.GetInstance().SetUnitPanelVisbility(false);
            while (!CA.IsFinished)
            {
                yield return null;
            }
        }
        else
        {
            yield return new WaitForSeconds(0.57f);
        }
        
        SceneController.GetInstance().SetUnitPanelVisbility(true);

        float animStart = Time.realtimeSinceStartup;
        while (!CurrentUnit.HitFlag && (Time.realtimeSinceStartup - animStart) < 4.0f)
        {
            yield return null;
        }
        CurrentUnit.HitFlag = false;
        BattleLogic.BattleInfo info = null;
        List<int> allyIDBuffDeBuff = new List<int>();
        List<int> allyIDBeenAttack = new List<int>();

        List<Unit> skillCounteringUnits = new List<Unit>();
        List<BattleLogic.BattleInfo> skillCounterInfos = new List<BattleLogic.BattleInfo>();

        handledUnits.Clear();
        bool triggeredGodOfWar = false;
        // Only grids with a unit count here; props are ignored, unlike MeleeAttack and
        // MagicAttack.
        foreach (Grid g in gs.CurrentEffectedGrids)
        {
            var u = sc.GetUnit(g.pos);
            if (u != null && !handledUnits.Contains(u))
            {
                // Every handled unit gets the target effect when the skill has one, whatever its
                // unique effect time.
                var tFX = affectSkill.GetTargetFX(gs.CurrentSkill.Lv);

                if (!string.IsNullOrEmpty(tFX))
                {
                    GameObject hit = UnityEngine.Object.Instantiate(sc.GetVFXPrefab(tFX)) as GameObject;
                    hit.transform.position = u.transform.position;
                }

                handledUnits.Add(u);
                info = BattleLogic.GetResult(CurrentUnit, u, gs.CurrentSkill.Lv, affectSkill,false, false, 0, false);
                sc.panelInfo.SetPassiveSkills(info.APassiveSkillId, info.BPassiveSkillId);
                // A healed unit says its receive-buff line the first time only.
                if (info.Result == BattleLogic.BattleInfo.BattleResult.Heal)
                {
                    if (!cvUnitsID.Contains(u.UnitID))
                    {
                        CVManager.GetInstance().CVSpeak(SceneController.SpeakEvent.receiveBuff, u);
                        cvUnitsID.Add(u.UnitID);
                    }
                    yield return new WaitForSeconds(0.47f);

                    u.StartCoroutine(u.Wounding(info, u, true, -1));
                }
                else if (info.skillCounterBuffID > -1)
                {
                    // A skill-counter result is not wounded here; the unit answers with
                    // SkillCounterAttackAct after the board closes.
                    skillCounteringUnits.Add(u);
                    skillCounterInfos.Add(info);
                }else
                {
                    yield return new WaitForSeconds(0.47f);

                    u.StartCoroutine(u.Wounding(info, u, true, -1));
                }
                if (affectSkill.IDName.Contains("Leadlike_"))
                {
                    u.BeingLead();
                }
                allyIDBuffDeBuff.Add(u.UnitID);
                // Morale is applied for every handled unit.
                CaleMorale(info, CurrentUnit, u);
                if (info.isDealingDamage())
                {
                    allyIDBeenAttack.Add(u.UnitID);
                    if (!cvUnitsID.Contains(u.UnitID))
                    {
                        cvUnitsID.Add(u.UnitID);
                        CVManager.GetInstance().CVSpeak(SceneController.SpeakEvent.beenAttacked, u);
                    }
                    // God of War fires at most once per action, while the killing-blow passive is
                    // checked for every damaged unit.
                    if (!triggeredGodOfWar)
                    {
                        triggeredGodOfWar = CheckGodOfWar(CurrentUnit, u);
                    }
                    CheckKillingBlowPassive(CurrentUnit, u, true);
                }
            }
        }

        // A random damaged unit speaks again only if it has not spoken yet in this action.
        if (allyIDBeenAttack.Count > 0)
        {
            int tempID = allyIDBeenAttack[UnityEngine.Random.Range(0, allyIDBeenAttack.Count)];
            if (!cvUnitsID.Contains(tempID))
            {
                sc.StartCoroutine(sc.RandomUnitSpeak(SceneController.SpeakEvent.beenAttacked, tempID));
                cvUnitsID.Add(tempID);
            }
        }
        else if (info != null && info.Result == BattleLogic.BattleInfo.BattleResult.Heal && allyIDBuffDeBuff.Count > 0)
        {
            // info holds the last unit's result, so this heal line only plays when the last
            // handled unit was healed.
            int tempID = allyIDBuffDeBuff[UnityEngine.Random.Range(0, allyIDBuffDeBuff.Count)];
            if (!cvUnitsID.Contains(tempID))
            {
                sc.StartCoroutine(sc.RandomUnitSpeak(SceneController.SpeakEvent.receiveBuff, tempID));
                cvUnitsID.Add(tempID);
            }
        }

        CurrentUnit.PlayAnimation("Idle", Unit.DEFAULT_BLENDING);

        sc.MainCamera.Zoom(0.0f);
        FX.LightScene(0.6f);
        yield return new WaitForSeconds(0.67f);

        SkillBoard.Close();

        Grid g2 = mc.Grids[CurrentUnit.gridPos.X, CurrentUnit.gridPos.Y];
        // Each queued skill counter uses this heal skill against the caster, aiming at the
        // caster's grid.
        for (int i = 0; i < skillCounteringUnits.Count; i++)
        {
            IEnumerator e = SkillCounterAttackAct(skillCounteringUnits[i], gs.CurrentSkill, CurrentUnit, g2, skillCounterInfos[i]);
            while (e.MoveNext())
            {
                yield return e.Current;
            }
        }

        if (allyIDBuffDeBuff.Contains(CurrentUnit.UnitID))
        {
            allyIDBuffDeBuff.Remove(CurrentUnit.UnitID);
        }
        // The final buff voice is skipped for a unit that already spoke in this action.
        if (allyIDBuffDeBuff.Count > 0 && affectSkill.buffIDs.Count > 0)
        {
            int buffID = affectSkill.buffIDs[UnityEngine.Random.Range(0, affectSkill.buffIDs.Count)];
            int index = UnityEngine.Random.Range(0, allyIDBuffDeBuff.Count);
            int buffedUnitID = allyIDBuffDeBuff[index];
            Unit buffedUnit = sc.Units.Find(u => u.UnitID == buffedUnitID);
            if (Buff.GetBuff(buffID) != null && buffedUnit != null && !cvUnitsID.Contains(buffedUnitID))
            {
                if (Buff.GetBuff(buffID).effectType == Buff.EffectType.buff)
                {
                    CVManager.GetInstance().CVSpeak(SceneController.SpeakEvent.receiveBuff, buffedUnit);
                    
                }
                else if (Buff.GetBuff(buffID).effectType == Buff.EffectType.debuff)
                {
                    CVManager.GetInstance().CVSpeak(SceneController.SpeakEvent.receiveDebuff, buffedUnit);
                }
            }
        }
        
        if (actionEndingCallback != null)
        {
            actionEndingCallback();
            actionEndingCallback = null;
        }
    }

    /// <summary>
    /// Plays a skill's unique effect once at unit u: it turns u toward the current target grid,
    /// places the effect at u's position and facing turned -90 degrees around the vertical axis,
    /// and waits for UniqueFXAnimationTime. Skills with no effect name or a time of zero or less
    /// return at once.
    /// </summary>
    static IEnumerator Ori(Skill skill, int skillLV, Unit u)
    {
        var tFX = skill.GetTargetFX(skillLV);

        if (string.IsNullOrEmpty(tFX) || skill.UniqueFXAnimationTime <= 0)
        {
            yield break;
        }
        GameObject uo = UnityEngine.Object.Instantiate(SceneController.GetInstance().GetVFXPrefab(tFX)) as GameObject;

        GameState gs = SceneController.GetInstance().gameState;
        if(!u.dontTurn)
        {
            u.transform.LookAt(new Vector3(gs.CurrentTargetGrid.transform.position.x, u.transform.position.y, gs.CurrentTargetGrid.transform.position.z));
        }
        
        uo.transform.position = u.transform.position;
        uo.transform.rotation = u.transform.rotation;
        uo.transform.Rotate(new Vector3(0, -90, 0));

        // The time is in milliseconds: 1500 gives a 1.5 s wait.
        float delay = skill.UniqueFXAnimationTime * 0.001f;

        yield return new WaitForSeconds(delay);
    }

    /// <summary>
    /// Plays a lead skill for the current unit: the caster plays its attack animation, the skill's
    /// unique effect runs twice, and every unit in the affected grids is led once with a 0.47 s
    /// pause when a target effect exists. A voice line about the caster follows.
    /// </summary>
    public static IEnumerator LeadAction()
    {
        Debug.Log("LeadAction");
        SkillBoard.Show(-1);
        MapContainer mc = MapContainer.GetInstance();
        SceneController sc = SceneController.GetInstance();

        FX.DarkScene(0.5f);
        yield return new WaitForSeconds(0.57f);
        GameState gs = sc.gameState;
        Unit CurrentUnit = gs.CurrentUnit;

        if (!CurrentUnit.dontTurn)
        {
            CurrentUnit.transform.LookAt(new Vector3(gs.CurrentTargetGrid.transform.position.x, CurrentUnit.transform.position.y, gs.CurrentTargetGrid.transform.position.z));
        }
        sc.MainCamera.LookAt(new Vector3(gs.CurrentTargetGrid.transform.position.x, CurrentUnit.transform.position.y, gs.CurrentTargetGrid.transform.position.z), false);
        sc.MainCamera.Zoom(sc.MainCamera.OriginalFoV + 5);
        yield return new WaitForSeconds(0.57f);

        // The impact wait has no time limit, so the "Atk_0" animation must set HitFlag.
        CurrentUnit.PlayAnimation("Atk_0", Unit.DEFAULT_BLENDING);
        CurrentUnit.HitFlag = false;
        while (!CurrentUnit.HitFlag)
        {
            yield return null;
        }

        GameState gs2 = sc.gameState;
        Skill affectSkill = gs2.CurrentSkill.GetAffectSkill(gs2.CurrentUnit, gs2.CurrentTargetGrid.pos);

        // Ori runs twice back to back, so a skill with a unique effect plays it twice and waits
        // its length each time.
        IEnumerator e = Ori(affectSkill, gs.CurrentSkill.Lv, CurrentUnit);
        while (e.MoveNext())
        {
            yield return e.Current;
        }
        CurrentUnit.HitFlag = false;
        IEnumerator e2 = Ori(affectSkill, gs.CurrentSkill.Lv, CurrentUnit);
        while (e2.MoveNext())
        {
            yield return e2.Current;
        }

        List<int> allyID = new List<int>();
        handledUnits.Clear();
        foreach (Grid g in gs.CurrentEffectedGrids)
        {
            Unit u = sc.GetUnit(g.pos);
            if (u != null && !handledUnits.Contains(u))
            {
                handledUnits.Add(u);

                var tFX = affectSkill.GetTargetFX(gs.CurrentSkill.Lv);

                if (!string.IsNullOrEmpty(tFX))
                {
                    GameObject hit = UnityEngine.Object.Instantiate(sc.GetVFXPrefab(tFX)) as GameObject;
                    hit.transform.position = u.transform.position;
                    // The per-unit pause only happens when a target effect is spawned.
                    yield return new WaitForSeconds(0.47f);
                }

                u.BeingLead();
                if (u.Team != 3)
                {
                    allyID.Add(u.UnitID);
                }
            }
        }

        // The buff voice line is about the caster, not about the led units.
        if (affectSkill.buffIDs.Count > 0)
        {
            int buffID = affectSkill.buffIDs[UnityEngine.Random.Range(0, affectSkill.buffIDs.Count)];
            if (Buff.GetBuff(buffID) != null && Buff.GetBuff(buffID).effectType == Buff.EffectType.buff)
            {
                CVManager.GetInstance().CVSpeak(SceneController.SpeakEvent.receiveBuff, CurrentUnit);
                sc.StartCoroutine(sc.RandomUnitSpeak(SceneController.SpeakEvent.receiveBuff, CurrentUnit.UnitID));
            }
            if (Buff.GetBuff(buffID) != null && Buff.GetBuff(buffID).effectType == Buff.EffectType.debuff)
            {
                sc.StartCoroutine(sc.RandomUnitSpeak(SceneController.SpeakEvent.receiveDebuff, CurrentUnit.UnitID));
            }
        }

        CurrentUnit.PlayAnimation("Idle", Unit.DEFAULT_BLENDING);
        sc.MainCamera.Zoom(0.0f);
        FX.LightScene(0.6f);
        yield return new WaitForSeconds(0.67f);

        SkillBoard.Close();
    }
    /// <summary>
    /// Returns the running cutscene for skill sk with u as actor, or null when this skill's
    /// cutscene was already shown, the skill has none, the prefab is missing, or it lacks a
    /// CutsceneAction. Callers hide the unit panel and wait for IsFinished.
    /// </summary>
    static CutsceneAction ShowCutscene(Unit u, Skill sk)
    {
        if (SceneController.GetInstance().CutSceneHistory != null && SceneController.GetInstance().CutSceneHistory.Contains(sk.id))
        {
            return null;
        }
        // The skill id is recorded before the name check, so a skill without a cutscene is also
        // marked as shown.
        SceneController.GetInstance().CutSceneHistory.Add(sk.id);
        if (string.IsNullOrEmpty(sk.cutscene))
        {
            return null;
        }
        // Cutscene prefabs are looked up under a "Cutscene/" prefix through the VFX prefab lookup.
        UnityEngine.Object cutscene = SceneController.GetInstance().GetVFXPrefab("Cutscene/" + sk.cutscene);

        if (cutscene == null)
        {
            Debug.LogError("Skill " + sk.id + ":" + sk.cutscene + " not found!");
            return null;
        }

        GameObject o = GameObject.Instantiate(cutscene) as GameObject;
        CutsceneAction CA = o.GetComponent<CutsceneAction>();
        if (CA != null)
        {       
            CA.SetActor(u.gameObject);
            return CA;
        }
        return null;
    }

    /// <summary>
    /// Plays a magic attack for the current unit over the affected grids. Skills with a per-target
    /// effect spawn it on every grid and resolve each unit when its FXCallback reports a hit;
    /// otherwise each unit is resolved at once. Resolving means computing the result, wounding,
    /// morale, voice, inline skill counters, lead, God of War and killing-blow checks. Afterwards
    /// the rest of the skill delay is waited out and the action ends.
    /// </summary>
    public static IEnumerator MagicAttack()
    {
        Debug.Log("MagicAttack");
        SkillBoard.Show(-1);

        MapContainer mc = MapContainer.GetInstance();
        SceneController sc = SceneController.GetInstance();
        List<int> cvUnitsID = new List<int>();
        FX.DarkScene(0.5f);
        yield return new WaitForSeconds(0.57f);

        GameState gameState = sc.gameState;
        Unit CurrentUnit = gameState.CurrentUnit;
        Skill affectSkill = gameState.CurrentSkill.GetAffectSkill(CurrentUnit, gameState.CurrentTargetGrid.pos);

        if (!CurrentUnit.dontTurn)
        {
            CurrentUnit.transform.LookAt(new Vector3(gameState.CurrentTargetGrid.transform.position.x, CurrentUnit.transform.position.y, gameState.CurrentTargetGrid.transform.position.z));
        }
        sc.MainCamera.LookAt(new Vector3(gameState.CurrentTargetGrid.transform.position.x, CurrentUnit.transform.position.y, gameState.CurrentTargetGrid.transform.position.z), false);
        sc.MainCamera.Zoom(sc.MainCamera.OriginalFoV + 5);

        GameState gs = sc.gameState;
        CurrentUnit.PlayAnimation(affectSkill.animName);
        CurrentUnit.HitFlag = false;
        CutsceneAction CA = ShowCutscene(CurrentUnit, gs.CurrentSkill.skill);
        if (CA != null)
        {
            SceneController.GetInstance().SetUnitPanelVisbility(false);
            while (!CA.IsFinished)
            {
                yield return null;
            }
        }
        else
        {
            yield return new WaitForSeconds(0.57f);
        }
        SceneController.GetInstance().SetUnitPanelVisbility(true);

        float animStart = Time.realtimeSinceStartup;
        while (!CurrentUnit.HitFlag && (Time.realtimeSinceStartup - animStart) < 4.0f)
        {
            yield return null;
        }
        CurrentUnit.HitFlag = false;

        IEnumerator e = Ori(affectSkill, gs.CurrentSkill.Lv, CurrentUnit);
        while (e.MoveNext())
        {
            yield return e.Current;
        }

        List<FXCallback> callbackList = new List<FXCallback>();
        List<int> allyIDBuffDebuff = new List<int>();
        List<int> allyIDBeenAttack = new List<int>();
        List<int> targetTeam = new List<int>();
        
        // time counts down the skill's delay across the per-grid steps, and the remainder is
        // waited out at the end.
        float time = affectSkill.delay;
        handledUnits.Clear();
        UIPSkillPanel.instance.Reset();

        bool triggeredGodOfWar = false;
        
        // Empty grids still get the target effect, which then has no target unit.
        foreach (Grid g in gameState.CurrentEffectedGrids)
        {
            Unit u = sc.GetUnit(g.pos);
            if (u == null)
            {
                u = sc.GetProp(g.pos);
            }

            if (!Skill.UsageAlly(gs.CurrentSkill.skill.usage) && CurrentUnit.IsFriendly(u))
            {
                continue;
            }
            if (!Skill.UsageEnemy(gs.CurrentSkill.skill.usage) && !CurrentUnit.IsFriendly(u))
            {
                continue;
            }
            var tFX = affectSkill.GetTargetFX(gs.CurrentSkill.Lv);

            // Only skills without a unique effect time use per-grid effects; the others already
            // played theirs through Ori.
            if (!string.IsNullOrEmpty(tFX) && affectSkill.UniqueFXAnimationTime <= 0)
            {
                GameObject hit = UnityEngine.Object.Instantiate(sc.GetVFXPrefab(tFX)) as GameObject;

                hit.transform.position = new Vector3(g.transform.position.x, g.Height, g.transform.position.z);

                FXCallback fc = hit.GetComponent<FXCallback>();
                
                if (fc != null)
                {
                    fc.Target = null;
                    
                    // Only the first effect over a unit carries it as target and is tracked; later
                    // grids of the same unit get an effect with no target.
                    if (u != null && !handledUnits.Contains(u))
                    {
                        NcAutoDestruct autoDes = hit.GetComponent<NcAutoDestruct>();
                        if (autoDes != null)
                        {
                            autoDes.SetWaitFXCallback(true);
                        }
                        handledUnits.Add(u);
                        fc.Target = u;
                        callbackList.Add(fc);
                    }
                    fc.TargetGrid = g;
                    fc.Caster = CurrentUnit;
                }
            }
            else if (u != null && !handledUnits.Contains(u))
            {
                // Without per-grid effects each unit is resolved once, right away.
                if (!u.isProp && !u.dontTurn)
                {
                    u.transform.LookAt(new Vector3(CurrentUnit.transform.position.x, u.transform.position.y, CurrentUnit.transform.position.z));
                }
            
                handledUnits.Add(u);
                BattleLogic.BattleInfo info = BattleLogic.GetResult(CurrentUnit, u, gs.CurrentSkill.Lv, affectSkill, false, false, 0, false);
                sc.panelInfo.SetPassiveSkills(info.APassiveSkillId, info.BPassiveSkillId);
                u.StartCoroutine(u.Wounding(info, u, true, -1));
                CaleMorale(info, CurrentUnit, u);

                allyIDBuffDebuff.Add(u.UnitID);
                if (info.isDealingDamage())
                {
                    allyIDBeenAttack.Add(u.UnitID);
                    if (!cvUnitsID.Contains(u.UnitID))
                    {
                        cvUnitsID.Add(u.UnitID);
                        CVManager.GetInstance().CVSpeak(SceneController.SpeakEvent.beenAttacked, u);
                    }
                }
                // A skill counter plays inline before the next grid is handled.
                if (info.skillCounterBuffID > -1)
                {
                    Grid g2 = mc.Grids[CurrentUnit.gridPos.X, CurrentUnit.gridPos.Y];
                    IEnumerator e2 = SkillCounterAttackAct(u, gs.CurrentSkill, CurrentUnit, g2, info);
                    while (e2.MoveNext())
                    {
                        yield return e2.Current;
                    }
                }
                if (affectSkill.IDName.Contains("Leadlike_"))
                {
                    u.BeingLead();
                }
                if (!triggeredGodOfWar)
                {
                    triggeredGodOfWar = CheckGodOfWar(CurrentUnit, u);
                }
                CheckKillingBlowPassive(CurrentUnit, u, true);
            }
            // Every grid costs a 0.17 s step: with a 2.0 s delay and 4 grids, about 1.3 s of delay
            // remains for the final wait.
            time -= 0.17f + Time.deltaTime;
            yield return new WaitForSeconds(0.17f);
        }

        int idx = 0;
        // Walks the tracked effects round-robin, with MiscUtilities.WrapInt keeping idx in range;
        // a frame passes only when an effect has not hit yet, so several hits can resolve in one
        // frame.
        while (callbackList.Count > 0)
        {
            idx = MiscUtilities.WrapInt(idx, callbackList.Count, 0);
            FXCallback fc = callbackList[idx];
            // A destroyed effect compares equal to null in Unity and is dropped without resolving
            // its unit.
            if (fc == null)
            {
                callbackList.RemoveAt(idx--);
                continue;
            }
            Unit u = fc.Target;
            // A hit resolves the unit the same way as the immediate path, and its result is
            // computed only now.
            if (fc.IsHit)
            {
                if (u != null)
                {
                    if (!u.dontTurn)
                    {
                        u.transform.LookAt(new Vector3(CurrentUnit.transform.position.x, u.transform.position.y, CurrentUnit.transform.position.z));
                    }
                    BattleLogic.BattleInfo info = BattleLogic.GetResult(CurrentUnit, u, gs.CurrentSkill.Lv, affectSkill, false, false, 0, false);
                    sc.panelInfo.SetPassiveSkills(info.APassiveSkillId, info.BPassiveSkillId);
                    u.StartCoroutine(u.Wounding(info, u, true, -1));
                    allyIDBuffDebuff.Add(u.UnitID);
                    if (info.isDealingDamage())
                    {
                        allyIDBeenAttack.Add(u.UnitID);
                        if (!cvUnitsID.Contains(u.UnitID))
                        {
                            cvUnitsID.Add(u.UnitID);
                            CVManager.GetInstance().CVSpeak(SceneController.SpeakEvent.beenAttacked, u);
                        }
                    }
                    CaleMorale(info, CurrentUnit, fc.Target);
                    if (info.skillCounterBuffID > -1)
                    {
                        Grid g2 = mc.Grids[CurrentUnit.gridPos.X, CurrentUnit.gridPos.Y];
                        IEnumerator e2 = SkillCounterAttackAct(u, gs.CurrentSkill, CurrentUnit, g2, info);
                        while (e2.MoveNext())
                        {
                            yield return e2.Current;
                        }
                    }
                    if (affectSkill.IDName.Contains("Leadlike_"))
                    {
                        u.BeingLead();
                    }
                    if (!triggeredGodOfWar)
                    {
                        triggeredGodOfWar = CheckGodOfWar(CurrentUnit, u);
                    }
                    CheckKillingBlowPassive(CurrentUnit, u, true);
                }
                // The index steps back after removal so that the next wrapped index lands on the
                // entry that moved into this slot.
                callbackList.RemoveAt(idx--);
                if (fc.gameObject != null)
                {
                    UnityEngine.Object.Destroy(fc.gameObject);
                }
            }
            else
            {
                idx++;
                yield return null;
            }
        }
        callbackList.Clear();
        yield return null;

        if (allyIDBeenAttack.Count > 0)
        {
            int tempID = allyIDBeenAttack[UnityEngine.Random.Range(0, allyIDBeenAttack.Count)];
            if (!cvUnitsID.Contains(tempID))
            {
                cvUnitsID.Add(tempID);
                sc.StartCoroutine(sc.RandomUnitSpeak(SceneController.SpeakEvent.beenAttacked, tempID));
            }
        }


        while (time > 0)
        {
            time -= Time.deltaTime;
            yield return null;
        }
        // The caster only returns to Idle if it survived, for example a skill counter.
        if (CurrentUnit.HP > 0)
        {
            CurrentUnit.PlayAnimation("Idle", Unit.DEFAULT_BLENDING);
        }

        sc.MainCamera.Zoom(0.0f);
        FX.LightScene(0.6f);
        yield return new WaitForSeconds(0.67f);

        SkillBoard.Close();

        if (allyIDBuffDebuff.Contains(gameState.CurrentUnit.UnitID))
        {
            allyIDBuffDebuff.Remove(gameState.CurrentUnit.UnitID);
        }
        if (allyIDBuffDebuff.Count > 0 && affectSkill.buffIDs.Count > 0)
        {
            int buffID = affectSkill.buffIDs[UnityEngine.Random.Range(0, affectSkill.buffIDs.Count)];
            int index = UnityEngine.Random.Range(0, allyIDBuffDebuff.Count);
            Unit buffedUnit = SceneController.GetInstance().Units.Find(u => u.UnitID == allyIDBuffDebuff[index]);
            if (Buff.GetBuff(buffID) != null && buffedUnit != null && !cvUnitsID.Contains(buffedUnit.UnitID))
            {
                if (Buff.GetBuff(buffID).effectType == Buff.EffectType.buff)
                {
                    CVManager.GetInstance().CVSpeak(SceneController.SpeakEvent.receiveBuff, buffedUnit);
                }
                else if (Buff.GetBuff(buffID).effectType == Buff.EffectType.debuff)
                {
                    CVManager.GetInstance().CVSpeak(SceneController.SpeakEvent.receiveDebuff, buffedUnit);
                }
            }
        }

        if (actionEndingCallback != null)
        {
            actionEndingCallback();
            actionEndingCallback = null;
        }
        // Clears the passive skill panel for both sides.
        sc.panelInfo.SetPassiveSkills(-1, -1);
    }

    /// <summary>
    /// Places a zone buff on every affected grid for the current unit's skill. Each grid gets a
    /// GridBuff built from the skill's first buff id, all sharing the scene's current placement id,
    /// and the target grid also gets a prop and becomes the zone's center. Units on affected grids
    /// re-check their place buffs, and the placement id advances after the loop.
    /// </summary>
    public static IEnumerator BuffZone()
    {
        Debug.Log("BuffZone");
        SkillBoard.Show(-1);
        MapContainer mc = MapContainer.GetInstance();
        SceneController sc = SceneController.GetInstance();
        FX.DarkScene(0.5f);
        yield return new WaitForSeconds(0.57f);

        GameState gameState = sc.gameState;
        Unit CurrentUnit = gameState.CurrentUnit;
        Skill affectSkill = gameState.CurrentSkill.GetAffectSkill(CurrentUnit, gameState.CurrentTargetGrid.pos);

        if (!CurrentUnit.dontTurn)
        {
            CurrentUnit.transform.LookAt(new Vector3(gameState.CurrentTargetGrid.transform.position.x, CurrentUnit.transform.position.y, gameState.CurrentTargetGrid.transform.position.z));
        }
        sc.MainCamera.LookAt(new Vector3(gameState.CurrentTargetGrid.transform.position.x, CurrentUnit.transform.position.y, gameState.CurrentTargetGrid.transform.position.z), false);
        sc.MainCamera.Zoom(sc.MainCamera.OriginalFoV + 5);

        GameState gs = sc.gameState;
        CurrentUnit.PlayAnimation(affectSkill.animName, Unit.DEFAULT_BLENDING);
        CurrentUnit.HitFlag = false;
        CutsceneAction CA = ShowCutscene(CurrentUnit, gs.CurrentSkill.skill);
        if (CA != null)
        {
            SceneController.GetInstance().SetUnitPanelVisbility(false);
            while (!CA.IsFinished)
            {
                yield return null;
            }
        }
        else
        {
            yield return new WaitForSeconds(0.57f);

        }
        SceneController.GetInstance().SetUnitPanelVisbility(true);

        float animStart = Time.realtimeSinceStartup;
        while (!CurrentUnit.HitFlag && (Time.realtimeSinceStartup - animStart) < 4.0f)
        {
            yield return null;
        }
        CurrentUnit.HitFlag = false;

        IEnumerator e = Ori(affectSkill, gs.CurrentSkill.Lv, CurrentUnit);
        while (e.MoveNext())
        {
            yield return e.Current;
        }

        List<FXCallback> callbackList = new List<FXCallback>();
        List<int> allyIDBuffDebuff = new List<int>();
        List<int> allyIDBeenAttack = new List<int>();
        List<int> targetTeam = new List<int>();

        float time = affectSkill.delay;
        handledUnits.Clear();
        UIPSkillPanel.instance.Reset();
        foreach (Grid g in gameState.CurrentEffectedGrids)
        {
            // Every GridBuff of one cast carries the same unitPlaceId, which identifies this
            // placement.
            GridBuff newBuff = new GridBuff();
            newBuff.unitPlaceId = sc.unitPlaceBuffId;
            // Only the first buff id is used, so a zone skill needs at least one buff id.
            newBuff.zoneId = affectSkill.buffIDs[0];
            newBuff.buffId = ZoneBuff.GetBuffs(affectSkill.buffIDs[0]);
            newBuff.buffTurn = ZoneBuff.GetDuring(affectSkill.buffIDs[0]);
            newBuff.objId = ZoneBuff.GetObjId(affectSkill.buffIDs[0]);
            // The target grid becomes the center: an existing center placement there is removed by
            // its id, and a new prop is placed.
            if (g.pos.X == gameState.CurrentTargetGrid.pos.X && g.pos.Y == gameState.CurrentTargetGrid.pos.Y)
            {
                if(g.GridBuffs.Count != 0)
                {
                    for(int tmp = 0; tmp < g.GridBuffs.Count; tmp++)
                    {
                        if(g.GridBuffs[tmp].isCenter)
                        {
                            sc.RemovePlaceBuff(g.GridBuffs[tmp].unitPlaceId);
                            break;
                        }
                    }                    
                }
                QuestObject quest = QuestObject.GetQuestObject(QuestPassData.StageID, QuestPassData.AreaID);
                
                string theme = "BuffObj";

                // The prop is placed under the "BuffObj" theme at the grid's height under the
                // map's tile root.
                newBuff.obj = mc.PlaceSceneBuffProp(theme, newBuff.objId, g.pos.X, g.pos.Y, mc.TileRoot, g.Height);
                newBuff.isCenter = true;
            }
            g.GridBuffs.Add(newBuff);
            time -= 0.17f + Time.deltaTime;
            yield return new WaitForSeconds(0.17f);
            // A unit on the grid re-checks its place buffs after the 0.17 s step, once the new
            // buff is attached.
            Unit u = sc.GetUnit(g.pos);
            if(u == null)
            {
                continue;
            }
            u.CheckPlaceBuff();
        }
        // The next zone gets a new placement id.
        sc.unitPlaceBuffId++;

        if (allyIDBeenAttack.Count > 0)
        {
            sc.StartCoroutine(sc.RandomUnitSpeak(SceneController.SpeakEvent.beenAttacked, allyIDBeenAttack[UnityEngine.Random.Range(0, allyIDBeenAttack.Count)]));
        }


        while (time > 0)
        {
            time -= Time.deltaTime;
            yield return null;
        }
        
        CurrentUnit.PlayAnimation("Idle", Unit.DEFAULT_BLENDING);
        sc.MainCamera.Zoom(0.0f);
        FX.LightScene(0.6f);
        yield return new WaitForSeconds(0.67f);

        SkillBoard.Close();
        if (actionEndingCallback != null)
        {
            actionEndingCallback();
            actionEndingCallback = null;
        }
        sc.panelInfo.SetPassiveSkills(-1, -1);
    }

    /// <summary>
    /// Plays a summon skill for the current unit: it summons a unit on each empty affected grid,
    /// either at once or, for skills with a per-grid effect, when that grid's FXCallback reports a
    /// hit. Afterwards the rest of the skill delay is waited out and the action ends.
    /// </summary>
    public static IEnumerator SummonAction()
    {
        SkillBoard.Show(-1);
        MapContainer mc = MapContainer.GetInstance();
        SceneController sc = SceneController.GetInstance();

        FX.DarkScene(0.5f);
        yield return new WaitForSeconds(0.57f);

        GameState gs = sc.gameState;
        Unit CurrentUnit = gs.CurrentUnit;
        Skill currentSkill = gs.CurrentSkill.skill;
        Skill affectskill = gs.CurrentSkill.GetAffectSkill(CurrentUnit, gs.CurrentTargetGrid.pos);

        if(!CurrentUnit.dontTurn)
        {
            CurrentUnit.transform.LookAt(new Vector3(gs.CurrentTargetGrid.transform.position.x, CurrentUnit.transform.position.y, gs.CurrentTargetGrid.transform.position.z));
        }
        sc.MainCamera.LookAt(new Vector3(gs.CurrentTargetGrid.transform.position.x, CurrentUnit.transform.position.y, gs.CurrentTargetGrid.transform.position.z), false);
        sc.MainCamera.Zoom(sc.MainCamera.OriginalFoV + 5);

        CurrentUnit.PlayAnimation(affectskill.animName, Unit.DEFAULT_BLENDING);
        CurrentUnit.HitFlag = false;
        CutsceneAction CA = ShowCutscene(CurrentUnit, currentSkill);
        if (CA != null)
        {
            SceneController.GetInstance().SetUnitPanelVisbility(false);
            while (!CA.IsFinished)
            {
                yield return null;
            }
        }
        else
        {
            yield return new WaitForSeconds(0.57f);
        }
        SceneController.GetInstance().SetUnitPanelVisbility(true);
        
        // This impact wait has no time limit, so the cast animation must set HitFlag.
        while (!CurrentUnit.HitFlag)
        {
            yield return null;
        }
        CurrentUnit.HitFlag = false;

        IEnumerator e = Ori(affectskill, gs.CurrentSkill.Lv, CurrentUnit);
        while (e.MoveNext())
        {
            yield return e.Current;
        }
        List<FXCallback> callbackList = new List<FXCallback>();
        List<int> allyIDBuffDebuff = new List<int>();
        List<int> allyIDBeenAttack = new List<int>();
        List<int> targetTeam = new List<int>();

        float time = affectskill.delay;

        handledUnits.Clear();
        UIPSkillPanel.instance.Reset();
        foreach (Grid g in gs.CurrentEffectedGrids)
        {
            // Grids that already hold a unit are skipped and cost no time step.
            Unit u = sc.GetUnit(g.pos);
            if (u == null)
            {
                var tFX = affectskill.GetTargetFX(gs.CurrentSkill.Lv);

                if (!string.IsNullOrEmpty(tFX) && affectskill.UniqueFXAnimationTime <= 0)
                {
                    GameObject hit = UnityEngine.Object.Instantiate(sc.GetVFXPrefab(tFX)) as GameObject;

                    hit.transform.position = new Vector3(g.transform.position.x, g.Height, g.transform.position.z);
                   
                    FXCallback fc = hit.GetComponent<FXCallback>();
                   
                    if (fc != null)
                    {
                        fc.Target = null;
                        fc.TargetGrid = g;
                        fc.Caster = CurrentUnit;
                        callbackList.Add(fc);
                    }
                }
                else
                {
                    // Without a per-grid effect the unit is summoned at once.
                    SummonUnit(CurrentUnit, affectskill, g);
                }

                time -= 0.17f + Time.deltaTime;
                yield return new WaitForSeconds(0.17f);
            }
        }
        int idx = 0;
        // Walks the effects round-robin as in MagicAttack and summons at each effect's grid when
        // it reports a hit.
        while (callbackList.Count > 0)
        {
            idx = MiscUtilities.WrapInt(idx, callbackList.Count, 0);
            FXCallback fc = callbackList[idx];
            if (fc == null)
            {
                callbackList.RemoveAt(idx--);
                continue;
            }
            if (fc.IsHit)
            {
                // The summon uses the caster and grid stored on the callback.
                SummonUnit(fc.Caster, affectskill, fc.TargetGrid);
                callbackList.RemoveAt(idx--);
            }
            else
            {
                idx++;
                yield return null;
            }

        }
        callbackList.Clear();
        yield return null;

        while (time > 0)
        {
            time -= Time.deltaTime;
            yield return null;
        }

        CurrentUnit.PlayAnimation("Idle", Unit.DEFAULT_BLENDING);
        sc.MainCamera.Zoom(0.0f);
        FX.LightScene(0.6f);
        yield return new WaitForSeconds(0.67f);

        SkillBoard.Close();


        if (allyIDBuffDebuff.Contains(CurrentUnit.UnitID))
        {
            allyIDBuffDebuff.Remove(CurrentUnit.UnitID);
        }
        if (allyIDBuffDebuff.Count > 0 && affectskill.buffIDs.Count > 0)
        {
            int buffID = affectskill.buffIDs[UnityEngine.Random.Range(0, affectskill.buffIDs.Count)];
            int index = UnityEngine.Random.Range(0, allyIDBuffDebuff.Count);
            if (Buff.GetBuff(buffID) != null && Buff.GetBuff(buffID).effectType == Buff.EffectType.buff)
            {
                CVManager.GetInstance().CVSpeak(SceneController.SpeakEvent.receiveBuff, SceneController.GetInstance().Units.Find(u => u.UnitID == allyIDBuffDebuff[index]));
                sc.StartCoroutine(sc.RandomUnitSpeak(SceneController.SpeakEvent.receiveBuff, allyIDBuffDebuff[index]));
            }
            if (Buff.GetBuff(buffID) != null && Buff.GetBuff(buffID).effectType == Buff.EffectType.debuff)
            {
                sc.StartCoroutine(sc.RandomUnitSpeak(SceneController.SpeakEvent.receiveDebuff, allyIDBuffDebuff[index]));
            }
        }

        if (actionEndingCallback != null)
        {
            actionEndingCallback();
            actionEndingCallback = null;
        }
        sc.panelInfo.SetPassiveSkills(-1, -1);
        yield break;
    }

    /// <summary>
    /// Spawns one unit on targetCell for a Summon skill, passing skill.Power as AddUnit's first
    /// argument and the caster's team. The summoned unit copies the caster's rotation and level,
    /// uses the ForAutoPlay AI and is flagged as summoned. Other skill types do nothing.
    /// </summary>
    private static void SummonUnit(Unit caster, Skill skill, Grid targetCell)
    {
        if (skill.skillType != Skill.Type.Summon)
        {
            return;
        }
        Unit SummonAlly = null;
        SummonAlly = SceneController.GetInstance().AddUnit(skill.Power, targetCell.pos.X, targetCell.pos.Y, 0, (int)caster.Team, null);
        SummonAlly.transform.localRotation = caster.transform.localRotation;
        SummonAlly.aiType = AI.AIType.ForAutoPlay;
        SummonAlly.Lv = caster.Lv;
        SummonAlly.isSummoned = true;
        // A summoned unit whose Team comes out as 0 is moved to Team 1.
        if (SummonAlly.Team == 0)
        {
            SummonAlly.Team = 1;
        }
    }
}
