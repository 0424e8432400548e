namespace Garvora.Phone.Platform;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Garvora.Core.Support;
using Garvora.Phone.Contacts;
using Garvora.Platform.Linux;

/// <summary>
/// Адресная книга компьютера (общее с Windows имя): на Linux — карточки vCard (<c>*.vcf</c>) в
/// <c>$XDG_DATA_HOME/contacts</c>. Системного запроса доступа нет, поэтому книга читается только после
/// согласия человека в приложении; согласие хранится файлом.
/// </summary>
public sealed class WindowsContactBook(string consentFile, string? directory = null)
{
    private readonly string _directory = directory
        ?? Path.Combine(XdgDirectories.From(Environment.GetEnvironmentVariable).DataHome, "contacts");

    /// <summary>Записи с именем и хотя бы одним номером; null — ещё не прочитаны.</summary>
    public IReadOnlyList<SearchItem>? Items { get; private set; }

    public PhoneBookAccess Access() => File.Exists(consentFile) ? PhoneBookAccess.Granted : PhoneBookAccess.NotDetermined;

    /// <summary>Человек разрешил читать книгу.</summary>
    public async Task<PhoneBookAccess> RequestAsync()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(consentFile))!);
        await File.WriteAllTextAsync(consentFile, DateTimeOffset.UtcNow.ToString("O"));
        return Access();
    }

    /// <summary>Прочитать книгу (уже прочитанную — только при <paramref name="force"/>); без согласия ничего не читает.</summary>
    public Task LoadAsync(bool force) => Task.Run(() =>
    {
        if ((Items is not null && !force) || Access() != PhoneBookAccess.Granted) return;
        Items = Directory.Exists(_directory)
            ? Directory.EnumerateFiles(_directory, "*.vcf", SearchOption.AllDirectories)
                .SelectMany(f => Parse(File.ReadAllText(f))).OrderBy(i => i.Name, StringComparer.CurrentCulture).ToList()
            : [];
    });

    /// <summary>Настройки доступа к контактам в системе.</summary>
    public static void OpenSettings() => SystemSettings.Open("ms-settings:privacy-contacts", NullCoreLog.Instance);

    /// <summary>Карточки vCard: имя (<c>FN</c>) и номера (<c>TEL</c>); продолженные строки склеиваются.</summary>
    internal static IEnumerable<SearchItem> Parse(string text)
    {
        string? name = null;
        var numbers = new List<string>();
        foreach (var line in text.Replace("\r\n", "\n").Replace("\n ", "").Replace("\n\t", "").Split('\n'))
        {
            var colon = line.IndexOf(':');
            if (colon <= 0) continue;
            var key = line[..colon].Split(';')[0].ToUpperInvariant();
            // A group prefix ("item1.TEL") names the same property.
            key = key[(key.LastIndexOf('.') + 1)..];
            var value = line[(colon + 1)..].Trim().Replace("\\,", ",").Replace("\\;", ";");
            switch (key)
            {
                case "BEGIN": name = null; numbers = []; break;
                case "FN": name = value; break;
                case "TEL" when value.Length > 0: numbers.Add(value.StartsWith("tel:", StringComparison.OrdinalIgnoreCase) ? value[4..] : value); break;
                case "END" when name is { Length: > 0 } && numbers.Count > 0: yield return new SearchItem(name, numbers); break;
            }
        }
    }
}
