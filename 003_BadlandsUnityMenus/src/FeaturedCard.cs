using Badlands.Client.Wire;
using UnityEngine;

namespace Badlands.Unity.Menus
{
    /// <summary>
    /// One catalogue card, the printing it stands for and the finish it is carried in.
    /// </summary>
    internal readonly struct FeaturedCard
    {
        internal FeaturedCard(string id, CatalogueEntry printing, Finish finish)
        {
            Id = id;
            Printing = printing;
            Finish = finish;
        }

        internal string Id { get; }
        internal CatalogueEntry Printing { get; }
        internal Finish Finish { get; }
    }
}
