/*
 * Declares three presentation contracts, with no implementation here: a check that takes a card
 * and returns a flag, a scene service that handles scenes by ulong handles and raises a Loaded
 * event, and a crossing that moves between scenes by name.
 */
using System;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Badlands.Unity.Presentation
{
    public interface ICardsLeaving
    {
        bool Take(CardEntity card);
    }

    public interface ICrossingScenes
    {
        event Action<ulong> Loaded;

        ulong Active { get; }

        ulong LoadWithheld(string scene);

        void Activate(ulong scene);

        ulong LoadSingle(string scene);

        void MakeActive(ulong scene);

        void SwitchOff(ulong scene);

        /// <summary>
        /// Unload reports completion through the callback instead of a return value.
        /// </summary>
        void Unload(ulong scene, Action unloaded);

        void ReleaseUnusedAssets();

        Scene Find(ulong scene);
    }

    public interface ISceneCrossing
    {
        void Preload(string scene);

        void Abandon();

        void Enter(string scene, CrossingSide left, CrossingSide right);

        void Return(string scene);
    }
}
