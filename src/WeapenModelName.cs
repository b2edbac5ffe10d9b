/// <summary>
/// Model paths of a weapon for the main hand and the other hand. SPName stands for a special
/// weapon: a slot given it keeps the model it has.
/// </summary>
public class WeapenModelName
{
	public static readonly string SPName = "SP";

	public string mainMoedl = string.Empty;
	public string subModel = string.Empty;
}
