/*
 * Runs JavaScript inside the HTML document loaded in a WPF WebBrowser, and reads help search state
 * back from that document. InvokeFunction turns a function name and its arguments into one call
 * string, using JSON literals for strings and other values. Both public run methods throw unless a
 * document is loaded, then pass the script to ExecuteScript. ExecuteScript calls
 * parentWindow.execScript through dynamic binding and, if that throws, retries through reflection.
 * ReadSearchResult returns the counts stored on a marker element, or null when they are
 * unavailable.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Windows.Controls;

namespace RetailERP.Presentation.BackOffice.Help;

internal static class HelpBrowserInterop
{
    public static void InvokeFunction(WebBrowser browser, string functionName, params object?[] args)
    {
        // The dynamic local only makes this line throw InvalidOperationException when no document
        // is loaded, so ExecuteScript can treat Document as non-null.
        dynamic document = browser.Document ?? throw new InvalidOperationException("Help document is not loaded.");
        ExecuteScript(browser, BuildCall(functionName, args));
    }

    public static void ExecuteJavaScript(WebBrowser browser, string script)
    {
        dynamic document = browser.Document ?? throw new InvalidOperationException("Help document is not loaded.");
        ExecuteScript(browser, script);
    }

    public static (int Total, int Current)? ReadSearchResult(WebBrowser browser)
    {
        dynamic document = browser.Document;
        if (document is null)
        {
            return null;
        }

        string raw;

        try
        {
            var meta = document.getElementById("__helpSearchMeta");
            if (meta is null)
            {
                return null;
            }

            raw = Convert.ToString(meta.getAttribute("data-count"));
            string indexRaw = Convert.ToString(meta.getAttribute("data-index"));
            // A missing or blank attribute gives null, not a parse error.
            if (string.IsNullOrWhiteSpace(raw) || string.IsNullOrWhiteSpace(indexRaw))
            {
                return null;
            }

            var total = int.Parse(raw);
            var current = int.Parse(indexRaw);
            return (total, current);
        }
        catch
        {
            // Parse failures, such as "abc" or a number beyond int range, and errors raised by the
            // document all end here as null.
            return null;
        }
    }

    private static string BuildCall(string functionName, params object?[] args)
    {
        // Example: BuildCall("showSection", "intro", 3, true) renders the arguments as "intro", 3,
        // true and returns showSection("intro", 3, true);.
        var rendered = string.Join(", ", args.Select(RenderArgument));
        return $"{functionName}({rendered});";
    }

    private static string RenderArgument(object? arg) =>
        arg switch
        {
            null => "null",
            bool value => value ? "true" : "false",
            string value => JsonSerializer.Serialize(value),
            _ => JsonSerializer.Serialize(arg)
        };

    private static void ExecuteScript(WebBrowser browser, string script)
    {
        object document = browser.Document!;
        try
        {
            dynamic parentWindow = ((dynamic)document).parentWindow;
            parentWindow.execScript(script, "javascript");
        }
        catch (Exception ex)
        {
            // A second attempt using late-bound reflection on the document object instead of the
            // dynamic binder.
            try
            {
                var parentWindow = document.GetType().InvokeMember(
                    "parentWindow",
                    BindingFlags.GetProperty,
                    null,
                    document,
                    null);

                if (parentWindow is null)
                {
                    throw new InvalidOperationException("Help browser parentWindow is unavailable.");
                }

                parentWindow.GetType().InvokeMember(
                    "execScript",
                    BindingFlags.InvokeMethod,
                    null,
                    parentWindow,
                    new object[] { script, "javascript" });
            }
            catch (Exception script3Ex)
            {
                // The message joins both error messages, but only the reflection error is kept as
                // InnerException.
                throw new InvalidOperationException(
                    $"Could not run help script. {ex.Message} / {script3Ex.Message}",
                    script3Ex);
            }
        }
    }
}
