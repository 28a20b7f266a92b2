/*
 * Keeps a per-save record of which numbered archive files are unlocked, and provides a vessel part
 * that unlocks them. ArchiveSaveData is a scenario module added to every game. It exposes itself
 * through a static Instance and writes its two sets of unlocked numbers to the save as
 * comma-separated text. ModuleJebediahFileSnatcher runs a 60-second countdown that draws power
 * while its vessel is in orbit, then rolls once to add a new number to one of those sets. The
 * unlocked sets are the only state shared with the archive viewer, which reads them through
 * Instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace JebediahArchives
{
    [KSPScenario(ScenarioCreationOptions.AddToAllGames,
        GameScenes.SPACECENTER, GameScenes.FLIGHT, GameScenes.TRACKSTATION, GameScenes.EDITOR)]
    public class ArchiveSaveData : ScenarioModule
    {
        /// <summary>
        /// Set on awake so the snatcher and the viewer can reach the current save's data directly;
        /// it is null when no scenario is loaded, and each reader checks for that.
        /// </summary>
        public static ArchiveSaveData Instance { get; private set; }
        /// <summary>
        /// Unlocked Jebediah file numbers, drawn by the snatch roll from 1 to 25; being a set, a
        /// number is never stored twice.
        /// </summary>
        public HashSet<int> UnlockedJebFiles = new HashSet<int>();
        /// <summary>
        /// Unlocked search-history numbers, drawn by the snatch roll from 1 to 10.
        /// </summary>
        public HashSet<int> UnlockedSearchHistory = new HashSet<int>();

        public override void OnAwake()
        {
            base.OnAwake();
            Instance = this;
        }

        private void OnDestroy()
        {
            // Clears the reference only while this object is still the registered one, so an old
            // instance destroyed after a new one has awoken leaves the new reference intact.
            if (Instance == this)
            {
                Instance = null;
            }
        }

        public override void OnSave(ConfigNode node)
        {
            base.OnSave(node);
            // Each set becomes one comma-joined string, e.g. {3, 7} becomes "3,7", following the
            // set's enumeration order rather than numeric order; an empty set writes an empty
            // string.
            string jebStr = string.Join(",", UnlockedJebFiles.Select(x => x.ToString()).ToArray());
            string histStr = string.Join(",", UnlockedSearchHistory.Select(x => x.ToString()).ToArray());

            node.AddValue("UnlockedJebFiles", jebStr);
            node.AddValue("UnlockedSearchHistory", histStr);
        }

        public override void OnLoad(ConfigNode node)
        {
            base.OnLoad(node);
            // Cleared first so that values from a previously loaded save never merge into this
            // one.
            UnlockedJebFiles.Clear();
            UnlockedSearchHistory.Clear();

            if (node.HasValue("UnlockedJebFiles"))
            {
                string jebStr = node.GetValue("UnlockedJebFiles");
                if (!string.IsNullOrEmpty(jebStr))
                {
                    // Empty pieces are dropped and pieces that fail TryParse are skipped, so
                    // "3,,x,7" loads as {3, 7}.
                    foreach (string id in jebStr.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        if (int.TryParse(id, out int val))
                        {
                            UnlockedJebFiles.Add(val);
                        }
                    }
                }
            }

            if (node.HasValue("UnlockedSearchHistory"))
            {
                string histStr = node.GetValue("UnlockedSearchHistory");
                if (!string.IsNullOrEmpty(histStr))
                {
                    foreach (string id in histStr.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        if (int.TryParse(id, out int val))
                        {
                            UnlockedSearchHistory.Add(val);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// StartSnatch arms a run, FixedUpdate drains power and counts down on each physics step, and
    /// PerformSnatchRoll grants the reward once the timer runs out.
    /// </summary>
    public class ModuleJebediahFileSnatcher : PartModule
    {
        [KSPField(guiActive = true, guiName = "Radar Status")]
        public string statusText = "Idle";

        private bool isSnatching = false;
        /// <summary>
        /// Seconds left in the current run; reset to 60 on each start.
        /// </summary>
        private float timer = 60f;
        /// <summary>
        /// Electric charge per second of countdown; over the full 60 seconds this comes to about
        /// 500 units.
        /// </summary>
        private const float EC_RATE = 8.333333f;

        public override void OnUpdate()
        {
            base.OnUpdate();

            if (!HighLogic.LoadedSceneIsFlight) return;

            // While a run is active, FixedUpdate writes the countdown into statusText, so this
            // path only refreshes the idle status.
            if (!isSnatching)
            {
                // Check if vessel is actually in orbit
                if (this.vessel == null || this.vessel.situation != Vessel.Situations.ORBITING)
                {
                    statusText = "unaccessible to databases";
                    return;
                }

                statusText = "Ready";
            }
        }

        [KSPEvent(guiActive = true, guiName = "Snatch Files From Goverment", active = true)]
        public void StartSnatch()
        {
            if (isSnatching) return;

            // Check orbit status again at the time of button click
            if (this.vessel == null || this.vessel.situation != Vessel.Situations.ORBITING)
            {
                statusText = "unaccessible to databases";
                ScreenMessages.PostScreenMessage("Snatch Failed: WHERE IS THE FUCKING ORBIT?.", 4f, ScreenMessageStyle.UPPER_LEFT);
                return;
            }

            // Requesting 0.1 units up front checks that any charge is available, and that amount
            // is consumed.
            if (this.part.RequestResource("ElectricCharge", 0.1) <= 0)
            {
                ScreenMessages.PostScreenMessage("Snatch Failed: I WANT POWER!!!", 4f, ScreenMessageStyle.UPPER_LEFT);
                return;
            }

            isSnatching = true;
            timer = 60f;
            // Hides the button for the length of a run; every path that ends a run turns it back
            // on.
            Events["StartSnatch"].active = false;
        }

        public void FixedUpdate()
        {
            if (!HighLogic.LoadedSceneIsFlight || !isSnatching) return;

            // Vessel could exit orbit while the timer is running
            if (this.vessel == null || this.vessel.situation != Vessel.Situations.ORBITING)
            {
                isSnatching = false;
                statusText = "unaccessible to databases";
                Events["StartSnatch"].active = true;
                ScreenMessages.PostScreenMessage("File Snatching aborted: NO ORBIT!!!", 4f, ScreenMessageStyle.UPPER_LEFT);
                return;
            }

            // Scales the per-second rate by the physics step. At a 0.02 s step this is about 0.167
            // units, and receiving less than 80% of it (about 0.133) aborts the run.
            double requiredEC = EC_RATE * TimeWarp.fixedDeltaTime;
            if (this.part.RequestResource("ElectricCharge", requiredEC) < (requiredEC * 0.8))
            {
                isSnatching = false;
                statusText = "ABORTED: Low Power!";
                Events["StartSnatch"].active = true;
                ScreenMessages.PostScreenMessage("File Snatching aborted: man im ded", 4f, ScreenMessageStyle.UPPER_LEFT);
                return;
            }

            // Decrease timer
            timer -= TimeWarp.fixedDeltaTime;
            // Rounds up, so 59.98 s left shows as "60s".
            statusText = string.Format("Snatching... {0}s", Mathf.CeilToInt(timer));

            if (timer <= 0f)
            {
                isSnatching = false;
                statusText = "Ready";
                Events["StartSnatch"].active = true;
                PerformSnatchRoll();
            }
        }

        /// <summary>
        /// Chooses one outcome from a single roll of 0 to 99. On a hit, it unlocks a random
        /// still-locked number from the chosen pool.
        /// </summary>
        private void PerformSnatchRoll()
        {
            if (ArchiveSaveData.Instance == null) return;
            var saveData = ArchiveSaveData.Instance;

            // Filter remaining locked indices from the whole global pool
            List<int> availableJebFiles = Enumerable.Range(1, 25).Where(i => !saveData.UnlockedJebFiles.Contains(i)).ToList();
            List<int> availableHistoryFiles = Enumerable.Range(1, 10).Where(i => !saveData.UnlockedSearchHistory.Contains(i)).ToList();

            // Dynamic probability adjustment
            int jebChance = availableJebFiles.Count > 0 ? 20 : 0;
            int historyChance = availableHistoryFiles.Count > 0 ? 35 : 0;
            int roll = UnityEngine.Random.Range(0, 100);

            if (roll < jebChance)
            {
                // The pick is uniform among locked numbers only, so a number that is already
                // unlocked is never drawn again.
                int newFile = availableJebFiles[UnityEngine.Random.Range(0, availableJebFiles.Count)];
                saveData.UnlockedJebFiles.Add(newFile);
                ScreenMessages.PostScreenMessage(string.Format("<color=yellow>SNATCH SUCCESS! Unlocked Jebediah File #{0}", newFile), 6f, ScreenMessageStyle.UPPER_LEFT);
            }
            else if (roll < (jebChance + historyChance))
            {
                int newFile = availableHistoryFiles[UnityEngine.Random.Range(0, availableHistoryFiles.Count)];
                saveData.UnlockedSearchHistory.Add(newFile);
                ScreenMessages.PostScreenMessage(string.Format("<color=cyan>SNATCH SUCCESS! Unlocked Jeb´s Search History #{0}", newFile), 6f, ScreenMessageStyle.UPPER_LEFT);
            }
            else
            {
                ScreenMessages.PostScreenMessage("<color=orange>SNATCH FAILED! 0 results found 😭.", 5f, ScreenMessageStyle.UPPER_LEFT);
            }
        }
    }
}
