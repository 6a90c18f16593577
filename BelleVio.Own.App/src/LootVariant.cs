/*
 * One monster-and-profile alternative with its notice, as listed in AutomaticLootResult.Variants.
 */
using BelleVio.Own.Network;

namespace BelleVio.Own.App;

public sealed record LootVariant(
    LootMonster Monster,
    LootProfile Profile,
    string Notice);
