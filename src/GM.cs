/*
 * Routes developer console commands for weapons to local printouts, the weapon system or the
 * server. RegisterGmCommand binds every GmCmd name except none to GmWeaponCommand. GmWeaponCommand
 * prints the user's weapons or equipment directly, sends weaponexp to the server through
 * GmRequest, and passes every other command to the WeaponRequest coroutine. WeaponRequest turns
 * list indices into weapon uuids, runs the matching weapon-system request, waits for the response
 * and reprints both lists on success. All coroutines run on GmConsole.instance. The indices are
 * positions in the lists that the weapons and equipments commands print.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using LitJson;

public class GM {

	#region GmNumberContext
	/// <summary>
	/// The console name of each command is its enum member name, so a new GmCmd member is
	/// registered with no change here. If GmWeaponCommand has no case for it, it goes to
	/// WeaponRequest, which prints it as unrecognized unless a case is added there.
	/// </summary>
	public void RegisterGmCommand() {
		foreach (GmCmd cmd in Enum.GetValues(typeof(GmCmd)))
			if (cmd != GmCmd.none) GmConsole.instance.RegisterCommand(cmd.ToString(), GmWeaponCommand);
	}
	#endregion

	#region GmCommand
	string GmConsoleCommand(string[] param) {
		return null;
	}

	/// <summary>
	/// param[0] is the command name and the rest are its arguments. Returns an error string for bad
	/// input. Returns null once output is printed or a request is started; a started request
	/// reports its outcome later through the console log.
	/// </summary>
	string GmWeaponCommand(string[] param) {
		string cmd = param[0];
		if (string.IsNullOrEmpty(cmd)) {
			return "Invalid Command!";
		}

		// An unknown name becomes none, which no case here handles. It therefore reaches
		// WeaponRequest and is printed as unrecognized.
		GmCmd gmCmd = GetGmCmd(cmd);
		switch (gmCmd) {
		case GmCmd.weapons: {
			string result = string.Empty;
			// Each weapon is printed as its list index and its JSON form. These indices are what
			// the index arguments of the other commands refer to.
			for (int i = 0; i < ClientData.instance.UserData.weapons.Count; i++) {
				WeaponObject weapon = ClientData.instance.UserData.weapons[i];
				result = string.Format("{0}\n{1}. {2}", result, i, LitJson.JsonMapper.ToJson(weapon));
			}

            // The weapon slot limit is appended after the list.
            result = string.Format("Weapons = {0}\nWeaponSlot = {1}", result, ClientData.instance.weaponSystem.GetWeaponLimit());
			GmConsole.instance.PrintLog(result, LogType.Log);
		} break;

		case GmCmd.equipments: {
			string result = string.Empty;
			// Equipment lists are keyed by unit id as a string, which is why unit ids go through
			// ToString throughout this class.
			Dictionary<string, List<WeaponObject>> equipments = ClientData.instance.UserData.equipments;
			// With a unit id, only that unit's list is printed, numbered from 0. Without one,
			// every unit's list is printed under its key.
			if (param.Length >= 2) {
				int unitID = 0;
				if (int.TryParse(param[1], out unitID)) {
					if (!equipments.ContainsKey(unitID.ToString())) {
						return string.Format("Unit ({0}) don't have any equipment!", unitID);
					}
					result = string.Format("{0} equipments = ", unitID);
					for (int j = 0; j < equipments[unitID.ToString()].Count; j++) {
						WeaponObject weapon = equipments[unitID.ToString()][j];
						result = string.Format("{0}\n{1}. {2}", result, j, LitJson.JsonMapper.ToJson(weapon));
					}
				} else {
					return "unit id need int!";
				}
			} else {
				foreach (KeyValuePair<string, List<WeaponObject>> entry in equipments) {
					result = string.Format("{0}\n{1} equipments = ", result, entry.Key);
					for (int i = 0; i < entry.Value.Count; i++) {
						WeaponObject weapon = entry.Value[i];
						result = string.Format("{0}\n{1}. {2}", result, i, LitJson.JsonMapper.ToJson(weapon));
					}
				}
			}

			result = string.Format("Equipments = {0}", result);
			GmConsole.instance.PrintLog(result, LogType.Log);
		} break;

		// Lists the uuid of each owned weapon that the weapon system says the given unit can
		// equip, one per line. With no match, the printed text is empty.
		case GmCmd.unitcanequip: {
			if (param.Length < 2) {
				return "need unit id";
			}
			int unitID = 0;
			if (!int.TryParse(param[1], out unitID)) {
				return "unit id need int";
			}
			UnitDataObject unitData = ClientData.GetUnitData(unitID);
            
			string result = string.Empty;
			foreach (WeaponObject weapon in ClientData.instance.UserData.weapons) {
				var weaponDesign = ClientData.instance.weaponDesignTable.GetWeaponDesignData(weapon.id);
				if (ClientData.instance.weaponSystem.CheckUnitCanEquipWeapon(unitID, weapon.uuid)) {
					result += string.Format("\n{0}", weapon.uuid);
				}
			}
			GmConsole.instance.PrintLog(result, LogType.Log);
		} break;

		// Usage: weaponexp unitId index exp. A unit id of 0 or more picks the index from that
		// unit's equipment list; a negative unit id picks it from the weapons list.
		case GmCmd.weaponexp: {
			if (param.Length < 4) {
				return "need equipment idx, unit id, exp!";
			}
			int unitID = 0;
			if (!int.TryParse(param[1], out unitID)) {
				return "unit id need int";
			}
			int eqIdx = -1;
			if (!int.TryParse(param[2], out eqIdx)) {
				return "weapon or equipment index need int";
			}
			// Index -1 is rejected outright. The next two checks bound the index by the length of
			// whichever list the unit id selects.
			if (eqIdx == -1) {
				return "weapon or equipment index error";
			}
			if (unitID > -1 && ClientData.instance.UserData.equipments[unitID.ToString()].Count <= eqIdx) {
				return "equipment index error";
			}
			if (unitID < 0 && ClientData.instance.UserData.weapons.Count <= eqIdx) {
				return "weapon index error";
			}
			string uuid = unitID > -1 ? ClientData.instance.UserData.equipments[unitID.ToString()][eqIdx].uuid : ClientData.instance.UserData.weapons[eqIdx].uuid;
			// The server receives the command name, the resolved uuid, the unit id text and the
			// exp text. For weaponexp 3 1 500 that is weaponexp, the uuid of equipments["3"][1], 3
			// and 500.
			string[] args = new string[] {
				param[0],
				uuid,
				param[1],
				param[3]
			};
			// Only starts the request. Its result is printed by GmResponse after the call
			// completes.
			GmConsole.instance.StartCoroutine(GmRequest(args));
		} break;

		// Every other command, including unknown names, is validated and sent by WeaponRequest.
		default: {
			GmConsole.instance.StartCoroutine(WeaponRequest(param));
		} break;
		}

		return null;
	}

	/// <summary>
	/// Enum.Parse without the ignoreCase flag matches member names case-sensitively, so Weapons
	/// becomes none. The ArgumentException thrown for an unknown name is mapped to none.
	/// </summary>
	GmCmd GetGmCmd(string cmd) {
		GmCmd gmCmd;
		try {
			gmCmd = (GmCmd)Enum.Parse(typeof(GmCmd), cmd);
		} catch (ArgumentException) {
			return GmCmd.none;
		}
		return gmCmd;
	}


    /// <summary>
    /// Each case checks the argument count and parses the indices. On the first bad value it prints
    /// a message and ends the coroutine. When all values are valid, it leaves in cor the
    /// weapon-system coroutine to run, which fills wro.
    /// </summary>
    IEnumerator WeaponRequest(string[] args) {
        string cmd = args[0];

        GmCmd gmCmd = GetGmCmd(cmd);

        // wro is shared with whichever request is built below. Its IsDone and ErrorCode are read
        // after that request has run.
        WeaponResponseObject wro = new WeaponResponseObject();
        IEnumerator cor = null;
        switch (gmCmd) {
            // Usage: equip unitId weaponIndex slotIndex. args[2] is parsed before args[1], so a
            // bad weapon index is reported before a bad unit id.
            case GmCmd.equip: {
                    if (args.Length < 4) {
                        MonoBehaviour.print("need weapon uuid, unit id, equip idx");
                        yield break;
                    }
                    int idx = -1;
                    if (!int.TryParse(args[2], out idx)) {
                        MonoBehaviour.print("weapon index need int");
                        yield break;
                    }
                    // The weapon index is a position in UserData.weapons, as printed by the
                    // weapons command.
                    if (idx == -1 || ClientData.instance.UserData.weapons.Count <= idx) {
                        MonoBehaviour.print("weapon index error");
                        yield break;
                    }
                    string uuid = ClientData.instance.UserData.weapons[idx].uuid;
                    int unitID = 0;
                    if (!int.TryParse(args[1], out unitID)) {
                        MonoBehaviour.print("unit id need int");
                        yield break;
                    }
                    int slotIdx = 0;
                    if (!int.TryParse(args[3], out slotIdx)) {
                        MonoBehaviour.print("equip idx need int");
                        yield break;
                    }
                    cor = ClientData.instance.weaponSystem.EquipWeaponRequest(wro, uuid, unitID, slotIdx);
                    break;
                }
            // Usage: sellweapon followed by one or more weapon indices, all sold in a single
            // request.
            case GmCmd.sellweapon: {
                    if (args.Length < 2) {
                        MonoBehaviour.print("need weapon uuid");
                        yield break;
                    }

                    var uuidList = new List<string>();

                    // The request is rebuilt on every pass with the same list object. Only the
                    // last one runs, and by then the list holds the uuid of every index given. Any
                    // bad index ends the coroutine before anything is sent.
                    for (int i = 1; i < args.Length; i ++) {
                        int idx = -1;
                        if (!int.TryParse(args[i], out idx)) {
                            MonoBehaviour.print("weapon index need int");
                            yield break;
                        }
                        if (idx == -1 || ClientData.instance.UserData.weapons.Count <= idx) {
                            MonoBehaviour.print("weapon index error");
                            yield break;
                        }
                        string uuid = ClientData.instance.UserData.weapons[idx].uuid;
                        uuidList.Add(uuid);
                        cor = ClientData.instance.weaponSystem.SellWeaponRequest(wro, uuidList);
                    }
                    break;
                }
            // Usage: selectweapon unitId equipmentIndex. The index is a position in that unit's
            // equipment list. A unit with no list is reported before the index is read.
            case GmCmd.selectweapon: {
                    if (args.Length < 3) {
                        MonoBehaviour.print("need equipment idx, unit id");
                        yield break;
                    }
                    int unitID = 0;
                    if (!int.TryParse(args[1], out unitID)) {
                        MonoBehaviour.print("unit id need int");
                        yield break;
                    }
                    if (!ClientData.instance.UserData.equipments.ContainsKey(unitID.ToString())) {
                        MonoBehaviour.print(string.Format("unit ({0}) don't have equipments!", unitID));
                        yield break;
                    }
                    int idx = -1;
                    if (!int.TryParse(args[2], out idx)) {
                        MonoBehaviour.print("equipment index need int");
                        yield break;
                    }
                    if (idx == -1 || ClientData.instance.UserData.equipments[unitID.ToString()].Count <= idx) {
                        MonoBehaviour.print("equipment index error");
                        yield break;
                    }
                    string uuid = ClientData.instance.UserData.equipments[unitID.ToString()][idx].uuid;
                    cor = ClientData.instance.weaponSystem.UnitSelectEqeupmentRequest(wro, uuid, unitID);
                    break;
                }
            // Takes no arguments.
            case GmCmd.expandwslot: {
                    cor = ClientData.instance.weaponSystem.ExpandSlotsRequest(wro);
                    break;
                }
            // Usage: reform unitId index reformIndex baseAttrIndex. The index selects from the
            // unit's equipment when unitId is 0 or more, and from the weapons list when it is
            // negative. Enchant, resetreform and revertenchant resolve their weapon the same way.
            case GmCmd.reform: {
                    if (args.Length < 5) {
                        MonoBehaviour.print("need weapon idx, unit id, reform idx, base attr idx!");
                        yield break;
                    }
                    int unitID = 0;
                    if (!int.TryParse(args[1], out unitID)) {
                        MonoBehaviour.print("unit id need int");
                        yield break;
                    }
                    int eqIdx = -1;
                    if (!int.TryParse(args[2], out eqIdx)) {
                        MonoBehaviour.print("weapon or equipment index need int");
                        yield break;
                    }
                    if (eqIdx == -1) {
                        MonoBehaviour.print("weapon or equipment index error");
                        yield break;
                    }
                    if (unitID > -1 && ClientData.instance.UserData.equipments[unitID.ToString()].Count <= eqIdx) {
                        MonoBehaviour.print("equipment index error");
                        yield break;
                    }
                    if (unitID < 0 && ClientData.instance.UserData.weapons.Count <= eqIdx) {
                        MonoBehaviour.print("weapon index error");
                        yield break;
                    }
                    string uuid = unitID > -1 ? ClientData.instance.UserData.equipments[unitID.ToString()][eqIdx].uuid : ClientData.instance.UserData.weapons[eqIdx].uuid;
                    int reformIdx = 0;
                    if (!int.TryParse(args[3], out reformIdx)) {
                        MonoBehaviour.print("reform idx need int");
                        yield break;
                    }
                    int baseAttrIdx = 0;
                    if (!int.TryParse(args[4], out baseAttrIdx)) {
                        MonoBehaviour.print("base attr idx need int");
                        yield break;
                    }
                    cor = ClientData.instance.weaponSystem.ReformWeaponRequest(wro, uuid, reformIdx, baseAttrIdx, unitID);
                    break;
                }
            // Usage: enchant unitId index enchantIndex.
            case GmCmd.enchant: {
                    if (args.Length < 4) {
                        MonoBehaviour.print("need weapon uuid, unit id, enchat idx");
                        yield break;
                    }
                    int unitID = 0;
                    if (!int.TryParse(args[1], out unitID)) {
                        MonoBehaviour.print("unit id need int");
                        yield break;
                    }
                    int eqIdx = -1;
                    if (!int.TryParse(args[2], out eqIdx)) {
                        MonoBehaviour.print("weapon or equipment index need int");
                        yield break;
                    }
                    if (eqIdx == -1) {
                        MonoBehaviour.print("weapon or equipment index error");
                        yield break;
                    }
                    if (unitID > -1 && ClientData.instance.UserData.equipments[unitID.ToString()].Count <= eqIdx) {
                        MonoBehaviour.print("equipment index error");
                        yield break;
                    }
                    if (unitID < 0 && ClientData.instance.UserData.weapons.Count <= eqIdx) {
                        MonoBehaviour.print("weapon index error");
                        yield break;
                    }
                    string uuid = unitID > -1 ? ClientData.instance.UserData.equipments[unitID.ToString()][eqIdx].uuid : ClientData.instance.UserData.weapons[eqIdx].uuid;
                    int enchantIdx = 0;
                    if (!int.TryParse(args[3], out enchantIdx)) {
                        MonoBehaviour.print("enchat idx need int");
                        yield break;
                    }
                    cor = ClientData.instance.weaponSystem.EnchantWeaponRequest(wro, uuid, enchantIdx, unitID);
                    break;
                }
            // Usage: resetreform unitId index.
            case GmCmd.resetreform: {
                    if (args.Length < 3) {
                        MonoBehaviour.print("need weapon uuid idx, unit id");
                        yield break;
                    }
                    int unitID = 0;
                    if (!int.TryParse(args[1], out unitID)) {
                        MonoBehaviour.print("unit id need int");
                        yield break;
                    }
                    int eqIdx = -1;
                    if (!int.TryParse(args[2], out eqIdx)) {
                        MonoBehaviour.print("weapon or equipment index need int");
                        yield break;
                    }
                    if (eqIdx == -1) {
                        MonoBehaviour.print("weapon or equipment index error");
                        yield break;
                    }
                    if (unitID > -1 && ClientData.instance.UserData.equipments[unitID.ToString()].Count <= eqIdx) {
                        MonoBehaviour.print("equipment index error");
                        yield break;
                    }
                    if (unitID < 0 && ClientData.instance.UserData.weapons.Count <= eqIdx) {
                        MonoBehaviour.print("weapon index error");
                        yield break;
                    }
                    string uuid = unitID > -1 ? ClientData.instance.UserData.equipments[unitID.ToString()][eqIdx].uuid : ClientData.instance.UserData.weapons[eqIdx].uuid;
                    cor = ClientData.instance.weaponSystem.ResetReformRequest(wro, uuid, unitID);
                    break;
                }
            // Usage: weaponlock weaponIndex followed by 0 or 1. The index always refers to the
            // weapons list. Only 0 and 1 are accepted, and 1 locks the weapon.
            case GmCmd.weaponlock: {
                    if (args.Length < 3) {
                        MonoBehaviour.print("need weapon uuid, lock (0/1)");
                        yield break;
                    }
                    int idx = -1;
                    if (!int.TryParse(args[1], out idx)) {
                        MonoBehaviour.print("weapon index need int");
                        yield break;
                    }
                    if (idx == -1 || ClientData.instance.UserData.weapons.Count <= idx) {
                        MonoBehaviour.print("weapon index error");
                        yield break;
                    }
                    string uuid = ClientData.instance.UserData.weapons[idx].uuid;
                    int intLock = -1;
                    if (!int.TryParse(args[2], out intLock)) {
                        MonoBehaviour.print("lock valeu iis 0(false) or 1(true)");
                        yield break;
                    }
                    if (intLock < 0 || intLock > 1) {
                        MonoBehaviour.print("lock valeu is 0(false) or 1(true)");
                        yield break;
                    }
                    bool doLock = (intLock == 1);
                    cor = ClientData.instance.weaponSystem.LockWeapon(wro, uuid, doLock);
                    break;
                }
            // Usage: revertenchant unitId index followed by 0 or 1, where 1 passes true as the
            // revert flag.
            case GmCmd.revertenchant: {
                    if (args.Length < 4) {
                        MonoBehaviour.print("need weapon uuid idx, unit id");
                        yield break;
                    }
                    int unitID = 0;
                    if (!int.TryParse(args[1], out unitID)) {
                        MonoBehaviour.print("unit id need int");
                        yield break;
                    }
                    int eqIdx = -1;
                    if (!int.TryParse(args[2], out eqIdx)) {
                        MonoBehaviour.print("weapon or equipment index need int");
                        yield break;
                    }
                    if (eqIdx == -1) {
                        MonoBehaviour.print("weapon or equipment index error");
                        yield break;
                    }
                    if (unitID > -1 && ClientData.instance.UserData.equipments[unitID.ToString()].Count <= eqIdx) {
                        MonoBehaviour.print("equipment index error");
                        yield break;
                    }
                    if (unitID < 0 && ClientData.instance.UserData.weapons.Count <= eqIdx) {
                        MonoBehaviour.print("weapon index error");
                        yield break;
                    }
                    int intRevert = -1;
                    if (!int.TryParse(args[3], out intRevert)) {
                        MonoBehaviour.print("revert valeu is 0(false) or 1(true)");
                        yield break;
                    }
                    if (intRevert < 0 || intRevert > 1) {
                        MonoBehaviour.print("revert valeu is 0(false) or 1(true)");
                        yield break;
                    }
                    bool doRevert = (intRevert == 1);
                    string uuid = unitID > -1 ? ClientData.instance.UserData.equipments[unitID.ToString()][eqIdx].uuid : ClientData.instance.UserData.weapons[eqIdx].uuid;
                    cor = ClientData.instance.weaponSystem.RevertEnchant(wro, uuid, doRevert, unitID);
                    break;
                }
            // Reached for none, for unknown names, and for any GmCmd member that has no case in
            // this switch.
            default: {
                    MonoBehaviour.print("Unrecognized weapon command: " + string.Format("[808080]{0}[-]", cmd));
                    yield break;
                }
        }
        // Runs the request inside this coroutine and yields each value it yields, so Unity handles
        // the request's waits as if they were made here.
        while (cor.MoveNext()) {
            yield return cor.Current;
        }
        // After the request's steps finish, polls wro.IsDone once per frame until the response is
        // marked complete.
        while (!wro.IsDone) {
            yield return null;
        }
        // On success, reprints the weapons and equipments lists through GmWeaponCommand so the
        // console shows the new state. On failure, logs the response's message as a warning.
        if (wro.ErrorCode == 0) {
            GmWeaponCommand(new string[] { "weapons" });
            GmWeaponCommand(new string[] { "equipments" });
        } else {
            GmConsole.instance.PrintLog(wro.ToMessage, LogType.Warning);
        }
    }

    /// <summary>
    /// Posts args to the GmCommand REST endpoint and waits for the call to finish before reading
    /// SRO.
    /// </summary>
    IEnumerator GmRequest(string[] args) {
        Dictionary<string, object> param = new Dictionary<string, object>();
        param.Add("args", args);
        ServerResponseObject SRO = new ServerResponseObject();
        yield return GmConsole.instance.StartCoroutine(ServerUtil.RESTCall("GmCommand", param, SRO));
        // On failure, Result holds the text printed as the warning.
        if (SRO.IsFailed) {
            GmConsole.instance.PrintLog(SRO.Result, LogType.Warning);
            yield break;
        }
        // Otherwise, Result is JSON for a GmReposeObject that names the command and its result.
        yield return GmConsole.instance.StartCoroutine(GmResponse(JsonMapper.ToObject<GmReposeObject>(SRO.Result)));
    }

	/// <summary>
	/// Waits for the user data reload to finish, then prints the command and its JSON result.
	/// </summary>
	IEnumerator GmResponse(GmReposeObject gmro) {
        yield return GmConsole.instance.StartCoroutine(BaseLobbyMode.instance.UpdateUserData(true));
        GmConsole.instance.PrintLog(string.Format("{0} = {1}", gmro.cmd, gmro.json), LogType.Log);
    }

	#endregion
}
