// Stand-in for the game's Vector2i: an integer grid position (no game here).
public struct Vector2i
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }
}
