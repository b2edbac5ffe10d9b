using UnityEngine;

/// <summary>
/// Base of the selector cards (UnitCard, SkillCard): a card shows one object, given by its type
/// and id. CardPredicate decides by id whether a card is offered in a list.
/// </summary>
public class BaseCard : MonoBehaviour
{
	public delegate bool CardPredicate(int id);

	public virtual void Setup(ObjectType type, int id)
	{
	}
}
