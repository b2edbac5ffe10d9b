/*
 * Fills one row of the buff list with an icon, a name, a description and a source line. SetBuff
 * looks up the icon in the external icon map and falls back to the default atlas captured in
 * Awake. It colors the name by effect type, then, if the current battle unit carries that buff,
 * writes who applied it and its remaining uses or turns.
 */
using UnityEngine;

public class BuffViewItem : MonoBehaviour {

  public UISprite buffSprite;
  public UILabel nameLabel;
  public UILabel contentLabel;
  public UILabel fromLabel;

  private int buffID = -1;

  private static UIAtlas defaultItemAtlas;

  /// <summary>
  /// Static, so the atlas captured from the first item's sprite, before any SetBuff replaces it,
  /// serves as the fallback for all items.
  /// </summary>
  void Awake() {
    if (defaultItemAtlas == null) {
      defaultItemAtlas = buffSprite.atlas;
    }
  }

  public void SetBuff(int id) {
    buffID = id;
    int iconid = Buff.GetIconID(id);
    // -1 means no separate icon, so the buff ID itself names the sprite.
    if (iconid == -1) iconid = id;
    string path, iconName;
    if (ClientData.extIconsMap.GetPathAndName(IconType.Buff, iconid, out path, out iconName))
    {
      buffSprite.atlas = AssetManager.GetInstance().LoadTextureAtlas(path);
      buffSprite.spriteName = iconName;
      // If the mapped atlas fails to load, the item falls back to the default atlas with the
      // numeric sprite name.
      if (buffSprite.atlas == null)
      {
        buffSprite.atlas = defaultItemAtlas;
        buffSprite.spriteName = iconid.ToString();
      }
    }
    else
    {
      buffSprite.spriteName = iconid.ToString();
    }
    fromLabel.text = string.Empty;
    nameLabel.text = Caption.Get("Buff_Name_" + id);
    contentLabel.text = Caption.Get("Buff_Info_" + id);

    if (Buff.GetBuff(id) != null) {
      if (Buff.GetBuff(id).effectType == MyBuff.EffectType.POSITIVE) {
        nameLabel.color = new Color(0.67f, 0.67f, 1.0f);
      }
      else {
        nameLabel.color = new Color(1.0f, 0.67f, 0.67f);
      }
    }

    if (BattlePanel.CurrentUnit == null) {
      return;
    }

    // Each matching entry rewrites fromLabel, so when several match the last one is shown.
    foreach (EquippedBuff buff in BattlePanel.CurrentUnit.buffs) {
      if (buff.id == buffID) {
        int uniquefieldid = buff.UniqueBattleFieldIDFrom;
        Unit u = SceneController.GetInstance().GetUnitFromUniqueBattleFeildID(
            uniquefieldid, true);
        if (u != null) {
          string namestr = string.Empty;
          AvatarObject ao = null;
          if (!u.isProp && UnitDataObject.IsMyMainUnit(u.UnitID)) {
            if (u.aoOverride == null) {
              ao = SceneController.GetInstance().GetAvatarObject(u);
            }
            else {
              ao = u.aoOverride;
            }
          }

          // overrite name
          if (!string.IsNullOrEmpty(u.nameOverride)) {
            namestr = Caption.Get("BuffFrom") + u.nameOverride;
          }
          else {
            if (!UnitDataObject.IsMyMainUnit(u.UnitID)) {
              namestr = Caption.Get("unit_" + u.UnitID);
            }
            else {
              namestr = ao == null ? Caption.Get("UnknowUnit") : ao.name;
            }

            namestr = Caption.Get("BuffFrom") + namestr;
          }

          fromLabel.text = namestr;

          // The prefixes stack in front of the source, so the label reads remaining turns, then
          // uses, then the source name.
          if (buff.activationTimes != -1) {
            fromLabel.text = Caption.Get("BuffLeftTimes")
                           + buff.getLeftTimes()
                           + "  " + fromLabel.text;
          }

          // For example, a duration of 3 activated on turn 5, viewed on turn 6, gives 3 - (6 - 5)
          // = 2 turns left.
          if (buff.durationTurns != -1) {
            int left = buff.getDuration(BattlePanel.CurrentUnit.passiveSkills)
                       - (SceneController.GetInstance().gameState.TurnCount
                          - buff.activationTurn);
            fromLabel.text = Caption.Get("BuffLeftTurn")
                             + left + "  " + fromLabel.text;
          }
        }
      }
    }
  }

  // Use this for initialization
  void Start () {
  }
  
  // Update is called once per frame
  void Update () {
  }
}
