/*
 * Checks that the help.html copied to the output has an element id for every topic in
 * HelpNavigation's private Topics array. It also checks every literal id that back office sources
 * pass to HelpNavigation.Open or HelpContextHelper.Attach.
 */
using System.Reflection;
using System.Text.RegularExpressions;
using RetailERP.Presentation.BackOffice.Help;

namespace RetailERP.Tests;

public sealed class HelpGuideTests
{
    [Fact]
    public void HelpFileInOutputHasSectionForEveryTopicAndEveryCallerId()
    {
        var helpPath = Path.Combine(AppContext.BaseDirectory, "Help", "help.html");
        Assert.True(File.Exists(helpPath), helpPath);
        var html = File.ReadAllText(helpPath);

        // Topics is non-public, so both it and each element's Id are read by reflection.
        var topics = (Array)typeof(HelpNavigation).GetField("Topics", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        var ids = topics.Cast<object>().Select(t => (string)t.GetType().GetProperty("Id")!.GetValue(t)!).ToList();
        Assert.NotEmpty(ids);

        var root = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up from the output folder to the folder holding the solution file, so the sources
        // can be reached.
        while (!File.Exists(Path.Combine(root.FullName, "RetailERP.sln")))
            root = root.Parent!;
        // The lazy match takes the first quoted id made of lower-case letters, digits or hyphens
        // before the next semicolon.
        var callPattern = new Regex(@"(?:HelpNavigation\.Open|HelpContextHelper\.Attach)\([^;]*?""([a-z0-9-]+)""");
        foreach (var file in Directory.EnumerateFiles(Path.Combine(root.FullName, "003_RetailERPPresentationBackOffice"), "*.cs", SearchOption.AllDirectories))
            ids.AddRange(callPattern.Matches(File.ReadAllText(file)).Select(m => m.Groups[1].Value));

        // Each distinct id is checked by a plain substring search.
        var missing = ids.Distinct().Where(id => !html.Contains($"id=\"{id}\"")).ToList();
        Assert.Empty(missing);
    }
}
