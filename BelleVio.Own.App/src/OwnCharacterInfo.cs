namespace BelleVio.Own.App;

public sealed record OwnCharacterInfo(string Name, string Server, CombatRole Role,
    int? Level = null, int? CombatPower = null, string? Guild = null, bool Remembered = false)
{
    // Игру нельзя читать — ник кладёт пакет стойки. Если идентификация ещё не пришла,
    // плашка открывается чипом «ник ещё не пришёл»; клик обязан дать способ указать ник вручную.
    public static (string Title, string Server, string Detail, State State) Card(OwnCharacterInfo? own, bool capturing)
    {
        // With no character, the state follows capturing only: Waiting while measuring, otherwise
        // Stopped.
        if (own is null)
            return capturing
                ? (Tr.T("Персонаж не определён"), Tr.T("Нажмите, чтобы указать ник и сервер"),
                    Tr.T("Измерение идёт · ник ещё не пришёл"), State.Waiting)
                : (Tr.T("Персонаж не определён"), Tr.T("Начните измерение и войдите в игру"),
                    Tr.T("Измерение остановлено"), State.Stopped);
        // Server is non-nullable in the record, so this fallback only applies if null is passed
        // anyway.
        var server = own.Server ?? Tr.T("Сервер ещё не определён");

        var parts = new List<string>();
        if (own.Level is int level) parts.Add(Tr.F("ур. {0}", level));
        if (own.CombatPower is int power) parts.Add(Tr.F("CP {0:N0}", power));
        if (!string.IsNullOrWhiteSpace(own.Guild)) parts.Add(own.Guild!);
        // Прошлый состав не выдают за «в игре»: за ним считали бы чужие бои без капчера.
        if (own.Remembered)
            return (own.Name, server, Tr.T("Последний персонаж · игра уточнит при загрузке"),
                capturing ? State.Waiting : State.Stopped);
        // With no level, power or guild known, the detail line falls back to the in-play text,
        // e.g. level 60 and power 12345 give "ур. 60 · CP 12,345".
        var detail = parts.Count > 0 ? string.Join(" · ", parts) : Tr.T("В игре · измерение идёт");
        return (own.Name, server, detail, capturing ? State.Playing : State.Stopped);
    }

    public enum State { Playing, Waiting, Stopped }
}
