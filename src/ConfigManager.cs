/*
 * Holds image analysis parameters and brightness thresholds in a singleton that starts from
 * built-in defaults. LoadConfig reads a comma-separated text file. The file's second line supplies
 * ten analysis integers, and its fourth line supplies the green and red thresholds plus an
 * optional minimum count. A missing file, a short file or a short row leaves the affected values
 * unchanged. ToBrightnessConfig copies only the analysis fields into a BrightnessConfig, so it
 * reflects file values only when called after LoadConfig.
 */
using System;
using System.IO;
using FacgtoryTC;

public class ConfigManager
{
    private static ConfigManager m_instance;
    /// <summary>
    /// Created on first access and reused afterwards.
    /// </summary>
    public static ConfigManager Instance
    {
        get
        {
            if (m_instance == null)
            {
                m_instance = new ConfigManager();
            }
            return m_instance;
        }
    }

    /// <summary>程序工作模式: 1=学生模式</summary>
    public int SettingMode = 1;

    // ===== 视频分析参数 (对应BrightnessConfig的扩展字段) =====
    public int LowerH = 35;
    public int LowerS = 10;
    public int LowerV = 10;
    public int UpperH = 90;
    public int UpperS = 255;
    public int UpperV = 255;
    public int ErodeIterations = 1;
    public int DilateIterations = 2;
    public int MinContourArea = 20;
    public int GaussianKSize = 5;

    /// <summary>绿灯均值阈值(大于等于此值为绿灯)</summary>
    public double GreenThreshold = 50;
    /// <summary>红灯均值阈值(小于此值为红灯)</summary>
    public double RedThreshold = 40;
    /// <summary>最少弹丸数量</summary>
    public int MinTargetCount = 30;

    /// <summary>
    /// Returns early with defaults when the file is absent; the file's first and third lines are
    /// never read.
    /// </summary>
    public void LoadConfig(string csvpath)
    {
        Debuger.Log(DebugLogEnum.GAMESERVICE, $"工作模式: 学生模式(SettingMode={SettingMode})");
        if (!File.Exists(csvpath))
        {
            Debuger.Warning(DebugLogEnum.GAMESERVICE, "config.txt不存在，使用默认参数");
            return;
        }

        // Indices are zero-based, so lines[1] is the second line of the file and lines[3] the
        // fourth.
        string[] lines = File.ReadAllLines(csvpath);

        // 第2行：分析参数
        if (lines.Length >= 2)
        {
            try
            {
                string[] fields = lines[1].Split(',');
                // At least ten columns are required; any columns beyond the tenth are ignored.
                if (fields.Length >= 10)
                {
                    // Fields are assigned one at a time, so a bad value in the seventh column
                    // leaves the first six already updated while the rest keep their old values.
                    LowerH = int.Parse(fields[0].Trim());
                    LowerS = int.Parse(fields[1].Trim());
                    LowerV = int.Parse(fields[2].Trim());
                    UpperH = int.Parse(fields[3].Trim());
                    UpperS = int.Parse(fields[4].Trim());
                    UpperV = int.Parse(fields[5].Trim());
                    ErodeIterations = int.Parse(fields[6].Trim());
                    DilateIterations = int.Parse(fields[7].Trim());
                    MinContourArea = int.Parse(fields[8].Trim());
                    GaussianKSize = int.Parse(fields[9].Trim());
                    // Forces an odd kernel size: 4 becomes 5 and 0 becomes 1, while an odd value
                    // such as 5 is kept.
                    if (GaussianKSize % 2 == 0) GaussianKSize++;
                    Debuger.Log(DebugLogEnum.GAMESERVICE,
                        $"分析参数: HSV[{LowerH},{LowerS},{LowerV}]-[{UpperH},{UpperS},{UpperV}] " +
                        $"Erode={ErodeIterations} Dilate={DilateIterations} MinArea={MinContourArea} Gaussian={GaussianKSize}");
                }
                else
                {
                    Debuger.Warning(DebugLogEnum.GAMESERVICE, "分析参数列数不足，使用默认值");
                }
            }
            catch (Exception ex)
            {
                Debuger.Warning(DebugLogEnum.GAMESERVICE, "分析参数解析失败，使用默认值: " + ex.Message);
            }
        }

        // 第4行：绿灯阈值,红灯阈值,弹丸数量
        if (lines.Length >= 4)
        {
            try
            {
                string[] fields = lines[3].Split(',');
                // Three or more columns set all three values, and exactly two columns set only the
                // thresholds and keep MinTargetCount. Fewer than two columns change nothing and
                // log nothing.
                if (fields.Length >= 3)
                {
                    GreenThreshold = double.Parse(fields[0].Trim());
                    RedThreshold = double.Parse(fields[1].Trim());
                    MinTargetCount = int.Parse(fields[2].Trim());
                    Debuger.Log(DebugLogEnum.GAMESERVICE,
                        $"亮度阈值: 绿灯>={GreenThreshold} 红灯<{RedThreshold} 弹丸数量>={MinTargetCount}");
                }
                else if (fields.Length >= 2)
                {
                    GreenThreshold = double.Parse(fields[0].Trim());
                    RedThreshold = double.Parse(fields[1].Trim());
                    Debuger.Log(DebugLogEnum.GAMESERVICE,
                        $"亮度阈值: 绿灯>={GreenThreshold} 红灯<{RedThreshold} 弹丸数量>={MinTargetCount}(默认)");
                }
            }
            catch (Exception ex)
            {
                Debuger.Warning(DebugLogEnum.GAMESERVICE, "亮度阈值解析失败，使用默认值: " + ex.Message);
            }
        }
        else
        {
            Debuger.Log(DebugLogEnum.GAMESERVICE,
                $"config.txt无亮度阈值行，使用默认值: 绿灯>={GreenThreshold} 红灯<{RedThreshold}");
        }
    }

    /// <summary>
    /// 将当前参数转为BrightnessConfig应用到分析管线
    /// </summary>
    public BrightnessConfig ToBrightnessConfig()
    {
        // Only the ten analysis fields are carried over; the thresholds and MinTargetCount are not
        // part of the result.
        return new BrightnessConfig
        {
            LowerH = LowerH,
            LowerS = LowerS,
            LowerV = LowerV,
            UpperH = UpperH,
            UpperS = UpperS,
            UpperV = UpperV,
            ErodeIterations = ErodeIterations,
            DilateIterations = DilateIterations,
            MinContourArea = MinContourArea,
            GaussianKSize = GaussianKSize
        };
    }
}
