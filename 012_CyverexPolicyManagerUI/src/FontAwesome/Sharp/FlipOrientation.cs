/*
 * Lists the three flip settings: Normal for none, Horizontal and Vertical.
 */
namespace FontAwesome.Sharp
{
    public enum FlipOrientation
    {
        Normal,
        Horizontal,
        Vertical
    }
}
