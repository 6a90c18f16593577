namespace BelleVio.Own;

/// <summary>
/// Класс способности по значению кода навыка: <c>code / 1_000_000</c> обозначает
/// класс (11 — Гладиатор, 12 — Тампляр, 13 — Убийца, 14 — Рейнджер, 15 — Волшебник, 16 — Спиритмастер,
/// 17 — Целитель, 18 — Мелодирующий, 19 — Боец), остаток от деления на 1_000_000 — ступень способности.
/// Код от 1_000_000_000 — та же способность в периодическом виде (код × 100).
/// Код без ступени (остаток меньше 10_000, например 12_000_000) остаётся неопределённым.
/// </summary>
public static class SkillClassClassifier
{
    public static CombatRole Classify(uint ability)
    {
        return Classify(ability, false);
    }

    /// <summary>
    /// Класс способности с учётом периодического вида кода: периодический код от 10^9 сначала делится на 100,
    /// затем определяется роль; обычный код (&lt;10^9) классифицируется без изменений.
    /// </summary>
    public static CombatRole Classify(uint ability, bool periodic)
    {
        // Only periodic codes of 10^9 or more are scaled: for example 1_210_012_300 becomes
        // 12_100_123, which is class 12 at step 100_123.
        if (periodic && ability >= 1_000_000_000u)
        {
            ability /= 100;
        }

        // For example 12_000_000 gives remainder 0 and yields Unknown before the class is checked;
        // 12_050_000 gives 50_000 and yields Templar.
        if (ability % 1_000_000 < 10_000)
        {
            return CombatRole.Unknown;     // без ступени: остаток меньше 10 000
        }

        // A periodic code passed to the one-argument overload is not scaled and divides to 1000 or
        // more, so it falls to Unknown.
        return (ability / 1_000_000) switch
        {
            11 => CombatRole.Gladiator,
            12 => CombatRole.Templar,
            13 => CombatRole.Assassin,
            14 => CombatRole.Ranger,
            15 => CombatRole.Sorcerer,
            16 => CombatRole.Spiritmaster,
            17 => CombatRole.Cleric,
            18 => CombatRole.Chanter,
            19 => CombatRole.Brawler,
            _ => CombatRole.Unknown,
        };
    }
}
