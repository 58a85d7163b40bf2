/*
 * Integer screen point and rectangle values with a hit test.
 */
namespace FastTranslation.Core;

/// <summary>平台无关的屏幕坐标值类型。</summary>
public readonly record struct ScreenPoint(int X, int Y);

/// <summary>屏幕矩形，位置记的是左上角。</summary>
public readonly record struct ScreenRect(int X, int Y, int Width, int Height)
{
    /// <summary>
    /// Right and bottom edges are excluded: with X 0 and Width 10, X 9 is inside but X 10 is not.
    /// </summary>
    public bool Contains(ScreenPoint p) => p.X >= X && p.X < X + Width && p.Y >= Y && p.Y < Y + Height;
}
