/*
 * Counts objects whose colour falls in a configurable HSV range across video frames, and reports
 * their mean brightness on each side of the image. ProcessFrame thresholds each frame in HSV and
 * cleans the mask with erosion, then dilation. It then finds outer contours and averages the V
 * channel inside each one large enough to keep, sorting it left or right by its bounding-box
 * center. Fields carry state between calls to count distinct appearances, with a small gap
 * debounce, and to latch a rebound flag. Reset clears that state, and Dispose frees the reused Mat
 * buffers.
 */
using System;
using OpenCvSharp;

namespace FacgtoryTC
{
    public class FrameResult
    {
        public int FrameIndex { get; set; }
        public double LeftMean { get; set; }
        public double RightMean { get; set; }
        public int LeftCount { get; set; }
        public int RightCount { get; set; }
        public int TotalCount { get; set; }
        public int TotalUniqueTargets { get; set; }
        public bool HasRebound { get; set; }
    }

    /// <summary>
    /// Inclusive bounds for InRange on 8-bit OpenCV HSV, where H runs 0–179 and S and V run 0–255;
    /// the defaults keep hues 35–90.
    /// </summary>
    public class BrightnessConfig
    {
        public int LowerH { get; set; } = 35;
        public int LowerS { get; set; } = 10;
        public int LowerV { get; set; } = 10;
        public int UpperH { get; set; } = 90;
        public int UpperS { get; set; } = 255;
        public int UpperV { get; set; } = 255;
        public int ErodeIterations { get; set; } = 1;
        public int DilateIterations { get; set; } = 2;
        /// <summary>
        /// Contours whose area is under this value are ignored and never counted.
        /// </summary>
        public int MinContourArea { get; set; } = 20;
        public int GaussianKSize { get; set; } = 5;
    }

    public class BrightnessAnalyzer : IDisposable
    {
        private readonly BrightnessConfig _config;

        private int _frameIndex;

        // OpenCV Mat 预分配缓冲池（避免每帧重复分配大对象）
        private Mat _hsv = new Mat();
        private Mat _mask = new Mat();
        private Mat _morphed = new Mat();
        private Mat _contourMask = new Mat();
        private Mat _vChannel = new Mat();

        // 形态学结构元素（复用，仅创建一次）
        private Mat _kernel;

        private int _totalUniqueCount;
        // 消抖：记录上一帧是否有目标，用于判断「从无到有」（新出现）
        private bool _prevHasTarget;
        /// <summary>
        /// Starts at MIN_GAP_FRAMES so the very first target seen is counted without needing a
        /// prior gap.
        /// </summary>
        private int _noTargetFrames = MIN_GAP_FRAMES;

        // 消抖参数
        private const int MIN_GAP_FRAMES = 2;       // 最小连续无目标帧数才算「消失后又出现」
        private const int REBOUND_WINDOW = 8;      // 消失后多少帧内再出现视为「弹回」

        private bool _disposed;

        // 弹回检测
        private int _sinceLastDisappear = int.MaxValue;
        /// <summary>
        /// Latched: set once a rebound is seen and cleared only by Reset.
        /// </summary>
        private bool _hasRebound;

        // 缓存帧宽度（分辨率固定时避免每帧重算）
        private int _cachedW;
        private int _cachedMidX;

        public BrightnessAnalyzer(BrightnessConfig config = null)
        {
            _config = config ?? new BrightnessConfig();
            // A single 3×3 rectangle kernel is shared by erosion and dilation.
            _kernel = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(3, 3));
        }

