/*
 * Lets an administrator view and edit per-user permission overrides on top of role defaults. On
 * load or refresh it reads all users and the active permission definitions into in-memory lists,
 * and the user list is filtered in memory by the search box. Selecting a user loads that user's
 * saved grants and derives the role-default and effective key sets through RoleDefinitions and
 * UserPermissionMerger. It then rebuilds a grouped checkbox matrix whose toggles edit the
 * effective set directly. Saving replaces every stored grant row for the user with overrides
 * computed from the normalized role and that set, then reloads the user. Each database operation
 * opens its own DI scope and DbContext.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RetailERP.Application.Security;
using RetailERP.Infrastructure.Persistence;

namespace RetailERP.Presentation.BackOffice.Views.Setup;

public partial class PermissionsWindow : Window
{
    /// <summary>
    /// Read-only projection of a user record; instances are the list items, and the selection
    /// handler and save both rely on SelectedItem being this type.
    /// </summary>
    private sealed class UserRow
    {
        public Guid Id { get; init; }
        public string LoginName { get; init; } = string.Empty;
        public string DisplayName { get; init; } = string.Empty;
        public string Role { get; init; } = string.Empty;
        public bool IsActive { get; init; }
    }

    /// <summary>
    /// Projection of an active permission definition; BuildPermissionGroupsUi uses GroupName and
    /// DisplayOrder to lay out the matrix.
    /// </summary>
    private sealed class PermissionRow
    {
        public string GroupName { get; init; } = string.Empty;
        public string PermissionKey { get; init; } = string.Empty;
        public string DisplayName { get; init; } = string.Empty;
        public bool IsImplemented { get; init; }
        public int DisplayOrder { get; init; }
    }

    /// <summary>
    /// Null means no user is selected: save is refused and every checkbox is created disabled.
    /// </summary>
    private Guid? _selectedUserId;
    private readonly List<UserRow> _allUsers = new();
    private readonly List<PermissionRow> _allPermissions = new();
    /// <summary>
    /// Starts as the merged result for the selected user and is then edited by the checkbox
    /// handlers. Save turns this set into override rows, so it must reflect exactly what the user
    /// should end up with.
    /// </summary>
    private readonly HashSet<string> _selectedUserEffectiveKeys = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Used only to label each row's status; it is never written back to the database.
    /// </summary>
    private readonly HashSet<string> _selectedUserRoleDefaultKeys = new(StringComparer.OrdinalIgnoreCase);
    private string _selectedUserDisplayName = string.Empty;
    /// <summary>
    /// Holds the normalized role, not the stored one, so save computes overrides against the
    /// normalized name.
    /// </summary>
    private string _selectedUserRole = string.Empty;

    public PermissionsWindow()
    {
        InitializeComponent();
        // A constructor cannot await, so the first load runs from the Loaded event instead.
        Loaded += PermissionsWindow_Loaded;
    }

    /// <summary>
    /// Async void is tolerable here because LoadDataAsync catches its own exceptions.
    /// </summary>
    private async void PermissionsWindow_Loaded(object sender, RoutedEventArgs e)
    {
        await LoadDataAsync();
    }

    /// <summary>
    /// Resets all selection state as well as the lists, so Refresh also clears the current user and
    /// the matrix.
    /// </summary>
    private async Task LoadDataAsync()
    {
        try
        {
            // The finally block restores the cursor even when a query throws.
            Mouse.OverrideCursor = Cursors.Wait;

            // Lists are cleared before querying, so a failed query leaves them empty rather than
            // stale.
            _allUsers.Clear();
            _allPermissions.Clear();
            _selectedUserEffectiveKeys.Clear();
            _selectedUserRoleDefaultKeys.Clear();
            _selectedUserId = null;
            _selectedUserDisplayName = string.Empty;
            _selectedUserRole = string.Empty;

            // The scope and its DbContext are disposed when the try block exits; AsNoTracking fits
            // because these rows are only read.
            using var scope = App.Services.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<RetailErpDbContext>();

            var users = await db.AppUsers
                .AsNoTracking()
                .OrderBy(x => x.DisplayName)
                .ThenBy(x => x.LoginName)
                .ToListAsync();

            // Only active definitions are loaded, so grants on inactive keys never get a row in
            // the matrix.
            var permissions = await db.PermissionDefinitions
                .AsNoTracking()
                .Where(x => x.IsActive)
                .OrderBy(x => x.DisplayOrder)
                .ThenBy(x => x.DisplayName)
                .ToListAsync();

            foreach (var user in users)
            {
                _allUsers.Add(new UserRow
                {
                    Id = user.Id,
                    LoginName = user.LoginName,
                    DisplayName = user.DisplayName,
                    Role = user.Role,
                    IsActive = user.IsActive
                });
            }

            foreach (var permission in permissions)
            {
                _allPermissions.Add(new PermissionRow
                {
                    GroupName = permission.GroupName,
                    PermissionKey = permission.PermissionKey,
                    DisplayName = permission.DisplayName,
                    IsImplemented = permission.IsImplemented,
                    DisplayOrder = permission.DisplayOrder
                });
            }

            // BindUsers reapplies whatever is in the search box, so a typed filter survives a
            // refresh.
            BindUsers();
            txtSelectedUser.Text = "No user selected";
            txtSelectedUserMeta.Text = string.Empty;
            PermissionGroupsPanel.Children.Clear();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.ToString(), "Permissions Matrix", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            Mouse.OverrideCursor = null;
        }
    }

    /// <summary>
    /// Matches the trimmed term case-insensitively against display name, login and role; a blank or
    /// whitespace term shows every user. For example, " adm " becomes "adm" and matches a user
    /// whose role is "Admin".
    /// </summary>
    private void BindUsers()
    {
        var term = (txtUserSearch.Text ?? string.Empty).Trim();

        IEnumerable<UserRow> query = _allUsers;

        if (!string.IsNullOrWhiteSpace(term))
        {
            query = query.Where(x =>
                Contains(x.DisplayName, term) ||
                Contains(x.LoginName, term) ||
                Contains(x.Role, term));
        }

        lstUsers.ItemsSource = query.ToList();
    }

    private async void lstUsers_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Reached when the selection is cleared, for example after refresh or refiltering, and
        // returns the window to its empty state.
        if (lstUsers.SelectedItem is not UserRow user)
        {
            _selectedUserId = null;
            _selectedUserDisplayName = string.Empty;
            _selectedUserRole = string.Empty;
            _selectedUserEffectiveKeys.Clear();
            _selectedUserRoleDefaultKeys.Clear();
            txtSelectedUser.Text = "No user selected";
            txtSelectedUserMeta.Text = string.Empty;
            PermissionGroupsPanel.Children.Clear();
            return;
        }

        await LoadUserPermissionsAsync(user);
    }

    /// <summary>
    /// Pulls the user's stored grants, derives default and effective sets, updates the header, then
    /// rebuilds the matrix. Both selection and post-save reload go through here.
    /// </summary>
    private async Task LoadUserPermissionsAsync(UserRow user)
    {
        try
        {
            Mouse.OverrideCursor = Cursors.Wait;

            using var scope = App.Services.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<RetailErpDbContext>();

            var savedOverrides = await db.UserPermissionGrants
                .AsNoTracking()
                .Where(x => x.UserId == user.Id)
                .ToListAsync();

            // Both the default set and the merge use the normalized role, so a stored role that
            // normalization changes is shown with its normalized rights.
            var normalizedRole = RoleDefinitions.NormalizeRoleName(user.Role);
            var overrides = savedOverrides.Select(x => new UserPermissionOverride(x.PermissionKey, x.IsGranted)).ToList();

            _selectedUserId = user.Id;
            _selectedUserDisplayName = user.DisplayName;
            _selectedUserRole = normalizedRole;
            _selectedUserRoleDefaultKeys.Clear();
            _selectedUserEffectiveKeys.Clear();

            // Blank entries are skipped and keys trimmed so lookups against PermissionKey values
            // match; the set's comparer already ignores case.
            foreach (var defaultPermission in RoleDefinitions.GetDefaultPermissions(normalizedRole))
            {
                if (!string.IsNullOrWhiteSpace(defaultPermission))
                    _selectedUserRoleDefaultKeys.Add(defaultPermission.Trim());
            }

            // The merger combines role defaults with the saved grant and revoke rows into the
            // final key set.
            foreach (var permission in UserPermissionMerger.BuildEffectivePermissions(normalizedRole, overrides))
            {
                _selectedUserEffectiveKeys.Add(permission);
            }

            txtSelectedUser.Text = user.DisplayName;
            // If the stored role differs from its normalized form other than by case, both are
            // shown as "Normalized (was Stored)". A difference in case alone shows just the
            // normalized name.
            var roleState = string.Equals(user.Role, normalizedRole, StringComparison.OrdinalIgnoreCase)
                ? normalizedRole
                : $"{normalizedRole} (was {user.Role})";
            // The Effective count is fixed at load time and does not change as checkboxes are
            // toggled.
            txtSelectedUserMeta.Text =
                $"Login: {user.LoginName}   |   Role: {roleState}   |   Active: {(user.IsActive ? "Yes" : "No")}   |   Effective: {_selectedUserEffectiveKeys.Count}";

            BuildPermissionGroupsUi();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.ToString(), "Permissions Matrix", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            Mouse.OverrideCursor = null;
        }
    }

    /// <summary>
    /// Rebuilds the whole matrix from _allPermissions and the current key sets. Groups are ordered
    /// by the smallest DisplayOrder among their members, and rows within a group by DisplayOrder,
    /// then DisplayName.
    /// </summary>
    private void BuildPermissionGroupsUi()
    {
        PermissionGroupsPanel.Children.Clear();

        // Example: group A holding orders 5 and 20 and group B holding 10 gives A (min 5) before B
        // (min 10).
        var groups = _allPermissions
            .GroupBy(x => x.GroupName)
            .OrderBy(x => x.Min(y => y.DisplayOrder))
            .ToList();

        foreach (var group in groups)
        {
            var groupBorder = new Border
            {
                BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(220, 220, 220)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Background = System.Windows.Media.Brushes.White,
                Margin = new Thickness(0, 0, 0, 12),
                Padding = new Thickness(12)
            };

            var panel = new StackPanel();

            var title = new TextBlock
            {
                Text = group.Key,
                FontSize = 15,
                FontWeight = FontWeights.Bold,
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(32, 32, 32)),
                Margin = new Thickness(0, 0, 0, 8)
            };
            panel.Children.Add(title);

            foreach (var permission in group.OrderBy(x => x.DisplayOrder).ThenBy(x => x.DisplayName))
            {
                var row = new Border
                {
                    BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(235, 235, 235)),
                    BorderThickness = new Thickness(0, 0, 0, 1),
                    Padding = new Thickness(0, 6, 0, 6)
                };

                var grid = new System.Windows.Controls.Grid();
                grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(36) });
                grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(150) });

                // IsChecked is assigned before the handlers are attached, so building the row does
                // not fire Checked. Rows for unimplemented permissions stay read-only. Tag carries
                // the key the handlers read back.
                var checkBox = new System.Windows.Controls.CheckBox
                {
                    IsChecked = _selectedUserEffectiveKeys.Contains(permission.PermissionKey),
                    IsEnabled = permission.IsImplemented && _selectedUserId.HasValue,
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(4, 1, 0, 0),
                    Tag = permission.PermissionKey
                };
                checkBox.Checked += PermissionCheckBox_Checked;
                checkBox.Unchecked += PermissionCheckBox_Unchecked;
                System.Windows.Controls.Grid.SetColumn(checkBox, 0);
                grid.Children.Add(checkBox);

                var textPanel = new StackPanel();
                textPanel.Children.Add(new TextBlock
                {
                    Text = permission.DisplayName,
                    FontSize = 13,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(30, 30, 30)),
                    TextWrapping = TextWrapping.Wrap
                });
                textPanel.Children.Add(new TextBlock
                {
                    Text = permission.PermissionKey,
                    FontSize = 11,
                    Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(110, 110, 110)),
                    Margin = new Thickness(0, 2, 0, 0),
                    TextWrapping = TextWrapping.Wrap
                });
                System.Windows.Controls.Grid.SetColumn(textPanel, 1);
                grid.Children.Add(textPanel);

                // Computed once when the row is built; toggling a checkbox leaves this label
                // unchanged until the matrix is rebuilt.
                var statusText = new TextBlock
                {
                    Text = DescribePermissionStatus(permission.PermissionKey),
                    FontSize = 12,
                    Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(90, 90, 90)),
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                    TextWrapping = TextWrapping.Wrap
                };
                System.Windows.Controls.Grid.SetColumn(statusText, 2);
                grid.Children.Add(statusText);

                row.Child = grid;
                panel.Children.Add(row);
            }

            groupBorder.Child = panel;
            PermissionGroupsPanel.Children.Add(groupBorder);
        }

        // The placeholder appears only when no active definitions exist at all.
        if (groups.Count == 0)
        {
            PermissionGroupsPanel.Children.Add(new TextBlock
            {
                Text = "No permission definitions were found.",
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(120, 120, 120)),
                Margin = new Thickness(4)
            });
        }
    }

    /// <summary>
    /// Adds the row's key to the effective set; re-adding an existing key has no effect because it
    /// is a set.
    /// </summary>
    private void PermissionCheckBox_Checked(object sender, RoutedEventArgs e)
    {
        if (sender is not System.Windows.Controls.CheckBox checkBox)
            return;

        var key = checkBox.Tag as string;
        if (string.IsNullOrWhiteSpace(key))
            return;

        _selectedUserEffectiveKeys.Add(key.Trim());
    }

    /// <summary>
    /// Removes the row's key; removing a key that is not present has no effect.
    /// </summary>
    private void PermissionCheckBox_Unchecked(object sender, RoutedEventArgs e)
    {
        if (sender is not System.Windows.Controls.CheckBox checkBox)
            return;

        var key = checkBox.Tag as string;
        if (string.IsNullOrWhiteSpace(key))
            return;

        _selectedUserEffectiveKeys.Remove(key.Trim());
    }

    /// <summary>
    /// Compares role default against effective state: both true gives "Role default",
    /// effective-only gives "Added", default-only gives "Revoked", neither gives "Not granted".
    /// </summary>
    private string DescribePermissionStatus(string permissionKey)
    {
        var defaultGranted = _selectedUserRoleDefaultKeys.Contains(permissionKey);
        var effectiveGranted = _selectedUserEffectiveKeys.Contains(permissionKey);

        if (defaultGranted && effectiveGranted)
            return "Role default";
        if (!defaultGranted && effectiveGranted)
            return "Added";
        if (defaultGranted && !effectiveGranted)
            return "Revoked";
        return "Not granted";
    }

    private void txtUserSearch_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        BindUsers();
    }

    private async void btnRefresh_Click(object sender, RoutedEventArgs e)
    {
        await LoadDataAsync();
    }

    /// <summary>
    /// Replaces all of the user's stored grant rows rather than editing them. Deletes and inserts
    /// are applied in a single SaveChangesAsync call.
    /// </summary>
    private async void btnSave_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedUserId is null)
        {
            MessageBox.Show("Please select a user first.", "Permissions Matrix", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        try
        {
            Mouse.OverrideCursor = Cursors.Wait;

            using var scope = App.Services.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<RetailErpDbContext>();

            var userId = _selectedUserId.Value;

            // Tracked query, unlike the reads elsewhere, because these entities are removed
            // through the same context.
            var existing = await db.UserPermissionGrants
                .Where(x => x.UserId == userId)
                .ToListAsync();

            if (existing.Count > 0)
            {
                db.UserPermissionGrants.RemoveRange(existing);
            }

            // The merger derives from the normalized role and the edited set which keys need a
            // stored grant or revoke row.
            var overrides = UserPermissionMerger.ComputeOverrideGrants(_selectedUserRole, _selectedUserEffectiveKeys.ToList());

            foreach (var item in overrides)
            {
                db.UserPermissionGrants.Add(new Infrastructure.Persistence.Entities.Security.UserPermissionGrantEntity
                {
                    Id = Guid.NewGuid(),
                    UserId = userId,
                    PermissionKey = item.PermissionKey,
                    IsGranted = item.IsGranted
                });
            }

            await db.SaveChangesAsync();

            MessageBox.Show(
                $"Permissions saved for {_selectedUserDisplayName}.{Environment.NewLine}{Environment.NewLine}" +
                "The user must log out and back in for changes to take effect.",
                "Permissions Matrix",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            // Reloads from the database so the matrix, status labels and Effective count match
            // what was saved.
            if (lstUsers.SelectedItem is UserRow currentUser)
            {
                await LoadUserPermissionsAsync(currentUser);
            }
            else
            {
                BuildPermissionGroupsUi();
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.ToString(), "Permissions Matrix", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            Mouse.OverrideCursor = null;
        }
    }

    private void btnClose_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// A null or whitespace source never matches; the comparison is ordinal and case-insensitive.
    /// </summary>
    private static bool Contains(string? source, string term)
    {
        return !string.IsNullOrWhiteSpace(source) &&
               source.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0;
    }
}
