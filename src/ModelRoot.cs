/*
 * Drives a character preview: ChangeModel either swaps in one of two cached, customisable lead
 * avatars (female or male) or instantiates a unit prefab with its weapons and optional horse, then
 * loads class animation clips and starts idle. The nowMovement string is the shared state: the Set
 * methods write it, PlayAnimation cross-fades to the clip of that name, the horse loop coroutines
 * keep re-checking it, and LateUpdate reads it to hide the right-hand weapon. The lead-avatar
 * controls cycle CharGen values and reapply them through refreshLeadAvatar, while the PreviewMode
 * panel's buttons and ticks are kept in step with what the model carries.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Collections;
using UnityEngine;


public class ModelRoot : MonoBehaviour
{
    /// <summary>
    /// Instantiated prefab model for non-lead units; PlayAnimation uses it whenever it is active
    /// itself, otherwise it falls back to the lead avatar.
    /// </summary>
    public GameObject UnitModel;
    public GameObject FloorRoot = null;
    public GameObject WallRoot = null;
    public GameObject HorseModel;
    /// <summary>
    /// Weapon slot objects gathered from the current prefab model; SetWeaponState toggles all of
    /// them, and ChangeModel empties the list before each new model.
    /// </summary>
    public List<GameObject> WeaponModel;
    /// <summary>
    /// Currently selected lead avatar, pointing at myUnitMale or myUnitFemale once initialMale or
    /// initialFemale has run.
    /// </summary>
    public Unit myUnit;
    /// <summary>
    /// Created once by initialMale and reused on later switches; myUnitFemale works the same way
    /// through initialFemale.
    /// </summary>
    public Unit myUnitMale;
    public Unit myUnitFemale;
    public CharactorGen CharGen;
    public UILabel HairIDLabel;
    public UILabel FaceIDLabel;
    public UISprite HairColorSprite;
    public UISprite SkinColorSprite;
    public UISprite EyesColorSprite;
    /// <summary>
    /// Starts at 0, so a first ChangeModel(0) returns at once without building anything.
    /// </summary>
    public int UnitID = 0;
    /// <summary>
    /// One-based index into the hair list from CharGen; refreshLeadAvatar wraps it back to 1 once
    /// it passes the list length. faceStyle works the same way on the face list.
    /// </summary>
    int hairStyle = 3;
    int faceStyle = 3;
    /// <summary>
    /// Name of the current movement clip, which the Set guards, the horse loops and LateUpdate all
    /// compare against.
    /// </summary>
    string nowMovement = String.Empty;
    /// <summary>
    /// Removes a UnitModel that is active in the scene at start, so only models built by
    /// ChangeModel are shown.
    /// </summary>
    void Awake()
    {
        if (UnitModel != null && UnitModel.gameObject.activeInHierarchy)
        {
            UnityEngine.Object.Destroy(UnitModel.gameObject);
        }

    }

    void LateUpdate()
    {
        // The class is -1 when no unit data exists, so only class 2 or unit 3000 take the
        // weapon-hiding path below.
        int unitClass = ClientData.GetUnitData(UnitID) == null ? -1 : ClientData.GetUnitData(UnitID)._class;
        if (unitClass == 2 || UnitID == 3000)
        {
            // Runs every frame after animation; slots found here are also added to WeaponModel, so
            // SetWeaponState reaches them.
            WeaponSlot[] w = UnitModel.GetComponentsInChildren<WeaponSlot>();
            foreach (WeaponSlot _w in w)
            {
                if (!WeaponModel.Exists(g => g.GetComponent<WeaponSlot>() == _w))
                {
                    WeaponModel.Add(_w.gameObject);
                }
                // A slot parented to "Bone R Hand" is hidden unless the unit is in Atk_0 with the
                // equip-weapon tick showing; the break ends the scan at that slot, so later slots
                // are not checked this frame.
                if (_w.transform.parent.name == "Bone R Hand" && nowMovement != "Atk_0")
                {
                    _w.gameObject.SetActive(false);
                    break;
                }
                if (_w.transform.parent.name == "Bone R Hand" && nowMovement == "Atk_0" && !PreviewMode.instance.UnitPanel.EquipWeapon_UITick.gameObject.activeInHierarchy)
                {
                    _w.gameObject.SetActive(false);
                    break;
                }
            }
        }
    }

    public void ChangeModelEquip(WeaponDesignData weapon)
    {
            // Looks the weapon up again by id, then equips main-hand slots with model_main and
            // every other slot with model_sub.
            WeaponSlot[] w = UnitModel.GetComponentsInChildren<WeaponSlot>();
			WeaponDesignData w2 = ClientData.instance.weaponDesignTable.GetWeaponDesignData(weapon.id);
            if (w != null)
            {
                for (int i = 0; i < w.Length; i++)
                {
                    if (w[i].isMainHand)
                    {
						w[i].EquipWeapon(w2.model_main);
                    }
                    else
                    {
						w[i].EquipWeapon(w2.model_sub);
                    }
                }
            }
    }

    public void ChangeModel(int ID)
    {
        // The same ID is a no-op, which also skips reloading animations and resetting the avatar.
        if (ID == UnitID)
        {
            return;
        }

        // Set before any check, so if the prefab load below fails, UnitID still holds the new ID
        // and a later call with that ID returns early.
        UnitID = ID;

        if (UnitDataObject.IsMyMainUnit(UnitID))
        {

            PreviewMode.instance.UnitPanel.OpenCharUI(true);
            // A fresh CharactorGen replaces the previous customisation, and both style indices
            // return to 3.
            CharGen = new CharactorGen();
            hairStyle = 3;
            faceStyle = 3;

            // Unit 0 uses the female avatar and unit 1 the male one; these calls set myUnit and
            // CharGen.Gender, which refreshLeadAvatar reads next, so they must come first.
            if (UnitID == 0)
            {

                initialFemale();

            }
            else if (UnitID == 1)
            {

                initialMale();
            }



            refreshLeadAvatar();
            // Hides the prefab model and shows myUnit; the clips are then added to the avatar and
            // idle is started on it.
            ControlLeadAvatar(true);
            initialAnimate(myUnit.gameObject);
            SetIdle();

            // Any horse from a previous prefab is destroyed and the horse button is hidden while
            // the lead avatar is shown.
            if (HorseModel != null)
            {
                UnityEngine.Object.Destroy(HorseModel);
                HorseModel = null;
            }
            PreviewMode.instance.UnitPanel.EquipHorseButton.gameObject.SetActive(false);
        }
        else
        {
            // Shows UnitModel and hides both avatars before the load; if the load fails, the
            // previous prefab model stays on screen.
            ControlLeadAvatar(false);
            PreviewMode.instance.UnitPanel.OpenCharUI(false);
            // The prefab path is built from the ID, e.g. ID 2005 gives "Unit/2005.prefab".
            string Path = "Unit/" + UnitID.ToString() + ".prefab";


            UnityEngine.Object Model = AssetManager.GetInstance().LoadAsset(Path);
            if (Model == null)
            {
                Debug.LogWarning(" Error ID [" + UnitID + "] No this unit.");
                return;
            }

            // The old model is destroyed only while it is active in the hierarchy; a hidden one is
            // left in place.
            if (UnitModel != null && UnitModel.gameObject.activeInHierarchy)
            {
                UnityEngine.Object.Destroy(UnitModel);
            }
            if (HorseModel != null)
            {
                UnityEngine.Object.Destroy(HorseModel);
                HorseModel = null;
            }
            // WeaponModel is emptied so that slots of the old model are no longer toggled by
            // SetWeaponState.
            if (WeaponModel != null)
            {
                WeaponModel.Clear();
            }
            else
            {
                WeaponModel = new List<GameObject> ();
            }


            UnitModel = GameObject.Instantiate(Model, Vector3.zero, Quaternion.identity) as GameObject;
            // This local shadows the myUnit field, so the field keeps referring to the lead avatar
            // while this Unit is tied to the horse below.
            Unit myUnit = UnitModel.GetComponent<Unit>();
            if (myUnit == null)
            {
                myUnit = UnitModel.AddComponent<Unit>();
            }
			// AvatarConfig is optional: when present it is refreshed with lighting at 1.0; when
			// absent, only a warning is logged and setup continues.
			var avatarConfig = UnitModel.GetComponent<AvatarConfig>();
			if(avatarConfig != null)
			{
				avatarConfig.Refresh();
				avatarConfig.SetGlobalLighting(1.0f);
			}
			else
			{
				Debug.LogWarning(" AvatarConfig is missing! (unit ID: " + UnitID + ")");
			}
            // Parented under this object, after which its world position is put at the origin.
            UnitModel.transform.parent = this.transform;
            UnitModel.transform.position = Vector3.zero;
            // The weapon buttons follow whether the prefab has any weapon slots; the tick is
            // switched on only when slots exist, and updateWeapon runs in both cases.
            WeaponSlot[] w = UnitModel.GetComponentsInChildren<WeaponSlot>();
            foreach (WeaponSlot _w in w)
            {
                if (!WeaponModel.Exists(g => g == _w.gameObject))
                {
                    WeaponModel.Add(_w.gameObject);
                }
            }
            if(w.Length > 0)
            {
                PreviewMode.instance.UnitPanel.EquipWeaponButton.gameObject.SetActive(true);
                PreviewMode.instance.UnitPanel.EquipWeapon_UITick.gameObject.SetActive(true);
            }
            else
            {
                PreviewMode.instance.UnitPanel.EquipWeaponButton.gameObject.SetActive(false);
            }
            PreviewMode.instance.updateWeapon();
            // Inactive horses are included; the first one found is activated, linked to the unit
            // both ways and given the horse Idle clip under the names Idle1 and Sit, so SetIdle_1
            // and SetSit have a horse clip to play.
            Horse[] h = UnitModel.GetComponentsInChildren<Horse>(true);
            if (h != null && h.Length > 0)
            {
                h[0].gameObject.SetActive(true);
                HorseModel = h[0].gameObject;
                myUnit.Horse = h[0];
                myUnit.Horse.riderUnit = myUnit;
                myUnit.Horse.animation.AddClip(Resources.Load("Unit/Animation/Horse/Idle") as AnimationClip, "Idle1");
                myUnit.Horse.animation.AddClip(Resources.Load("Unit/Animation/Horse/Idle") as AnimationClip, "Sit");
                PreviewMode.instance.UnitPanel.EquipHorseButton.gameObject.SetActive(true);
                PreviewMode.instance.UnitPanel.EquipHorse_UITick.gameObject.SetActive(true);
            }
            else
            {
                PreviewMode.instance.UnitPanel.EquipHorseButton.gameObject.SetActive(false);
            }
            // Class clips are added to the new prefab model before idle starts, since
            // PlayAnimation ignores names the model has no clip for.
            initialAnimate(UnitModel);
            SetIdle();
        }
    }

    public void initialFemale()
    {
        // Builds the female avatar only on first use: it loads unit 0's model path, instantiates
        // it under this object at a fixed scale and adds a Unit component; later calls just
        // reselect it.
        if (myUnitFemale == null)
        {
            UnitDataObject u = ClientData.GetUnitData(0);
            string Path = u.GetModelPath();
            UnityEngine.Object orgModel = AssetManager.GetInstance().LoadAsset(Path);
            GameObject mModel = GameObject.Instantiate(orgModel) as GameObject;
            mModel.transform.parent = this.gameObject.transform;
            mModel.transform.localPosition = Vector3.zero;
            mModel.transform.localScale = new Vector3(6.688723f, 6.688723f, 6.688723f);
            if (mModel == null)
            {
                return;
            }
            myUnitFemale = mModel.AddComponent<Unit>();
            if (myUnitFemale == null)
            {
                return;
            }
        }
        myUnit = myUnitFemale;
        // Gender 0 makes refreshLeadAvatar ask for the female hair and face lists.
        CharGen.Gender = 0;
    }

    public void initialMale()
    {
        // Same as initialFemale, but built from unit data 1000 with its own scale, and Gender 1.
        if (myUnitMale == null)
        {
            UnitDataObject u = ClientData.GetUnitData(1000);
            string Path = u.GetModelPath();
            UnityEngine.Object orgModel = AssetManager.GetInstance().LoadAsset(Path);
            GameObject mModel = GameObject.Instantiate(orgModel) as GameObject;
            mModel.transform.parent = this.gameObject.transform;
            mModel.transform.localPosition = Vector3.zero;
            mModel.transform.localScale = new Vector3(6.700447f, 6.700447f, 6.700447f);
            if (mModel == null)
            {
                return;
            }
            myUnitMale = mModel.AddComponent<Unit>();
            if (myUnitMale == null)
            {
                return;
            }
        }
        myUnit = myUnitMale;
        CharGen.Gender = 1;
    }

    public void initialAnimate(GameObject target)
    {
        // body animations are loaded here for weapon animation mapping
        UnitDataObject uo = ClientData.GetUnitData(UnitID);
        // Class 0 is used when the unit has no data.
        int unitClass = uo == null ? 0 : uo._class;
        Dictionary<string, string> AnimNameMap = LoadClassAnimConfig(target, unitClass, UnitID);
        // After the class clips are in place, Idle1 and Sit are added, taken from the map's base
        // entries or from defaults.
        SetMiscAnimate(target.animation, AnimNameMap);
    }

    /// <summary>
    /// Static, so other callers can load the same clips. Both JSON files are read and written back
    /// into ClientData on every call, then OverrideMapping turns the unit ID, weapon type and class
    /// animation config into a map from clip name to asset path.
    /// </summary>
    public static Dictionary<string, string> LoadClassAnimConfig(GameObject target, int classID, int unitID, bool showWeapon = true)
    {
        Animation anim = target.GetComponent<Animation>();

        string json = AssetManager.GetInstance().LoadTXT("StaticData/ClassConfig.txt");
        ClientData.instance.StaticClassConfigData = LitJson.JsonMapper.ToObject<ClientData.ClassConfig[]>(json);

        ClientData.ClassConfig conf = ClientData.instance.BakeClassConfig(classID);
        int weaponType = -1;
        // With showWeapon false, the weapon is neither equipped nor consulted, and weaponType
        // stays -1.
        if (showWeapon) { weaponType = GetWeaponTypeAndEquip(target, unitID); }

        Dictionary<string, string> AnimNameMap = null;
        AdvAnimMap exAnim = new AdvAnimMap();
        json = AssetManager.GetInstance().LoadTXT("StaticData/ExtraAnim.txt");
        exAnim.animMapping = LitJson.JsonMapper.ToObject<List<AdvAnimMap.WeaponAnim>>(json);
        ClientData.instance.StaticAnimSetting = exAnim;
        AnimNameMap = ClientData.instance.StaticAnimSetting.OverrideMapping(unitID, weaponType, conf.animation);
        // Each entry is loaded and added under its key, e.g. key Atk_0 becomes the Atk_0 clip; a
        // missing clip is logged and skipped without stopping the rest.
        if (AnimNameMap != null)
        {
            foreach (var kv in AnimNameMap)
            {
                AnimationClip animClip = AssetManager.GetInstance().LoadAnimClip(kv.Value);
                if (animClip == null)
                {
                    Debug.LogError("AnimClip \"" + kv.Value + "\" not found!!");
                    continue;
                }
                anim.AddClip(animClip, kv.Key);
            }
        }

        // Turned off so nothing plays until PlayAnimation cross-fades a clip.
        target.animation.playAutomatically = false;

        return AnimNameMap;
    }
    /// <summary>
    /// Finds the unit's equipped weapon, equips its main and sub models on every slot including
    /// inactive ones, and returns its design type. It returns -1 when there is no user data or no
    /// equipped weapon, and also when the weapon has no design data.
    /// </summary>
    static int GetWeaponTypeAndEquip(GameObject obj, int UnitID)
    {
        if (ClientData.instance.UserData == null) { return -1; }
        int weaponType = -1;
        WeapenModelName modName = null;
        UnitObject unit = ClientData.instance.GetUnit(UnitID);
        string equip = null;
        // A missing unit leaves equip null, which is passed on to GetEquipment as is.
        if (unit != null) { equip = unit.weapon; }
        WeaponObject weaponObj = ClientData.instance.weaponSystem.GetEquipment(equip, UnitID);
        if (weaponObj != null)
        {
            WeaponDesignData WeaponData = ClientData.instance.weaponDesignTable.GetWeaponDesignData(weaponObj.id);
            if (WeaponData != null) { weaponType = WeaponData.type; }
            modName = ClientData.instance.weaponSystem.GetWeaponModelName(weaponObj);
        }
        if (modName != null)
        {
            WeaponSlot[] w = obj.GetComponentsInChildren<WeaponSlot>(true);
            if (w != null && w.Length > 0)
            {
                for (int i = 0; i < w.Length; i++)
                {

                    if (w[i].isMainHand)
                    {
                        w[i].EquipWeapon(modName.mainMoedl);
                    }
                    else
                    {
                        w[i].EquipWeapon(modName.subModel);
                    }
                }
            }
        }

        return weaponType;
    }
    public void SetMiscAnimate(UnityEngine.Animation anim, Dictionary<string, string> animMap = null)
    {
        // Looks for BaseIdle1 and BaseSit in the map; a missing or empty entry falls back to the
        // Resources clips under Unit/Animation/Base.
        string idleAnimName = null;
        string sitAnimName = null;
        if (animMap != null)
        {
            animMap.TryGetValue("BaseIdle1", out idleAnimName);
            animMap.TryGetValue("BaseSit", out sitAnimName);
        }

        AnimationClip idleAnim = null;
        AnimationClip sitAnim  = null;
        if (string.IsNullOrEmpty(idleAnimName))
        {
            idleAnim = Resources.Load("Unit/Animation/Base/Idle1") as AnimationClip;
        }
        else
        {
            idleAnim = AssetManager.GetInstance().LoadAnimClip(idleAnimName);
        }
        if (string.IsNullOrEmpty(sitAnimName))
        {
            sitAnim = Resources.Load("Unit/Animation/Base/Sit") as AnimationClip;
        }
        else
        {
            sitAnim = AssetManager.GetInstance().LoadAnimClip(sitAnimName);
        }

        // The clips are registered under Idle1 and Sit whatever their source.
        anim.AddClip(idleAnim, "Idle1");
        anim.AddClip(sitAnim, "Sit");
    }


    //change Movement
    public void PlayAnimation(string animName, bool loop = true, float crossFadeTime = 0.3f)
    {
        // The prefab model wins when it is active itself, otherwise the lead avatar plays; an
        // unknown clip name makes the call return with no change.
        GameObject model = UnitModel.activeSelf ? UnitModel : myUnit.gameObject;

        if (model == null || model.animation.GetClip(animName) == null)
        {
            return;
        }

        model.animation.CrossFade(animName, crossFadeTime);
        // With a horse that has the clip, the rider's wrap mode returns to Default and both
        // cross-fade together; Atk_0 and Jump then start a loop coroutine that replays them in
        // step.
        Horse h = model.GetComponentInChildren<Horse>();

        if (h != null && h.animation.GetClip(animName) != null)
        {
            model.animation.wrapMode = WrapMode.Default;
            h.animation.playAutomatically = false;
            h.animation.CrossFade(animName, crossFadeTime);
            if (animName == "Atk_0")
            {
                StopCoroutine("SetHorseAttackLoop");
                StartCoroutine(SetHorseAttackLoop(h.animation.GetClip(animName).length));
            }else if(animName == "Jump")
            {
                StopCoroutine("SetHorseJumpLoop");
                StartCoroutine(SetHorseJumpLoop(h.animation.GetClip(animName).length));
            }
        }
        else if (h == null)
        {
            // Without a horse, Atk_0 and Jump loop on the rider through its wrap mode instead; a
            // horse that lacks the clip changes neither.
            if (animName == "Atk_0" || animName == "Jump")
            {
                model.animation.wrapMode = WrapMode.Loop;
            }
        }

        // Non-looping requests return to idle after a fixed 0.9 s through GoBackIdle, whatever the
        // clip length.
        if (!loop)
        {
            StartCoroutine(GoBackIdle());
        }

    }
    public IEnumerator GoBackIdle()
    {
        yield return new WaitForSeconds(0.9f);
        SetIdle();
    }
    //change animation
    public void SetIdle()
    {
        // Idle has no repeat guard, so each call restarts the cross-fade, which SetHorseState and
        // GoBackIdle rely on.
        nowMovement = "Idle";
        PlayAnimation(nowMovement, true, 0.3f);
    }
    public void SetMove()
    {
        // Each Set method returns early when its movement is already current, so repeated calls do
        // not restart the clip.
        if (nowMovement == "Run") return;
        nowMovement = "Run";
        PlayAnimation(nowMovement, true, 0.3f);
    }
    public void SetJump()
    {
        if (nowMovement == "Jump") return;
        nowMovement = "Jump";
        PlayAnimation(nowMovement, true, 0.3f);
    }
    public void SetAttack()
    {
        if (nowMovement == "Atk_0") return;
        nowMovement = "Atk_0";
        PlayAnimation(nowMovement, true, 0.3f);
    }
    public void SetWound()
    {
        if (nowMovement == "Wound") return;
        nowMovement = "Wound";
        PlayAnimation(nowMovement, true, 0.3f);
    }
    public void SetWalk()
    {
        if (nowMovement == "Walk") return;
        nowMovement = "Walk";
        PlayAnimation(nowMovement, true, 0.3f);
    }
    public void SetAtk1()
    {
        if (nowMovement == "Atk_1") return;
        nowMovement = "Atk_1";
        PlayAnimation(nowMovement, true, 0.3f);
    }
    public void SetCast()
    {
        if (nowMovement == "Cast") return;
        nowMovement = "Cast";
        PlayAnimation(nowMovement, true, 0.3f);
    }
    public void SetCasting()
    {
        if (nowMovement == "Casting") return;
        nowMovement = "Casting";
        PlayAnimation(nowMovement, true, 0.3f);
    }
    public void SetBlock()
    {
        if (nowMovement == "Block") return;
        nowMovement = "Block";
        PlayAnimation(nowMovement, true, 0.3f);
    }
    public void SetDodge()
    {
        if (nowMovement == "Dodge") return;
        nowMovement = "Dodge";
        PlayAnimation(nowMovement, true, 0.3f);
    }
    public void SetDead()
    {
        if (nowMovement == "Dead") return;
        nowMovement = "Dead";
        PlayAnimation(nowMovement, true, 0.3f);
    }
    public void SetIdle_1()
    {
        if (nowMovement == "Idle1") return;
        nowMovement = "Idle1";
        PlayAnimation(nowMovement, true, 0.3f);
    }
    public void SetSit()
    {
        if (nowMovement == "Sit") return;
        nowMovement = "Sit";
        PlayAnimation(nowMovement, true, 0.3f);
    }
    public void SetSkillAnim(Skill sk)
    {
        // Uses the skill's own animation when the model has that clip, otherwise Atk_0; it plays
        // non-looping, so idle follows after 0.9 s.
        GameObject model = UnitModel.activeSelf ? UnitModel : myUnit.gameObject;

        if (model == null || sk == null) { return; }

        string animName = PreviewMode.GetSkillObj(sk.id).animName;
        if (string.IsNullOrEmpty(animName) || model.animation.GetClip(animName) == null)
        {
            nowMovement = "Atk_0";
        }
        else
        {
            nowMovement = animName;
        }
        PlayAnimation(nowMovement, false, 0.3f);
    }

    /// <summary>
    /// While Jump stays current, waits until 0.2 s before the horse clip ends, fades rider and
    /// horse to Idle over 0.2 s, then back to Jump; e.g. a 1.0 s clip goes to idle at 0.8 s and
    /// restarts at 1.0 s. It stops once nowMovement changes or the horse is gone.
    /// </summary>
    IEnumerator SetHorseJumpLoop(float hAnimLength)
    {
        while (nowMovement == "Jump")
        {
            yield return new WaitForSeconds(hAnimLength - 0.2f);
            if (nowMovement != "Jump" || UnitModel.GetComponentInChildren<Horse>() == null)
            {
                yield break;
            }
            UnitModel.animation.CrossFade("Idle", 0.2f);
            UnitModel.GetComponentInChildren<Horse>().animation.CrossFade("Idle", 0.2f);
            yield return new WaitForSeconds(0.2f);
            if (nowMovement != "Jump" || UnitModel.GetComponentInChildren<Horse>() == null)
            {
                yield break;
            }
            UnitModel.animation.CrossFade(nowMovement, 0.3f);
            UnitModel.GetComponentInChildren<Horse>().animation.CrossFade(nowMovement, 0.3f);
        }
    }

    /// <summary>
    /// Same cycle as SetHorseJumpLoop, for Atk_0.
    /// </summary>
    IEnumerator SetHorseAttackLoop(float hAnimLength)
    {
        while (nowMovement == "Atk_0")
        {
            yield return new WaitForSeconds(hAnimLength - 0.2f);
            if (nowMovement != "Atk_0" || UnitModel.GetComponentInChildren<Horse>() == null)
            {
                yield break;
            }
            UnitModel.animation.CrossFade("Idle", 0.2f);
            UnitModel.GetComponentInChildren<Horse>().animation.CrossFade("Idle", 0.2f);
            yield return new WaitForSeconds(0.2f);
            if (nowMovement != "Atk_0" || UnitModel.GetComponentInChildren<Horse>() == null)
            {
                yield break;
            }
            UnitModel.animation.CrossFade(nowMovement, 0.3f);
            UnitModel.GetComponentInChildren<Horse>().animation.CrossFade(nowMovement, 0.3f);
        }
    }


    public void SetHorseState()
    {
        // Toggles the horse and its tick together; SetIdle then restarts idle so rider and horse
        // pick it up in the new state.
        if (HorseModel == null) return;
        if (HorseModel.activeInHierarchy)
        {
            PreviewMode.instance.UnitPanel.EquipHorse_UITick.gameObject.SetActive(false);
            HorseModel.SetActive(false);
            SetIdle();
        }
        else if (!HorseModel.activeInHierarchy)
        {
            PreviewMode.instance.UnitPanel.EquipHorse_UITick.gameObject.SetActive(true);
            HorseModel.SetActive(true);
            SetIdle();
        }  
    }

    public void SetWeaponState(bool active)
    {
        // An empty list leaves the tick as it is; otherwise the tick and every collected weapon
        // follow active.
        if (WeaponModel.Count <= 0) return;
        PreviewMode.instance.UnitPanel.EquipWeapon_UITick.gameObject.SetActive(active);
        foreach (GameObject g in WeaponModel)
        {
            g.SetActive(active);
        }
    }

    public void refreshLeadAvatar()
    {
        // UI colours and labels are updated only when a PreviewMode instance exists, but the
        // customisation is applied to myUnit in every case.
        if (PreviewMode.instance != null)
        {

            HairColorSprite.color = CharGen.otherColors[CharGen.HairColorID];
            EyesColorSprite.color = CharGen.otherColors[CharGen.EyesColorID];
            SkinColorSprite.color = CharGen.skinColors[CharGen.SkinColorID];



            // List 0 holds hair IDs and list 1 face IDs for the current gender; the one-based
            // style wraps to 1 past the end, e.g. with 4 hair styles a style of 5 becomes 1 and
            // picks HairArray[0].
            List<int> HairArray = CharGen.GetAvatarHairEyeList(CharGen.Gender == 0, 0);  //Hair
            if (hairStyle > HairArray.Count) { hairStyle = 1; }
            CharGen.HairID = HairArray[hairStyle - 1];

            List<int> FaceArray = CharGen.GetAvatarHairEyeList(CharGen.Gender == 0, 1);  //Eyes
            if (faceStyle > FaceArray.Count) { faceStyle = 1; }
            CharGen.FaceID = FaceArray[faceStyle - 1];

            // Two-digit labels, e.g. style 3 shows "03".
            HairIDLabel.text = String.Format("{0:00}", hairStyle);
            FaceIDLabel.text = String.Format("{0:00}", faceStyle);

        }

        CharactorGen.MyUnitRefresh(myUnit.gameObject, CharGen);
    }

    public void ControlLeadAvatar(bool open)
    {
        // Opening hides the prefab model and shows the customisation button; closing does the
        // reverse.
        if (open)
        {
            UnitModel.SetActive(false);
            PreviewMode.instance.UnitPanel.CharUIButton.gameObject.SetActive(true);
        }
        else
        {
            UnitModel.SetActive(true);
            PreviewMode.instance.UnitPanel.CharUIButton.gameObject.SetActive(false);
        }

        // Both avatars are hidden first, then myUnit alone is shown, and only when opening.
        if (myUnit != null)
        {
            if (myUnitFemale != null)
            {
                myUnitFemale.gameObject.SetActive(false);
            }
            if (myUnitMale != null)
            {
                myUnitMale.gameObject.SetActive(false);
            }
            myUnit.gameObject.SetActive(open);
        }

    }
    public void ChangeHairStyle()
    {

        // Only increments; refreshLeadAvatar wraps the value back to 1 past the list end.
        hairStyle++;
        refreshLeadAvatar();
    }
    public void ChangeFaceStyle()
    {

        faceStyle++;
        refreshLeadAvatar();
    }

    public void ChangeHairColor()
    {
        // Colour IDs cycle through the first dimension of their colour table, e.g. with 8 rows, ID
        // 7 goes to 0 instead of 8. Eyes use the same table as hair, and skin uses its own.
        CharGen.HairColorID++;
        if (CharGen.HairColorID >= CharGen.otherColors.GetLength(0))
        {
            CharGen.HairColorID = 0;
        }
        refreshLeadAvatar();
    }
    public void ChangeEyesColor()
    {
        CharGen.EyesColorID++;
        if (CharGen.EyesColorID >= CharGen.otherColors.GetLength(0))
        {
            CharGen.EyesColorID = 0;
        }
        refreshLeadAvatar();
    }
    public void ChangeSkinColor()
    {
        CharGen.SkinColorID++;
        if (CharGen.SkinColorID >= CharGen.skinColors.GetLength(0))
        {
            CharGen.SkinColorID = 0;
        }
        refreshLeadAvatar();
    }
}
