/*
 * Integer result codes for weapon operations. Zero means success, small negatives are specific
 * failures, -101 is a separate lock-state case, and 255 is the catch-all. WeaponResponseObject
 * maps these codes to captions and builds its enum from them.
 */
using LitJson;

public class WeaponErrorCode
{
    /// <summary>
    /// Only this value is non-negative among the success and failure codes, apart from the 255
    /// catch-all.
    /// </summary>
    public const int Success = 0;                               // 成功
    public const int CantReformWeapon = -1;                     //不能改造武器：武器等级不够或者改造次数超过上限
    public const int WeaponDesignIsNull = -2;                   //武器设计数据为null
    public const int ClientChoseBaseAttrNotMatch = -3;          //客户端选择的基底attr不一致
    public const int CantEnchantWeapon = -4;                    //不能附魔武器：附魔次数超过上限
    public const int UuidDontHaveWeapon = -5;                   //玩家没有该uuid的武器
    public const int UserdataNotFound = -6;                     //玩家数据没有找到：找不到该玩家数据
    public const int GetUserdataError = -7;                     //从DB读取玩家数据，但失败了
    public const int SaveUserdataError = -8;                    //储存玩家数据错误
    public const int GetNeedExpDataError = -9;                  //获取下一级升级需要的经验值错误
    public const int GetCostDataError = -10;                    //获取升级需要的材料错误
    public const int CostNotEnough = -11;                       //材料不足
    public const int UnitCantEquip = -12;                       //龙骑无法装备(龙骑解封之后)
    public const int UnitDontHaveEquipment = -13;               //龙骑没有装备该武器，不能解装
    public const int RepeatEnchatSameWithRollEnchat = -14;      //通过玩家选择的附魔属性和通过ROLL出来的附魔属性一样,这次附魔不成功，请回滚
    public const int BasicAttrIdxWrong = -15;                   //玩家选择的基本属性index不对,一定在1,2,3之间
    public const int NotNeedResetReform = -16;                  //不需要重置改造等级
    public const int ClientUIDNotMatch = -17;                   //客户端UID不匹配
    public const int WeaponIsLock = -18;                        //后端锁住了武器，警告！
    public const int NoRevertEnchantData = -19;                 //没有可以回滚的武器附魔属性

    /// <summary>
    /// Sits apart from the -1 to -19 run, and ToMessage has no caption for it.
    /// </summary>
    public const int WeaponLockStateSamewithDoLock = -101;      //锁住或者解锁武器,客户端传过来的lockState和客户端的lockState一样，那就没必要操作了

    /// <summary>
    /// Also the value WeaponResponseObject stores when a string error code does not parse as an
    /// integer.
    /// </summary>
    public const int UnkownError = 255;                         //未知错误
}
