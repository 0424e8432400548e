using System.Text.Json;

using Avalonia.Controls;

using Garvora.Phone.LocalSip;
using Garvora.Phone.Settings;
using Garvora.Phone.Strings;
using Garvora.Phone.UiModel;
using Garvora.UI.Controls;

namespace Garvora.Phone.Ui;

/// Composition for BlfBoard: the kinds/filter tables, the Garvora-native row and menu,
/// the host's trailing controls where there are any.
public sealed record BlfBoardOptions
{
	public bool Embedded { get; init; }

	public string? KindsId { get; init; }

	public Func<LampFilter, string>? FilterId { get; init; }

	public Func<string>? Query { get; init; }

	public Func<LampFilter, bool>? FilterShown { get; init; }

	/// <summary>
	/// A factory, not a list: an Avalonia control can have only one parent, so each build needs
	/// fresh controls.
	/// </summary>
	public Func<IEnumerable<Control>>? Trailing { get; init; }

	public Func<LampRow, IReadOnlyList<SipMode.RowAction>, Control>? GarvoraRow { get; init; }
	public Func<LampRow, IReadOnlyList<SipMode.RowAction>, Compat.WpfContextMenu>? GarvoraMenu { get; init; }
	public Func<string, bool, Control>? Empty { get; init; }
}
