/// <summary>
/// Holds the result of a weapon operation: IsDone turns true once either Done overload records an
/// error code and any extra arguments. ToMessage turns the stored code into a localized caption
/// through Caption.Get. A string code that does not parse is stored as UnkownError and logged.
/// </summary>
public class WeaponResponseObject
{
    public WeaponResponseObject()
    {
        IsDone = false;
    }

    /// <summary>
    /// Only Done sets this flag true; nothing shown sets it back to false.
    /// </summary>
    public bool IsDone { get; private set; }
    public int ErrorCode { get; private set; }
    public object[] Args { get; private set; }


    /// <summary>
    /// Each failure code maps to a caption key spelled like its constant name; Success, -101 and
    /// any other value fall to the default and give an empty string.
    /// </summary>
    public string ToMessage
    {
        get
        {
            switch (ErrorCode)
            {
                case WeaponErrorCode.CantReformWeapon:
                    return Caption.Get("CantReformWeapon");

                case WeaponErrorCode.WeaponDesignIsNull:
                    return Caption.Get("WeaponDesignIsNull");

                case WeaponErrorCode.ClientChoseBaseAttrNotMatch:
                    return Caption.Get("ClientChoseBaseAttrNotMatch");

                case WeaponErrorCode.CantEnchantWeapon:
                    return Caption.Get("CantEnchantWeapon");

                case WeaponErrorCode.UuidDontHaveWeapon:
                    return Caption.Get("UuidDontHaveWeapon");

                case WeaponErrorCode.UserdataNotFound:
                    return Caption.Get("UserdataNotFound");

                case WeaponErrorCode.GetUserdataError:
                    return Caption.Get("GetUserdataError");

                case WeaponErrorCode.SaveUserdataError:
                    return Caption.Get("SaveUserdataError");

                case WeaponErrorCode.GetNeedExpDataError:
                    return Caption.Get("GetNeedExpDataError");

                case WeaponErrorCode.GetCostDataError:
                    return Caption.Get("GetCostDataError");

                case WeaponErrorCode.CostNotEnough:
                    return Caption.Get("CostNotEnough");

                case WeaponErrorCode.UnitCantEquip:
                    return Caption.Get("UnitCantEquip");

                case WeaponErrorCode.UnitDontHaveEquipment:
                    return Caption.Get("UnitDontHaveEquipment");

                case WeaponErrorCode.RepeatEnchatSameWithRollEnchat:
                    return Caption.Get("RepeatEnchatSameWithRollEnchat");

                case WeaponErrorCode.BasicAttrIdxWrong:
                    return Caption.Get("BasicAttrIdxWrong");

                case WeaponErrorCode.UnkownError:
                    return Caption.Get("UnkownError");

                case WeaponErrorCode.NotNeedResetReform:
                    return Caption.Get("NotNeedResetReform");

                case WeaponErrorCode.ClientUIDNotMatch:
                    return Caption.Get("ClientUIDNotMatch");

                case WeaponErrorCode.WeaponIsLock:
                    return Caption.Get("WeaponIsLock");

                case WeaponErrorCode.NoRevertEnchantData:
                    return Caption.Get("NoRevertEnchantData");

                default:
                    return string.Empty;
            }
        }
    }

    /// <summary>
    /// A parsable string is stored as its number, for example "-11" becomes CostNotEnough; "abc"
    /// becomes 255 and is logged with the raw text.
    /// </summary>
    public void Done(string errorCode, params object[] args)
    {
        int code;
        if (!int.TryParse(errorCode, out code))
        {
            ErrorCode = WeaponErrorCode.UnkownError;
            UnityEngine.Debug.LogError(string.Format("{0}: {1}", Caption.Get("UnkownError"), errorCode));
        }
        else
        {
            ErrorCode = code;
        }
        Args = args;
        IsDone = true;
    }

    /// <summary>
    /// Stores the code as given, with no check that it is a known WeaponErrorCode.
    /// </summary>
    public void Done(int errorCode, params object[] args)
    {
        ErrorCode = errorCode;
        Args = args;
        IsDone = true;
    }

    /// <summary>
    /// Enum names for a subset of the error codes; some codes, such as ClientChoseBaseAttrNotMatch,
    /// have no member here.
    /// </summary>
    public enum WeaponResponseObjectCode
    {
        RESPONSE_CODE_OK = WeaponErrorCode.Success,
        RESPONSE_CODE_WEAPON_LEVEL_NOT_ENOUGH_ERROR = WeaponErrorCode.CantReformWeapon,
        RESPONSE_CODE_DESIGN_DATA_ERROR = WeaponErrorCode.WeaponDesignIsNull,
        RESPONSE_CODE_DATA_IDX_ERROR = WeaponErrorCode.CantEnchantWeapon,
        RESPONSE_CODE_WEAPON_DATA_ERROR = WeaponErrorCode.UuidDontHaveWeapon,
        RESPONSE_CODE_WEAPON_COST_NOT_ENOUGH_ERROR = WeaponErrorCode.CostNotEnough,
        RESPONSE_CODE_EQUIP_WEAPON_TYPE_ERROR = WeaponErrorCode.UnitCantEquip,
        RESPONSE_CODE_EQUIPMENT_NOT_FOUND_ERROR = WeaponErrorCode.UnitDontHaveEquipment,
        RESPONSE_CODE_WEAPON_DATA_IDX_ERROR = WeaponErrorCode.BasicAttrIdxWrong,
        RESPONSE_CODE_RESET_REFORM_ZERO_ERROR = WeaponErrorCode.NotNeedResetReform,
        RESPONSE_CODE_SELL_WEAPON_ERROR = WeaponErrorCode.WeaponIsLock,
        RESPONSE_CODE_WEAPON_LOCKSTATUS_ERROR = WeaponErrorCode.WeaponLockStateSamewithDoLock
    }
}
