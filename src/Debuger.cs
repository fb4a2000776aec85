/*
 * Static logger that builds each message from a level, a timestamp, a module tag and the message
 * parts. It passes the result to LogCallback when one is set, and writes it to the console
 * otherwise. Log, Warning and Error all go through LogParams, and setting enable to false drops
 * every message. DebugLogEnum supplies the module tags.
 */
using System;
using System.Security.Principal;

public static class Debuger
{
	public static bool enable = true;
    public static Action<LogType, string> LogCallback = null;

    static void LogParams(LogType type, string module, params string[] log)
    {
        if (!enable)
        {
            return;
        }

        if (log == null)
        {
            return;
        }

        // A null or empty first part drops the whole message silently, even when later parts have
        // text.
        if (log.Length > 0 && (log[0] == null || log[0] == ""))
        {
            return;
        }

        // Only an empty params array reaches this point and prints a notice instead of the
        // message.
        if (log.Length == 0)
        {
            Console.WriteLine("[" + module + "] " + "Log length can't be 0.");
            return;
        }

        // For a Warning from module "Game" with parts "a" and "b", the result is "[Warning] [MM-dd
        // HH:mm:ss:fff] [Game] a b " followed by CRLF.
        string str = "[" + type.ToString() + "] " + "[" + DateTime.Now.ToString("MM-dd HH:mm:ss:fff") + "] " + "[" + module + "] ";

        for (int i = 0; i < log.Length; i++)
        {
            str += log[i] + " ";
        }

        str += "\r\n";

        // When a callback is set, nothing is written to the console.
        if (LogCallback != null)
        {
            LogCallback(type, str);
        }
        else
        {
            switch (type)
            {
                case LogType.Log:
                    {
                        Console.WriteLine(str);
                    }
                    break;
                case LogType.Warning:
                    {
                        Console.WriteLine(str);
                    }
                    break;
                case LogType.Error:
                    {
                        Console.WriteLine(str);
                    }
                    break;
                default:
                    break;
            }
        }
    }

    public static void Log(string module, params string[] log)
    {
        LogParams(LogType.Log, module, log);
    }

    public static void Error(string module, params string[] log)
    {
        LogParams(LogType.Error, module, log);
    }

    public static void Warning(string module, params string[] log)
    {
        LogParams(LogType.Warning, module, log);
    }
}

public class DebugLogEnum
{
    public static string GAMESERVICE = "Game";
    public static string VIDEO2025 = "Video";
}
