/*
 * Adds a one-off space station to the current save whenever the Space Center scene loads. Start
 * first checks that no vessel with the station's name exists yet. Only then does SpawnStation read
 * a .craft file from disk and build a VESSEL config node, with discovery data and a circular orbit
 * around Jool. It turns each craft PART into a proto part, wraps the result in a ProtoVessel and
 * appends it to the save's flight state.
 */
using System;
using System.IO;
using UnityEngine;

namespace WeldeRa
{
    // Runs each time the Space Center scene loads, so a save loaded later gets its station too
    [KSPAddon(KSPAddon.Startup.SpaceCentre, false)]
    public class JoolStationSpawner : MonoBehaviour
    {
        /// <summary>
        /// The name is the only thing the existence check matches on, so changing it makes existing
        /// saves get a second station.
        /// </summary>
        private const string StationName = "Unknown Signal";

        public void Start()
        {
            // Check if the station already exists in this save
            if (CheckIfStationExists())
            {
                Debug.Log("[WELDERA] Jool Station already exists in this save.");
                return;
            }

            // If it doesn't exist, build it
            SpawnStation();
        }

        private bool CheckIfStationExists()
        {
            // Both the loaded vessels and the save's unloaded proto vessels are searched, so the
            // station is found whichever list holds it.
            foreach (Vessel v in FlightGlobals.Vessels)
            {
                if (v.vesselName == StationName) return true;
            }
            foreach (ProtoVessel pv in HighLogic.CurrentGame.flightState.protoVessels)
            {
                if (pv.vesselName == StationName) return true;
            }
            return false;
        }

        private void SpawnStation()
        {
            // The path is built from the game's root folder, so it works whatever the install
            // location.
            string craftPath = Path.Combine(KSPUtil.ApplicationRootPath, "GameData", "NorvoRo", "Plugins", "JebsBase", "sstation", "spacestation.craft");
            
            if (!File.Exists(craftPath))
            {
                Debug.LogError("[WELDERA] Craft file not found at: " + craftPath);
                return;
            }

            ConfigNode craftNode = ConfigNode.Load(craftPath);
            // A file that fails to parse ends the spawn quietly, and the next scene load will try
            // again.
            if (craftNode == null) return;

            // Find the Jool Body
            CelestialBody jool = FlightGlobals.Bodies.Find(b => b.bodyName == "Jool");
            if (jool == null) return;

            // Build the VESSEL Wrapper Node
            ConfigNode vesselNode = new ConfigNode("VESSEL");
            // The "N" format gives 32 hex digits with no hyphens, and each spawn gets a new value.
            vesselNode.AddValue("pid", Guid.NewGuid().ToString("N"));
            vesselNode.AddValue("name", StationName); // Using our variable here
            vesselNode.AddValue("type", "Unknown");
            vesselNode.AddValue("sit", "ORBITING");
            vesselNode.AddValue("landed", "False");
            vesselNode.AddValue("splashed", "False");

            // Discovery Phase (Shows up as "Mysterious", map marker, and bypasses Deep Space Network rules)
            ConfigNode discoverNode = new ConfigNode("DISCOVERY");
            discoverNode.AddValue("state", "1"); 
            discoverNode.AddValue("lastObservedTime", Planetarium.GetUniversalTime());
            discoverNode.AddValue("size", "4"); 
            vesselNode.AddNode(discoverNode);

            // Orbit Parameters (Placed 500,000,000 meters above Jool's surface)
            double targetAltitude = 500000000.0;
            // The semi-major axis is measured from Jool's centre. For example, a radius of
            // 6,000,000 m would give an SMA of 506,000,000 m. With ECC 0 the orbit is circular, so
            // the altitude stays the same all the way round.
            double sma = jool.Radius + targetAltitude;

            ConfigNode orbitNode = new ConfigNode("ORBIT");
            orbitNode.AddValue("SMA", sma);
            orbitNode.AddValue("ECC", 0.0);
            orbitNode.AddValue("INC", 0.0);
            orbitNode.AddValue("LPE", 0.0);
            orbitNode.AddValue("LAN", 0.0);
            orbitNode.AddValue("MNA", 0.0);
            // The epoch is the current time and MNA is 0, so the station starts at mean anomaly
            // zero at the moment it spawns.
            orbitNode.AddValue("EPH", Planetarium.GetUniversalTime());
            // The reference body is given by Jool's index in the body list, not by its name.
            orbitNode.AddValue("REF", jool.flightGlobalsIndex); 
            vesselNode.AddNode(orbitNode);

            // Convert the .craft PARTs into .sfs PROTOPARTs
            uint uidCounter = 1000;

            foreach (ConfigNode craftPart in craftNode.nodes)
            {
                if (craftPart.name != "PART") continue;

                ConfigNode protoPartNode = new ConfigNode("PART");
                
                string rawName = craftPart.GetValue("part"); 
                if (string.IsNullOrEmpty(rawName)) continue;

                int lastUnderscore = rawName.LastIndexOf('_');
                // This drops the suffix after the last underscore, so "tankA_123" becomes "tankA".
                // A name with no underscore, or one that starts with its only underscore, is kept
                // whole.
                string cleanName = lastUnderscore > 0 ? rawName.Substring(0, lastUnderscore) : rawName;

                protoPartNode.AddValue("name", cleanName);
                protoPartNode.AddValue("uid", uidCounter++);
                protoPartNode.AddValue("mid", "0");
                // Every part gets parent 0, so all of them point to the first part as their
                // parent.
                protoPartNode.AddValue("parent", "0");

                // Missing values fall back to the origin and the identity rotation.
                protoPartNode.AddValue("position", craftPart.GetValue("pos") ?? "0,0,0");
                protoPartNode.AddValue("rotation", craftPart.GetValue("rot") ?? "0,0,0,1");
                protoPartNode.AddValue("istg", "0");
                protoPartNode.AddValue("dstg", "0");
                protoPartNode.AddValue("sqor", "-1");
                protoPartNode.AddValue("sidx", "-1");
                protoPartNode.AddValue("attm", "0");

                // Copy Resources (Fuel)
                foreach (ConfigNode resourceNode in craftPart.nodes)
                {
                    if (resourceNode.name == "RESOURCE")
                    {
                        // The craft's RESOURCE nodes are added into the proto part as they are
                        // found.
                        protoPartNode.AddNode(resourceNode);
                    }
                }

                vesselNode.AddNode(protoPartNode);
            }

            // Build the ProtoVessel and add it to the save
            ProtoVessel protoVessel = new ProtoVessel(vesselNode, HighLogic.CurrentGame);
            // Only the save's proto vessel list is changed here.
            HighLogic.CurrentGame.flightState.protoVessels.Add(protoVessel);

            Debug.Log("[WELDERA] Unknown space station spawned successfully in Jool orbit!");
        }
    }
}
