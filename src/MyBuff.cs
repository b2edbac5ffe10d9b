/// <summary>
/// Names for Buff.EffectType as the buff views say them: a positive effect is a buff.
/// </summary>
public static class MyBuff
{
    public static class EffectType
    {
        public const Buff.EffectType POSITIVE = Buff.EffectType.buff;
    }
}
