/*
 * Tallies configured, existing, satisfied and missing animal counts, with per-species breakdowns
 * and a list of planned placements.
 */
using System.Collections.Generic;

namespace OldMarketAutomation
{
    public class AnimalConfigStatus
    {
        public bool hasAssignments;
        public bool over;
        public int configured;
        public int existingTotal;
        public int satisfied;
        public int missingTotal;
        /// <summary>
        /// Both dictionaries start empty and are keyed by a long value per species.
        /// </summary>
        public Dictionary<long, int> existingBySpecies = new Dictionary<long, int>();
        public Dictionary<long, int> missingBySpecies = new Dictionary<long, int>();
        public List<AnimalPlacement> planned = new List<AnimalPlacement>();
    }
}
