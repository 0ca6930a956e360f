/*
 * Carries the same tallies as AnimalConfigStatus and adds configured counts per species.
 */
using System.Collections.Generic;

namespace OldMarketAutomation
{
    public class BarnStatus
    {
        /// <summary>
        /// Flags start false and counts start at zero until set; the collections start empty rather
        /// than null.
        /// </summary>
        public bool hasAssignments;
        public bool over;
        public int configured;
        public int existingTotal;
        public int satisfied;
        public int missingTotal;
        public Dictionary<long, int> existingBySpecies = new Dictionary<long, int>();
        /// <summary>
        /// Uses the same long species keys as the existing and missing dictionaries.
        /// </summary>
        public Dictionary<long, int> configuredBySpecies = new Dictionary<long, int>();
        public Dictionary<long, int> missingBySpecies = new Dictionary<long, int>();
        public List<AnimalPlacement> planned = new List<AnimalPlacement>();
    }
}
