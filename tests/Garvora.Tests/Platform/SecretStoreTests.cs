/*
 * Checks the Linux secret stores. EncryptedFileSecretStore keeps one owner-only file per name,
 * readable only with the same machine id and under the same name; LinuxSecrets.Open picks the file
 * backend when the secret service can't be used; FallbackSecretStore moves file secrets into the
 * keyring on read and writes to the file when the keyring is down.
 */
using Garvora.Core.Platform;
using Garvora.Platform.Linux;
using Garvora.Platform.Linux.Secrets;

namespace Garvora.Tests.Platform;

public class SecretStoreTests
{
    /// <summary>
    /// Makes machine-id bytes from a label, so two stores can claim different machines.
    /// </summary>
    static byte[] Machine(string id) => System.Text.Encoding.ASCII.GetBytes(id + "-0123456789abcdef");

    /// <summary>
    /// In-memory ISecretStore; writing null removes the name, as the stores under test do.
    /// </summary>
    sealed class Keyring : ISecretStore
    {
        public readonly Dictionary<string, string> Items = [];
        public string? Read(string name) => Items.GetValueOrDefault(name);
        public void Write(string name, string? value) { if (value is null) Items.Remove(name); else Items[name] = value; }
        public void Delete(string name) => Items.Remove(name);
        public void Clear() => Items.Clear();
    }

    [Fact] // Q13
    public void Encrypted_file_store_round_trips_and_binds_to_machine_and_name()
    {
        using var dir = new TempDir();
        var store = new EncryptedFileSecretStore(dir["secrets"], "phone", () => Machine("a"));
        store.Write("sip.line1", "pässwörd");
        // An empty value is stored and read back as empty, apart from null.
        store.Write("token", "");

        Assert.Equal(("pässwörd", ""), (store.Read("sip.line1"), store.Read("token")));
        Assert.Equal(["sip.line1", "token"], store.Names());
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(dir["secrets/sip.line1.sec"]));
        // A store on another machine id gets null, not an exception.
        Assert.Null(new EncryptedFileSecretStore(dir["secrets"], "phone", () => Machine("b")).Read("sip.line1"));
        File.Copy(dir["secrets/sip.line1.sec"], dir["secrets/other.sec"]);
        // A file copied under another name doesn't decrypt, so each secret is tied to its name.
        Assert.Null(store.Read("other"));
        // Names that would leave the secrets folder are rejected.
        Assert.Throws<ArgumentException>(() => store.Read("../x"));

        store.Write("token", null);
        Assert.Null(store.Read("token"));
        store.Clear();
        Assert.Empty(store.Names());
    }

    [Fact]
    public void Without_a_session_bus_open_uses_the_file_store()
    {
        using var root = new TempDir();
        var layout = LinuxAppPaths.Resolve("phone", TempDir.Env(("GARVORA_DATA_ROOT", root.Path))).Ensure();

        // The test expects this service store to be unusable, so Open reports the encrypted file
        // backend, and the write must then be readable from the layout's file store.
        var (store, backend) = LinuxSecrets.Open(layout, service: new SecretServiceStore("phone", () => ""));
        store.Write("k", "v");

        Assert.Equal(SecretBackend.EncryptedFile, backend);
        Assert.Equal("v", EncryptedFileSecretStore.For(layout).Read("k"));
    }

    [Fact]
    public void Fallback_moves_file_secrets_to_the_keyring_and_keeps_writes_when_it_is_down()
    {
        using var dir = new TempDir();
        var file = new EncryptedFileSecretStore(dir.Path, "phone", () => Machine("a"));
        file.Write("old", "1");
        var keyring = new Keyring();

        // Reading through the fallback moves the secret: it lands in the keyring and disappears
        // from the file.
        Assert.Equal("1", new FallbackSecretStore(keyring, file).Read("old"));
        Assert.Equal("1", keyring.Items["old"]);
        Assert.Null(file.Read("old"));

        // With the keyring down, writes, reads and deletes all go to the file store.
        var down = new FallbackSecretStore(new SecretServiceStore("phone", () => ""), file);
        down.Write("new", "2");
        Assert.Equal(("2", "2"), (down.Read("new"), file.Read("new")));
        down.Delete("new");
        Assert.Null(file.Read("new"));
    }
}
