/*
 * Plain data about one card: its names, rules text and an optional controller.
 */
using Badlands.Client.Wire;

namespace Badlands.Unity.Presentation
{
    public struct ChronicledCard
    {
        public string Name;
        public string PrintedName;
        public string RulesText;
        public PlayerId? Controller;
    }
}
