using System.Collections.Generic;

/// <summary>
/// Extra animation settings (StaticData/ExtraAnim.txt): clips that replace a class's animations
/// for a weapon type, a unit, or a unit holding a weapon type.
/// </summary>
public class AdvAnimMap
{
    /// <summary>
    /// One entry of ExtraAnim.txt. unitID and weaponType of -1 match any unit or weapon.
    /// </summary>
    public class WeaponAnim
    {
        public int unitID = -1;
        public int weaponType = -1;
        public Dictionary<string, string> animation;
    }

    public List<WeaponAnim> animMapping;

    /// <summary>
    /// The class's animation names mapped to clips, with the matching entries laid over them:
    /// weapon-only entries first, then unit entries, so the most specific wins. Null when there
    /// is neither a class mapping nor a matching entry.
    /// </summary>
    public Dictionary<string, string> OverrideMapping(int unitID, int weaponType, Dictionary<string, string> classAnim)
    {
        Dictionary<string, string> result = null;
        if (classAnim != null)
            result = new Dictionary<string, string>(classAnim);

        if (animMapping == null)
            return result;

        for (int pass = 0; pass < 2; pass++)
        {
            foreach (WeaponAnim wa in animMapping)
            {
                if (wa == null || wa.animation == null)
                    continue;
                bool unitEntry = wa.unitID != -1;
                if (unitEntry != (pass == 1))
                    continue;
                if (unitEntry && wa.unitID != unitID)
                    continue;
                if (wa.weaponType != -1 && wa.weaponType != weaponType)
                    continue;

                if (result == null)
                    result = new Dictionary<string, string>();
                foreach (KeyValuePair<string, string> kv in wa.animation)
                    result[kv.Key] = kv.Value;
            }
        }
        return result;
    }
}
