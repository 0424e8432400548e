namespace Garvora.UiPersonalization;

/// <summary>Кто синхронизирует вид: бренд, владелец, пользователь, приложение и устройство.</summary>
public sealed record PrefIdentity(string Brand, string Owner, string Sub, string App, string DeviceId);

/// <summary>Причина, по которой синхронизация вида не идёт.</summary>
public enum ProblemCode { AppNotServed, NoIdentity, SharedDevice, Offline }

/// <summary>Что клиент может сделать с проблемой.</summary>
public enum ProblemFix { None, ConfirmIdentity }

/// <summary>Проблема синхронизации и доступное исправление.</summary>
public sealed record UiProblem(ProblemCode Code, ProblemFix Fix = ProblemFix.None);

/// <summary>
/// Можно ли сейчас синхронизировать вид с учётной записью, а если нельзя — почему.
/// </summary>
public static class SyncGate
{
    /// <summary>
    /// Enabled: the feature is on; OptedIn: the user turned sync on; Identity: whose cloud document;
    /// Trusted: the identity may sync from this device (not a shared one); Cloud: the cloud serves
    /// view sync for App.
    /// </summary>
    public sealed record Input(bool Enabled, bool OptedIn, PrefIdentity? Identity, bool Trusted, bool Online, string App, bool Cloud);

    public abstract record State
    {
        private State() { }

        /// <summary>Sync is off: the feature is disabled or the user has not opted in.</summary>
        public sealed record Off : State;

        public sealed record Ready(PrefIdentity Identity) : State;

        public sealed record Blocked(UiProblem Problem) : State;
    }

    /// <summary>Checks in order: off, cloud, identity, device, network; the first failure blocks.</summary>
    public static State Evaluate(Input i) =>
        !i.Enabled || !i.OptedIn ? new State.Off()
        : !i.Cloud ? new State.Blocked(new(ProblemCode.AppNotServed))
        : i.Identity is null ? new State.Blocked(new(ProblemCode.NoIdentity, ProblemFix.ConfirmIdentity))
        : !i.Trusted ? new State.Blocked(new(ProblemCode.SharedDevice))
        : !i.Online ? new State.Blocked(new(ProblemCode.Offline))
        : new State.Ready(i.Identity);
}
