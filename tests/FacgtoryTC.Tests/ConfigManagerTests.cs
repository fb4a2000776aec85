/*
 * Tests ConfigManager.LoadConfig on temporary files where the second line holds ten analysis
 * values and the fourth holds three thresholds, each under a header line whose text does not
 * matter (the later cases use just "h"). It also checks that ToBrightnessConfig carries the values
 * across, and pins the defaults that remain when lines are missing, short or unparsable.
 */
using System.IO;
using Xunit;

public class ConfigManagerTests
{
    /// <summary>
    /// The file is deleted as soon as LoadConfig returns, so the values must already be in the
    /// properties by then.
    /// </summary>
    private static ConfigManager LoadLines(params string[] lines)
    {
        string path = Path.GetTempFileName();
        File.WriteAllLines(path, lines);
        var config = new ConfigManager();
        config.LoadConfig(path);
        File.Delete(path);
        return config;
    }

    [Fact]
    public void LoadConfig_ReadsAnalysisValuesAndThresholds_IntoBrightnessConfig()
    {
        var config = LoadLines("LowerH,LowerS,LowerV,UpperH,UpperS,UpperV,Erode,Dilate,MinArea,Gaussian",
            "40, 20, 30, 80, 250, 240, 2, 3, 50, 4",
            "Green,Red,Count",
            "60,45,12");

        Assert.Equal(60, config.GreenThreshold);
        Assert.Equal(45, config.RedThreshold);
        Assert.Equal(12, config.MinTargetCount);

        var brightness = config.ToBrightnessConfig();
        Assert.Equal(new[] { 40, 20, 30, 80, 250, 240, 2, 3, 50 },
            new[] { brightness.LowerH, brightness.LowerS, brightness.LowerV, brightness.UpperH, brightness.UpperS,
                brightness.UpperV, brightness.ErodeIterations, brightness.DilateIterations, brightness.MinContourArea });
        // An even Gaussian size is made odd.
        Assert.Equal(5, brightness.GaussianKSize);
    }

    [Fact]
    public void LoadConfig_KeepsDefaults_WhereLinesAreMissingShortOrBad()
    {
        var missing = new ConfigManager();
        // A file that does not exist leaves the checked properties at their defaults, such as
        // LowerH 35 and GreenThreshold 50.
        missing.LoadConfig(Path.Combine(Path.GetTempPath(), "no_such_config.txt"));
        Assert.Equal(35, missing.LowerH);
        Assert.Equal(50, missing.GreenThreshold);

        // Nine values where ten are expected: the whole line is skipped, so even LowerH stays 35
        // and MinContourArea stays 20.
        var shortLine = LoadLines("h", "40,20,30,80,250,240,2,3,50");
        Assert.Equal(35, shortLine.LowerH);
        Assert.Equal(20, shortLine.MinContourArea);

        // Fields are written one by one: those before the bad value are taken, the rest keep defaults.
        var badValue = LoadLines("h", "40,20,x,80,250,240,2,3,50,7", "h", "60,abc,12");
        Assert.Equal(40, badValue.LowerH);
        Assert.Equal(20, badValue.LowerS);
        Assert.Equal(10, badValue.LowerV);
        Assert.Equal(90, badValue.UpperH);
        Assert.Equal(5, badValue.GaussianKSize);
        Assert.Equal(60, badValue.GreenThreshold);
        // "abc" stops the threshold line at its second field, so RedThreshold keeps 40 and
        // MinTargetCount keeps 30 even though 12 is valid.
        Assert.Equal(40, badValue.RedThreshold);
        Assert.Equal(30, badValue.MinTargetCount);

        // A threshold line with two columns is still read: Green and Red are taken, and
        // MinTargetCount keeps its default of 30.
        var twoColumns = LoadLines("h", "h", "h", "70,35");
        Assert.Equal(70, twoColumns.GreenThreshold);
        Assert.Equal(35, twoColumns.RedThreshold);
        Assert.Equal(30, twoColumns.MinTargetCount);
    }
}
