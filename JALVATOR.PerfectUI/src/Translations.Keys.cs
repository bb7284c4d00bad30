/*
 * Declares the symbolic names used to look up translated UI text, as an enum nested in the partial
 * Translations class. No value is given explicitly, so each member's number is its position in
 * declaration order, counting from 0. Moving, inserting or removing a member therefore shifts the
 * number of every member after it, and any stored or indexed numeric value would shift with it.
 * The line breaks and grouping are only for reading and do not affect the values.
 */
namespace JALVATOR.PerfectUI
{
    internal static partial class Translations
    {
        /// <summary>
        /// Worked numbering: the first line holds 11 members, so CatAll is 0, CatOther is 10 and
        /// Recipes is 11. The 12 weapon names on the next line then run from Swords at 12 to
        /// OtherWeapons at 23.
        /// </summary>
        internal enum Key
        {
            /// <summary>
            /// Inventory category names come first, starting the count at 0.
            /// </summary>
            CatAll, CatWeapons, CatShields, CatArmor, CatAccessories, CatAmmo, CatTools, CatFood, CatMeads, CatMaterials, CatOther,
            Recipes,
            Swords, Axes, Clubs, Knives, Spears, Polearms, Fists, Bows, Crossbows, ElementalMagic, BloodMagic, OtherWeapons,
            Bucklers, RoundShields, TowerShields,
            Helmets, ChestArmor, LegArmor, Capes,
            Gloves, Belts, Trinkets,
            Arrows, Bolts, SiegeAmmo,
            Pickaxes, Building, Torches, Fishing,
            FoodHealth, FoodStamina, FoodEitr,
            /// <summary>
            /// These groups cover the skills, trophy and achievement window texts, followed by the
            /// shared amount and right-click hints.
            /// </summary>
            SkillsTotal, SkillsBest, SkillsLearnt, SkillsPick,
            TrophiesCollected, TrophiesOther, TrophiesPick,
            AchievementsEarned,
            More, Fewer, RightClickMax, RightClickOne,
            OnlyAvailable, OnlyAvailableOn, OnlyAvailableOff,
            PinRecipe, UnpinRecipe, PinRecipeHint,
            PinSkill, UnpinSkill, SkillsHint, AutoRepair, AutoRepairHint, RightClickUnpin, ItemsRepaired,
            TrophyLeft, TrophyChance, TrophyNotCounted, TrophyHunt,
            TrophyTrack, TrophyUntrack, TrophyTracking, TrophyNothingTracked, TrophyHuntPick,
            TrophyDroppedBy,
            TrophyNotCollected, NothingFound,
            // Journal
            JournalKnowledge, JournalStats, JournalNoEffects, JournalNoLog, JournalNoKnowledge,
            JournalPermanent, JournalCreated, JournalMore,
            StatDeaths, StatKills, StatDistance, StatTimePlayed, StatJumps, StatPickedUp, StatCrafted, StatMined,
            StatPortals, StatTamed, StatArrows, StatSlept, StatOnFoot, StatRunning, StatInAir,
            SecKilled, SecPicked, SecCrafted, SecBuilt, SecEaten, SecGathered, SecDeaths, SecWorlds,
            UnitKm, UnitM, UnitHoursMinutes,
            ComfortTag, ComfortRoom, ComfortBase, ComfortShelter, ComfortNoShelter,
            JournalLess, SkillLevelShort,
            ShowSpoilers, SpoilersWarning,
            DeathUnknown, DeathPlayerHit, DeathLava, DeathTreeTier,
            StatArrived, StatFishTier,
            StatBuildFloor, StatBuildWall, StatBuildRoof, StatBuildFurniture, StatBuildLighting, StatBuildStorage, StatBuildBuilding, StatBuildArchitecture, StatBuildDecor,
            StatLeviathanSink, StatBossSolo, StatBossTogether,
            SpiritBear, SpiritBoar, SpiritMoose, SpiritWolf,
            NotEnough, SkillsOneColumn, TrackTrophy,
            TameEats, TameToTame, TameFed, TameFollows, TameStays, TameLove, TamePregnant,
            TrophyPerKill, FromYou, HuntSortBiome,
            PickupFilter, PickupBlack, PickupWhite, PickupBlackHint, PickupWhiteHint,
            PickupListed, PickupOnlyListed, PickupClear, PickupAutoOff,
            PickupClearAsk, PickupBlackIsOn, PickupWhiteIsOn, PickupInBlacklist,
            BuildPinAsk, BuildPinTotal, BuildPinLimit, BuildPinRemove, BuildCalculator, BuildCalcPieces, BuildCalcClick, BuildCalcTrash, BuildCalcClear, BuildCalcClearTip,
            EffectSkillGainAll, EffectSkillGainOne,
            FoodSortHealth, FoodSortStamina, FoodSortEitr, FoodSortTip, FoodSortOff, JournalMods,
            PadSelect, PadSearch, PadClose, PadPin, PadTrack, PadTabs, PadMove, PadAmount,
            /// <summary>
            /// Weather names are split over two lines, but the enum still gives them one unbroken
            /// run of consecutive numbers.
            /// </summary>
            WeatherClear, WeatherFog, WeatherLightRain, WeatherRain, WeatherThunder, WeatherSnow, WeatherBlizzard,
            WeatherAshRain, WeatherAshStorm, WeatherMeteors, WeatherCinders, WeatherSeaStorm, WeatherDarkness,
            PickupOff, PickupOffHint,
            CategoryMeadHealth, CategoryMeadStamina, CategoryMeadEitr, CategoryMeadResist, CategoryMeadUtility,
            CookNoBurn, CookHoldOpen, DmgNormal,
            /// <summary>
            /// This is the last member. A key added after it leaves the numbers of all existing
            /// keys unchanged.
            /// </summary>
            PickupWhiteOff, PickupBlackOff, PickupListWhite, PickupListBlack
        }
    }
}
