/*
 * Holds two lists of JsonColor values, skinColor and otherColor, and has no behavior of its own.
 */
using System.Collections.Generic;

public class AvatarColors
{
    public List<JsonColor> skinColor;

    public List<JsonColor> otherColor;
}
