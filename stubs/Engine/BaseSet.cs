// Stand-in for the native rules engine's card set (the compiled base set behind `badlands_card_catalogue`): the
// printings the staged opening, the starter decks and the bot decks name, and the catalogue and fingerprint the
// client reads them through.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Badlands.Engine;

/// <summary>What a card does when it is played, in this stand-in's plain rules.</summary>
internal enum Effect { None, Damage, Draw, Heal }

/// <summary>One card of the set: its printing and the numbers the rules read.</summary>
internal sealed record CardDefinition(
    string Id, string Name, string Kind, string Resource, int ResourceValue,
    int Atk, int Hp, string[] Subtypes, Effect Effect, int Amount, int EquipAtk, int EquipShield,
    string Rarity, string RulesText);

/// <summary>The one card set this engine knows.</summary>
internal static class BaseSet
{
    /// <summary>The name an opening document and a catalogue request give the set.</summary>
    internal const string Name = "baseset";

    internal static readonly IReadOnlyList<CardDefinition> Cards = Build();

    private static readonly Dictionary<string, CardDefinition> ById = Cards.ToDictionary(card => card.Id, StringComparer.Ordinal);

    internal static CardDefinition? Find(string id) => ById.GetValueOrDefault(id);

    private static CardDefinition Creature(string id, string name, string resource, int value, int atk, int hp, string rarity, params string[] subtypes)
        => new(id, name, "Creature", resource, value, atk, hp, subtypes, Effect.None, 0, 0, 0, rarity, string.Empty);

    private static CardDefinition Drawing(string id, string name, string resource, int value, int atk, int hp, string rarity, params string[] subtypes)
        => new(id, name, "Creature", resource, value, atk, hp, subtypes, Effect.Draw, 1, 0, 0, rarity, "<ENTRANCE> Draw a card.");

    private static CardDefinition Legend(string id, string name, string resource, int atk, int hp, params string[] subtypes)
        => new(id, name, "LegendaryCreature", resource, 0, atk, hp, subtypes, Effect.None, 0, 0, 0, "Legendary", "Watches over its side from the Legend zone.");

    private static CardDefinition Spell(string id, string name, string resource, int value, Effect effect, int amount, string rarity)
        => new(id, name, "Spell", resource, value, 0, 0, [], effect, amount, 0, 0, rarity, effect switch
        {
            Effect.Damage => $"<ACTIVE> Deal {amount} damage to the opposing player.",
            Effect.Draw => amount == 1 ? "<ACTIVE> Draw a card." : $"<ACTIVE> Draw {amount} cards.",
            _ => $"<ACTIVE> Restore {amount} HP to yourself.",
        });

    private static CardDefinition Trap(string id, string name, string resource, int value, int amount, string rarity)
        => new(id, name, "Trap", resource, value, 0, 0, [], Effect.Damage, amount, 0, 0, rarity,
            $"<TRAP> When an opposing creature attacks, deal {amount} damage to it.");

    private static CardDefinition Equipment(string id, string name, string resource, int value, int atk, int shield, string rarity)
        => new(id, name, "Equipment", resource, value, 0, 0, [], Effect.None, 0, atk, shield, rarity,
            $"Equipped creature gets +{atk} ATK and +{shield} max HP.");

    private static CardDefinition Arena(string id, string name, string resource, string rarity)
        => new(id, name, "Arena", resource, 1, 0, 0, [], Effect.None, 0, 0, 0, rarity, "The arena both players fight in.");

    private static CardDefinition Wish(string id, string name, string rarity)
        => new(id, name, "Wish", "Universal", 0, 0, 0, [], Effect.None, 0, 0, 0, rarity, "A wish kept in the Nexus Deck.");

