using System;
using Badlands.Client.InProcess;
using Badlands.Client.Wire;
using Badlands.ServerClient;

namespace Badlands.Unity.Player {

    // The base set's staged opening document, read for what the client needs of it: the catalogue the wire
    // describes it with, the decklists it carries, and the name of the card set it opens.
    public static class StagedBaseSet {

        // The catalogue of the document's card set, as the in-process wire describes it.
        public static CataloguedCardSet Describe(string openingDocument) {
            return InProcessDuelSession.Catalogue(RequestFor(openingDocument));
        }

        // The main deck and nexus deck the opening document carries for the one named entry.
        public static DecklistDocument Decklist(string openingDocument, string named) {
            using (var document = System.Text.Json.JsonDocument.Parse(openingDocument))
            {
                // A missing entry is an error, not an empty decklist.
                if (!document.RootElement.TryGetProperty(named, out var member)) {
                    throw new InvalidOperationException(
                        "the staged document at Resources/" + BaseSetOpening.ResourcePath + " carries no `" + named +
                        "`, so it opens a duel between nobody. It is written by `unity/stage-plugins.ps1` from `ClientHost.kt`'s `baseset-opening` command");
                }
                return new DecklistDocument {
                    MainDeck = Cards(member, "mainDeck", named),
                    NexusDeck = Cards(member, "nexusDeck", named),
                };
            }
        }

        static string[] Cards(System.Text.Json.JsonElement deck, string zone, string named) {
            if (!deck.TryGetProperty(zone, out var array) || array.ValueKind != System.Text.Json.JsonValueKind.Array) {
                throw new InvalidOperationException("the staged document's `" + named + "` carries no `" + zone + "` array");
            }
            // Sized from the array, so each element fills one slot; a JSON null element becomes a
            // null line.
            var lines = new string[array.GetArrayLength()];
            var at = 0;
            foreach (var line in array.EnumerateArray()) lines[at++] = line.GetString();
            return lines;
        }

        // The catalogue request: the document's card set, named.
        static string RequestFor(string openingDocument) {
            var request = new System.Text.Json.Nodes.JsonObject();
            // The request holds only the card set, so a document without one fails here with the
            // staged-document message.
            request["cardSet"] = CardSet(openingDocument);
            return request.ToJsonString();
        }

        // The name of the card set the staged document opens.
        public static string CardSet(string openingDocument) {
            using (var document = System.Text.Json.JsonDocument.Parse(openingDocument)) {
                // A present but non-string `cardSet` is refused as though it were absent.
                if (!document.RootElement.TryGetProperty("cardSet", out var name)
                    || name.ValueKind != System.Text.Json.JsonValueKind.String) {
                    throw new InvalidOperationException("the staged document at Resources/" + BaseSetOpening.ResourcePath + " names no card set, so it does not open the compiled set at all. It is written by `unity/stage-plugins.ps1` from `ClientHost.kt`'s `baseset-opening` command");
                }
                return name.GetString();
            }
        }
    }
}
