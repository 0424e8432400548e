/*
 * Maps text-entry kinds to input-scope names, turns an on-screen keyboard rectangle into a bottom
 * inset, and picks a touch panning mode from the disabled axes.
 */
namespace Garvora.UI.Input;

public static class TouchKeyboardRules
{
	public const double MinUsableHeight = 160;

	public static string ScopeName(TextEntryKind kind) => kind switch
	{
		TextEntryKind.Digits or TextEntryKind.Decimal or TextEntryKind.Pin => "Number",
		TextEntryKind.Email => "EmailSmtpAddress",
		TextEntryKind.Password => "Password",
		TextEntryKind.Phone => "TelephoneNumber",
		_ => "Default",
	};

	public static TextEntryKind KindFor(bool digits, bool decimalInput)
		=> decimalInput ? TextEntryKind.Decimal : digits ? TextEntryKind.Digits : TextEntryKind.Text;

	public static double BottomInset(double areaWidth, double areaHeight,
		double kbLeft, double kbTop, double kbRight, double kbBottom)
	{
		// The negated comparisons also reject NaN sizes.
		if (!(areaWidth > 0) || !(areaHeight > 0)) return 0;
		if (!(kbRight > kbLeft) || !(kbBottom > kbTop)) return 0;
		if (kbRight <= 0 || kbLeft >= areaWidth) return 0;
		if (kbTop >= areaHeight || kbBottom <= 0) return 0;
		double top = Math.Max(kbTop, 0);
		// The keyboard is treated as covering everything from its clamped top down to the area's
		// bottom, whatever kbBottom is.
		double visible = areaHeight - top;
		// Here areaHeight - visible equals top. Area 800 with kbTop 500 gives 300; with kbTop 100
		// it gives 0.
		if (areaHeight - visible < MinUsableHeight) return 0;
		return Math.Round(visible, 1);
	}
}

public static class TouchPanningRule
{
	/// <summary>
	/// A text field or explicit None wins over the axis flags. With neither axis disabled, the
	/// result is VerticalFirst.
	/// </summary>
	public static TouchPanning For(bool horizontalDisabled, bool verticalDisabled,
		bool textField = false, bool explicitNone = false) => (textField || explicitNone)
		? TouchPanning.None
		: (horizontalDisabled, verticalDisabled) switch
		{
			(true, true) => TouchPanning.None,
			(true, false) => TouchPanning.VerticalOnly,
			(false, true) => TouchPanning.HorizontalOnly,
			_ => TouchPanning.VerticalFirst,
		};
}