        public FrameResult ProcessFrame(Mat frame, Mat annotatedFrame = null)
        {
            // Incremented before any work, so the first frame reports index 1.
            _frameIndex++;
            int h = frame.Rows;
            int w = frame.Cols;

            // 缓存分辨率 midX，避免重复计算
            if (w != _cachedW)
            {
                _cachedW = w;
                _cachedMidX = w / 2;
            }
            int midX = _cachedMidX;

            // 分步转换 + 阈值（中间 Mat 复用成员实例，避免 GC 压力）
            Cv2.CvtColor(frame, _hsv, ColorConversionCodes.BGR2HSV);
            // 提前提取 V 通道，避免循环内重复 Split
            Cv2.ExtractChannel(_hsv, _vChannel, coi: 2);
            Cv2.InRange(_hsv,
                new Scalar(_config.LowerH, _config.LowerS, _config.LowerV),
                new Scalar(_config.UpperH, _config.UpperS, _config.UpperV),
                _mask);

            // 降噪（使用预分配结构元素，零分配）
            Cv2.Erode(_mask, _morphed, _kernel, iterations: _config.ErodeIterations);
            Cv2.Dilate(_morphed, _morphed, _kernel, iterations: _config.DilateIterations);

            // 轮廓
            Cv2.FindContours(_morphed, out var contours, out _, RetrievalModes.External, ContourApproximationModes.ApproxSimple);

            double leftSumV = 0, rightSumV = 0;
            int leftCount = 0, rightCount = 0, totalCount = 0;

            // 确保 contourMask 尺寸匹配
            if (_contourMask.Rows != h || _contourMask.Cols != w)
            {
                _contourMask.Dispose();
                _contourMask = new Mat(h, w, MatType.CV_8UC1);
            }

            foreach (var cnt in contours)
            {
                if (Cv2.ContourArea(cnt) < _config.MinContourArea)
                    continue;

                totalCount++;

                var rect = Cv2.BoundingRect(cnt);
                int centerX = rect.X + rect.Width / 2;

                // Cleared for each contour so the mask holds only the current one; thickness -1
                // fills its interior.
                _contourMask.SetTo(new Scalar(0));
                Cv2.DrawContours(_contourMask, new[] { cnt }, 0, new Scalar(255), -1);
                // 使用预提取的 _vChannel，重算均值（无 Split 开销）
                double meanV = Cv2.Mean(_vChannel, _contourMask).Val0;

                // A center exactly on midX counts as right; for a 640-wide frame, midX is 320.
                if (centerX < midX)
                {
                    leftCount++;
                    leftSumV += meanV;
                }
                else
                {
                    rightCount++;
                    rightSumV += meanV;
                }

                if (annotatedFrame != null)
                {
                    // Scalars are BGR, so left targets are boxed in blue and right ones in green.
                    var color = centerX < midX ? new Scalar(255, 0, 0) : new Scalar(0, 255, 0);
                    Cv2.Rectangle(annotatedFrame, rect, color, 2);
                    Cv2.PutText(annotatedFrame, $"{meanV:F1}",
                        new Point(rect.X, rect.Y - 5), HersheyFonts.HersheySimplex, 0.5, color, 1);
                }
            }

            // A side with no targets reports 0 rather than dividing by zero.
            double leftMean = leftCount > 0 ? leftSumV / leftCount : 0;
            double rightMean = rightCount > 0 ? rightSumV / rightCount : 0;

            bool hasTarget = totalCount > 0;
            if (hasTarget)
            {
                // 从无到有：只有在前面至少有 MIN_GAP_FRAMES 帧无目标时才计数（防一瞬出现一瞬消失）
                if (!_prevHasTarget && _noTargetFrames >= MIN_GAP_FRAMES)
                {
                    _totalUniqueCount++;
                    // 弹回：消失后在短窗口内又出现
                    if (_sinceLastDisappear < REBOUND_WINDOW)
                    {
                        _hasRebound = true;
                    }
                }
                _noTargetFrames = 0;
                // The counter keeps running while a target is present, so the rebound window is
                // measured from the disappearance frame, not from the end of the gap.
                if (_sinceLastDisappear < int.MaxValue)
                    _sinceLastDisappear++;
            }
            else
            {
                // A present-to-absent transition restarts the disappearance clock at 0.
                if (_prevHasTarget)
                {
                    _sinceLastDisappear = 0;
                }
                else if (_sinceLastDisappear < int.MaxValue)
                {
                    _sinceLastDisappear++;
                }
                _noTargetFrames++;
            }
            // Updated only after the transition checks above, which compare against the previous
            // frame.
            _prevHasTarget = hasTarget;

            if (annotatedFrame != null)
            {
                // 绘制中线（黄色，线宽1）
                Cv2.Line(annotatedFrame, new Point(midX, 0), new Point(midX, h), new Scalar(255, 255, 0), 1);

                // 绘制方向箭头（绿色箭头，左右）
                Cv2.ArrowedLine(annotatedFrame,
                    new Point(midX - 40, 20), new Point(midX + 40, 20),
                    new Scalar(0, 255, 0), 2, LineTypes.Link8, 0, 0.3);

                var textColor = new Scalar(0, 255, 255);
                Cv2.PutText(annotatedFrame, $"L:{leftMean:F1}({leftCount}) R:{rightMean:F1}({rightCount})",
                    new Point(10, 30), HersheyFonts.HersheySimplex, 0.6, textColor, 1);
                Cv2.PutText(annotatedFrame, $"Total: {_totalUniqueCount}",
                    new Point(10, 55), HersheyFonts.HersheySimplex, 0.6, textColor, 1);

                // 状态标识（右上角）
                string statusText = hasTarget ? "[TARGET]" : "[----]";
                var statusColor = hasTarget ? new Scalar(0, 255, 0) : new Scalar(128, 128, 128);
                Cv2.PutText(annotatedFrame, statusText,
                    new Point(w - 200, 30), HersheyFonts.HersheySimplex, 0.6, statusColor, 1);

                // Once latched, REBOUND! stays on every annotated frame until Reset.
                if (_hasRebound)
                {
                    Cv2.PutText(annotatedFrame, "REBOUND!",
                        new Point(w - 200, 55), HersheyFonts.HersheySimplex, 0.6, new Scalar(0, 0, 255), 2);
                }
            }

            return new FrameResult
            {
                FrameIndex = _frameIndex,
                LeftMean = leftMean,
                RightMean = rightMean,
                LeftCount = leftCount,
                RightCount = rightCount,
                TotalCount = totalCount,
                TotalUniqueTargets = _totalUniqueCount,
                HasRebound = _hasRebound,
            };
        }

        /// <summary>
        /// Clears only the counting and debounce state; buffers, kernel and cached width are kept,
        /// so processing can continue at once.
        /// </summary>
        public void Reset()
        {
            _frameIndex = 0;
            _totalUniqueCount = 0;
            _prevHasTarget = false;
            // After Reset the next target is counted at once.
            _noTargetFrames = MIN_GAP_FRAMES;
            _sinceLastDisappear = int.MaxValue;
            _hasRebound = false;
        }

        #region IDisposable

        public void Dispose()
        {
            // The flag makes repeated Dispose calls do nothing.
            if (!_disposed)
            {
                _hsv?.Dispose();
                _mask?.Dispose();
                _morphed?.Dispose();
                _kernel?.Dispose();
                _contourMask?.Dispose();
                _vChannel?.Dispose();
                _disposed = true;
            }
        }

        #endregion
    }
}
