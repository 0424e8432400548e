/*
 * Holds icon glyph constants and maps each state banner kind to one of them. Unfinished and Error
 * share a glyph, and any other kind gets Info.
 */
namespace Garvora.UI.Theme;

public static class GarvoraGlyphs
{
	public const string Dismiss = "\uF36A";
	public const string ChevronRight = "\uF2B1";
	public const string ChevronLeft = "\uF2AB";
	public const string CloudOff = "\uF2EA";
	public const string Sync = "\uF191";
	public const string ErrorCircle = "\uF3F2";
	public const string Info = "\uF4A4";

	public static string Banner(StateBannerKind kind) => kind switch
	{
		StateBannerKind.Offline => CloudOff,
		StateBannerKind.Waiting => Sync,
		StateBannerKind.Unfinished => ErrorCircle,
		StateBannerKind.Error => ErrorCircle,
		_ => Info,
	};
}
