// Stand-in for the SpatialAStar path-finding library: the node interface, written from its callers (Grid, PreviewGrid).

/// <summary>
/// A cell of the search space. IsWalkable says whether anything can stand on it; the second
/// form, asked when Search is given a mover, says whether that mover may step onto it from the
/// neighbouring cell (by default: the same as IsWalkable).
/// </summary>
public interface IPathNode<TUserContext>
{
    bool IsWalkable(TUserContext inContext);

    bool IsWalkable(TUserContext inContext, object inFrom, object inMover)
    {
        return IsWalkable(inContext);
    }
}
