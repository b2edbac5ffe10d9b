/*
 * Card showing one weapon's caption and icon; selecting it passes that weapon to
 * PreviewMode.changeWeapon.
 */
using UnityEngine;

public class WeaponCard : MonoBehaviour 
{
    public delegate bool CardPredicate(Skill sk);

    public UILabel skillName;
    public UISprite IconSprite;
    WeaponDesignData weapon;

    public void select()   //card Enter
    {
        PreviewMode SKpm = PreviewMode.instance;
        // SetWeapon must run first, or weapon is null.
        SKpm.changeWeapon(weapon);
    }

    public void SetWeapon(WeaponDesignData weapon)
    {
		name = Caption.Get("Weapon_" + weapon.id);

        IconSprite.atlas = AssetManager.GetInstance().LoadTextureAtlas(weapon.icon_atlas);
        IconSprite.spriteName = weapon.icon;
        skillName.text = name;
        this.weapon = weapon;
    }

    void Start()
    {
    }
}
