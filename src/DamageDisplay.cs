/*
 * Shows a floating battle result above a unit. Callers set Info, Owner and Camera before Init,
 * which writes the decoded damage, colours it and picks the flee, block, sudden death or advantage
 * caption. Update then tracks Owner on screen, lifts and fades the popup, and despawns it through
 * TrashMan.
 */
using UnityEngine;

public class DamageDisplay : MonoBehaviour
{

    public GameObject Critical;
    public GameObject Combo;
    public GameObject Flee;
    public GameObject Block;
    public UILabel SP;
    public GameObject DamageObject;
    public UILabel Damage;

    public BattleLogic.BattleInfo Info;
    public Unit Owner;
    public Camera Camera;


    public static GameObject prefab;

    /// <summary>
    /// Loads on the first call and returns the cached static prefab after that, shared by all
    /// instances.
    /// </summary>
    public static GameObject GetPrefabRef()
    {
        if (prefab == null)
        {
            prefab = Resources.Load("UI/BattleResult") as GameObject;
        }
        return prefab;
    }


    // Use this for initialization
    public void Init()
    {
        // Resetting lifetime and alpha lets a reused instance replay the full drift and fade from
        // the start.
        lifetime = 0;
        Flee.SetActive(false);
        Block.SetActive(false);
        DamageObject.SetActive(true);
        SP.gameObject.SetActive(true);

        DamageObject.SetActive(true);

        if (panel == null)
            panel = this.GetComponent<UIPanel>();
        panel.alpha = 1;

        Damage.text = DeEncode.BattleDecryptFast(Info.Damage,"59076247955067694624341737726362").ToString();
        // Heals are yellow whatever the critical flag; other results are red when critical and
        // pale otherwise.
        if (Info.Result != BattleLogic.BattleInfo.BattleResult.Heal)
        {
            if (Info.IsCriticalHit == true)
                Damage.color = new Color(1, 0.1f, 0.13f);
            else
                Damage.color = new Color(0.84f, 0.84f, 0.72f);
        }
        else
        {
            Damage.color = new Color(1, 1, 0.3f);
        }

        Critical.SetActive(Info.IsCriticalHit);
        Combo.SetActive(Info.IsCombo);

        transform.localScale = new Vector3(0.57f, 0.57f, 0.37f);

        // SP is cleared first because the caption lines below are appended with +=.
        SP.text = string.Empty;
        if (Info.Result == BattleLogic.BattleInfo.BattleResult.Flee)
        {
            DamageObject.SetActive(false);
            Flee.SetActive(true);
        }
        else if (Info.Result == BattleLogic.BattleInfo.BattleResult.Block)
        {
            DamageObject.SetActive(false);
            Block.SetActive(true);
        }
        else if (Info.isSuddenDeath() == true)
        {
            DamageObject.SetActive(false);
            SP.text = Caption.Get("SuddenDeath");
        }
        else
        {
            // Element, terrain and class each add at most one line; for example, element Overcome
            // plus class Vulner yields two lines.
            if (Info.ElementResult == BattleLogic.BattleInfo.ElementBalance.Overcome)
                SP.text += Caption.Get("ElementMajor") + "\n";
            else if (Info.ElementResult == BattleLogic.BattleInfo.ElementBalance.Vulner)
                SP.text += Caption.Get("ElementMinor") + "\n";

            if (Info.TerrainResult == BattleLogic.BattleInfo.TerrainBalance.Overcome)
                SP.text += Caption.Get("TerrainInhibit") + "\n";
            else if (Info.TerrainResult == BattleLogic.BattleInfo.TerrainBalance.Vulner)
                SP.text += Caption.Get("TerrainMinor") + "\n";

            if (Info.ClassesResult == BattleLogic.BattleInfo.ClassesBalance.Overcome)
                SP.text += Caption.Get("ClassInhibit") + "\n";
            else if (Info.ClassesResult == BattleLogic.BattleInfo.ClassesBalance.Vulner)
                SP.text += Caption.Get("ClassMinor") + "\n";
        }
    }

    public UIPanel panel;

    public float lifetime;
    private float deathTime = 1.5f;
    private float fadeTime = 0.6f;
    private float driftTime = 0.3f;
    void Update()
    {

        if (Owner == null)
            return;

        // Setting z to zero maps the screen point onto the UI camera's plane, and the popup keeps
        // that zero z.
        Vector3 _ScreenPos = Camera.WorldToScreenPoint(Owner.transform.position);
        _ScreenPos.z=0;
        Vector3 pos = UICamera.currentCamera.ScreenToWorldPoint(_ScreenPos);

        // Height stays flat for the first 0.3 s, then rises linearly; at lifetime 0.9 the percent
        // is (0.9-0.3)/1.2 = 0.5, which adds 0.1 on top of the 0.295 offset.
        float _Percent = (lifetime > driftTime) ? (lifetime - driftTime) / (deathTime - driftTime) : 0;
        this.transform.position = new Vector3(pos.x, pos.y + 0.295f + Mathf.Lerp(0, 0.2f, _Percent), _ScreenPos.z);

        lifetime += Time.deltaTime;
        // Alpha drops by two units per second after 0.6 s, so it nears zero around 1.1 s, before
        // the despawn at 1.5 s.
        if (lifetime > fadeTime)
        {
            panel.alpha -= Time.deltaTime * 2;
        }
        if (lifetime > deathTime)
        {
            TrashMan.despawn(this.gameObject);
        }
    }
}
