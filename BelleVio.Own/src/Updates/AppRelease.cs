namespace BelleVio.Own.Updates;

/// <summary>Идентификаторы независимого комбат-продукта.</summary>
public static class ProductInfo
{
    /// <summary>Идентификатор продукта в ленте обновлений.</summary>
    public const string Id = "bellevio-independent";

    /// <summary>Версия этой программы с тремя компонентами, готовая к сравнению с кандидатом ленты.</summary>
    public static Version Version
    {
        get
        {
            // Only the first three parts are kept, so a revision number never makes two equal
            // releases compare as different.
            var version = typeof(ProductInfo).Assembly.GetName().Version ?? throw new InvalidOperationException("Не определена версия приложения.");
            return new Version(version.Major, version.Minor, version.Build);
        }
    }

    /// <summary>Канонический текст версии этой программы: <c>major.minor.build</c>.</summary>
    public static string VersionText => Version.ToString(3);

    /// <summary>Адрес ленты обновлений.</summary>
    public static readonly Uri FeedUri = new Uri("https://feed.example/updates/independent.json");
}

/// <summary>
/// Установщик выпуска: источник, размер в байтах и SHA-256.
/// </summary>
public sealed record ReleaseInstaller(string Url, long Bytes, string Sha256);

/// <summary>
/// Кандидат новой версии из ленты обновлений.
/// </summary>
public sealed record AppRelease(
    int Schema,
    string Product,
    string Version,
    string Channel,
    DateTimeOffset ReleasedAt,
    string[] Notes,
    ReleaseInstaller Installer)
{
}
