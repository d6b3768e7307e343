using System.Security.Cryptography;
using System.Text.Json;
using FenneRia.Common.Models;
using FenneRia.Connect.Common;
using FenneRia.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace FenneRia.Pages;

/// <summary>
/// Settings page — tab-based settings panel.
/// </summary>
[Route("/settings")]
[HidesScopeRail]
public partial class Settings : ComponentBase
{
    // ===========================================================================
    // Section: Appearance
    // ===========================================================================
    private ExplorerInteractionMode _explorerInteractionMode = ExplorerInteractionMode.Explorer;
    /// <summary>
    /// The explorer defaults to Explorer interaction and opening files in the preview area until
    /// saved values are loaded.
    /// </summary>
    private ExplorerFileOpenMethod _explorerFileOpenMethod = ExplorerFileOpenMethod.PreviewArea;

    // ===========================================================================
    // Section: Updates
    // ===========================================================================

    private bool _connectRestartNeeded;
    // ===========================================================================
    // Section: Confirmations
    // ===========================================================================
    private bool _disableCloseAllConfirmOpen;

    // ===========================================================================
    // Section: Switch Behavior
    // ===========================================================================
    private bool _ackMultipleTenantsVisible;
    /// <summary>
    /// Each acknowledgement for switch behavior is kept as its own flag.
    /// </summary>
    private bool _ackInactiveTabsMuted;
    private bool _ackVerifyActiveTenant;

    // ===========================================================================
    // Section: Previews
    // ===========================================================================
    private int _previewMaxSizeMb;

    // ===========================================================================
    // Save
    // ===========================================================================
    private bool _busy;
    // ===========================================================================
    // Section: Release History
    // ===========================================================================
    private bool _releaseHistoryLoading;
    /// <summary>
    /// Kept apart from the loading flag, so that "in progress" and "already fetched" can be told
    /// apart, and a finished load is not mistaken for one still running.
    /// </summary>
    private bool _releaseHistoryLoaded;

    // ===========================================================================
    // Section: Performance
    // ===========================================================================
    // Working copies of the performance numbers.
    private int _perfGraphPageSize;
    /// <summary>
    /// The performance values below are working copies; the page holds its own numbers until they
    /// are saved.
    /// </summary>
    private int _perfWorkerCount;
    private int _perfTransferConcurrency;
    private int _perfBulkTimeout;
    private int _perfBrowseTimeout;
    private int _perfDeltaBatch;
    private int _perfMaxRetries;
    private int _perfHealthProbe;
    private int _perfStaleness;

    // ===========================================================================
    // Site groups
    // ===========================================================================

    // "New group" prompt overlay.
    private bool _newGroupPromptOpen;

    // Rename Group prompt.
    private bool _renamePromptOpen;

    // Confirm-before-delete overlay.
    private bool _deleteConfirmOpen;

    // The group the Rename prompt is editing.
    private FenneRia.Common.Models.SiteGroup _renameTarget;

    // The group the Confirm-Delete overlay names.
    private FenneRia.Common.Models.SiteGroup _deleteTarget;
    /// <summary>
    /// False until the first load of settings has finished.
    /// </summary>
    private bool _initialLoadComplete;

    // ===========================================================================
    // Section: Data and pathways
    // ===========================================================================

    // Database location. Empty string when no database is open.
    private string _dbCurrentPath;

    // True when the open database lives outside the default directory.
    private bool _dbIsCustom;

    // Path awaiting restart confirmation. Empty when no pending move exists.
    private string _dbPendingPath;

    // Restart confirmation overlay.
    private bool _restartConfirmOpen;

    // True when the database status describes an error rather than success.
    private bool _dbStatusIsError;

    /// <summary>
    /// Covers database work only, separate from the page-wide busy flag, so a database move and a
    /// save each track their own state.
    /// </summary>
    private bool _dbBusy;

    /// <summary>
    /// Holds the text of the last database migration failure.
    /// </summary>
    private string _dbMigrationError;

    // ===========================================================================
    // Transient UI state
    // ===========================================================================

    // _dragId / _dragOverId drive the drag-reorder affordance.
    private long? _dragId;
    /// <summary>
    /// Null means no row is being dragged over; both drag ids are nullable so that "no target"
    /// never collides with a real id.
    /// </summary>
    private long? _dragOverId;
    // JS module handle for theme persistence.
    private Microsoft.JSInterop.IJSObjectReference _themeModule;

    // ===========================================================================
    // Linked synchronization
    // ===========================================================================
    private bool _addSyncOpen;
    /// <summary>
    /// Busy flag for linked-synchronization changes, kept apart from the database and licence
    /// flags.
    /// </summary>
    private bool _syncBusy;
    /// <summary>
    /// Opens the confirm-before-remove overlay for a linked synchronization.
    /// </summary>
    private bool _removeSyncConfirmOpen;
    /// <summary>
    /// The row the remove-confirmation overlay refers to, held while the overlay is open.
    /// </summary>
    private Settings.SyncRow _removeSyncTarget;

    // ===========================================================================
    // Licensing
    // ===========================================================================
    private bool _licenseBusy;

    // Recovery request flow.
    private bool _recoverBusy;
    /// <summary>
    /// Set once a recovery request has been sent.
    /// </summary>
    private bool _recoverSent;
    /// <summary>
    /// Holds the text of the last recovery request failure.
    /// </summary>
    private string _recoverError;
}
