using System;

/// <summary>
/// A table of Size random numbers made from Seed, read in turn. Every client that builds it with
/// the same seed and size, and reads it from the same Index, gets the same rolls, so a battle can
/// be replayed or shared. The numbers come from a fixed generator (xorshift), not from the
/// platform's, so they are the same everywhere.
/// </summary>
public class RandomTable
{
    public enum Distribution
    {
        Uniform,
    }

    private float[] table;
    private int index;

    public int Seed { get; private set; }
    public int Size { get; private set; }
    public int Index { get { return index; } }

    public RandomTable(int seed, int size, Distribution distribution)
    {
        Seed = seed;
        Size = size > 0 ? size : 1;
        table = new float[Size];

        // xorshift32 needs a non-zero state.
        uint state = (uint)seed;
        if (state == 0)
            state = 2463534242u;

        for (int i = 0; i < Size; i++)
        {
            state ^= state << 13;
            state ^= state >> 17;
            state ^= state << 5;
            // 24 bits give an even spread over [0, 1).
            table[i] = (state >> 8) * (1.0f / 16777216.0f);
        }
        index = 0;
    }

    /// <summary>
    /// Jumps to a saved position, wrapping past the end of the table.
    /// </summary>
    public void OverrideIdx(int idx)
    {
        index = ((idx % Size) + Size) % Size;
    }

    /// <summary>
    /// Next number from min up to but not including max, like the engine's integer Random.Range;
    /// max at or below min gives min. Each call moves on one entry, wrapping at the end.
    /// </summary>
    public int Range(int min, int max)
    {
        float r = table[index];
        index = (index + 1) % Size;

        if (max <= min)
            return min;

        int v = min + (int)Math.Floor(r * (max - min));
        return v >= max ? max - 1 : v;
    }
}
