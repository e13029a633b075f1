/*
 * Runs a modal sign-in dialog that checks a username and password against the active users of the
 * currently selected company. It reports the outcome through DialogResult and the Authenticated
 * properties. An attempt can start from the button or the Enter key. It validates input, loads
 * that company's active users and matches the login name without regard to case. It then verifies
 * the password against a stored PBKDF2 string and applies the licence user cap. The _isBusy flag,
 * set through SetBusy, blocks overlapping attempts while the query runs.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.EntityFrameworkCore;
using RetailERP.Application.Companies;
using RetailERP.Infrastructure.Persistence;
using RetailERP.Presentation.BackOffice.Licence;

namespace RetailERP.Presentation.BackOffice.Views.Security;

public partial class LoginWindow : Window
{
    /// <summary>
    /// Supplied by the caller; the query below uses AsNoTracking, so the users it reads are not
    /// tracked for saving.
    /// </summary>
    private readonly RetailErpDbContext _dbContext;
    /// <summary>
    /// True while an attempt runs; both AttemptLoginAsync and the Enter key handler check it to
    /// prevent re-entry.
    /// </summary>
    private bool _isBusy;

    public string AuthenticatedLoginName { get; private set; } = string.Empty;
    public string AuthenticatedDisplayName { get; private set; } = string.Empty;
    public string AuthenticatedRole { get; private set; } = string.Empty;

    /// <summary>
    /// A null context throws at once, before the window's components are built.
    /// </summary>
    public LoginWindow(RetailErpDbContext dbContext)
    {
        _dbContext = dbContext ?? throw new ArgumentNullException(nameof(dbContext));
        InitializeComponent();
    }

    public Guid? AuthenticatedUserId { get; private set; }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // Header, title and hint change only when a company is selected; otherwise they keep the
        // values they already had.
        if (CompanySession.HasSelection)
        {
            HeaderTextBlock.Text = $"Sign in — {CompanySession.DisplayName}";
            Title = $"Silica Accounts Lite - Sign In — {CompanySession.DisplayName}";

            if (CompanySession.CurrentCompanyId != CompanySession.FallbackCompanyId)
                HintTextBlock.Text = "Test company login: username admin, password admin.";
            else
                HintTextBlock.Text = "Company 1 login: username ADMIN, password Admin@1234 (unless changed).";
        }

        // Focusing and selecting the username lets the user type over any existing text straight
        // away.
        UsernameTextBox.Focus();
        UsernameTextBox.SelectAll();
    }

    /// <summary>
    /// Event handlers must return void, so the attempt is awaited here; AttemptLoginAsync catches
    /// exceptions from its query and verification steps itself.
    /// </summary>
    private async void LoginButton_Click(object sender, RoutedEventArgs e)
    {
        await AttemptLoginAsync();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private async void Window_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter submits from either field; the busy check ignores key presses while an attempt is
        // running.
        if (e.Key == Key.Enter && !_isBusy)
        {
            e.Handled = true;
            await AttemptLoginAsync();
        }
    }

    /// <summary>
    /// Either closes the dialog with true or leaves it open with an error showing; each failed
    /// check returns early, and the finally block re-enables the form on every path.
    /// </summary>
    private async Task AttemptLoginAsync()
    {
        if (_isBusy)
            return;

        ClearError();

        // The username is trimmed, but the password is used exactly as typed, so leading or
        // trailing spaces in it count.
        var loginName = (UsernameTextBox.Text ?? string.Empty).Trim();
        var password = PasswordBox.Password ?? string.Empty;

        if (string.IsNullOrWhiteSpace(loginName))
        {
            ShowError("Username is required.");
            UsernameTextBox.Focus();
            return;
        }

        if (string.IsNullOrWhiteSpace(password))
        {
            ShowError("Password is required.");
            PasswordBox.Focus();
            return;
        }

        try
        {
            SetBusy(true);

            var companyId = CompanySession.ActiveCompanyId;

            // IgnoreQueryFilters leaves this explicit company and active check as the only
            // restriction. The whole list is loaded because the licence cap below ranks every
            // active user. ConfigureAwait(true) resumes on the UI thread, which the later control
            // updates need.
            var users = await _dbContext.AppUsers
                .IgnoreQueryFilters()
                .AsNoTracking()
                .Where(x => x.IsActive && x.CompanyId == companyId)
                .ToListAsync()
                .ConfigureAwait(true);

            // Matching happens in memory and trims stored names too, so a stored " Admin " matches
            // a typed "admin"; if a name repeats, the first in list order wins.
            var user = users.FirstOrDefault(x =>
                string.Equals((x.LoginName ?? string.Empty).Trim(), loginName, StringComparison.OrdinalIgnoreCase));

            if (user is null)
            {
                // Unknown user, missing hash and wrong password all show this same message, so the
                // screen does not say which check failed.
                ShowError("Invalid username or password.");
                PasswordBox.Clear();
                UsernameTextBox.Focus();
                UsernameTextBox.SelectAll();
                return;
            }

            var storedPasswordHash = user.PasswordHash ?? string.Empty;

            if (string.IsNullOrWhiteSpace(storedPasswordHash))
            {
                ShowError("Invalid username or password.");
                PasswordBox.Clear();
                PasswordBox.Focus();
                return;
            }

            // Only IsSuccess is used; the Error text of the result is not shown.
            var verificationResult = VerifyPassword(password, storedPasswordHash);

            if (!verificationResult.IsSuccess)
            {
                ShowError("Invalid username or password.");
                PasswordBox.Clear();
                PasswordBox.Focus();
                return;
            }

            // Licence-based user cap: only log in users within the allowed range.
            // Users ordered by creation (oldest first) form the allowed set.
            var allowedUserIds = users
                .OrderBy(x => x.CreatedUtc)
                .ThenBy(x => x.LoginName, StringComparer.OrdinalIgnoreCase)
                .Take(LicenceFeatureService.MaxUsers)
                .Select(x => x.Id)
                .ToHashSet();

            // Example: with MaxUsers 3 and five active users created in order A to E, only A, B
            // and C can sign in, and D gets the limit message even with the right password.
            if (!allowedUserIds.Contains(user.Id))
            {
                ShowError(LicenceFeatureService.UserLimitMessage(user.LoginName ?? loginName));
                PasswordBox.Clear();
                UsernameTextBox.Focus();
                UsernameTextBox.SelectAll();
                return;
            }

            // Results are set before DialogResult, so they are in place when the dialog returns.
            AuthenticatedUserId = user.Id;
            AuthenticatedLoginName = user.LoginName ?? string.Empty;
            AuthenticatedDisplayName = user.DisplayName ?? string.Empty;
            AuthenticatedRole = user.Role ?? string.Empty;
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            ShowError("Login failed: " + ex);
        }
        finally
        {
            // Also runs after a successful Close, which clears the wait cursor that SetBusy set
            // for the whole application.
            SetBusy(false);
        }
    }

    /// <summary>
    /// Expects four '$'-separated parts: the marker, an iteration count, a Base64 salt and a Base64
    /// hash. Each malformed part returns a failure instead of throwing.
    /// </summary>
    private static PasswordVerificationResult VerifyPassword(string password, string storedPasswordHash)
    {
        if (string.IsNullOrWhiteSpace(password))
            return PasswordVerificationResult.Fail("Entered password is empty.");

        if (string.IsNullOrWhiteSpace(storedPasswordHash))
            return PasswordVerificationResult.Fail("Stored password hash is empty.");

        var parts = storedPasswordHash.Split('$');

        if (parts.Length != 4)
            return PasswordVerificationResult.Fail(
                $"Stored hash format is invalid. Parts found: {parts.Length}.");

        if (!string.Equals(parts[0], "PBKDF2", StringComparison.OrdinalIgnoreCase))
            return PasswordVerificationResult.Fail(
                $"Unsupported hash algorithm marker '{parts[0]}'.");

        if (!int.TryParse(parts[1], out var iterations) || iterations <= 0)
            return PasswordVerificationResult.Fail(
                $"Iteration value '{parts[1]}' is invalid.");

        byte[] salt;
        byte[] expectedHash;

        try
        {
            salt = Convert.FromBase64String(parts[2]);
        }
        catch (Exception ex)
        {
            return PasswordVerificationResult.Fail("Salt decode failed: " + ex.Message);
        }

        try
        {
            expectedHash = Convert.FromBase64String(parts[3]);
        }
        catch (Exception ex)
        {
            return PasswordVerificationResult.Fail("Hash decode failed: " + ex.Message);
        }

        try
        {
            using var pbkdf2 = new Rfc2898DeriveBytes(
                password: password,
                salt: salt,
                iterations: iterations,
                hashAlgorithm: HashAlgorithmName.SHA256);

            // The derived length follows the stored hash, so a 32-byte stored hash requests 32
            // derived bytes.
            var actualHash = pbkdf2.GetBytes(expectedHash.Length);

            // FixedTimeEquals takes the same time wherever the first difference lies, so timing
            // does not show how many leading bytes matched.
            var isMatch = CryptographicOperations.FixedTimeEquals(actualHash, expectedHash);

            if (!isMatch)
            {
                return PasswordVerificationResult.Fail(
                    $"PBKDF2 comparison returned false. " +
                    $"SaltLength={salt.Length}, ExpectedHashLength={expectedHash.Length}, Iterations={iterations}.");
            }

            return PasswordVerificationResult.Success();
        }
        catch (Exception ex)
        {
            return PasswordVerificationResult.Fail("PBKDF2 verification threw: " + ex.Message);
        }
    }

    /// <summary>
    /// Every call with true must be followed by one with false; the finally block in
    /// AttemptLoginAsync makes sure of this.
    /// </summary>
    private void SetBusy(bool isBusy)
    {
        _isBusy = isBusy;
        UsernameTextBox.IsEnabled = !isBusy;
        PasswordBox.IsEnabled = !isBusy;
        LoginButton.IsEnabled = !isBusy;
        CancelButtonControl.IsEnabled = !isBusy;
        Mouse.OverrideCursor = isBusy ? Cursors.Wait : null;
    }

    private void ShowError(string message)
    {
        ErrorTextBlock.Text = message;
        ErrorTextBlock.Visibility = Visibility.Visible;
    }

    private void ClearError()
    {
        ErrorTextBlock.Text = string.Empty;
        // Collapsed removes the error text from layout so that it takes no space.
        ErrorTextBlock.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Holds a pass flag and a reason; Success uses an empty reason.
    /// </summary>
    private readonly record struct PasswordVerificationResult(
        bool IsSuccess,
        string Error)
    {
        public static PasswordVerificationResult Success() =>
            new(true, string.Empty);

        public static PasswordVerificationResult Fail(string error) =>
            new(false, error);
    }
}
