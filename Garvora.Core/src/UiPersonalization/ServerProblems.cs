namespace Garvora.UiPersonalization;

/// <summary>Действие, которое клиент предлагает на проблему от сервера.</summary>
public enum NativeProblemAction { None, Retry, SignIn }

/// <summary>План клиента на проблему от сервера.</summary>
public sealed record NativeProblemPlan(NativeProblemAction Action);
