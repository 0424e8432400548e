using Garvora.Phone.Calls;
using Garvora.Phone.Intercom;
using Garvora.Phone.P2p;
using Garvora.Phone.Ui;

namespace Garvora.Phone;

// The intercom, talks with colleagues, Solo, visitors' knocks, and P2P with the person's own devices.
public sealed partial class PhoneHost
{
    private int _generation;
    private PhoneEngine? _peerEngine;
    private IntercomHub? _intercom;
    private TalkHub? _talk;
    private SoloHub? _solo;
    private IntercomKnockHub? _knocks;

    /// <summary>The intercom of the place in view; built at first use after sign-in, null while signed out.</summary>
    public IntercomHub? Intercom => SignedIn ? _intercom ??= new(Api, PlaceOf(_generation), IntercomTokenAsync, Log, Refused) : null;

    public TalkHub? Talk => SignedIn ? _talk ??= new(Api, PlaceOf(_generation), IntercomTokenAsync, Log, Refused) : null;

    public SoloHub? Solo => Intercom is { } icom ? _solo ??= new(icom, () => Media, () => (Prefs.AudioOutput, Prefs.SoloGuestOutput), Log) : null;

    /// <summary>Visitors' requests, polled while signed in (<see cref="IntercomKnockUi.Start"/>).</summary>
    public IntercomKnockHub? Knocks => Intercom is not null ? _knocks ??= IntercomKnockUi.Start(this) : null;

    /// <summary>This computer as an intercom stand: its saved settings.</summary>
    public IntercomKioskState IntercomKiosk { get; }

    /// <summary>The token of the intercom's live line: the session's id token.</summary>
    public Task<string?> IntercomTokenAsync(CancellationToken ct) => IdTokenAsync(ct);

    /// <summary>P2P with the person's own devices.</summary>
    public PeerHub Peer { get; }

    /// <summary>Lets the engine's peer calls run through the P2P node.</summary>
    public Task StartPeerAsync(PhoneEngine engine)
    {
        if (_peerEngine != engine) Peer.Attach(_peerEngine = engine);
        return Task.CompletedTask;
    }

    /// <summary>Turns P2P on; false (and off again) when the node cannot start.</summary>
    public Task<bool> EnablePeerAsync()
    {
        Peer.Update(s => s with { Enabled = true });
        if (!Peer.Enabled)
        {
            Peer.Update(s => s with { Enabled = false });
            return Task.FromResult(false);
        }
        if (Engine is { } engine) StartPeerAsync(engine);
        return Task.FromResult(true);
    }

    /// <summary>The P2P switch of the settings pages: as <see cref="EnablePeerAsync"/>.</summary>
    public Task<bool> EnablePeerFromUiAsync() => EnablePeerAsync();

    /// <summary>The place in view for the hubs of one sign-in; hubs of an earlier one see none.</summary>
    private Func<IntercomPlace?> PlaceOf(int generation) => () =>
        generation == _generation && Connector.Account is { } a ? new IntercomPlace(a.OwnerId, a.LocationId, a.LocationName) : null;

    /// <summary>Ends the intercom hubs' sessions; the next sign-in builds new ones.</summary>
    private void ResetIntercom()
    {
        _generation++;
        _intercom?.EndSession();
        _talk?.Close();
        _talk?.Stop();
        _solo?.Close();
        _knocks?.Stop();
        (_intercom, _talk, _solo, _knocks) = (null, null, null, null);
    }
}
