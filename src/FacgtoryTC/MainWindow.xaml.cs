/*
 * Shows live camera frames in a WPF window, analyses their brightness on a thread-pool thread, and
 * runs two timed tests from the results. A 16 ms DispatcherTimer calls UpdateFrame, which copies
 * the current frame into a snapshot and hands a copy to RunAnalysis when no analysis is in flight.
 * It then paints the marked or raw buffer into a WriteableBitmap. RunAnalysis publishes each
 * FrameResult through the volatile _latestResult and _hasNewResult fields; the UI thread uses each
 * result once for labels, CSV export and the test accumulators. Detection starts only after the
 * environment-light test has passed, collects about 30 seconds of samples, and ShowDetectResult
 * summarises them in a dialog.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using System.Windows.Threading;
using OpenCvSharp;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Text.RegularExpressions;
using Window = System.Windows.Window;

namespace FacgtoryTC
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        // 仅用于测试 bootstrap，防止 Windows 终端窗口弹出
        const int SW_HIDE = 0;

        /// <summary>
        /// Shown in the window title by the constructor.
        /// </summary>
        public static string version = "12.1.0.2";
        /// <summary>
        /// Win32 console calls: the constructor creates a console for the process, then hides its
        /// window at once with SW_HIDE.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool AllocConsole();

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetConsoleWindow();

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        /// <summary>
        /// Rgb24 image the UI paints each tick; EnsureBuffers replaces it and rebinds
        /// VideoImage.Source when the frame size changes.
        /// </summary>
        WriteableBitmap _bitmap;
        DispatcherTimer _timer;
        /// <summary>
        /// Every byte is 0xFF, so writing this buffer paints a white frame of the last known size
        /// while the device is disconnected.
        /// </summary>
        byte[] _whitePixels;
        /// <summary>
        /// Holds cumulative state such as the unique target count until Reset is called by the
        /// detect or reset buttons.
        /// </summary>
        private BrightnessAnalyzer _analyzer;
        private BrightnessConfig _brightnessConfig;

        // CSV 导出
        private StreamWriter _csvWriter;
        /// <summary>
        /// Set when the CSV writer is opened and logged again when OnResetFrameCount closes it.
        /// </summary>
        private string _csvPath;

        // 共享数据：UI 线程读取帧并显示
        private byte[] _frameSnapshot;
        /// <summary>
        /// Bytes copied into the bitmap every connected tick: the last marked frame when analysis
        /// is on, otherwise the flipped raw frame.
        /// </summary>
        private byte[] _displayBuffer;
        /// <summary>
        /// Frame size all buffers are currently allocated for; EnsureBuffers compares incoming
        /// sizes against these two values.
        /// </summary>
        private int _lastFrameW = 0;
        private int _lastFrameH = 0;

        // 分析线程结果：分析线程写入（RGB 带标记），UI 线程读取
        private readonly object _analysisLock = new object();
        /// <summary>
        /// Written by the analysis thread only after the marked frame is in its output buffer; also
        /// read by ShowDetectResult for the final target count and rebound flag.
        /// </summary>
        private volatile FrameResult _latestResult;
        /// <summary>
        /// Raised by RunAnalysis and cleared by UpdateFrame once consumed, so each result is
        /// counted once in the detection sums, environment check and CSV.
        /// </summary>
        private volatile bool _hasNewResult;

        // 分析线程的输入输出缓冲与运行状态
        private byte[] _analysisInput;
        /// <summary>
        /// Receives the marked frame from RunAnalysis; UpdateFrame copies it into _displayBuffer
        /// only when _hasNewResult is set.
        /// </summary>
        private byte[] _analysisOutput;
        /// <summary>
        /// Set on the UI thread before queueing and cleared in the work item's finally block, so at
        /// most one analysis runs at a time and frames arriving meanwhile are shown but not
        /// analysed.
        /// </summary>
        private volatile bool _analysisRunning;
        /// <summary>
        /// Counts connected ticks. With ANALYSIS_EVERY_N_FRAMES at 1 the modulo test always passes;
        /// a value of 3 would try analysis only on every third tick.
        /// </summary>
        private int _displayFrameCount;
        private const int ANALYSIS_EVERY_N_FRAMES = 1;

        // 检测模式状态
        private bool _detectMode = false;
        /// <summary>
        /// Reference point for the countdown in DetectTimerTick.
        /// </summary>
        private DateTime _detectStartTime;
        private const int DETECT_DURATION_SEC = 30;
        private DispatcherTimer _detectTimer;

        // 检测累计数据
        private int _detectFrameCount;
        /// <summary>
        /// Summed over every consumed result during detection; divided by _detectFrameCount.
        /// </summary>
        private double _detectSumLeftMean;
        private double _detectSumRightMean;
        /// <summary>
        /// Counts only results where either half had targets; it is the divisor for
        /// _detectSumRightMean and decides whether brightness has data at all.
        /// </summary>
        private int _detectRightMeanCount;
        /// <summary>
        /// One positive bitrate reading per UI tick during detection; zero readings go to the
        /// dropout counter instead.
        /// </summary>
        private List<int> _detectBitrateList = new List<int>();

        // 环境光检测
        private bool _envLightMode = false;
        private DateTime _envLightStartTime;
        private const int ENV_LIGHT_DURATION_SEC = 3;
        private DispatcherTimer _envLightTimer;
        /// <summary>
        /// Set if any result during the three-second window has a target in either half; a single
        /// such frame fails the test.
        /// </summary>
        private bool _envLightHasTarget;
        /// <summary>
        /// Stays set until the next environment-light test finishes, and gates OnStartDetectMode
        /// and the detect button state in UpdateFrame.
        /// </summary>
        private bool _envLightPassed = false;

        // 断流检测：码率为 0 的累计次数
        private int _detectZeroBitrateCount = 0;

        // 分析帧率日志
        private int _detectAnalysisCount;
        /// <summary>
        /// Together with _detectAnalysisCount gives the analysed frame rate shown in the report.
        /// </summary>
        private DateTime _detectAnalysisStart;

        /// <summary>
        /// Order matters here: config is loaded before the analyzer and labels read it, buffers are
        /// sized from the current frame, and the 16 ms timer starts last so UpdateFrame never sees
        /// unset fields.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            this.Title = "亮度检测工具 v" + version;

            // 仅用于测试 bootstrap 程序，生产环境可删除此 3 行
            AllocConsole(); ShowWindow(GetConsoleWindow(), SW_HIDE);

            // Loaded first because the thresholds, morphology parameters and BrightnessConfig
            // below all come from ConfigManager.
            ConfigManager.Instance.LoadConfig("config.txt");
            _ = ThreadPool.Instance;  // 创建事件循环与串口线程

            InitTimerThread();

            // Only the size is used here; the frame pointer is read again on every tick.
            RC150.GetCurrentFrameInfo(out var captureWidth, out var captureHeight);
            _bitmap = new WriteableBitmap(captureWidth, captureHeight, 96, 96, PixelFormats.Rgb24, null);
            VideoImage.Source = _bitmap;

            // Three bytes per Rgb24 pixel: a 640 by 480 frame needs 921600 bytes in each buffer.
            int maxBytes = captureHeight * captureWidth * 3;
            _frameSnapshot = new byte[maxBytes];
            _displayBuffer = new byte[maxBytes];
            _analysisInput = new byte[maxBytes];
            _analysisOutput = new byte[maxBytes];
            _lastFrameW = captureWidth;
            _lastFrameH = captureHeight;

            _whitePixels = new byte[maxBytes];
            for (int i = 0; i < _whitePixels.Length; i++)
            {
                _whitePixels[i] = 0xFF;
            }

            // Items are boxed uint values 0 to 23 in order, so SelectedIndex equals the ISO value
            // and OnSetISO can unbox SelectedItem with a uint cast.
            for (uint i = 0; i <= 23; i++)
            {
                ISOInput.Items.Add(i);
            }
            ISOInput.SelectedIndex = 0;

            //设置曝光模式为自动和曝光模式为手动
            ModeInput.Items.Add("自动挡");
            // OnSetMode sends SelectedIndex as data, so this item order fixes the values sent: 0
            // for the first entry, 1 for the manual one.
            ModeInput.Items.Add("手动挡");
            ModeInput.SelectedIndex = 0;

            _brightnessConfig = ConfigManager.Instance.ToBrightnessConfig();
            // ShowDetectResult reads GreenThreshold, RedThreshold and MinTargetCount straight from
            // ConfigManager rather than from this analyzer config.
            _analyzer = new BrightnessAnalyzer(_brightnessConfig);

            // 显示当前算法参数
            var cfg = ConfigManager.Instance;
            TxtParamHSVLower.Text = $"HSV下界: ({cfg.LowerH}, {cfg.LowerS}, {cfg.LowerV})";
            TxtParamHSVUpper.Text = $"HSV上界: ({cfg.UpperH}, {cfg.UpperS}, {cfg.UpperV})";
            TxtParamMorph.Text = $"腐蚀/膨胀: {cfg.ErodeIterations}/{cfg.DilateIterations}";
            TxtParamArea.Text = $"最小面积: {cfg.MinContourArea}";
            TxtParamGaussian.Text = $"高斯核: {cfg.GaussianKSize}";
            TxtParamBrightness.Text = $"亮度阈值: 绿>={cfg.GreenThreshold} 黄>={cfg.RedThreshold} 红<{cfg.RedThreshold}  弹丸>={cfg.MinTargetCount}";

            _timer = new DispatcherTimer();
            // DispatcherTimer ticks on the UI thread, so UpdateFrame, the test timers and button
            // handlers never run at the same time as one another.
            _timer.Interval = TimeSpan.FromMilliseconds(16);
            _timer.Tick += (s, e) => UpdateFrame();
            _timer.Start();
        }

        /// <summary>
        /// Reallocates all frame buffers, the white buffer and the bitmap only when the size
        /// differs from the last one. Work items already queued keep the buffer references they
        /// captured.
        /// </summary>
        private void EnsureBuffers(int w, int h)
        {
            if (w == _lastFrameW && h == _lastFrameH)
                return;

            int maxBytes = w * h * 3;
            _frameSnapshot = new byte[maxBytes];
            _displayBuffer = new byte[maxBytes];
            _analysisInput = new byte[maxBytes];
            _analysisOutput = new byte[maxBytes];

            // Resized with the frame so the stride _lastFrameW * 3 used by WritePixels matches the
            // buffer.
            _whitePixels = new byte[maxBytes];
            for (int i = 0; i < _whitePixels.Length; i++)
                _whitePixels[i] = 0xFF;

            _bitmap = new WriteableBitmap(w, h, 96, 96, PixelFormats.Rgb24, null);
            VideoImage.Source = _bitmap;

            _lastFrameW = w;
            _lastFrameH = h;
        }

        /// <summary>
        /// UI 线程（16ms 定时器触发）：读取最新帧 + 显示亮度结果
        /// 分析由独立线程 RunAnalysis 完成，此处非阻塞
        /// </summary>
        private void UpdateFrame()
        {
            // While disconnected, the else branch paints white and locks the test buttons.
            if (DataManager.Instance.tc_connected_status)
            {
                IntPtr framePtr = RC150.GetCurrentFrameInfo(out int captureWidth, out int captureHeight);
                // An empty pointer or non-positive size ends the tick here, which also skips the
                // button guidance, parameter labels and bitrate sampling below.
                if (framePtr == IntPtr.Zero || captureWidth <= 0 || captureHeight <= 0)
                    return;

                EnsureBuffers(captureWidth, captureHeight);
                int frameBytes = captureWidth * captureHeight * 3;
                // The device frame is read once; everything after this works on _frameSnapshot.
                System.Runtime.InteropServices.Marshal.Copy(framePtr, _frameSnapshot, 0, frameBytes);

                // 分析开关
                bool analysisOn = AnalysisEnabled.IsChecked == true;

                // 帧计数
                _displayFrameCount++;

                if (analysisOn)
                {
                    // 触发分析线程（每 N 帧一次，且上一帧分析已完成）
                    if (_displayFrameCount % ANALYSIS_EVERY_N_FRAMES == 0 && !_analysisRunning)
                    {
                        // A separate input copy lets the next tick overwrite _frameSnapshot while
                        // the worker still reads its frame.
                        Buffer.BlockCopy(_frameSnapshot, 0, _analysisInput, 0, frameBytes);
                        // Pass the size and buffers as locals, so the work item analyses the frame
                        // it was given even if a later tick changes the frame size and
                        // EnsureBuffers replaces the buffers.
                        int capturedW = captureWidth;
                        int capturedH = captureHeight;
                        byte[] capturedInput = _analysisInput;
                        byte[] capturedOutput = _analysisOutput;
                        // Raised before queueing so the next tick cannot queue a second analysis
                        // before this one starts.
                        _analysisRunning = true;

                        System.Threading.ThreadPool.QueueUserWorkItem(_ =>
                        {
                            try { RunAnalysis(capturedW, capturedH, capturedInput, capturedOutput); }
                            catch (Exception ex)
                            {
                                Debuger.Error(DebugLogEnum.GAMESERVICE, "分析线程异常: " + ex.Message);
                            }
                            finally
                            {
                                // Cleared even after an exception; otherwise no further analysis
                                // would ever be queued.
                                _analysisRunning = false;
                            }
                        });
                    }

                    // 只要有结果就显示标记帧（避免跳帧导致视频条纹）
                    if (_hasNewResult)
                    {
                        // Without a new result _displayBuffer keeps the previous marked frame, so
                        // the display repeats it rather than mixing in raw frames.
                        Buffer.BlockCopy(_analysisOutput, 0, _displayBuffer, 0, frameBytes);
                    }

                    // 读取分析线程的亮度结果（非阻塞，volatile 读取）
                    var result = _latestResult;
                    // The volatile field is read once into a local so all fields shown and summed
                    // come from the same result.
                    if (result != null && _hasNewResult)
                    {
                        TxtLeftMean.Text = $"左半区均值: {result.LeftMean:F2} ({result.LeftCount})";
                        TxtRightMean.Text = $"右半区均值: {result.RightMean:F2} ({result.RightCount})";
                        TxtTargetCount.Text = $"累计目标数量: {result.TotalUniqueTargets}";
                        TxtFrameIndex.Text = $"帧序号: {result.FrameIndex}";

                        // 检测模式：累计数据
                        if (_detectMode)
                        {
                            // Both counters rise together, so the report's frame count and frame
                            // rate use the same number of results.
                            _detectFrameCount++;
                            _detectAnalysisCount++;
                            _detectSumLeftMean += result.LeftMean;
                            // The target mean takes the brighter half: LeftMean 40 with LeftCount
                            // 2 and RightCount 0 adds 40, while a frame with no targets on either
                            // side adds nothing.
                            if (result.RightCount > 0 || result.LeftCount > 0)
                            {
                                _detectSumRightMean += Math.Max(result.RightMean, result.LeftMean);
                                _detectRightMeanCount++;
                            }
                        }

                        // 环境光检测：检查飞行区域是否有目标
                        if (_envLightMode)
                        {
                            if (result.LeftCount > 0 || result.RightCount > 0)
                                _envLightHasTarget = true;
                        }

                        if (CsvEnabled.IsChecked == true)
                            WriteCsvLine(result);

                        // Cleared only after the UI has used the result; the next one arrives when
                        // RunAnalysis raises the flag again.
                        _hasNewResult = false;
                    }
                }
                else
                {
                    // 分析关闭：直接显示原始帧 + 清零显示
                    using (Mat srcWrap = Mat.FromPixelData(captureHeight, captureWidth, MatType.CV_8UC3, _frameSnapshot))
                    {
                        // Flipping both axes turns the frame 180 degrees, the same turn
                        // RunAnalysis applies, so switching analysis off does not turn the picture
                        // over.
                        Cv2.Flip(srcWrap, srcWrap, FlipMode.XY);
                        System.Runtime.InteropServices.Marshal.Copy(srcWrap.Data, _displayBuffer, 0, frameBytes);
                    }
                    TxtLeftMean.Text = "左半区均值: --";
                    TxtRightMean.Text = "右半区均值: --";
                    TxtFrameIndex.Text = "帧序号: --";
                    TxtTargetCount.Text = "累计目标数量: 0";
                }

                // 统一渲染：analysisOn 时由分析块处理，否则原始帧
                _bitmap.Lock();
                // The back buffer is written only between Lock and Unlock, and AddDirtyRect over
                // the whole frame makes WPF redraw it.
                Marshal.Copy(_displayBuffer, 0, _bitmap.BackBuffer, frameBytes);
                _bitmap.AddDirtyRect(new Int32Rect(0, 0, captureWidth, captureHeight));
                _bitmap.Unlock();
            }
            else
            {
                // The stride is three bytes per pixel of the last known width, matching the size
                // of _whitePixels.
                _bitmap.WritePixels(new Int32Rect(0, 0, _lastFrameW, _lastFrameH), _whitePixels, _lastFrameW * 3, 0);
                TxtLeftMean.Text = "左半区均值: --";
                TxtRightMean.Text = "右半区均值: --";
                TxtFrameIndex.Text = "帧序号: --";
                // A test already running keeps its timer and buttons; only idle buttons are locked
                // while disconnected.
                if (!_detectMode && !_envLightMode)
                {
                    BtnDetectMode.IsEnabled = false;
                    BtnEnvLight.IsEnabled = false;
                    TxtDetectHint.Text = "请连接设备后使用";
                    TxtDetectHint.Visibility = Visibility.Visible;
                }
            }

            // 用户操作引导：连接成功后启用（环境光优先）
            if (DataManager.Instance.tc_connected_status && !_detectMode && !_envLightMode)
            {
                BtnEnvLight.IsEnabled = true;
                if (_envLightPassed)
                {
                    BtnDetectMode.IsEnabled = true;
                    TxtDetectHint.Visibility = Visibility.Collapsed;
                }
                else
                {
                    BtnDetectMode.IsEnabled = false;
                    TxtDetectHint.Text = "请先通过环境光检测";
                    TxtDetectHint.Visibility = Visibility.Visible;
                }
            }

            //显示参数
            Recording.Content = RC150.GetRecordFlag() ? "视频录制中..." : "";
            TxtShutterCur.Text = DataManager.Instance.ShutterReadValue;
            TxtISOCur.Text = DataManager.Instance.ISOReadValue;
            TxtModeCur.Text = DataManager.Instance.ModeReadValue;
            int bps = DataManager.Instance.VideoBitrateBps;
            // Example: 2500000 shows as 2.50 Mbps, 1500 as 1.5 Kbps, and 0 or less as --.
            if (bps >= 1000000)
                TxtBitrate.Text = $"码率: {bps / 1000000.0:F2} Mbps";
            else if (bps >= 1000)
                TxtBitrate.Text = $"码率: {bps / 1000.0:F1} Kbps";
            else if (bps > 0)
                TxtBitrate.Text = $"码率: {bps} bps";
            else
                TxtBitrate.Text = "码率: --";

            // 检测模式：累计码率样本，码率为 0 时计为断流
            if (_detectMode)
            {
                // Sampled once per UI tick, so a zero reading that lasts across several ticks adds
                // one dropout for each of them.
                if (bps > 0)
                    _detectBitrateList.Add(bps);
                else
                    _detectZeroBitrateCount++;
            }
        }

        /// <summary>
        /// 分析线程执行体：Mat 转换 + BrightnessAnalyzer.ProcessFrame + 拷贝标记帧
        /// </summary>
        private void RunAnalysis(int w, int h, byte[] input, byte[] output)
        {
            // Same three-bytes-per-pixel size the UI thread used when it filled this input buffer.
            int frameBytes = w * 3 * h;

            using (Mat srcMat = Mat.FromPixelData(h, w, MatType.CV_8UC3, input))
            using (Mat workMat = new Mat())
            {
                // Flipped in place on the input before conversion, giving the same 180 degree turn
                // as the raw display path.
                Cv2.Flip(srcMat, srcMat, FlipMode.XY);
                // BGR2RGB only swaps the first and third channels. The analyzer sees swapped
                // channels, and the second swap below restores the input order for display.
                Cv2.CvtColor(srcMat, workMat, ColorConversionCodes.BGR2RGB);

                // The same Mat is passed as source and output, so the analyzer's markings are
                // drawn onto the frame it analysed.
                FrameResult result = _analyzer.ProcessFrame(workMat, workMat);

                Cv2.CvtColor(workMat, workMat, ColorConversionCodes.BGR2RGB);
                System.Runtime.InteropServices.Marshal.Copy(workMat.Data, output, 0, frameBytes);

                // The result is stored only after the marked frame is in output, and the flag is
                // raised last. When UpdateFrame sees the flag, the output buffer is complete.
                _latestResult = result;
                _hasNewResult = true;
            }
        }

        /// <summary>
        /// 写入一行 CSV，首次写入时创建文件和表头
        /// </summary>
        private void WriteCsvLine(FrameResult result)
        {
            // Errors are only logged. If opening failed, _csvWriter stays null and the next call
            // tries to create the file again.
            try
            {
                if (_csvWriter == null)
                {
                    // The name carries the local time to the second; the append argument is false,
                    // so an existing file with the same name is overwritten.
                    _csvPath = $"brightness_{DateTime.Now:yyyyMMdd_HHmmss}.csv";
                    _csvWriter = new StreamWriter(_csvPath, false, System.Text.Encoding.UTF8);
                    _csvWriter.WriteLine("Frame_Index,Left_Mean,Right_Mean,Left_Count,Right_Count,Total_Targets");
                    Debuger.Log(DebugLogEnum.GAMESERVICE, "CSV导出开始: " + _csvPath);
                }

                string line = $"{result.FrameIndex},{result.LeftMean:F4},{result.RightMean:F4}," +
                              $"{result.LeftCount},{result.RightCount},{result.TotalUniqueTargets}";
                _csvWriter.WriteLine(line);
                // Flushing each line puts every row on disk even if the writer is never closed.
                _csvWriter.Flush();
            }
            catch (Exception ex)
            {
                Debuger.Error(DebugLogEnum.GAMESERVICE, "CSV写入失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Ignored while a detection runs and refused until the environment-light test has passed.
        /// </summary>
        private void OnStartDetectMode(object sender, RoutedEventArgs e)
        {
            if (_detectMode)
                return;

            if (!_envLightPassed)
            {
                MessageBox.Show("请先通过环境光检测", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // 自动开启分析
            AnalysisEnabled.IsChecked = true;

            // 重置目标计数
            _analyzer?.Reset();
            TxtTargetCount.Text = "累计目标数量: 0";

            // 重置检测累计数据
            _detectFrameCount = 0;
            _detectSumLeftMean = 0;
            _detectSumRightMean = 0;
            _detectRightMeanCount = 0;
            _detectBitrateList.Clear();
            _detectZeroBitrateCount = 0;
            _detectAnalysisCount = 0;
            _detectAnalysisStart = DateTime.Now;

            _detectStartTime = DateTime.Now;
            _detectMode = true;

            BtnDetectMode.IsEnabled = false;
            BtnDetectMode.Content = "检测中...";

            // A new timer is created for each run; DetectTimerTick stops it and removes its
            // handler when the run ends.
            _detectTimer = new DispatcherTimer();
            _detectTimer.Interval = TimeSpan.FromSeconds(1);
            _detectTimer.Tick += DetectTimerTick;
            _detectTimer.Start();
        }

        private void DetectTimerTick(object sender, EventArgs e)
        {
            // Elapsed time is truncated to whole seconds: at 29.7 s elapsed is 29 and 1s is shown.
            // The run ends on the first tick with 30 or more seconds elapsed.
            int elapsed = (int)(DateTime.Now - _detectStartTime).TotalSeconds;
            int remaining = DETECT_DURATION_SEC - elapsed;

            if (remaining > 0)
            {
                TxtDetectCountdown.Text = $"{remaining}s";
                return;
            }

            // 倒计时结束
            _detectTimer.Stop();
            _detectTimer.Tick -= DetectTimerTick;
            // Cleared before the modal dialog opens, because the UI timer keeps ticking during
            // ShowDialog and would otherwise keep adding samples.
            _detectMode = false;
            TxtDetectCountdown.Text = "";
            BtnDetectMode.IsEnabled = true;
            BtnDetectMode.Content = "开始检测(30s)";

            ShowDetectResult();
        }

        /// <summary>
        /// 汇总检测数据，弹出检测结果窗口
        /// </summary>
        private void ShowDetectResult()
        {
            // 计算累计指标
            // Left mean is averaged over every analysed frame, while the target mean only covers
            // frames with targets. The two averages have different bases.
            double avgLeftMean = _detectFrameCount > 0 ? _detectSumLeftMean / _detectFrameCount : 0;
            // Zero when no frame had targets; the brightness result is then replaced by no data
            // below.
            double avgRightMean = _detectRightMeanCount > 0 ? _detectSumRightMean / _detectRightMeanCount : 0;

            // 码率统计（与断流数据分开）
            double avgBitrate = 0;
            double bitrateVariation = 0.0;
            if (_detectBitrateList.Count > 0)
            {
                double sumBitrate = 0;
                foreach (int b in _detectBitrateList)
                    sumBitrate += b;
                avgBitrate = sumBitrate / _detectBitrateList.Count;

                // Population coefficient of variation: samples 1000 and 3000 give mean 2000,
                // standard deviation 1000 and a value of 0.50, which does not exceed the 0.5
                // limit.
                if (avgBitrate > 0 && _detectBitrateList.Count > 1)
                {
                    double sumSqDiff = 0;
                    foreach (int b in _detectBitrateList)
                    {
                        double diff = b - avgBitrate;
                        sumSqDiff += diff * diff;
                    }
                    double variance = sumSqDiff / _detectBitrateList.Count;
                    double stdDev = Math.Sqrt(variance);
                    bitrateVariation = stdDev / avgBitrate;  // 变异系数: σ/μ
                }
            }

            // 获取累计目标数量 + 反弹检测
            int totalPellets = 0;
            bool hasRebound = false;
            // Target count and rebound come from the most recent result, which holds the
            // analyzer's totals since the Reset at detection start; no result at all leaves 0 and
            // false.
            var lastResult = _latestResult;
            if (lastResult != null)
            {
                totalPellets = lastResult.TotalUniqueTargets;
                hasRebound = lastResult.HasRebound;
            }

            // 格式化平均码率（用于显示）
            string bitrateText;
            // Same unit steps as the live bitrate label, applied to the average.
            if (avgBitrate >= 1000000)
                bitrateText = $"{avgBitrate / 1000000.0:F2} Mbps";
            else if (avgBitrate >= 1000)
                bitrateText = $"{avgBitrate / 1000.0:F1} Kbps";
            else if (avgBitrate > 0)
                bitrateText = $"{avgBitrate:F0} bps";
            else
                bitrateText = "无数据";

            // 码率稳定性 + 断流检测
            bool bitrateUnstable = bitrateVariation > 0.5;
            // Any single zero reading during the run counts as abnormal.
            bool hasZeroBitrate = _detectZeroBitrateCount > 0;

            bool hasAbnormal = bitrateUnstable || hasZeroBitrate;

            // 亮度判定
            double greenThreshold = ConfigManager.Instance.GreenThreshold;
            double redThreshold = ConfigManager.Instance.RedThreshold;
            string lumResult;
            Brush lumBrush;
            // With GreenThreshold 100 and RedThreshold 60, an average of 120 passes, 80 warns and
            // 50 fails.
            if (avgRightMean >= greenThreshold)
            {
                lumResult = "合格";
                lumBrush = Brushes.Green;
            }
            else if (avgRightMean >= redThreshold)
            {
                lumResult = "警告";
                lumBrush = Brushes.DarkOrange;
            }
            else
            {
                lumResult = "不合格";
                lumBrush = Brushes.Red;
            }

            // 没有采样到目标时无亮度数据
            if (_detectRightMeanCount == 0)
            {
                // Overrides the threshold result, because with no target frames the average is 0
                // and would otherwise read as a fail.
                lumResult = "无数据";
                lumBrush = Brushes.Gray;
            }

            // 创建结果窗口
            var dlg = new Window
            {
                Title = "检测结果",
                Width = 400,
                Height = 520,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this,
                ResizeMode = ResizeMode.NoResize
            };

            var stack = new StackPanel { Margin = new Thickness(16) };
            stack.Children.Add(new TextBlock { Text = $"===== 检测报告 =====", FontWeight = FontWeights.Bold, FontSize = 14, Margin = new Thickness(0, 0, 0, 2) });
            stack.Children.Add(new TextBlock { Text = $"测试结论仅供参考，最终结果以检录为准", Foreground = Brushes.Black, FontWeight = FontWeights.Bold, FontSize = 11, Margin = new Thickness(0, 0, 0, 10) });

            // 弹丸数量检查
            int minPellets = ConfigManager.Instance.MinTargetCount;
            // Passes when the total equals the minimum.
            bool pelletsOk = totalPellets >= minPellets;
            stack.Children.Add(new TextBlock
            {
                Text = $"累计目标数量:　　{totalPellets}　(要求>={minPellets}) {(pelletsOk ? "达标" : "不达标")}",
                FontWeight = FontWeights.Bold,
                Foreground = pelletsOk ? Brushes.Green : Brushes.Red
            });

            // Measured when the dialog is built, so the duration slightly exceeds the 30-second
            // run.
            double analysisDuration = (DateTime.Now - _detectAnalysisStart).TotalSeconds;
            double actualFps = analysisDuration > 0 ? _detectAnalysisCount / analysisDuration : 0;
            stack.Children.Add(new TextBlock { Text = $"分析帧数:　　　　{_detectFrameCount}" });
            stack.Children.Add(new TextBlock { Text = $"实际分析帧率:　　{actualFps:F1} fps" });
            stack.Children.Add(new TextBlock { Text = $"平均左半区均值:　{avgLeftMean:F2}" });

            // ── 亮度 ──
            stack.Children.Add(new Separator { Margin = new Thickness(0, 8, 0, 8) });
            stack.Children.Add(new TextBlock { Text = $"亮度评估", FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 4) });
            stack.Children.Add(new TextBlock { Text = $"运动目标平均亮度: {avgRightMean:F2}　(采样 {_detectRightMeanCount} 帧)" });
            stack.Children.Add(new TextBlock
            {
                Text = $"判定结果:　　　　[ {lumResult} ]　(绿>={greenThreshold} 黄>={redThreshold} 红<{redThreshold})",
                Foreground = lumBrush,
                FontWeight = FontWeights.Bold,
                FontSize = 13,
                Margin = new Thickness(0, 4, 0, 0)
            });

            // ── 反弹 ──
            stack.Children.Add(new Separator { Margin = new Thickness(0, 8, 0, 8) });
            stack.Children.Add(new TextBlock
            {
                Text = hasRebound ? $"反弹检测:　　　　检测到反弹!" : $"反弹检测:　　　　未检测到反弹",
                Foreground = hasRebound ? Brushes.Red : Brushes.Green,
                FontWeight = FontWeights.Bold
            });

            // ── 传输质量（码率稳定性 + 断流）──
            stack.Children.Add(new Separator { Margin = new Thickness(0, 8, 0, 8) });
            stack.Children.Add(new TextBlock { Text = $"传输质量", FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 4) });
            stack.Children.Add(new TextBlock { Text = $"平均码率:　　　　{bitrateText}" });
            stack.Children.Add(new TextBlock
            {
                Text = $"码率波动系数:　　{bitrateVariation:F2}　(阈值: 0.50)",
                Foreground = bitrateUnstable ? Brushes.Red : Brushes.Green,
                FontWeight = bitrateUnstable ? FontWeights.Bold : FontWeights.Normal
            });
            stack.Children.Add(new TextBlock
            {
                Text = $"断流次数:　　　　{_detectZeroBitrateCount}",
                Foreground = hasZeroBitrate ? Brushes.Red : Brushes.Green,
                FontWeight = hasZeroBitrate ? FontWeights.Bold : FontWeights.Normal
            });

            // Either an unstable bitrate or any dropout turns the transmission verdict red and
            // lists each cause found.
            if (hasAbnormal)
            {
                string abnormalMsg = "";
                if (bitrateUnstable) abnormalMsg += $"码率波动系数 {bitrateVariation:F2} 超过阈值 0.50，传输不稳定！\n";
                if (hasZeroBitrate) abnormalMsg += $"检测到 {_detectZeroBitrateCount} 次断流，请检查链路连接！";
                stack.Children.Add(new TextBlock
                {
                    Text = abnormalMsg,
                    Foreground = Brushes.Red,
                    FontWeight = FontWeights.Bold,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 4, 0, 0)
                });
            }
            else
            {
                stack.Children.Add(new TextBlock
                {
                    Text = "传输质量良好",
                    Foreground = Brushes.Green,
                    FontWeight = FontWeights.Bold,
                    Margin = new Thickness(0, 4, 0, 0)
                });
            }

            // 确定按钮
            var btnOk = new Button { Content = "确定", Width = 80, Height = 28, Margin = new Thickness(0, 12, 0, 0) };
            btnOk.Click += (s, ev) => dlg.Close();
            stack.Children.Add(btnOk);

            dlg.Content = stack;
            // Modal; the timer-driven display keeps updating behind it.
            dlg.ShowDialog();
        }

        private void OnStartEnvLightTest(object sender, RoutedEventArgs e)
        {
            // Refused while either test runs, so the two tests never overlap.
            if (_envLightMode || _detectMode)
                return;

            // 自动开启分析
            AnalysisEnabled.IsChecked = true;

            // Cleared at start so only targets seen in this window fail the test.
            _envLightHasTarget = false;
            _envLightStartTime = DateTime.Now;
            _envLightMode = true;

            BtnEnvLight.IsEnabled = false;
            BtnEnvLight.Content = "检测中...";
            // Detection stays locked while the environment test runs.
            BtnDetectMode.IsEnabled = false;

            TxtEnvLightStatus.Text = $"{ENV_LIGHT_DURATION_SEC}s";
            TxtEnvLightStatus.Foreground = Brushes.OrangeRed;

            _envLightTimer = new DispatcherTimer();
            _envLightTimer.Interval = TimeSpan.FromSeconds(1);
            _envLightTimer.Tick += EnvLightTimerTick;
            _envLightTimer.Start();
        }

        private void EnvLightTimerTick(object sender, EventArgs e)
        {
            // Same whole-second countdown as DetectTimerTick, here over three seconds.
            int elapsed = (int)(DateTime.Now - _envLightStartTime).TotalSeconds;
            int remaining = ENV_LIGHT_DURATION_SEC - elapsed;

            if (remaining > 0)
            {
                TxtEnvLightStatus.Text = $"{remaining}s";
                return;
            }

            _envLightTimer.Stop();
            _envLightTimer.Tick -= EnvLightTimerTick;
            _envLightMode = false;

            BtnEnvLight.IsEnabled = true;
            BtnEnvLight.Content = "环境光检测(3s)";
            // Re-enabled even after a failure; OnStartDetectMode still checks _envLightPassed, and
            // the next UpdateFrame tick sets the button from that flag.
            BtnDetectMode.IsEnabled = true;

            // Passes only when no consumed result in the window had a target in either half.
            if (!_envLightHasTarget)
            {
                _envLightPassed = true;
                TxtEnvLightStatus.Text = "通过";
                TxtEnvLightStatus.Foreground = Brushes.Green;
                TxtDetectHint.Visibility = Visibility.Collapsed;
                MessageBox.Show("环境光检测通过\n\n3秒内飞行区域未检测到任何目标。", "检测结果", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                _envLightPassed = false;
                TxtEnvLightStatus.Text = "未通过";
                TxtEnvLightStatus.Foreground = Brushes.Red;
                TxtDetectHint.Text = "请先通过环境光检测";
                TxtDetectHint.Visibility = Visibility.Visible;
                MessageBox.Show("环境光检测未通过\n\n3秒内飞行区域检测到目标，请调整环境光后重试。", "检测结果", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void OnResetFrameCount(object sender, RoutedEventArgs e)
        {
            // Clears the analyzer's cumulative counts; the detection accumulators are left as they
            // are.
            _analyzer?.Reset();
            TxtTargetCount.Text = "累计目标数量: 0";

            // 关闭 CSV 文件（下次有数据写入时会重新创建新文件）
            if (_csvWriter != null)
            {
                // Closing ends the current file; WriteCsvLine opens a new timestamped file on its
                // next call.
                _csvWriter.Close();
                _csvWriter = null;
                Debuger.Log(DebugLogEnum.GAMESERVICE, "CSV导出结束: " + _csvPath);
            }

            Debuger.Log(DebugLogEnum.GAMESERVICE, "帧计数已重置");
        }

        // 一键切换为推荐测试参数：手动挡 + ISO6 + 快门 1/1000
        // 三条指令通过 PostEvent 依次投递：模式→快门→ISO
        private void OnApplyTestParams(object sender, RoutedEventArgs e)
        {
            // The controls are set to the values being sent, and the op codes match those used by
            // OnSetMode (6), OnSetShutter (0) and OnSetISO (2). The three events are posted in
            // that order.
            ModeInput.SelectedIndex = 1;  // 手动挡
            var modeEvt = new CameraSettingEvent { op = 6, data = 1 };
            ThreadPool.Video2025PortLoop.PostEvent(modeEvt);

            ShutterInput.Text = "1000";  // 1/1000
            var shutterEvt = new CameraSettingEvent { op = 0, data = 1000 };
            ThreadPool.Video2025PortLoop.PostEvent(shutterEvt);

            // Because ISO items are 0 to 23 in order, index 6 selects the value 6 that isoEvt
            // sends.
            ISOInput.SelectedIndex = 6;  // ISO 6
            var isoEvt = new CameraSettingEvent { op = 2, data = 6 };
            ThreadPool.Video2025PortLoop.PostEvent(isoEvt);

            Debuger.Log(DebugLogEnum.GAMESERVICE, "一键切换测试参数: 手动挡 / ISO 6档 / 快门 1/1000");
        }

        /// <summary>
        /// 初始化时钟线程
        /// </summary>
        private static void InitTimerThread()
        {
            // Runs for the life of the process on a pool thread. The loop collection is read again
            // each round, so loops added later also get ticks, and every loop receives the same
            // TimerTickEvent instance.
            Task.Run(() =>
            {
                // 每20ms发一个时钟消息
                while (true)
                {
                    TimerTickEvent tEvent = new TimerTickEvent();
                    foreach (var eventLoop in ThreadPool.Instance.GetAllEventLoop().Values)
                        eventLoop.PostEvent(tEvent);
                    Thread.Sleep(20);
                }
            });
        }

        // 参数设置
        private void OnSetShutter(object sender, RoutedEventArgs e)
        {
            // Text that is not a valid uint, such as an empty box, sends nothing.
            if (!uint.TryParse(ShutterInput.Text, out uint _))
                return;

            var shutterEvent = new CameraSettingEvent();
            shutterEvent.op = 0;
            shutterEvent.data = uint.Parse(ShutterInput.Text);

            ThreadPool.Video2025PortLoop.PostEvent(shutterEvent);
        }

        private void OnReadShutter(object sender, RoutedEventArgs e)
        {
            // Read requests send data 0; op 1 pairs with set op 0 for the shutter, as op 3 pairs
            // with op 2 for ISO and op 7 with op 6 for mode.
            var shutterEvent = new CameraSettingEvent();
            shutterEvent.op = 1;
            shutterEvent.data = 0;
            ThreadPool.Video2025PortLoop.PostEvent(shutterEvent);
        }

        private void OnSetISO(object sender, RoutedEventArgs e)
        {
            // SelectedItem holds a boxed uint added by the constructor, so the cast unboxes it
            // directly.
            var isoEvent = new CameraSettingEvent
            {
                op = 2,
                data = (uint)ISOInput.SelectedItem
            };
            ThreadPool.Video2025PortLoop.PostEvent(isoEvent);
        }

        private void OnReadISO(object sender, RoutedEventArgs e)
        {
            var isoEvent = new CameraSettingEvent();
            isoEvent.op = 3;
            isoEvent.data = 0;
            ThreadPool.Video2025PortLoop.PostEvent(isoEvent);
        }

        private void OnPing(object sender, RoutedEventArgs e)
        {
            var pingEvent = new CameraSettingEvent();
            pingEvent.op = 4;
            pingEvent.data = 0;
            ThreadPool.Video2025PortLoop.PostEvent(pingEvent);
        }

        private void OnSetMode(object sender, RoutedEventArgs e)
        {
            // The combo's index is sent as the mode value, 0 or 1.
            var modeEvent = new CameraSettingEvent
            {
                op = 6,
                data = (uint)ModeInput.SelectedIndex
            };
            ThreadPool.Video2025PortLoop.PostEvent(modeEvent);
        }

        private void OnReadMode(object sender, RoutedEventArgs e)
        {
            var modeEvent = new CameraSettingEvent();
            modeEvent.op = 7;
            modeEvent.data = 0;
            ThreadPool.Video2025PortLoop.PostEvent(modeEvent);
        }

        private void OnRecord(object sender, RoutedEventArgs e)
        {
            var recordEvent = new CameraSettingEvent();
            // Recording uses named VideoCameraSettingOp values instead of the numeric op codes
            // used by the other handlers.
            recordEvent.op = (int)VideoCameraSettingOp.START_RECORD_VIDEO;
            recordEvent.data = 0;
            ThreadPool.Video2025PortLoop.PostEvent(recordEvent);
        }

        private void OnStopRecord(object sender, RoutedEventArgs e)
        {
            var recordEvent = new CameraSettingEvent();
            recordEvent.op = (int)VideoCameraSettingOp.STOP_RECORD_VIDEO;
            recordEvent.data = 0;
            ThreadPool.Video2025PortLoop.PostEvent(recordEvent);
        }

        // 纯文本：数字输入过滤
        private void TextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Only the newly typed text is tested, not the whole box contents; any non-digit
            // character is swallowed by marking the event handled.
            var regex = new Regex("^[0-9]+$");
            e.Handled = !regex.IsMatch(e.Text);
        }

        // 文本带小数点：数字和小数点输入过滤
        private void TextBox_PreviewDecimalInput(object sender, TextCompositionEventArgs e)
        {
            // Each typed chunk is tested alone, so dots are accepted wherever and however often
            // they are typed.
            var regex = new Regex("^[0-9.]+$");
            e.Handled = !regex.IsMatch(e.Text);
        }
    }
}
