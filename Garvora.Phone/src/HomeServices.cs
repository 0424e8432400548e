using Garvora.Phone.Home;
using Garvora.Phone.Ui.Tasks;

namespace Garvora.Phone.Ui;

/// <summary>The Home screen's services of a shell: its cards' data and the callback tasks, started on first attach.</summary>
internal static class HomeServices
{
    public static void Attach(PhoneShell shell)
    {
        HomeData.For(shell);
        TaskHub.Of(shell);
    }
}
