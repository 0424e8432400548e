/*
 * Shows the BLF screen as a BlfView whose lamps come from the directory listing, and routes each
 * dial from that view by kind. Peer numbers go to the peer service, numbers on a local line go to
 * the local engine, and the rest go to the shell's own dialing.
 */
namespace Garvora.Phone.Ui;

using Garvora.UI.Controls;
using Garvora.Phone.Ui;
using Garvora.Phone.Calls;
using Garvora.Phone.LocalSip;
using Garvora.Phone.Api;
using Garvora.Phone.Strings;
using Garvora.Voip.Local;
using Garvora.Phone.UiModel;
using Garvora.Auth.UI;
using Garvora.Phone.Settings;
using Garvora.Voip.Linux;
using Garvora.Phone.Ui.Ring;

public sealed class BlfPage : PhonePage
{
	public BlfPage(PhoneShell shell): base(shell,
		PhoneScreen.Blf, PhoneUiElements.Id(PhoneUiElement.Blf) + "-page")
	{
		// The lamp source is a lambda, so the directory is read whenever the view calls it. A
		// missing directory view gives an empty board.
		Body.Children.Add(new BlfView(shell.Host,
			() => LampBoard.FromDirectory(Ring.RingHub.Of(shell).DirectoryView().Item1?.Items ?? [], "", false),
			shell.Host.Local.Store.Any(),
			p => shell.Pages.Push(p),
			(number, line) => Dial(shell, this, number, line),
			null));
	}

	public static void Dial(PhoneShell shell, Avalonia.Controls.Control at, string number, string? line)
	{
		if (PhoneEngine.IsPeer(number))
		{
			// The "p2p:" prefix is cut by its length before calling the peer. A null call means
			// the peer is unreachable, and the toast appears at the given control.
			var peerCall = shell.Host.Peer.Call(number.Substring("p2p:".Length));
			if (peerCall == null) GarvoraToasts.Show(at, PhoneStrings.PpUnreachable);
			else shell.ShowCalls();
			return;
		}
		if (line != null && LocalLine.IsLocalId(line))
		{
			// Engine may be null. The call is then null too, and the no-lines toast shows.
			var localCall = shell.Host.Engine?.Dial(number, line: line);
			if (localCall == null) GarvoraToasts.Show(at, PhoneStrings.SaHomeNoLines);
			else shell.ShowCalls();
			return;
		}
		shell.Dial(number);
	}

	/// <summary>
	/// The body is built once in the constructor, so there is nothing to redraw here.
	/// </summary>
	protected override void Render()
	{
	}
}