    private static IReadOnlyList<CardDefinition> Build() =>
    [
        Creature("baseset-brave-squire", "Brave Squire", "Gold", 1, 2, 2, "Common", "Warrior"),
        Drawing("baseset-messenger-dragon", "Messenger Dragon", "Gold", 2, 2, 3, "Common", "Draconic"),
        Creature("baseset-blacksmith", "Blacksmith", "Gold", 1, 1, 3, "Common", "Warrior"),
        Creature("baseset-goldenclad-dragon", "Goldenclad Dragon", "Gold", 3, 4, 4, "Rare", "Draconic"),
        Equipment("baseset-golden-idol", "Golden Idol", "Gold", 2, 0, 2, "Uncommon"),
        Creature("baseset-goldenclad-knight", "Goldenclad Knight", "Gold", 2, 3, 3, "Uncommon", "Warrior"),
        Equipment("baseset-damaged-sword", "Damaged Sword", "Gold", 1, 1, 0, "Common"),
        Equipment("baseset-dragonsteel-sword", "Dragonsteel Sword", "Gold", 3, 3, 0, "Rare"),
        Equipment("baseset-soulbound-sword", "Soulbound Sword", "Gold", 2, 2, 1, "Uncommon"),
        Arena("baseset-colosseum", "Colosseum", "Gold", "Uncommon"),
        Spell("baseset-cleanse", "Cleanse", "Mana", 1, Effect.Heal, 4, "Common"),
        Spell("baseset-reinforcements", "Reinforcements", "Gold", 2, Effect.Draw, 2, "Uncommon"),
        Trap("baseset-dragons-hoard", "Dragon's Hoard", "Gold", 2, 2, "Uncommon"),
        Trap("baseset-boss-battle", "Boss Battle", "Gold", 3, 4, "Rare"),
        Legend("baseset-dragon-knight", "Dragon Knight", "Gold", 5, 5, "Draconic", "Warrior"),
        Legend("baseset-midas-dragon", "Midas Dragon", "Gold", 6, 6, "Draconic"),
        Wish("baseset-holy-grail", "Holy Grail", "Rare"),
        Wish("baseset-one-more-chance", "One More Chance", "Rare"),
        Wish("baseset-to-be-just-like-you", "To Be Just Like You", "Rare"),
        Creature("baseset-martyr-of-the-phoenix", "Martyr of the Phoenix", "Fury", 1, 1, 2, "Common", "Angel"),
        Drawing("baseset-studious-sorceress", "Studious Sorceress", "Mana", 2, 1, 3, "Common", "Mage"),
        Creature("baseset-storm-elemental", "Storm Elemental", "Sparks", 2, 3, 2, "Common", "Elemental"),
        Creature("baseset-fire-dancer", "Fire Dancer", "Fury", 1, 2, 2, "Common", "Elemental"),
        Creature("baseset-flame-elemental", "Flame Elemental", "Fury", 2, 3, 3, "Uncommon", "Elemental"),
        Equipment("baseset-staff-of-the-fireborn", "Staff of the Fireborn", "Fury", 2, 2, 0, "Rare"),
        Arena("baseset-temple-of-the-phoenix", "Temple of the Phoenix", "Fury", "Uncommon"),
        Spell("baseset-alchemy", "Alchemy", "Mana", 1, Effect.Heal, 3, "Common"),
        Trap("baseset-rune-of-flames", "Rune of Flames", "Fury", 2, 3, "Uncommon"),
        Spell("baseset-rune-of-knowledge", "Rune of Knowledge", "Mana", 2, Effect.Draw, 2, "Uncommon"),
        Spell("baseset-ignite", "Ignite", "Fury", 1, Effect.Damage, 2, "Common"),
        Spell("baseset-nexus", "Nexus", "Mana", 1, Effect.Draw, 1, "Common"),
        Spell("baseset-incinerate", "Incinerate", "Fury", 3, Effect.Damage, 4, "Rare"),
        Spell("baseset-radiance", "Radiance", "Mana", 2, Effect.Heal, 5, "Uncommon"),
        Legend("baseset-phoenix-envoy-hikara", "Phoenix Envoy Hikara", "Fury", 4, 4, "Angel", "Mage"),
        Legend("baseset-the-immortal-phoenix", "The Immortal Phoenix", "Fury", 6, 5, "Angel"),
        Wish("baseset-double-down", "Double Down", "Rare"),
        Wish("baseset-gluttony", "Gluttony", "Rare"),
        Wish("baseset-immortality", "Immortality", "Rare"),
    ];

    /// <summary>The keywords the rules text uses.</summary>
    private static readonly string[] Keywords = ["Entrance", "Active", "Trap"];

    /// <summary>The catalogue as the client's CardCatalogue record reads it.</summary>
    internal static JsonObject Catalogue()
    {
        var printings = new JsonArray();
        var number = 0;
        foreach (var card in Cards)
        {
            number++;
            printings.Add((JsonNode)new JsonObject
            {
                ["id"] = card.Id,
                ["name"] = card.Name,
                ["kind"] = card.Kind,
                ["resourceValue"] = card.ResourceValue,
                ["resourceType"] = card.Resource,
                ["stats"] = new JsonObject
                {
                    ["baseAtk"] = card.Atk,
                    ["baseMaxHp"] = card.Hp,
                    ["subtypes"] = Json.Strings(card.Subtypes),
                },
                ["rulesText"] = card.RulesText,
                ["metadata"] = new JsonObject
                {
                    ["rarity"] = card.Rarity,
                    ["setCode"] = $"BS-{number:D2}",
                    ["serial"] = $"{number:D3}-{Cards.Count:D3}",
                    ["artist"] = "Badlands Studio",
                    ["edition"] = "First",
                    ["regulation"] = "A",
                },
                ["equipmentStats"] = new JsonObject { ["atk"] = card.EquipAtk, ["shield"] = card.EquipShield },
            });
        }
        return new JsonObject { ["printings"] = printings, ["keywords"] = Json.Strings(Keywords) };
    }

    /// <summary>The catalogue's fingerprint: SHA-256 of its JSON text, in lower-case hex.</summary>
    internal static readonly string Fingerprint =
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(Catalogue().ToJsonString())));
}
