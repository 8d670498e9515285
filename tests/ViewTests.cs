/*
 * Loads Setup.exe from the test output folder, reads its embedded SetupWindow.xaml as plain XML,
 * and checks that the markup holds every element, layer transform, resource and template part
 * listed here, plus two embedded images. Names outside control templates go into one dictionary
 * keyed by x:Name or Name, and the Named and Layers tables are checked against it.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Xunit;

public class ViewTests {
    /// <summary>
    /// Element names such as Window live in the presentation namespace, while the x:Class, x:Name
    /// and x:Key attributes live in the XAML language namespace below.
    /// </summary>
    private static readonly XNamespace Wpf = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";
    private static readonly XNamespace Xaml = "http://schemas.microsoft.com/winfx/2006/xaml";

    // Every name SetupWindow.cs finds in the window, with the type it casts the element to; an
    // empty type stands for any FrameworkElement.
    private static readonly string[][] Named = {
        new[] { "TitleBar", "Border" }, new[] { "BrandIcon", "Image" }, new[] { "NightScene", "Image" },
        new[] { "MinimizeButton", "Button" }, new[] { "CloseButton", "Button" },
        new[] { "PageLabel", "TextBlock" }, new[] { "WelcomeHero", "StackPanel" },
        new[] { "WelcomeHeading", "TextBlock" }, new[] { "WelcomeLead", "TextBlock" },
        new[] { "PageBody", "StackPanel" }, new[] { "Hero", "StackPanel" }, new[] { "Heading", "TextBlock" },
        new[] { "Lead", "TextBlock" }, new[] { "Details", "ScrollViewer" },
        new[] { "Options", "" }, new[] { "Progress", "" }, new[] { "Removal", "" }, new[] { "Summary", "" },
        new[] { "ProgramLabel", "Label" }, new[] { "ProgramPath", "TextBox" }, new[] { "ProgramBrowse", "Button" },
        new[] { "ProgramBrowseText", "TextBlock" }, new[] { "GameLabel", "Label" }, new[] { "GamePath", "TextBox" },
        new[] { "GameBrowse", "Button" }, new[] { "GameBrowseText", "TextBlock" }, new[] { "DiskNote", "TextBlock" },
        new[] { "DesktopChoice", "CheckBox" }, new[] { "PackChoice", "CheckBox" },
        new[] { "LaunchChoice", "CheckBox" }, new[] { "PathError", "TextBlock" },
        new[] { "ProgressInstallPath", "TextBlock" }, new[] { "ProgressGamePath", "TextBlock" },
        new[] { "ProgressText", "TextBlock" }, new[] { "ProgressBar", "ProgressBar" },
        new[] { "ProgressHint", "TextBlock" }, new[] { "RemovalLabel", "TextBlock" },
        new[] { "RemovalPath", "TextBox" }, new[] { "RemovalHint", "TextBlock" }, new[] { "CleanChoice", "CheckBox" },
        new[] { "SummaryTitle", "TextBlock" }, new[] { "SummaryText", "TextBlock" },
        new[] { "Actions", "DockPanel" }, new[] { "Footnote", "TextBlock" }, new[] { "BackButton", "Button" },
        new[] { "NextButton", "Button" }, new[] { "NextText", "TextBlock" }
    };
    // The layers that EnterLayer and MoveLayer slide through their own TranslateTransform.
    private static readonly string[] Layers = { "WelcomeHero", "Hero", "Details", "Actions", "PageLabel", "ProgressText" };

    [Fact]
    public void ViewHoldsEverythingSetupWindowLooksUp() {
        // Setup.exe must sit beside the test assembly; it is only loaded to read its resources,
        // never run.
        Assembly setup = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "Setup.exe"));
        XElement window;
        // A resource name that does not match exactly gives a null stream, which the next line
        // rejects.
        using (Stream stream = setup.GetManifestResourceStream("SetupWindow.xaml")) {
            Assert.NotNull(stream);
            window = XDocument.Load(stream).Root;
        }
        Assert.Equal(Wpf + "Window", window.Name);
        Assert.Null(window.Attribute(Xaml + "Class"));
        Assert.Equal("None", (string)window.Attribute("WindowStyle"));
        // Both sizes must parse as invariant-culture numbers, so a missing attribute or a value
        // such as Auto fails.
        Assert.True(Numeric(window, "Width") && Numeric(window, "Height"));

        // Names inside a template belong to the template, not to the window that FindName searches.
        var names = window.Descendants()
            .Where(element => !element.Ancestors(Wpf + "ControlTemplate").Any() && Name(element) != null)
            .ToDictionary(Name);
        foreach (string[] entry in Named) {
            Assert.True(names.ContainsKey(entry[0]), entry[0] + " is missing");
            // An empty type skips the element-type check, so any element with that name passes.
            if (entry[1].Length > 0) Assert.Equal(Wpf + entry[1], names[entry[0]].Name);
        }
        foreach (string layer in Layers) {
            // The property element name is built from the element's own type, for example
            // StackPanel.RenderTransform; a transform set through attribute syntax would not be
            // found, and a layer missing from names throws.
            XElement transform = names[layer].Element(Wpf + (names[layer].Name.LocalName + ".RenderTransform"));
            Assert.True(transform != null && transform.Element(Wpf + "TranslateTransform") != null,
                        layer + " lacks its TranslateTransform");
        }
        Assert.True(Numeric(names["PageBody"], "Width"));

        // Only keyed resources are collected, and a repeated key makes ToDictionary throw.
        var resources = window.Element(Wpf + "Window.Resources").Elements()
            .Where(resource => resource.Attribute(Xaml + "Key") != null)
            .ToDictionary(resource => (string)resource.Attribute(Xaml + "Key"));
        Assert.Equal("Button", (string)resources["Primary"].Attribute("TargetType"));
        Assert.Equal("Button", (string)resources["DangerPrimary"].Attribute("TargetType"));
        Assert.Equal(Wpf + "BitmapCache", resources["FolderCache"].Name);

        // Single demands exactly one ControlTemplate under ProgressBar; its named parts map to
        // their element type names.
        var parts = names["ProgressBar"].Descendants(Wpf + "ControlTemplate").Single().Descendants()
            .Where(element => Name(element) != null).ToDictionary(Name, element => element.Name.LocalName);
        Assert.Equal("Border", parts["BarFill"]);
        Assert.Equal("Rectangle", parts["BarGleam"]);

        // A present but zero-length image resource fails as well as a missing one.
        foreach (string image in new[] { "lumi.ico", "setup-night.jpg" }) {
            using (Stream stream = setup.GetManifestResourceStream(image)) {
                Assert.True(stream != null && stream.Length > 0, image + " is missing or empty");
            }
        }
    }

    private static string Name(XElement element) {
        // x:Name wins over a plain Name attribute; with neither, the result is null and the
        // element is skipped.
        return (string)element.Attribute(Xaml + "Name") ?? (string)element.Attribute("Name");
    }
    private static bool Numeric(XElement element, string attribute) {
        double value;
        // A missing attribute casts to null, which TryParse rejects by returning false.
        return double.TryParse((string)element.Attribute(attribute), NumberStyles.Float,
                               CultureInfo.InvariantCulture, out value);
    }
}
