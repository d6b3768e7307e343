/*
 * Works out how the properties and storage panels are shown at a given width, and how much width
 * the center content gets. Resolve starts from each panel's desired mode, mapped by Initial, then
 * moves docked panels to the rail one at a time until the center reaches the active view's
 * minimum. The result is a WorkspacePanelLayout record holding both effective modes and the center
 * width.
 */
namespace FenneRia.State;

public sealed record WorkspacePanelLayout( EffectivePanelMode Properties, EffectivePanelMode Storage, double CenterWidth )
{
	// The effective modes only; the desired modes in the panel preferences are
	// never changed just to fit.
	public EffectivePanelMode Properties { get; init; } = Properties;
	public EffectivePanelMode Storage { get; init; } = Storage;
	public double CenterWidth { get; init; } = CenterWidth;
}

public static class WorkspacePanelLayoutPolicy
{
	public const double MinimumCenterWidth = 640;
	public const double ScopeRailWidth = 288;
	public const double CollapsedRailWidth = 34;

	public static WorkspacePanelLayout Resolve( double availableWidth, WorkspacePanelsState panels,
		bool scopeRailVisible = true, FileViewMode activeView = FileViewMode.Details )
	{
		ArgumentNullException.ThrowIfNull( panels );
		// Width left after the scope rail, never below zero; for example, 1400 becomes 1112 when
		// the rail is visible.
		var width = Math.Max( 0, availableWidth - (scopeRailVisible ? ScopeRailWidth : 0) );
		var minimumCenter = activeView switch
		{
			FileViewMode.Tree => 560,
			FileViewMode.List => 480,
			FileViewMode.Icons => 420,
			_ => MinimumCenterWidth
		};
		var properties = Initial( panels.Properties );
		var storage = Initial( panels.Storage );
		var docked = (properties == EffectivePanelMode.Docked ? panels.Properties.PreferredWidth : 0) +
			(storage == EffectivePanelMode.Docked ? panels.Storage.PreferredWidth : 0);
		// Both panels share one collapsed rail, so its width is counted once when either panel is
		// in rail mode.
		var rail = (properties == EffectivePanelMode.Rail || storage == EffectivePanelMode.Rail)
			? CollapsedRailWidth : 0;

		// Collapse docked panels to the rail, least recently activated first,
		// preserving the most recently activated panel where possible.
		if (width - docked - rail < minimumCenter)
		{
			var candidates = new List<(string Name, WorkspacePanelPreference Preference)>();
			if (properties == EffectivePanelMode.Docked) candidates.Add(("properties", panels.Properties));
			if (storage == EffectivePanelMode.Docked) candidates.Add(("storage", panels.Storage));
			// The totals are recomputed after each collapse. Example: width 1112, both panels
			// pinned at 300, Details view: 1112 - 600 = 512 < 640, so the older panel collapses,
			// giving 1112 - 300 - 34 = 778, and the loop stops.
			foreach (var candidate in candidates.OrderBy(c => c.Preference.LastActivatedUtc))
			{
				if (candidate.Name == "properties") properties = EffectivePanelMode.Rail;
				else storage = EffectivePanelMode.Rail;
				docked = (properties == EffectivePanelMode.Docked ? panels.Properties.PreferredWidth : 0) +
					(storage == EffectivePanelMode.Docked ? panels.Storage.PreferredWidth : 0);
				rail = (properties == EffectivePanelMode.Rail || storage == EffectivePanelMode.Rail)
					? CollapsedRailWidth : 0;
				if (width - docked - rail >= minimumCenter) break;
			}
		}

		// The center can still end up below the view's minimum when every docked panel has
		// collapsed and space is still short.
		var center = Math.Max( 0, width
			- (properties == EffectivePanelMode.Docked ? panels.Properties.PreferredWidth : 0)
			- (storage == EffectivePanelMode.Docked ? panels.Storage.PreferredWidth : 0)
			- (properties == EffectivePanelMode.Rail || storage == EffectivePanelMode.Rail
				? CollapsedRailWidth : 0) );
		return new( properties, storage, center );
	}

	static EffectivePanelMode Initial( WorkspacePanelPreference preference ) => preference.DesiredMode switch
	{
		WorkspacePanelMode.Pinned => EffectivePanelMode.Docked,
		WorkspacePanelMode.AutoHide => EffectivePanelMode.Rail,
		_ => EffectivePanelMode.Hidden
	};
}
