/*
 * Supplies the conference entry points for the phone shell: a chip shown only while the directory
 * has conference rooms, navigation to a single ConferencesPage, and loading of the room list.
 * LoadAsync tries PaPbxReads first, then the phone API, and otherwise falls back to rooms taken
 * from the directory.
 */
using Garvora.Core.Support;
using Garvora.UI.Controls;

using System.Threading.Tasks;

using Avalonia.Controls;

using Garvora.Phone.Api;
using Garvora.Phone.Compat;
using Garvora.Phone.Contacts;
using Garvora.Phone.UiModel;

namespace Garvora.Phone.Ui;

internal static class ConferencesUi
{
	public static ContentControl ChipHost(PhoneShell shell)
	{
		var host = new ContentControl { Margin = new Avalonia.Thickness(8, 0, 0, 0), VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
		void Sync()
		{
			// With no rooms, the chip is dropped and the host collapsed. Otherwise the chip is
			// created once and reused while the host holds it.
			if (!ConferenceRooms.HasRooms(shell.Data.Directory))
			{
				host.Content = null;
				host.Visibility = Visibility.Collapsed;
				return;
			}
			if (host.Content == null)
			{
				var chip = Kit.Button("👥 " + Strings.PhoneStrings.ContactsConferences, false, PhoneUiElements.Id(PhoneUiElement.PhoneConferencesChip), () => OpenAsync(shell));
				chip.Padding = new Avalonia.Thickness(12, 4);
				WpfCompat.SetResourceReference(chip, Avalonia.Controls.Primitives.TemplatedControl.BorderBrushProperty, "Garvora.Brand.Brand.Brush");
				host.Content = chip;
			}
			host.Visibility = Visibility.Visible;
		}
		// Subscribes to data changes only while the host is loaded, and syncs at once because
		// changes made before loading were missed.
		host.Loaded += (_, _) => { shell.Data.Changed += Sync; Sync(); };
		host.Unloaded += (_, _) => shell.Data.Changed -= Sync;
		return host;
	}

	public static Task OpenAsync(PhoneShell shell)
	{
		var pages = shell.Pages.Pages;
		// Reuses an existing ConferencesPage: if pages sit above it, Pop is called with the page
		// just above it. If there is no such page, a new one is pushed.
		var at = pages.ToList().FindIndex(p => p is ConferencesPage);
		if (at < 0)
		{
			shell.Pages.Push(new ConferencesPage(shell));
		}
		else if (at < pages.Count - 1)
		{
			shell.Pages.Pop(pages[at + 1]);
		}
		return Task.CompletedTask;
	}

	/// <summary>
	/// Static, so shared by every shell. It holds the last API result for one owner:location key
	/// and is passed to PaPbxReads only when the key matches.
	/// </summary>
	private static (string? Key, IReadOnlyList<PhoneConference> Rooms)? _last;

	internal static async Task<IReadOnlyList<PhoneConference>> LoadAsync(PhoneShell shell)
	{
		var account = shell.Host.Connector.Account;
		if (account is not null)
		{
			var key = account.OwnerId + ":" + account.LocationId;
			var cached = _last is { } l && l.Key == key ? l.Rooms : null;
			var rooms = await PaPbxReads.RoomsAsync(shell.Host.PaData, cached);
			if (rooms is not null)
			{
				// A non-null result from PaPbxReads ends the lookup without calling the API. An
				// empty list falls back to directory rooms.
				return rooms.Count > 0 ? rooms : ConferenceRooms.FromDirectory(shell.Data.Directory);
			}
			try
			{
				var api = await shell.Host.Api.ConferencesAsync(account.OwnerId, account.LocationId);
				_last = (key, api);
				// An empty API result is still cached, but the directory rooms are returned
				// instead.
				if (api.Count > 0)
				{
					return api;
				}
			}
			catch (PhoneApiException ex)
			{
				// API failures are logged and fall through to the directory rooms. Without an
				// account, the directory is used straight away.
				shell.Host.Log.Info("rooms", $"комнаты: {ex.Status} {ex.Code}");
			}
		}
		return ConferenceRooms.FromDirectory(shell.Data.Directory);
	}
}
