namespace Badlands.Unity.Presentation;

/// <summary>Where a creature's Atk or Hp stands against its printed card.</summary>
public enum StatStanding
{
    /// <summary>Still the card as printed.</summary>
    Printed,
    /// <summary>Raised above its printed value, under a charter's grant for the battle or the turn.</summary>
    Raised,
    /// <summary>Lowered below its printed value, under a curse for the battle or the turn.</summary>
    Lowered,
}
