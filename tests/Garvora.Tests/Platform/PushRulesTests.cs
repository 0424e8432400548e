/*
 * Checks PushRules: Plan compares the stored registration with the current identity, installation,
 * provider, token and clock and decides whether to rotate, delete and put. FirstDelivery drops
 * repeated event ids through a seen map with expiry, Prune caps that map, and After keeps inbox
 * events past a cursor.
 */
using Garvora.Core.Telemetry;
using Garvora.Platform.Notifications;

namespace Garvora.Tests.Platform;

public class PushRulesTests
{
    /// <summary>
    /// Stored registration at 1000 ms with identity "id1"; each theory row changes one of its
    /// fields.
    /// </summary>
    static readonly Registered Prev = new("id1", "own", "inst", "phone", "linux", "tok", 1_000);

    [Fact] // R14
    public void First_registration_is_sent_and_a_repeated_event_is_filtered()
    {
        // With nothing stored only a put is planned; with nothing changed nothing is.
        Assert.Equal(new PushPlan(false, false, true), PushRules.Plan(null, false, "id1", "inst", "phone", "linux", "tok", 5_000));
        Assert.Equal(new PushPlan(false, false, false), PushRules.Plan(Prev, false, "id1", "inst", "phone", "linux", "tok", 5_000));
        // The returned seen map must be passed to the next call for the repeat to be caught.
        var (fresh, seen) = PushRules.FirstDelivery(new Dictionary<string, long>(), "e1", 10);
        Assert.True(fresh);
        Assert.False(PushRules.FirstDelivery(seen, "e1", 20).Fresh);
    }

    /// <summary>
    /// The refresh rows give 43201000 − 1000 = 43200000 ms, twelve hours, which puts, while one
    /// millisecond less doesn't; a time before the stored 1000 also puts.
    /// </summary>
    [Theory]
    [InlineData("id2", "inst", "linux", "tok", 5_000L, false, false, true, false, true)]      // identity changed: rotate only
    [InlineData("id1", "inst2", "linux", "tok", 5_000L, false, false, false, true, true)]     // installation changed
    [InlineData("id1", "inst", "fcm", "tok", 5_000L, false, false, false, true, true)]        // provider changed
    [InlineData("id1", "inst", "linux", "tok2", 5_000L, false, false, false, false, true)]    // token changed
    [InlineData("id1", "inst", "linux", "tok", 500L, false, false, false, false, true)]       // clock went back
    [InlineData("id1", "inst", "linux", "tok", 43_201_000L, false, false, false, false, true)] // refresh interval reached
    [InlineData("id1", "inst", "linux", "tok", 43_200_999L, false, false, false, false, false)]
    [InlineData("id1", "inst", "linux", "tok", 5_000L, true, false, true, false, true)]       // rotation pending
    [InlineData("id1", "inst", "linux", "tok", 5_000L, false, true, false, false, true)]      // forced
    public void Plan_follows_what_changed(string identity, string installation, string provider, string token, long now,
        bool rotatePending, bool force, bool rotate, bool delete, bool put)
        => Assert.Equal(new PushPlan(rotate, delete, put),
            PushRules.Plan(Prev, rotatePending, identity, installation, "phone", provider, token, now, force));

    [Fact]
    public void Seen_ids_expire_are_capped_and_blank_ids_never_repeat()
    {
        var (_, seen) = PushRules.FirstDelivery(new Dictionary<string, long>(), "e1", 0);
        // An id seen at 0 still repeats at one millisecond before SeenTtlMs and is fresh again at
        // exactly SeenTtlMs.
        Assert.False(PushRules.FirstDelivery(seen, "e1", PushRules.SeenTtlMs - 1).Fresh);
        Assert.True(PushRules.FirstDelivery(seen, "e1", PushRules.SeenTtlMs).Fresh);
        // A blank id always counts as fresh and is never stored.
        var blank = PushRules.FirstDelivery(seen, " ", 1);
        Assert.True(blank.Fresh);
        Assert.DoesNotContain(" ", blank.Seen.Keys);

        var many = Enumerable.Range(0, PushRules.SeenMax + 10).ToDictionary(i => "e" + i, i => (long)i);
        many["future"] = 10_000;
        // The "future" entry, stamped after the pruning time, is dropped, and of the rest the ten
        // oldest, e0 to e9, go, leaving exactly SeenMax.
        var kept = PushRules.Prune(many, 1_000);
        Assert.Equal(PushRules.SeenMax, kept.Count);
        Assert.DoesNotContain("future", kept.Keys);
        Assert.DoesNotContain("e9", kept.Keys);
        Assert.Contains("e10", kept.Keys);
    }

    [Fact]
    public void After_keeps_events_past_the_cursor()
    {
        InboxEvent[] events = [new("a1", "t"), new("a3", "t"), new("a2", "t")];
        // Events are kept by position after the cursor, not by id order, so a3 stays ahead of a2;
        // a null cursor keeps all.
        Assert.Equal(["a3", "a2"], PushRules.After(events, "a1").Select(e => e.EventId));
        Assert.Equal(3, PushRules.After(events, null).Count);
    }
}
