// Stand-in for the game: the input queries the build menu asks, backed by state the host sets.
public static class ZInput
{
    public static bool TouchActive;
    public static bool DoubleTapped;

    public static bool IsTouchActive()
    {
        return TouchActive;
    }

    public static bool HasDoubleTapped()
    {
        return DoubleTapped;
    }
}
