namespace Garvora.UI.Input;

/// <summary>Ось прокрутки перетаскиванием.</summary>
public enum DragAxis { Vertical, Horizontal }

/// <summary>Решение по перетаскиванию: ждать, отдать жест или прокручивать.</summary>
public enum DragDecision { Wait, Drop, Scroll }

/// <summary>Решение <see cref="DragScrollRule.Decide"/>: Index — звено цепочки, которое прокручивает (−1, если никакое).</summary>
public sealed record DragVerdict(DragDecision Decision, int Index, DragAxis Axis);

/// <summary>Что вводится в поле; задаёт раскладку сенсорной клавиатуры.</summary>
public enum TextEntryKind { Text, Digits, Decimal, Pin, Email, Password, Phone }

/// <summary>Какие направления панорамирования касанием отдаются прокрутке.</summary>
public enum TouchPanning { None, VerticalOnly, HorizontalOnly, VerticalFirst }
