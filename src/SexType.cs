/// <summary>
/// Avatar gender as stored in AvatarObject.gender.
/// </summary>
public enum SexType
{
    Male = 0,
    Female = 1,
}
