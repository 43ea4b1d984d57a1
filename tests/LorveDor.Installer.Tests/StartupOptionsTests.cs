using System.Globalization;
using LorveDor.Installer.Globalization;
using LorveDor.Installer.Installer;
using LorveDor.Installer.Tests.Support;
using Xunit;

namespace LorveDor.Installer.Tests;

public class StartupOptionsTests
{
    /// <summary>
    /// --locale wins. An empty --locale falls through to the environment value. Whitespace in both
    /// falls through to the current OS culture.
    /// </summary>
    [Theory]
    [InlineData(new[] { "app", "--locale=de-DE" }, "fr-FR", "en-US", "de-DE")]
    [InlineData(new[] { "app", "--locale=" }, "fr-FR", "en-US", "fr-FR")]
    [InlineData(new[] { "app", "--locale= " }, " ", "en-US", "en-US")]
    public void The_language_comes_from_locale_then_the_variable_then_the_OS(string[] args, string environment, string current, string expected)
    {
        Assert.Equal(expected, CommandLineProvider.ResolveLanguageTag(args, environment, current));
    }

    [Fact]
    public void Options_are_read_as_name_equals_value_and_the_first_one_wins()
    {
        // "--Theme" matches "--theme", and the first match wins, so the value is "Dark". "--error"
        // has no "=", so it is not a parameter. A flag is on for "TRUE" but not for "1".
        string[] args = ["app", "--Theme=Dark", "--theme=light", "--error", "--flag=TRUE", "--other=1"];

        Assert.True(CommandLineProvider.TryGetCommandLineParameter(args, "--theme", out var theme));
        Assert.Equal("Dark", theme);
        Assert.False(CommandLineProvider.TryGetCommandLineParameter(args, "--error", out _));
        Assert.True(CommandLineProvider.IsFlagEnabled(args, "--flag"));
        Assert.False(CommandLineProvider.IsFlagEnabled(args, "--other"));
        Assert.False(CommandLineProvider.IsFlagEnabled(args, "--missing"));
    }

    [Theory]
    [InlineData("en-US", "en-US")]
    [InlineData("en-GB", "en-US")]
    [InlineData("fr-FR", "fr-FR")]
    public void The_UI_culture_is_narrowed_to_a_supported_locale(string desired, string expected)
    {
        using var host = new TestHost();

        var culture = host.Get<ILocalizationManager>().GetBestMatchForDesiredCulture(new CultureInfo(desired));

        Assert.Equal(expected, culture.Name);
    }
}
