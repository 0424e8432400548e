/*
 * Decides when a touch drag turns into a scroll and which link in a chain of nested drag areas
 * takes it, then measures release speed and decays it into fling steps. Decide checks the slop,
 * then walks the chain from index 0 and calls Start for each link that allows an axis. Velocity
 * and Step both work in position units per millisecond.
 */
namespace Garvora.UI.Input;

public readonly record struct DragLink(bool Vertical, bool Horizontal, bool Owner = false, bool Busy = false)
{
	public static DragLink Area(bool vertical, bool horizontal) => new(vertical, horizontal);

	public static readonly DragLink OwnerLink = new(false, false, Owner: true);
	public static readonly DragLink BusyLink = new(false, false, Busy: true);
};

public static class DragScrollRule
{
	public const double Slop = 10;
	public const double VelocityWindowMs = 100;
	public const double MaxVelocity = 8;
	public const double MinVelocity = 0.05;
	public const double DecayMs = 325;

	/// <summary>
	/// Movement under Slop on both axes gives null. A tie goes to vertical, so dx=6, dy=12 with
	/// only horizontal allowed returns null.
	/// </summary>
	public static DragAxis? Start(double dx, double dy, bool vertical, bool horizontal)
	{
		double ax = Math.Abs(dx), ay = Math.Abs(dy);
		if (Math.Max(ax, ay) < Slop) return null;
		if (vertical && ay >= ax) return DragAxis.Vertical;
		if (horizontal && ax > ay) return DragAxis.Horizontal;
		return null;
	}

	public static DragVerdict Decide(double dx, double dy, IReadOnlyList<DragLink> chain)
	{
		// Index -1 means no link; the axis here is only a filler.
		if (Math.Max(Math.Abs(dx), Math.Abs(dy)) < Slop) return new(DragDecision.Wait, -1, DragAxis.Vertical);
		bool waiting = false;
		for (int i = 0; i < chain.Count; i++)
		{
			DragLink link = chain[i];
			if (link.Busy) return new(DragDecision.Drop, -1, DragAxis.Vertical);
			// Links past an Owner never scroll, and a Busy link past it is never seen.
			if (link.Owner) break;
			if (link.Vertical || link.Horizontal)
			{
				if (Start(dx, dy, link.Vertical, link.Horizontal) is DragAxis axis)
				{
					return new(DragDecision.Scroll, i, axis);
				}
				// A link that scrolls, but not along this drag's main axis, makes the result Wait
				// instead of Drop.
				waiting = true;
			}
		}
		return new(waiting ? DragDecision.Wait : DragDecision.Drop, -1, DragAxis.Vertical);
	}

	public static double Velocity(IReadOnlyList<(double Ms, double Pos)> samples, double nowMs)
	{
		if (samples.Count < 2) return 0;
		if (nowMs - samples[^1].Ms > VelocityWindowMs) return 0;
		(double tMs, double p) last = samples[^1];
		(double tMs, double p) first = last;
		// Walks back from the newest sample and keeps the oldest one still within VelocityWindowMs
		// of it.
		for (int i = samples.Count - 2; i >= 0; i--)
		{
			if (last.tMs - samples[i].Ms > VelocityWindowMs) break;
			first = samples[i];
		}
		double elapsed = last.tMs - first.tMs;
		if (elapsed <= 0) return 0;
		// Example: 30 units over 60 ms gives 0.5 per ms.
		double v = (last.p - first.p) / elapsed;
		if (Math.Abs(v) < MinVelocity) return 0;
		return Math.Clamp(v, -MaxVelocity, MaxVelocity);
	}

	public static (double Delta, double Velocity) Step(double velocity, double dtMs)
	{
		if (dtMs <= 0 || velocity == 0) return (0, velocity);
		double factor = Math.Exp(-dtMs / DecayMs);
		// This is the integral of velocity·e^(-t/DecayMs) over dtMs. With v=1 and dt=325,
		// factor≈0.368, so delta≈205.4 and next≈0.368.
		double delta = velocity * DecayMs * (1 - factor);
		double next = velocity * factor;
		return (delta, Math.Abs(next) < MinVelocity ? 0 : next);
	}
}
