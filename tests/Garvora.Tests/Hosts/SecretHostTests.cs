using Garvora.Platform.Linux;
using Garvora.Platform.Linux.Secrets;
using Garvora.Tests.Platform;

namespace Garvora.Tests.Hosts;

/// <summary>Q13 against gnome-keyring: one unlocked on the session bus, one never unlocked.</summary>
public class SecretHostTests
{
    static LinuxAppLayout Layout(TempDir root, string app) =>
        LinuxAppPaths.Resolve(app, TempDir.Env(("GARVORA_DATA_ROOT", root.Path))).Ensure();

    [Fact] // Q13
    public void Secrets_round_trip_through_the_unlocked_keyring()
    {
        using var root = new TempDir();
        var app = "t" + Guid.NewGuid().ToString("N")[..8];
        var layout = Layout(root, app);

        // The default store reads Tmds' DBusAddress.Session, once per process: see PowerHostTests.
        var (store, backend) = LinuxSecrets.Open(layout, service: new SecretServiceStore(app, () => Host.Session));
        store.Write("sip.line1", "pässwörd");

        Assert.Equal(SecretBackend.SecretService, backend);
        Assert.Equal("pässwörd", store.Read("sip.line1"));
        // libsecret's own client finds it in the keyring, and the file holds no copy.
        Assert.Equal("pässwörd", Host.Run("secret-tool", "lookup", "application", "garvora-" + app, "name", "sip.line1"));
        Assert.Empty(EncryptedFileSecretStore.For(layout).Names());
        store.Delete("sip.line1");
        Assert.Null(store.Read("sip.line1"));
    }

    [Fact]
    public void A_keyring_without_a_default_collection_leaves_secrets_to_the_file()
    {
        using var root = new TempDir();
        var layout = Layout(root, "phone");
        var service = new SecretServiceStore("phone", () => Host.BareKeyring);

        Assert.False(service.Probe());
        var (store, backend) = LinuxSecrets.Open(layout, service: service);
        store.Write("k", "v");

        Assert.Equal(SecretBackend.EncryptedFile, backend);
        Assert.Equal("v", EncryptedFileSecretStore.For(layout).Read("k"));
    }
}
