using System;
using UnityEngine;

namespace Badlands.Unity.Player {
    // The one reader both staged loaders share: `Resources.Load` of `Resources/<path>.bytes` (a `TextAsset`),
    // packaged with the player like any other asset -- and a build without it says so IN WORDS: a mistaken build is
    // the staging script's to re-run, not a native load crash to infer one from.
    internal static class StagedDocument {
        internal static string Read(string resourcePath) {
            var asset = Resources.Load<TextAsset>(resourcePath);
            // Resources.Load returns null for a missing asset instead of throwing, so the absence
            // is turned into a worded error here.
            if (asset == null) {
                throw new InvalidOperationException("no opening document at Resources/" + resourcePath +
                    ". It is a build output and is written by `unity/stage-plugins.ps1`, which needs a prior `.\\gradlew.bat build` in the engine root");
            }
            return asset.text;
        }
    }
}
