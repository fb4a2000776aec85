/*
 * Lets tests drive the program's serial worker over a Linux pseudo-terminal. SerialLinkFixture
 * opens the pty, links its slave side as COM7, brings up the worker's event loop and a tick
 * thread, and collects the program's log lines. LinkDevice owns the master side: a background
 * thread appends every byte read to one growing buffer, which WaitBytes, NextFrame and Clear share
 * through a single read cursor. NextFrame checks each frame's header and both CRCs, and Reply
 * builds frames in the same layout, so tests can answer the worker as its receiver would.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Xunit;

/// <summary>
/// One frame the program wrote, checked on the way in.
/// </summary>
public class LinkFrame
{
    /// <summary>
    /// Receiver is byte 5, CmdSet byte 9 and CmdId byte 10 of the frame; Payload is everything from
    /// byte 11 up to the two CRC16 bytes.
    /// </summary>
    public byte CmdSet, CmdId, Receiver;
    public byte[] Payload;
}

/// <summary>
/// Plays the receiver on the master side of a pseudo-terminal whose slave side is linked as COMn
/// in the working folder: reads what the program writes and writes replies.
/// </summary>
public class LinkDevice
{
    [DllImport("libc", SetLastError = true)] private static extern int read(int fd, byte[] buf, IntPtr count);
    [DllImport("libc", SetLastError = true)] private static extern int write(int fd, byte[] buf, IntPtr count);
    [DllImport("libc", SetLastError = true)] private static extern int ioctl(int fd, ulong request, byte[] termios2);

    private readonly int m_fd;
    /// <summary>
    /// Every byte read from the master is kept here and never trimmed; m_pos is the cursor that the
    /// waits and Clear move forward, and both are guarded by locking m_bytes.
    /// </summary>
    private readonly List<byte> m_bytes = new List<byte>();
    private int m_pos;

    public LinkDevice(int fd)
    {
        m_fd = fd;
        new Thread(ReadLoop) { IsBackground = true }.Start();
    }

    private void ReadLoop()
    {
        byte[] buffer = new byte[4096];
        while (true)
        {
            // On 0 or an error the loop waits 10 ms and tries again rather than ending, so the
            // master is read for the fixture's whole life.
            int n = read(m_fd, buffer, (IntPtr)buffer.Length);
            if (n <= 0)
            {
                Thread.Sleep(10);
                continue;
            }
            lock (m_bytes)
            {
                m_bytes.AddRange(buffer.Take(n));
                // Wakes WaitBytes and NextFrame, which sleep in Monitor.Wait on this same object.
                Monitor.PulseAll(m_bytes);
            }
        }
    }

    public void Write(params byte[] data)
    {
        // A short write fails the test instead of being retried.
        Assert.Equal(data.Length, write(m_fd, data, (IntPtr)data.Length));
    }

    /// <summary>The output speed the program set on the port (TCGETS2 on the master reads the slave's).</summary>
    public uint Speed()
    {
        byte[] termios2 = new byte[44];
        Assert.Equal(0, ioctl(m_fd, 0x802C542A, termios2));
        // struct termios2 is 44 bytes: four 4-byte flag words, c_line and 19 control characters
        // fill the first 36, then come c_ispeed and, at offset 40, c_ospeed.
        return BitConverter.ToUInt32(termios2, 40);
    }

    /// <summary>Forgets what has come so far.</summary>
    public void Clear()
    {
        lock (m_bytes) m_pos = m_bytes.Count;
    }

    /// <summary>Waits for these bytes as they are, after what came before.</summary>
    public bool WaitBytes(byte[] expected, int timeoutMs = 5000)
    {
        var deadline = DateTime.Now.AddMilliseconds(timeoutMs);
        lock (m_bytes)
        {
            while (true)
            {
                // Only bytes after the cursor are searched; on a match the cursor jumps past it,
                // so any earlier unmatched bytes are skipped for later waits as well.
                for (int i = m_pos; i + expected.Length <= m_bytes.Count; i++)
                {
                    if (m_bytes.Skip(i).Take(expected.Length).SequenceEqual(expected))
                    {
                        m_pos = i + expected.Length;
                        return true;
                    }
                }
                var left = deadline - DateTime.Now;
                if (left <= TimeSpan.Zero)
                    return false;
                // Monitor.Wait gives up the lock until ReadLoop pulses or the remaining time runs
                // out, and then the search runs again from the cursor.
                Monitor.Wait(m_bytes, left);
            }
        }
    }

    /// <summary>The next whole frame, checked; null on timeout.</summary>
    public LinkFrame NextFrame(int timeoutMs)
    {
        var deadline = DateTime.Now.AddMilliseconds(timeoutMs);
        byte[] frame;
        lock (m_bytes)
        {
            while (true)
            {
                // Bytes before the next 0x55 are skipped for good.
                while (m_pos < m_bytes.Count && m_bytes[m_pos] != 0x55)
                    m_pos++;
                if (m_bytes.Count - m_pos >= 3)
                {
                    // The low 10 bits of the little-endian word in bytes 1 and 2 give the whole
                    // frame length, header and CRC16 included; for example 0x0E, 0x04 give 0x040E,
                    // which is length 14 with 1 in the top 6 bits.
                    int length = (m_bytes[m_pos + 1] | (m_bytes[m_pos + 2] << 8)) & 0x3FF;
                    if (m_bytes.Count - m_pos >= length)
                    {
                        frame = m_bytes.GetRange(m_pos, length).ToArray();
                        m_pos += length;
                        break;
                    }
                }
                var left = deadline - DateTime.Now;
                if (left <= TimeSpan.Zero)
                    return null;
                Monitor.Wait(m_bytes, left);
            }
        }
        // Above, a frame is cut out by its length alone; these asserts then fail the test on
        // anything the program framed wrongly: fewer than 11 header bytes plus 2 CRC bytes, a top
        // field other than 1, a bad CRC8, byte 4 other than 10 | (5 << 5), or a CRC16 not stored
        // low byte first.
        Assert.True(frame.Length >= 13);
        Assert.Equal(1, (frame[1] | (frame[2] << 8)) >> 10);
        Assert.Equal(CRCCheck_VideoSerialPort.GetCRC8(frame, 3), frame[3]);
        Assert.Equal(10 | (5 << 5), frame[4]);
        ushort crc16 = CRCCheck_VideoSerialPort.GetCRC16(frame, frame.Length - 2);
        Assert.Equal(crc16, frame[frame.Length - 2] | (frame[frame.Length - 1] << 8));
        return new LinkFrame { Receiver = frame[5], CmdSet = frame[9], CmdId = frame[10], Payload = frame[11..^2] };
    }

    /// <summary>Frames up to and including the first one that matches.</summary>
    public List<LinkFrame> FramesUntil(byte cmdSet, byte cmdId, int timeoutMs = 5000)
    {
        var deadline = DateTime.Now.AddMilliseconds(timeoutMs);
        var frames = new List<LinkFrame>();
        while (true)
        {
            // All calls share one deadline, and Math.Max keeps the timeout passed on from going
            // negative.
            var frame = NextFrame((int)Math.Max(0, (deadline - DateTime.Now).TotalMilliseconds));
            Assert.True(frame != null, $"no frame {cmdSet:X2}/{cmdId:X2}");
            frames.Add(frame);
            // The unmatched frames are returned too, which lets tests check the order of commands
            // or that one is absent.
            if (frame.CmdSet == cmdSet && frame.CmdId == cmdId)
                return frames;
        }
    }

    public LinkFrame WaitFrame(byte cmdSet, byte cmdId, int timeoutMs = 5000)
    {
        return FramesUntil(cmdSet, cmdId, timeoutMs).Last();
    }

    /// <summary>A reply framed as the program frames its commands.</summary>
    public static byte[] Reply(byte cmdSet, byte cmdId, params byte[] payload)
    {
        // The length counts 11 header bytes, the payload and 2 CRC bytes; with one payload byte it
        // is 14, stored as 0x0E in byte 1, while byte 2 gets the high length bits with the 1 at
        // bit 2, giving 0x04.
        int length = 13 + payload.Length;
        byte[] frame = new byte[length];
        frame[0] = 0x55;
        frame[1] = (byte)length;
        frame[2] = (byte)((length >> 8) | (1 << 2));
        frame[3] = CRCCheck_VideoSerialPort.GetCRC8(frame, 3);
        // Bytes 4 and 5 are swapped from the program's own frames, so the reply carries 14 in byte
        // 4 and 10 | (5 << 5) in byte 5; bytes 6 and 7 stay zero.
        frame[4] = 14;
        frame[5] = 10 | (5 << 5);
        frame[8] = 0x80;
        frame[9] = cmdSet;
        frame[10] = cmdId;
        payload.CopyTo(frame, 11);
        ushort crc16 = CRCCheck_VideoSerialPort.GetCRC16(frame, length - 2);
        frame[length - 2] = (byte)crc16;
        frame[length - 1] = (byte)(crc16 >> 8);
        return frame;
    }
}

/// <summary>
/// Starts the program's serial worker as MainWindow does, with the 20 ms tick, and waits until
/// it has opened COM7 (its first frame is the I-frame request).
/// </summary>
public sealed class SerialLinkFixture : IDisposable
{
    [DllImport("libc", SetLastError = true)]
    private static extern int openpty(out int master, out int slave, IntPtr name, IntPtr termp, IntPtr winp);
    [DllImport("libc")] private static extern IntPtr ptsname(int fd);

    private const string PortLink = "COM7";
    public readonly LinkDevice Device;
    public readonly ConcurrentQueue<string> Logs = new ConcurrentQueue<string>();
    /// <summary>
    /// Volatile so the tick thread sees Dispose clear it.
    /// </summary>
    private volatile bool m_ticking = true;

    public SerialLinkFixture()
    {
        // Set before anything else starts, so no log line from the worker's start-up is missed.
        Debuger.LogCallback = (type, text) => Logs.Enqueue(text);
        Assert.Equal(0, openpty(out int master, out int slave, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero));
        // Removes any COM1 to COM255 entries from the working folder, leaving COM7 as the only
        // one.
        for (int n = 1; n <= 255; n++)
            File.Delete("COM" + n);
        File.CreateSymbolicLink(PortLink, Marshal.PtrToStringAnsi(ptsname(master)));
        Device = new LinkDevice(master);

        // Only reading this property matters here; the value itself is not used.
        EventLoop unused = ThreadPool.Video2025PortLoop;
        new Thread(() =>
        {
            while (m_ticking)
            {
                TimerTickEvent tick = new TimerTickEvent();
                // A fresh TimerTickEvent goes to every registered loop every 20 ms until Dispose
                // clears m_ticking.
                foreach (var loop in ThreadPool.Instance.GetAllEventLoop().Values)
                    loop.PostEvent(tick);
                Thread.Sleep(20);
            }
        }) { IsBackground = true }.Start();

        Device.WaitFrame(0x01, 0x01, 15000);
    }

    public bool Logged(string text, int timeoutMs = 5000)
    {
        return WaitUntil(() => Logs.Any(l => l.Contains(text)), timeoutMs);
    }

    /// <summary>
    /// Polls every 10 ms; the condition is tested before the deadline, so one that is already true
    /// returns at once even with a zero timeout.
    /// </summary>
    public static bool WaitUntil(Func<bool> condition, int timeoutMs = 5000)
    {
        var deadline = DateTime.Now.AddMilliseconds(timeoutMs);
        while (!condition())
        {
            if (DateTime.Now >= deadline)
                return false;
            Thread.Sleep(10);
        }
        return true;
    }

    public void Dispose()
    {
        // Stops the ticks and removes the COM7 link.
        m_ticking = false;
        File.Delete(PortLink);
    }
}

/// <summary>
/// xUnit creates one SerialLinkFixture for all classes in this collection and does not run them in
/// parallel, so the shared pty, cursor and logs serve one test at a time.
/// </summary>
[CollectionDefinition("Serial link")]
public class SerialLinkCollection : ICollectionFixture<SerialLinkFixture>
{
}
