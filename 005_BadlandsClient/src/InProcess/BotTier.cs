/*
 * Names three tiers, Easy through Hard, whose underlying values are 0, 1 and 2.
 */
namespace Badlands.Client.InProcess;

public enum BotTier
{
    Easy,
    Medium,
    Hard,
}
