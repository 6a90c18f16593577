namespace BelleVio.Own;

/// <summary>Totales de un participante (el propio o un miembro del grupo).</summary>
/// <param name="Key">Identificador estable del participante (code del creature o Own.DamageAttribution.LocalKey).</param>
/// <param name="Name">Nombre mostrado.</param>
/// <param name="Role">Rol del clasificador de caster, o None.</param>
/// <param name="IsOwn">Es el propio protagonista.</param>
/// <param name="Identified">Rol identificado (nombre conocido o clase derivada de firma de habilidad), no fallback.</param>
/// <param name="Damage">Daño atribuido.</param>
/// <param name="Dps">Daño por segundo sobre el tiempo activo.</param>
/// <param name="Share">Fracción del daño total de la pelea, 0..1.</param>
/// <param name="Hits">Impactos (sin replicas).</param>
/// <param name="CriticalHits">Impactos críticos.</param>
/// <param name="Abilities">Desglose por habilidad, mayor a menor.</param>
/// <param name="RecentDps">Daño por segundo de la ventana deslizante reciente.</param>
/// <param name="DamageTaken">Daño recibido que resuelve un creature conocido (damage-effect-on-player).</param>
/// <param name="Timeline">Daño por segundo por ventanas fijas desde el inicio del combate.</param>
/// <param name="Rotation">Cadena cronológica de habilidades (más recientes al final).</param>
/// <param name="Deaths">Veces que este actor cayó en la pelea.</param>
/// <param name="DeathRecaps">Recap de los eventos que precedieron a cada caída.</param>
/// <param name="Cadence">Cadencia y huecos del casteo (combo/DPS-GCD).</param>
public sealed record ParticipantTotals(ulong Key, string Name, CombatRole Role, bool IsOwn, bool Identified,
    decimal Damage, decimal Dps, decimal Share, int Hits, int CriticalHits, IReadOnlyList<AbilityTotals> Abilities,
    decimal RecentDps = 0m, decimal DamageTaken = 0m, IReadOnlyList<decimal>? Timeline = null,
    IReadOnlyList<SkillUse>? Rotation = null, int Deaths = 0, IReadOnlyList<DeathRecap>? DeathRecaps = null,
    Cadence? Cadence = null);

/// <summary>Señales temporales que alimentan la detección de actividad de combate del agente.</summary>
/// <param name="OwnKey">Clave del protagonista para atribuir su daño saliente. 0 si desconocida.</param>
public sealed record CombatActivity(KnownTarget? OwnTarget, DateTimeOffset? LastOwnActionAt,
    DateTimeOffset? LastOwnDamageAt, DateTimeOffset? LastOtherDamageOnTargetAt, bool OwnDead, ulong OwnKey = 0);
