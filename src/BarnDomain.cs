/*
 * Describes a barn as horizontal X/Z bounds, a top height, a display label and its areas.
 */
using System.Collections.Generic;

namespace OldMarketAutomation
{
    public class BarnDomain
    {
        public bool valid;
        /// <summary>
        /// Defaults to the localized text for the barn tab key.
        /// </summary>
        public string label = ModLoc.T("tab.barn");
        public float minX, maxX, minZ, maxZ;
        public float topY;
        public List<AreaDef> areas = new List<AreaDef>();
    }
}
