namespace Badlands.Unity.Presentation;

/// <summary>One stage of a quest in the area's notice.</summary>
public enum QuestPart
{
    /// <summary>
    /// Nothing from the quest is shown.
    /// </summary>
    None,
    /// <summary>The completed stage over the ones to come, under the charter's own name.</summary>
    Heading,
    /// <summary>What the player is asked to do now, under the quest's own name.</summary>
    Objective,
    /// <summary>What completing it is worth, highlighted.</summary>
    Reward,
}
