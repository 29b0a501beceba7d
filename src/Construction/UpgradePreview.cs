/*
 * An immutable bundle of what one level of an upgrade needs: the level number, material counts by
 * name, a site verdict and optional detailed findings.
 */
using System.Collections.Generic;
using VikingColonies.Core;

namespace VikingColonies.Construction
{
	/// <summary>What the upgrade panel reads about one level.</summary>
	public sealed class UpgradePreview
	{
		/// <summary>
		/// Findings is null when the caller leaves it out.
		/// </summary>
		public UpgradePreview(int level, Dictionary<string, int> needs, SiteVerdict site, SiteFindings findings = null)
		{
			Level = level;
			Needs = needs;
			Site = site;
			Findings = findings;
		}

		public int Level { get; }
		public Dictionary<string, int> Needs { get; }
		public SiteVerdict Site { get; }
		public SiteFindings Findings { get; }
	}
}
