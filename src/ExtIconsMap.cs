/*
 * Resolves an icon type and id to an atlas path and a sprite name. GetEntry picks the list held
 * for that type and scans it. Weapons are the exception: their entry is built on the fly from the
 * weapon design table. GetPathAndName turns the result into out parameters and a found flag.
 */
using System.Collections.Generic;
using LitJson;

public class ExtIconsMap {
    public class Entry {
        public int id;
        public string atlasPath;
        public string sprite;
    }
    public List<Entry> skillIcons;
    public List<Entry> itemIcons;
    public List<Entry> buffIcons;
    public List<Entry> weaponIcons;
    public List<Entry> miscIcons;
    public List<Entry> achievementIcons;
    public List<Entry> buildingIcons;

    /// <summary>
    /// Returns null for a type with no branch here, or when the chosen list is null.
    /// </summary>
    Entry GetEntry(IconType type, int id) {
        Entry ret = null;
        List<Entry> entryList = null;
        if (type == IconType.Item) {
            entryList = itemIcons;
        } else if (type == IconType.Skill) {
            entryList = skillIcons;
        } else if (type == IconType.Buff) {
            entryList = buffIcons;
        } else if (type == IconType.Misc) {
            entryList = miscIcons;
        } else if (type == IconType.Weapon) {
            // A weapon always gets an entry. It holds empty strings when no design data exists, so
            // GetPathAndName returns true for any weapon id.
            ret = new Entry();
            ret.id = id;

            var designData = ClientData.instance.weaponDesignTable.GetWeaponDesignData(id);
            if (designData != null) {
                ret.atlasPath = designData.icon_atlas;
                ret.sprite = designData.icon;
            } else {
                ret.atlasPath = string.Empty;
                ret.sprite = string.Empty;
            }

            return ret;
        } else if (type == IconType.Achievement) {
            entryList = achievementIcons;
        } else if (type == IconType.Building) {
            entryList = buildingIcons;
        }

        if (entryList == null) {
            return null;
        }

        // The scan does not stop at a match, so when ids repeat the last matching entry wins. Null
        // entries are skipped.
        for (int i = 0; i < entryList.Count; ++i) {
            if (entryList[i] != null && entryList[i].id == id) {
                ret = entryList[i];
            }
        }

        return ret;

    }

    /// <summary>
    /// Returns false, with both outs set to null, when no entry is found.
    /// </summary>
    public bool GetPathAndName(IconType type, int id, out string path, out string sprite) {
        Entry entry = GetEntry(type, id);
        if (entry == null) {
            path = null; 
            sprite = null;
            return false;    
        }

        path = entry.atlasPath;
        sprite = entry.sprite;
        return true;
    }

}
