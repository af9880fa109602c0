/*
 * Keeps a fixed pool of hashtag slogans, picks one at random on each reveal and remembers which
 * pool indices have been seen, so it can report progress and a completion state.
 * RevealRandomTagline is the center: it throttles calls, skips the previous pick, usually prefers
 * unseen entries, and records the result. The discovered-index list is the only mutable state; the
 * other methods read it, persist it, or reset it. It is saved as sorted index integers and loaded
 * back with filtering, so callers must keep the pool order stable across runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace ixteVia.UI.Controls
{
    /// <summary>
    /// Control for revealing fun taglines with toast notifications
    /// Features 100+ taglines with discovery tracking and honk honk gamification
    /// </summary>
    public class TaglineRevealControl
    {
        /// <summary>
        /// One static generator is shared by every instance, seeded from a new Guid's hash so
        /// separate runs get different sequences.
        /// </summary>
        private static readonly Random _random = new Random(Guid.NewGuid().GetHashCode());
        
        /// <summary>
        /// Entries are identified by their position in this list, and saved discovery data stores
        /// those positions. Inserting, removing or reordering entries changes which slogans a saved
        /// index points to.
        /// </summary>
        private static readonly List<string> TaglinePool = new()
        {
            // Power & Control Vibes 🔥
            "#DominateTheDecibels 🔥",
            "#UnleashTheBass 🎵",
            "#CommandTheSound 🎛️",
            "#MasterYourMusic 🎼",
            "#OwnTheAirwaves 📡",
            "#RuleTheRoom 👑",
            "#ControlFreak 🎮",
            "#PowerUser 💪",
            "#AudioAuthority 🏆",
            "#SoundSupremacy ⚡",
            
            // Audiophile Life badges 🎧
            "#FeelThePhantom 👻",
            "#ImmersiveAudio 🌊",
            "#PureSound 💎",
            "#CrystalClear 🔮",
            "#DeepDive 🤿",
            "#SurroundYourself 🔄",
            "#AudioJourney 🚀",
            "#SonicBliss 😌",
            "#EargasmAlert 🎧",
            "#ListenDeeper 🕳️",
            
            // Phantom Better Than Alexa 👻
            "#PhantomPhanatic 👻",
            "#RemoteRevolution 📱",
            "#WirelessWarrior ⚔️",
            "#DigitalDJ 💿",
            "#VolumeVandal 🔊",
            "#BassHead 🐟",
            "#TrebleMaker 🎺",
            "#SoundSommelier 🍷",
            "#AudioAddict 💉",
            "#DecibelDealer 💊",
            
            // Future of Sound 🚀
            "#FutureOfSound 🚀",
            "#NextLevel 📈",
            "#HighFidelity 📻",
            "#TechMeetsArt 🎨",
            "#InnovateYourEars 👂",
            "#SmartSound 🧠",
            "#ConnectedAudio 🔗",
            "#StreamEverything 🌐",
            "#DigitalPerfection 💯",
            "#CodedForQuality 💻",
            
            // Community Bragging 👨‍👩‍👧‍👦
            "#PhantomFamily 👨‍👩‍👧‍👦",
            "#ShareTheSound 🤝",
            "#ListenTogether 👥",
            "#MusicUnites 🌍",
            "#SoundCommunity 🏘️",
            "#AudiophileLife 🎯",
            "#JoinTheRevolution ✊",
            "#SoundSquad 🦸",
            "#PhantomCrew 👻",
            "#RemoteArmy 🪖",
            
            // Unlocking Potential 🎯
            "#TakeControl 🎯",
            "#BeTheMaster 🧙",
            "#YourSoundYourWay 🛤️",
            "#NoLimits ♾️",
            "#UnlockPotential 🔓",
            "#ElevateExperience ⬆️",
            "#TransformSound 🦋",
            "#AmplifyLife 📢",
            "#PowerPlay ⚡",
            "#SoundFreedom 🦅",
            
            // Upgrade Your Ears 👂
            "#PremiumAudio 💎",
            "#LuxuryListening 🥂",
            "#EliteSound 🎖️",
            "#GoldStandard 🏅",
            "#PerfectionDelivered ✅",
            "#QualityFirst 🥇",
            "#ExcellenceEveryday 🌟",
            "#SuperiorSound 👌",
            "#BestInClass 🏆",
            "#TopTier 🔝",
            
            // Discovery & Exploration 🔍
            "#DiscoverMore 🔍",
            "#ExploreSound 🗺️",
            "#FindYourFrequency 📊",
            "#UnchartedAudio 🏝️",
            "#NewHorizons 🌅",
            "#SoundSafari 🦁",
            "#AudioAdventure 🏔️",
            "#JourneyBegins 🚪",
            "#PathToPhantom 🛣️",
            "#QuestForQuality ⚔️",
            
            // Easter Eggs & Secrets 🥚
            "#HiddenGem 💎",
            "#SecretSauce 🌶️",
            "#UnlockThePhantom 🗝️",
            "#EasterEgg 🥚",
            "#BehindTheMusic 🎭",
            "#InsiderKnowledge 🤫",
            "#ProTip 💡",
            "#LevelUp ⬆️",
            "#AchievementUnlocked 🏅",
            "#RareFind 🦄",
            
            // Triple-Mode Variants 📱💻
            "#KonamiCode ⬆⬇⬆⬇←→←→BA",
            "#CtrlShiftE ⛏️",
            "#EmergencyRestore 🚨",
            "#DoubleClickMagic ✨",
            "#TripleVolumeBoost 🚀",
            "#HiddenLogLevel 🔍",
            "#SecretNamespace 🔐",
            "#GhostMode 👻",
            "#SilentPolling 🤫",
            "#QuickSwitch123 🔢",
            
            // Hidden Achievements 🏆
            "#BetaTester 🧪",
            "#EarlyAdopter 🌅",
            "#PowerUserMode 🚀",
            "#DevMode 👨‍💻",
            "#Triangularity 🔺",
            "#ThreeWaysToPlay 3️⃣",
            "#CLIMaster 💻",
            "#GUIGuru 🖥️",
            "#CommandLine 📟",
            "#RemoteControlled 🎮",
            
            // Development Humor 💻
            "#CraftedWith ❤️",
            "#ChillMode 🧊",
            "#PartyTime 🎉",
            "#StudySession 📚",
            "#WorkFlow 💼",
            "#GymTime 💪",
            "#MorningVibes ☕",
            "#NightOwl 🦉",
            "#WeekendMode 🎊",
            "#RelaxAndUnwind 🛋️",
            "#FocusMode 🎯",
            
            // Achievement & Milestone 🎯
            "#FirstConnect 🔌",
            "#100Songs 💯",
            "#1000Hours 🕐",
            "#MidnightListener 🌙",
            "#EarlyBird 🐦",
            "#MarathonSession 🏃",
            "#DailyDriver 🚗",
            "#WeekStreak 📅",
            "#MonthlyMaster 📆",
            "#YearOfSound 🎊",
            
            // Genre & Style Vibes 🎵
            "#RockOn 🤘",
            "#JazzHands 🎷",
            "#ClassicalClass 🎻",
            "#EDMEnergy ⚡",
            "#HipHopHead 🎤",
            "#CountryRoads 🤠",
            "#PopPerfection 🌟",
            "#MetalMayhem 🔥",
            "#IndieSoul 🎸",
            "#WorldMusic 🌍",
            
            // Tech & Innovation 🚀
            "#PhantomPower ⚡",
            "#DeviatedFromNorm 😈",
            "#FrenchEngineering 🇫🇷",
            "#SphereOfSound 🔮",
            "#IconicDesign 🎨",
            
            // Meme Reference 😂
            "#PushTheAir 💨",
            "#ADHAmplification 🔊",
            "#SAMProcessing 🖥️",
            "#❤️ BeatBass",
            "#4500Watts ⚡"
        };

        /// <summary>
        /// Gets the total number of available taglines
        /// </summary>
        public int TotalTaglines => TaglinePool.Count;
        
        /// <summary>
        /// Gets the number of discovered taglines
        /// </summary>
        public int DiscoveredCount => _discoveredTaglines.Count;
        
        /// <summary>
        /// Gets the discovery percentage
        /// </summary>
        public double DiscoveryPercentage => TotalTaglines > 0 ? (double)DiscoveredCount / TotalTaglines * 100 : 0;
        
        /// <summary>
        /// Checks if all taglines have been discovered
        /// </summary>
        public bool AllDiscovered => DiscoveredCount >= TotalTaglines;

        // Track discovered taglines (index into TaglinePool)
        private List<int> _discoveredTaglines = new();
        
        // Last revealed tagline info (initialize to random)
        private int _lastRevealedIndex = _random.Next(TaglinePool.Count);
        /// <summary>
        /// MinValue puts the last reveal far in the past, so the first reveal and the first
        /// ShouldTriggerReveal check always pass the interval test.
        /// </summary>
        private DateTime _lastRevealTime = DateTime.MinValue;
        /// <summary>
        /// The same 3-second gap is enforced inside RevealRandomTagline and used by
        /// ShouldTriggerReveal outside attract mode.
        /// </summary>
        private readonly TimeSpan _minRevealInterval = TimeSpan.FromSeconds(3);

        /// <summary>
        /// Reveals a random undiscovered tagline with anti-spam protection
        /// Returns the tagline text and whether it was a new discovery
        /// </summary>
        public (string tagline, bool isNew, string stats) RevealRandomTagline()
        {
            // Guard for an empty pool. The "0/0" text skips GetDiscoveryStats and its "
            // discovered" suffix.
            if (TaglinePool.Count == 0)
                return ("No taglines available", false, "0/0");

            // Anti-spam: Don't reveal too frequently
            if (DateTime.Now - _lastRevealTime < _minRevealInterval)
                return ("", false, GetDiscoveryStats());

            // Get available taglines (not last revealed, prefer undiscovered)
            var availableIndices = Enumerable.Range(0, TotalTaglines)
                .Where(i => i != _lastRevealedIndex)
                .ToList();

            // The exclusion empties the list only when the pool has one entry and it was the last
            // one shown. Index 0 then lets that entry repeat instead of failing on an empty list.
            if (availableIndices.Count == 0)
            {
                availableIndices = new List<int> { 0 }; // Reset if all were excluded
            }

            // The default pick is uniform over every index except the previous one, discovered or
            // not. It stands when the 70% branch is skipped or finds nothing unseen.
            int selectedIndex = availableIndices[_random.Next(availableIndices.Count)];

            // 70% chance to prefer undiscovered taglines
            if (!AllDiscovered && _random.Next(100) < 70)
            {
                // _random.Next(100) gives 0 to 99, so the values 0 to 69 (70 of 100) reach this
                // branch. It narrows the choice to indices that are neither the previous pick nor
                // already discovered.
                var undiscoveredIndices = availableIndices
                    .Where(i => !_discoveredTaglines.Contains(i))
                    .ToList();

                // This can be empty even when not everything is discovered, for example when the
                // only unseen entry is the one just shown. The uniform pick from above is then
                // kept.
                if (undiscoveredIndices.Any())
                {
                    selectedIndex = undiscoveredIndices[_random.Next(undiscoveredIndices.Count)];
                }
            }

            // Check if this is a new discovery
            bool isNewDiscovery = !_discoveredTaglines.Contains(selectedIndex);
            
            // Adding only when the index is absent keeps the list free of duplicates.
            // DiscoveredCount, DiscoveryPercentage and AllDiscovered all count list entries, so
            // they depend on this.
            if (isNewDiscovery)
            {
                _discoveredTaglines.Add(selectedIndex);
            }

            // The index and time are written only on a real reveal. A throttled call returns early
            // and leaves them unchanged, so repeated early calls do not push the next allowed
            // reveal further out.
            _lastRevealedIndex = selectedIndex;
            _lastRevealTime = DateTime.Now;

            var selectedTagline = TaglinePool[selectedIndex];
            var stats = GetDiscoveryStats();

            return (selectedTagline, isNewDiscovery, stats);
        }

        /// <summary>
        /// Gets a specific tagline by index
        /// </summary>
        public string? GetTaglineByIndex(int index)
        {
            // An out-of-range index returns null instead of throwing. Both negative values and
            // values at or above the count count as out of range.
            return index >= 0 && index < TaglinePool.Count ? TaglinePool[index] : null;
        }

        /// <summary>
        /// Gets formatted discovery statistics
        /// </summary>
        public string GetDiscoveryStats()
        {
            // Example: 3 discovered out of 10 gives "3/10 discovered".
            return $"{DiscoveredCount}/{TotalTaglines} discovered";
        }

        /// <summary>
        /// Gets toast message text for a revealed tagline
        /// </summary>
        public string GetRevealToastMessage(string tagline, bool isNew)
        {
            // The caller passes isNew from RevealRandomTagline, which has already added the index.
            // So the reveal that completes the set sees AllDiscovered as true and gets the
            // achievement text.
            if (isNew)
            {
                if (AllDiscovered)
                {
                    return $"🎉 ACHIEVEMENT UNLOCKED! All {TotalTaglines} taglines discovered! 🏆\n" + tagline;
                }
                else
                {
                    // F0 rounds the percentage to a whole number. Example: 1 of 3 is 33.33…, shown
                    // as "33%".
                    return $"📯 NEW DISCOVERY! " + tagline + $"\n{GetDiscoveryStats()} ({DiscoveryPercentage:F0}%)";
                }
            }
            
            // A repeat reveal shows the count without a percentage.
            return $"📯 " + tagline + $"\n{GetDiscoveryStats()}";
        }

        /// <summary>
        /// Loads previously discovered taglines from persistent storage
        /// </summary>
        public void LoadDiscoveredTaglines(int[]? discoveredIndices)
        {
            // A null argument keeps the current discoveries. A non-null array replaces them
            // completely; it is not merged.
            if (discoveredIndices != null)
            {
                // Out-of-range indices, for example from data saved against a longer pool, are
                // dropped. Duplicates are also removed, which keeps the list duplicate-free as
                // AllDiscovered's count needs. Example: {2, 2, -1, 5} becomes {2, 5}.
                _discoveredTaglines = discoveredIndices
                    .Where(i => i >= 0 && i < TotalTaglines)
                    .Distinct()
                    .ToList();
            }
        }

        /// <summary>
        /// Gets discovered taglines for persistent storage
        /// </summary>
        public int[] GetDiscoveredIndices()
        {
            // Sorting makes the saved array independent of the order in which entries were found.
            return _discoveredTaglines.OrderBy(i => i).ToArray();
        }

        /// <summary>
        /// Resets all discoveries (for testing/debugging)
        /// </summary>
        public void ResetDiscoveries()
        {
            // -1 matches no pool index, so the next reveal excludes nothing. MinValue lifts the
            // throttle at once.
            _discoveredTaglines.Clear();
            _lastRevealedIndex = -1;
            _lastRevealTime = DateTime.MinValue;
        }

        /// <summary>
        /// Forces discovery of all taglines (easter egg)
        /// </summary>
        public void UnlockAll()
        {
            // Rebuilds the list as every index from 0 to count-1, with no duplicates. The last
            // reveal index and time are left untouched.
            _discoveredTaglines = Enumerable.Range(0, TotalTaglines).ToList();
        }

        /// <summary>
        /// Gets all discovered taglines as a list (for achievements)
        /// </summary>
        public List<string> GetDiscoveredTaglines()
        {
            // Returns slogan text in pool order, not in discovery order.
            return _discoveredTaglines
                .OrderBy(i => i)
                .Select(i => TaglinePool[i])
                .ToList();
        }

        /// <summary>
        /// Gets all undiscovered taglines
        /// </summary>
        public List<string> GetUndiscoveredTaglines()
        {
            // Produces the complement of the discovered list, in pool order.
            return Enumerable.Range(0, TotalTaglines)
                .Where(i => !_discoveredTaglines.Contains(i))
                .Select(i => TaglinePool[i])
                .ToList();
        }

        /// <summary>
        /// Checks if enough time has passed for a new reveal (anti-spam)
        /// </summary>
        public bool ShouldTriggerReveal(bool inAttractMode = false)
        {
            // Attract mode asks for 15 seconds instead of 3. This only answers the question;
            // RevealRandomTagline still applies its own 3-second check.
            TimeSpan minInterval = inAttractMode 
                ? TimeSpan.FromSeconds(15) 
                : _minRevealInterval;

            // The test is the inverse of RevealRandomTagline's throttle, so a true result under
            // the 3-second interval means the reveal will not be throttled.
            return DateTime.Now - _lastRevealTime >= minInterval;
        }

        /// <summary>
        /// Reveals a tagline and prepares a balloon tooltip for it
        /// </summary>
        public void ShowRevealToast(IWin32Window? owner = null)
        {
            // The stats string is discarded here because GetRevealToastMessage rebuilds the stats
            // text itself. A throttled reveal returns an empty string, not null.
            var (tagline, isNew, _) = RevealRandomTagline();
            
            if (!string.IsNullOrEmpty(tagline))
            {
                // The message is built after the reveal has updated discoveries, so the counts and
                // the completion check include this pick.
                var message = GetRevealToastMessage(tagline, isNew);
                
                // The balloon title depends only on isNew. The completion wording comes from the
                // message text.
                var toast = new ToolTip
                {
                    ToolTipTitle = isNew ? "🎉 New Discovery!" : "📯 Honk honk!",
                    IsBalloon = true,
                    UseAnimation = true,
                    UseFading = true
                };
            }
        }

        /// <summary>
        /// Gets current progress statistics
        /// </summary>
        public (int discovered, int total, double percentage, bool complete) GetProgress()
        {
            // Bundles the four progress properties into one tuple, so all four are computed in a
            // single call.
            return (DiscoveredCount, TotalTaglines, DiscoveryPercentage, AllDiscovered);
        }
    }
}
