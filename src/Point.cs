using System;

/// <summary>
/// A cell position on the battle grid (X across, Y along). Also used as a pair of numbers, such as
/// a range from Min to Max. A value: each copy is its own (the AI keeps cell positions it later clears).
/// </summary>
public struct Point
{
    public int X { get; set; }
    public int Y { get; set; }

    public Point()
    {
        X = 0;
        Y = 0;
    }

    public Point(int x, int y)
    {
        X = x;
        Y = y;
    }

    public Point(Point p)
    {
        X = p.X;
        Y = p.Y;
    }

    public int Max { get { return Math.Max(X, Y); } }
    public int Min { get { return Math.Min(X, Y); } }
    public int AbsMax { get { return Math.Max(Math.Abs(X), Math.Abs(Y)); } }
    public int AbsMin { get { return Math.Min(Math.Abs(X), Math.Abs(Y)); } }

    public void Assign(Point p)
    {
        X = p.X;
        Y = p.Y;
    }

    public bool Equal(Point p)
    {
        return p != null && X == p.X && Y == p.Y;
    }

    /// <summary>
    /// A position on the map has no negative part; (-1,-1) and the like mark "none".
    /// </summary>
    public bool IsValid()
    {
        return X >= 0 && Y >= 0;
    }

    public int ManhattanDistance(Point p)
    {
        return Math.Abs(X - p.X) + Math.Abs(Y - p.Y);
    }

    public override string ToString()
    {
        return "(" + X + "," + Y + ")";
    }

    public override bool Equals(object obj)
    {
        return obj is Point && Equal((Point)obj);
    }

    public override int GetHashCode()
    {
        return X * 7919 + Y;
    }

    public static Point operator +(Point a, Point b)
    {
        return new Point(a.X + b.X, a.Y + b.Y);
    }

    public static Point operator -(Point a, Point b)
    {
        return new Point(a.X - b.X, a.Y - b.Y);
    }

    public static Point operator *(Point a, int k)
    {
        return new Point(a.X * k, a.Y * k);
    }

    public static Point operator *(int k, Point a)
    {
        return new Point(a.X * k, a.Y * k);
    }

    public static bool operator ==(Point a, Point b)
    {
        if (ReferenceEquals(a, b))
            return true;
        if (ReferenceEquals(a, null) || ReferenceEquals(b, null))
            return false;
        return a.X == b.X && a.Y == b.Y;
    }

    public static bool operator !=(Point a, Point b)
    {
        return !(a == b);
    }

    // The path-finding library takes its start and end cells as System.Drawing points.
    public static implicit operator System.Drawing.Point(Point p)
    {
        return new System.Drawing.Point(p.X, p.Y);
    }
}
