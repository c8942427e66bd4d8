namespace Badlands.Unity.Menus
{
    /// <summary>
    /// The menu's screens, as the shell shows them. Landing is the scene the shell starts on: the
    /// login screen, before anything has been shown.
    /// </summary>
    public enum MenuScreen
    {
        Login,
        Register,
        Dashboard,
        Matchmaking,
        DeckManager,
        DeckBuilder,
        Store,
        Settings,
        Rulebook,
        Tutorials,
        Collection,
    }

    /// <summary>The dashboard's navigation rows, top to bottom.</summary>
    public enum DashboardNav { Play, Tutorial, Decks, Collection, Store, Settings, Quit }

    /// <summary>The settings tabs, in the order the strip shows them; their names are the strip's values.</summary>
    public enum SettingsTab { Video, Audio, Gameplay, Controls, Accessibility, Language, Credits }

    /// <summary>What kind of control a settings row holds.</summary>
    public enum SettingKind { Text, Action, Toggle, Choice, Dropdown, Slider, Field }

    /// <summary>The steps of the first-launch setup.</summary>
    public enum SetupStep { Language, Sound, Readability, PlaceholderArt }

    /// <summary>How much room a dialog takes: a short notice, a document, or a wide page.</summary>
    public enum DialogSize { Brief, Document, Wide }

    /// <summary>What a dialog asks of the player: only to read, to take or leave an offer, or to agree.</summary>
    public enum DialogMode { Reading, Offering, Agreeing }

    /// <summary>Which state of the login screen is showing.</summary>
    public enum LoginStage { Credentials, Forgot, Reset }

    /// <summary>Which state of the register screen is showing.</summary>
    public enum RegisterStage { Form, Verify, Username }

    /// <summary>The formats the matchmaking screen offers.</summary>
    public enum MatchFormat { VsAi, Ranked, Private }

    /// <summary>The matchmaking screen's lists of matches: live ones to watch, and this player's recent ones.</summary>
    public enum RecentTab { Live, Recent }

    /// <summary>The lanes of a deck: the main deck, its legends and its wishes.</summary>
    public enum DeckLane { Main, Legends, Wishes }

    /// <summary>The prompt the deck manager has open, if any.</summary>
    public enum DeckPrompt { None, NewDeck, Rename, Delete }

    /// <summary>How the deck builder's vault is sorted.</summary>
    public enum VaultOrder { Name, Cost, Kind }

    /// <summary>How a menu card face is laid out: a small tile, or the large hero face.</summary>
    public enum CardFaceMode { Tile, Hero }

    /// <summary>The store's rail, top to bottom.</summary>
    public enum StoreCategory { Featured, Packs, Starters, Sleeves, Playmats, Avatars, Pass, TopUp }

    /// <summary>What a store tile shows as its art.</summary>
    public enum StoreArt { None, Card, Box, Mat, Portrait }

    /// <summary>The colour-vision modes the accessibility settings offer.</summary>
    public enum ColourVision { Off, Protanopia, Deuteranopia, Tritanopia }

    /// <summary>The colours a card's resource is printed in.</summary>
    public enum ResourceColour { Hp, Mana, Meat, Gold, Cogs, Bounty }

    /// <summary>The faces of a binder, outside to in and back out.</summary>
    public enum BinderFaceKind { FrontCover, InsideFront, Side, Blank, InsideBack, BackCover }

    /// <summary>How much the device can draw.</summary>
    public enum Tier { Low, Standard, Mobile }

    /// <summary>Where a card-art tier stands on this device.</summary>
    public enum CardArtTierStatus { Current, UpdateAvailable, Downloading, Ready, Failed }

    /// <summary>Where one card-art download pass stands.</summary>
    public enum CardArtPassState { FetchingManifest, Downloading, Ready, Failed }

    /// <summary>Where a Mac update is installed: in the destination folder, or where the game already is.</summary>
    public enum MacPlacement { Destination, InPlace }

    /// <summary>How an install that needed an administrator ended.</summary>
    public enum MacAdministratorInstall { Installed, Failed }

    /// <summary>How handing a picture to the device ended.</summary>
    public enum ImageHandoff { Unavailable, Saved, Copied, Failed }
}
