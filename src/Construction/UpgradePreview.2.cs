/*
 * Read-only record of an upgrade: its target level, string-keyed needs with counts, the site
 * verdict and optional findings, all set in the constructor. Needs is stored exactly as passed.
 */
using VikingColonies.Core;

namespace VikingColonies.Construction
{
    public sealed class UpgradePreview
    {
        public UpgradePreview(int level, System.Collections.Generic.Dictionary<string, int> needs, SiteVerdict site, SiteFindings findings = null)
        {
            Level = level;
            Needs = needs;
            Site = site;
            Findings = findings;
        }

        public int Level { get; }
        public System.Collections.Generic.Dictionary<string, int> Needs { get; }
        public SiteVerdict Site { get; }
        public SiteFindings Findings { get; }
    }
}
