using System.Windows;

namespace RetailERP.Presentation.BackOffice.Modules;

/// <summary>
/// Contract for an optional ERP companion module hosted inside the main shell.
///
/// Class guide:
/// - Purpose: declare companion metadata, licensing checks, and launch behavior.
/// - Add here: companion capabilities that the modules host and menu layer are allowed to query.
/// - Keep out: WPF rendering details and feature-specific database orchestration.
/// </summary>
public interface ICompanionModule
{
    /// <summary>Stable module id used for registry lookup and deep-linking.</summary>
    string ModuleId { get; }

    /// <summary>User-facing module name shown in shells, menus, and licence messages.</summary>
    string DisplayName { get; }

    /// <summary>Short description for module-centre and licence surfaces.</summary>
    string Description { get; }

    /// <summary>Required tier label used when a companion remains locked.</summary>
    string RequiredTierLabel { get; }

    /// <summary>Whether the host licence currently allows the companion to run.</summary>
    bool IsLicensed(IRetailErpHostContext host);

    /// <summary>Launches the companion module and returns false if launch is blocked or cancelled.</summary>
    bool TryLaunch(Window owner, IRetailErpHostContext host);
}
