/*
 * Turns the transport status and two elapsed times into a translated headline, a detail text and a
 * warning flag. Checks run from the earliest capture stage to the latest, and the first match
 * wins: no status, no packets, silent traffic, no payload, no inbound data, joined mid-stream, no
 * decoded frames, rejected combat events, no activity, then finished or running combat.
 */
using BelleVio.Own.Network;

namespace BelleVio.Own.App;

internal static class CaptureFeedback
{
    internal static (string Headline, string Detail, bool Warning) Read(
        TransportStatus? status, TimeSpan elapsed, TimeSpan silent)
    {
        // A null status means the transport has not reported yet, and this is never flagged as a
        // warning.
        if (status is null)
            return (Tr.T("Подключение к AION 2"), Tr.T("Проверяем игровое соединение и сетевой адаптер…"), false);
        // Most problems become warnings only after 10 seconds, so a freshly opened connection
        // first shows waiting text.
        if (status.Packets == 0)
            return elapsed.TotalSeconds >= 10
                ? (Tr.T("Нет трафика игры"), Tr.T("Откройте «Диагностику» в управлении и проверьте сеть. Пакеты AION 2 пока не поступают."), true)
                : (Tr.T("Ожидание данных игры"), Tr.T("Подключение открыто. Перейдите в игру и начните бой."), false);
        // Silence is checked before the payload counters, so stale data is reported even when
        // earlier counts are non-zero.
        if (silent.TotalSeconds >= 10)
            return (Tr.T("Нет новых пакетов"), Tr.T("Показаны последние данные. Проверьте соединение игры; счётчик не получает свежий трафик."), true);
        if (status.PayloadBytes == 0)
            return (Tr.T("Ожидание игровых данных"), Tr.T("Сеть найдена, но пока приходят только служебные TCP-пакеты. Перейдите в игру."), false);
        if (status.InboundPayloadBytes == 0 && status.Frames == 0 && elapsed.TotalSeconds >= 10)
            return (Tr.T("Нет входящих игровых данных"), Tr.T("Пакеты есть, но данные сервера ещё не поступили в декодер. Скопируйте отчёт из «Диагностики»."), true);
        // TCP идёт непрерывно, поэтому соединение может быть давно открыто ещё в главном меню.
        // Пропуск MSG-START в этом потоке — не повод требовать перезапуск боя или ASI-плагин.
        if (status.Frames == 0 && status.MidstreamStarts > 0 && elapsed.TotalMinutes < 10)
            return (Tr.T("Подключились к идущей игре"), Tr.T("Соединение игры уже было открыто. Счётчик настроится на первом уроне или лечении — начните бой. Если после боя это сообщение осталось, нужна запись: «Диагностика → Запись пакетов и ручные отметки»."), false);
        if (status.Frames == 0 && elapsed.TotalSeconds >= 10)
            return (Tr.T("Формат сообщений не распознан"), Tr.T("Входящие данные получены, но декодер не нашёл границы сообщений. Нужна короткая запись боя: «Диагностика → Запись пакетов и ручные отметки»."), true);
        // Reached only once frames decode; rejected events with no accepted hits or heals mean the
        // decoder sees combat data it cannot read.
        if (status.Hits == 0 && status.Heals == 0 &&
            (status.RejectedDamage > 0 || status.RejectedHeals > 0))
            return (Tr.T("Данные есть, урон не распознан"), Tr.T("Откройте «Диагностику» и скопируйте отчёт. Подключение работает; разбор этих игровых данных требует проверки."), true);
        // The != true test also covers a null Combat.
        if (status.Combat?.HasActivity != true)
            return (Tr.T("Ожидание боя"), Tr.T("Данные игры поступают. Нанесите урон или примените лечение."), false);
        return status.Combat?.Finished is not null
            ? (Tr.T("Бой завершён"), Tr.T("Показан результат последнего боя. Следующий бой начнётся автоматически."), false)
            : (Tr.T("Измерение идёт"), Tr.T("Урон и лечение обновляются из поступающих игровых событий."), false);
    }
}
