/*
 * Checks permission keys through a PermissionEvaluator. Ensure tests a single key, while EnsureAny
 * and CanAny pass when any listed key is granted. The Ensure variants show a warning box on
 * denial, and CanAny never shows one.
 */
using System.Windows;
using RetailERP.Application.Security;

namespace RetailERP.Presentation.BackOffice.Security;

public static class PermissionPrompt
{
    public static bool Ensure(
        PermissionEvaluator evaluator,
        UserContext? user,
        string title,
        string denialMessage,
        string permissionKey,
        Window? owner = null)
    {
        if (evaluator.Can(user, permissionKey))
        {
            return true;
        }

        ShowDenied(title, denialMessage, owner);
        return false;
    }

    public static bool EnsureAny(
        PermissionEvaluator evaluator,
        UserContext? user,
        string title,
        string denialMessage,
        Window? owner,
        params string[] permissionKeys)
    {
        // The check stops at the first granted key, and an empty key list denies access.
        if (permissionKeys.Any(key => evaluator.Can(user, key)))
        {
            return true;
        }

        ShowDenied(title, denialMessage, owner);
        return false;
    }

    public static bool CanAny(PermissionEvaluator evaluator, UserContext? user, params string[] permissionKeys)
        => permissionKeys.Any(key => evaluator.Can(user, key));

    private static void ShowDenied(string title, string message, Window? owner)
    {
        // With no owner given, the dialog is parented to the application's main window.
        var host = owner ?? System.Windows.Application.Current.MainWindow;
        MessageBox.Show(host, message, title, MessageBoxButton.OK, MessageBoxImage.Warning);
    }
}
