using FacgtoryTC;
using OpenCvSharp;
using Xunit;

public class BrightnessAnalyzerTests
{
    private const int W = 640, H = 480;

    // Black BGR frame with filled rectangles of the given green level.
    private static Mat Frame(params (Rect rect, int green)[] targets)
    {
        var frame = new Mat(H, W, MatType.CV_8UC3, Scalar.All(0));
        foreach (var (rect, green) in targets)
            Cv2.Rectangle(frame, rect, new Scalar(0, green, 0), -1);
        return frame;
    }

    private static readonly (Rect, int) Left = (new Rect(100, 200, 20, 20), 255);
    private static readonly (Rect, int) Right = (new Rect(500, 200, 20, 20), 128);

    [Fact]
    public void ProcessFrame_CountsAndMeasuresTargetsOnEachSide()
    {
        using var analyzer = new BrightnessAnalyzer(new ConfigManager().ToBrightnessConfig());
        using var frame = Frame(Left, Right, (new Rect(300, 100, 3, 3), 255));

        var result = analyzer.ProcessFrame(frame);

        Assert.Equal(1, result.LeftCount);
        Assert.Equal(1, result.RightCount);
        // The 3x3 target stays under MinContourArea after erode and dilate.
        Assert.Equal(2, result.TotalCount);
        Assert.Equal(1, result.TotalUniqueTargets);
        // Erode 1 and dilate 2 grow the 20x20 target to 22x22, so its mean takes in the black rim.
        Assert.Equal(255 * 400 / 484.0, result.LeftMean, 0);
        Assert.Equal(128 * 400 / 484.0, result.RightMean, 0);
    }

    [Fact]
    public void ProcessFrame_CountsUniqueTargetsAndRebound_AndResetStartsOver()
    {
        using var analyzer = new BrightnessAnalyzer();
        using var target = Frame(Left);
        using var empty = Frame();
        FrameResult Feed(Mat frame, int times = 1)
        {
            FrameResult result = null;
            for (int i = 0; i < times; i++)
                result = analyzer.ProcessFrame(frame);
            return result;
        }

        Assert.Equal(1, Feed(target, 3).TotalUniqueTargets);
        // Gone for one frame only: the same target.
        Feed(empty);
        Assert.Equal(1, Feed(target).TotalUniqueTargets);
        // Gone for nine frames: a new target, and outside the rebound window.
        Feed(empty, 9);
        var again = Feed(target);
        Assert.Equal(2, again.TotalUniqueTargets);
        Assert.False(again.HasRebound);
        // Back after two empty frames: counted, and a rebound that stays set.
        Feed(empty, 2);
        var rebound = Feed(target);
        Assert.Equal(3, rebound.TotalUniqueTargets);
        Assert.True(rebound.HasRebound);
        Assert.True(Feed(empty, 20).HasRebound);

        analyzer.Reset();
        var afterReset = Feed(target);
        Assert.Equal(1, afterReset.FrameIndex);
        Assert.Equal(1, afterReset.TotalUniqueTargets);
        Assert.False(afterReset.HasRebound);
    }

    [Fact]
    public void ProcessFrame_DrawsOnTheAnnotatedFrame()
    {
        using var analyzer = new BrightnessAnalyzer();
        using var frame = Frame(Left);
        using var annotated = new Mat(H, W, MatType.CV_8UC3, Scalar.All(0));

        analyzer.ProcessFrame(frame, annotated);

        using var gray = annotated.CvtColor(ColorConversionCodes.BGR2GRAY);
        Assert.True(Cv2.CountNonZero(gray) > 0);
    }
}
