/*
 * Plain serializable settings: one AutomationConfig holds a destination number, on/off switches
 * that default to true, a list pairing area ids with per-item counts, and a list pairing item ids
 * with mode numbers.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using Newtonsoft.Json;
using UnityEngine;

namespace OldMarketAutomation
{
    [Serializable]
    public class SpeciesEntry { public long itemId; public int count; }

    [Serializable]
    public class AreaEntry
    {
        public long areaId;
        public List<SpeciesEntry> species = new List<SpeciesEntry>();
    }

    [Serializable]
    public class AnimalModeEntry { public long itemId; public int mode; }

    [Serializable]
    public class AutomationConfig
    {
        /// <summary>
        /// With no initializer, a new config starts at destination 0.
        /// </summary>
        public int destination;
        public bool workersEnabled = true;
        public bool barnAutoHarvest = true;
        public bool farmAutoHarvest = true;
        public bool orchardAutoHarvest = true;
        public bool fisherAutoHarvest = true;
        /// <summary>
        /// These lists start empty rather than null, so a fresh config can be iterated directly.
        /// </summary>
        public List<AreaEntry> barn = new List<AreaEntry>();
        public List<AreaEntry> farm = new List<AreaEntry>();
        public List<AnimalModeEntry> animalModes = new List<AnimalModeEntry>();
    }
}
