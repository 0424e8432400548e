/*
 * Runs a setup action on a control and returns that same control, so tweaks can chain inside
 * expressions.
 */
using Avalonia.Controls;

namespace Garvora.Phone.Ui.P2p;

internal static class P2pControlExtensions
{
    public static T Tune<T>(this T x, Action<T> f) where T : Control
    {
        f(x);
        return x;
    }
}
