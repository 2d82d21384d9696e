/*
 * Moves a value in another process's memory to a fixed per-level point, either on a button click
 * in a small window or when a watched input bit is set. Main fills the level table and starts a
 * thread that shows the window modally. It then loops: while gameID is -1 it tries to attach,
 * otherwise it calls checkRestart. killMe follows a pointer chain to three consecutive floats and
 * writes the current level's point into them. All members are static and shared by the polling
 * thread and the window's thread, and any failed read or write returns the program to searching.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

public class SA2FastDeath
{
    /// <summary>
    /// The three access rights are OR'ed together in attatchToGame, so one handle serves both reads
    /// and writes.
    /// </summary>
    public const int PROCESS_VM_READ = 0x0010;
    public const int PROCESS_VM_WRITE = 0x0020;
    public const int PROCESS_VM_OPERATION = 0x0008;

    [DllImport("kernel32.dll")]
    public static extern IntPtr OpenProcess(int dwDesiredAccess, bool bInheritHandle, int dwProcessId);
    [DllImport("kernel32.dll")]
    public static extern Boolean ReadProcessMemory(int hProcess, int lpBaseAddress, Byte[] lpBuffer, int dwSize, ref int lpNumberOfBytesRead);
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool WriteProcessMemory(int hProcess, int lpBaseAddress, byte[] lpBuffer, int dwSize, ref int lpNumberOfBytesWritten);
    [DllImport("kernel32.dll")]
    public static extern bool CloseHandle(IntPtr hObject);

    /// <summary>
    /// Attach state: gameID -1 means not attached, 0 means attached. Any failed read or write sets
    /// it back to -1 and closes and clears the handle, so the main loop reattaches.
    /// </summary>
    public static IntPtr processHandle = IntPtr.Zero;
    public static Form theForm = null;
    public static int gameID = -1;
    public static bool loop = true;

    public class Vec3
    {
        public Vec3(float a, float b, float c)
        {
            x = a;
            y = b;
            z = c;
        }
        public float x { get; set; }
        public float y { get; set; }
        public float z { get; set; }
    }

    /// <summary>
    /// Keyed by the level byte that killMe reads, and a level with no entry (for example 29 or 33)
    /// makes killMe do nothing. Dictionary.Add throws on a repeated key, so each level can appear
    /// only once in Main.
    /// </summary>
    public static Dictionary<int, Vec3> lvlToDeathPoint = new Dictionary<int, Vec3>();


    public static void Main()
    {
        lvlToDeathPoint.Add(3, new Vec3(0, -990, 0));
        lvlToDeathPoint.Add(4, new Vec3(0, -2305, 0));
        lvlToDeathPoint.Add(5, new Vec3(0, -1550, 0));
        lvlToDeathPoint.Add(6, new Vec3(0, -1276, 1320));
        lvlToDeathPoint.Add(7, new Vec3(-439, -80, -30));
        lvlToDeathPoint.Add(8, new Vec3(0, -1000, 0));
        lvlToDeathPoint.Add(9, new Vec3(-700, -113, 0));
        lvlToDeathPoint.Add(10, new Vec3(0, -332, 0));
        lvlToDeathPoint.Add(11, new Vec3(3080, -1013, 0));
        lvlToDeathPoint.Add(12, new Vec3(0, -332, 0));
        lvlToDeathPoint.Add(13, new Vec3(344, -6640, 9828));
        lvlToDeathPoint.Add(14, new Vec3(0, -700, 0));
        lvlToDeathPoint.Add(15, new Vec3(0, -332, 0));
        lvlToDeathPoint.Add(16, new Vec3(0, -50, 0));
        lvlToDeathPoint.Add(17, new Vec3(0, -50, -3094));
        lvlToDeathPoint.Add(18, new Vec3(0, -200, 0));
        lvlToDeathPoint.Add(19, new Vec3(0, -60, 0));
        lvlToDeathPoint.Add(20, new Vec3(0, -332, 0));
        lvlToDeathPoint.Add(21, new Vec3(0, 0, 0));
        lvlToDeathPoint.Add(22, new Vec3(-1053, -245, -396));
        lvlToDeathPoint.Add(23, new Vec3(0, 0, 0));
        lvlToDeathPoint.Add(24, new Vec3(0, -1986, -9129));
        lvlToDeathPoint.Add(25, new Vec3(0, -400, 0));
        lvlToDeathPoint.Add(26, new Vec3(0, -100, 0));
        lvlToDeathPoint.Add(27, new Vec3(0, -492, 0));
        lvlToDeathPoint.Add(28, new Vec3(0, -820, -1239));
        lvlToDeathPoint.Add(30, new Vec3(0, -150, 0));
        lvlToDeathPoint.Add(31, new Vec3(0, -100, 0));
        lvlToDeathPoint.Add(32, new Vec3(0, -1670, 0));
        lvlToDeathPoint.Add(34, new Vec3(0, -600, 0));
        lvlToDeathPoint.Add(35, new Vec3(0, -3040, 0));
        lvlToDeathPoint.Add(36, new Vec3(0, -2681, 0));
        lvlToDeathPoint.Add(37, new Vec3(0, -200, 0));
        lvlToDeathPoint.Add(38, new Vec3(0, -200, 0));
        lvlToDeathPoint.Add(39, new Vec3(0, -200, 0));
        lvlToDeathPoint.Add(40, new Vec3(0, -4979, 3499));
        lvlToDeathPoint.Add(41, new Vec3(0, -50, 0));
        lvlToDeathPoint.Add(43, new Vec3(0, -96, 0));
        lvlToDeathPoint.Add(44, new Vec3(0, 160, 0));
        lvlToDeathPoint.Add(45, new Vec3(0, 0, 0));
        lvlToDeathPoint.Add(46, new Vec3(0, -200, 0));
        lvlToDeathPoint.Add(48, new Vec3(0, -15, 0));
        lvlToDeathPoint.Add(50,  new Vec3(0, -160, 0));
        lvlToDeathPoint.Add(51, new Vec3(0, -332, 0));
        lvlToDeathPoint.Add(53, new Vec3(0, -500, 0));
        lvlToDeathPoint.Add(54, new Vec3(0, -3620, 0));
        lvlToDeathPoint.Add(57, new Vec3(0, -332, 0));
        lvlToDeathPoint.Add(58, new Vec3(3195, -1013, 0));
        lvlToDeathPoint.Add(59, new Vec3(0, -400, 0));


        theForm = new Form();
        theForm.Size = new Size(224, 125);
        theForm.MaximizeBox = false;
        theForm.FormBorderStyle = FormBorderStyle.FixedSingle;
        try
        {
            // Any failure while loading the icon is swallowed and the default icon stays.
            theForm.Icon = new Icon(MyIcon.getIconStream());
        }
        catch { }

        Button btnDeath = new Button();
        btnDeath.Text = "Click or press Dpad-Right\nto die instantly";
        btnDeath.Left = 16;
        btnDeath.Top = 16;
        btnDeath.Size = new Size(186, 64);
        // The click handler runs on the window's thread while the polling loop keeps running, so
        // killMe can be entered from either thread.
        btnDeath.Click += new EventHandler(btnDeathClick);

        theForm.Controls.Add(btnDeath);

        // ShowDialog blocks this thread until the window closes. Clearing loop then ends the
        // polling loop below, and Main returns.
        new Thread(delegate()
        {
            // As a background thread it does not keep the process alive on its own.
            Thread.CurrentThread.IsBackground = true;
            theForm.ShowDialog();
            loop = false;
        }).Start();

        // While searching, each pass takes about 530 ms (500 in attatchToGame plus 30 here). Once
        // attached, each pass takes about 30 ms.
        while (loop)
        {
            if ( gameID == 0)
            {
                checkRestart();
            }
            else
            {
                attatchToGame();
            }
            Thread.Sleep(30);
        }
    }

    private static void checkRestart()
    {
        // readAddress returns 0 on failure, so gameID is checked afterwards to tell a failed read
        // from a real zero.
        int val = readAddress(27601996);
        if (gameID == -1)
        {
            return;
        }

        int buttonBit1 = val & 1;
        int buttonBit2 = val & 2;

        // Only bit value 2 leads to a kill, and only while the game state byte equals 0x10. Bit
        // value 1 alone does nothing.
        if (buttonBit1 != 0 || buttonBit2 != 0)
        {
            Byte gameState = readByte(26430432);

            if (gameID == -1)
            {
                return;
            }

            // checkRestart runs on every poll. While the bit stays set and the state byte holds
            // 0x10, killMe repeats about every 30 ms.
            if (gameState == 0x10)
            {
                if (buttonBit2 != 0)
                {
                    killMe();
                }
            }
        }
    }

    public static void btnDeathClick(object sender, EventArgs e)
    {
        killMe();
    }

    private static void killMe()
    {
        // The level byte, at another address than the game state byte checked in checkRestart.
        int lvlID = readByte(26430320);

        if (lvlToDeathPoint.ContainsKey(lvlID))
        {
            // Only level 7 gets this extra write of two zero bytes before the position is written.
            if (lvlID == 7)
            {
                write2Bytes(24424488, 0, 0);
            }

            Vec3 deathPoint = lvlToDeathPoint[lvlID];

            // The chain is read again for each axis. The pointer at 0x1DEA6E0, plus 0x34, is
            // dereferenced a second time to give a base, and x, y and z go to that base plus 0x14,
            // 0x18 and 0x1c.
            int xLoc = readAddress(readAddress(0x1DEA6E0) + 0x34) + 0x14;
            int yLoc = readAddress(readAddress(0x1DEA6E0) + 0x34) + 0x18;
            int zLoc = readAddress(readAddress(0x1DEA6E0) + 0x34) + 0x1c;

            writeFloat(xLoc, deathPoint.x);
            // y is written 15 below the table value. For level 3 that gives -990 - 15 = -1005.
            writeFloat(yLoc, deathPoint.y - 15);
            writeFloat(zLoc, deathPoint.z);     
        }
    }

    private static void attatchToGame()
    {
        setTitle("Searching");
        processHandle = IntPtr.Zero;
        gameID = -1;
        Process[] pList = null;
        Process proc = null;

        try
        {
            // GetProcessesByName returns an empty array when nothing matches, so pList[0] throws
            // and the catch leaves gameID at -1. With several matches, the first one is used.
            pList = Process.GetProcessesByName("sonic2app");
            proc = pList[0];
            gameID = 0;
        }
        catch
        {
            gameID = -1;
        }

        if (gameID != -1)
        {
            try
            {
                // OpenProcess reports failure by returning a zero handle rather than throwing. In
                // that case the title still changes, and the first failed read in checkRestart
                // resets gameID.
                processHandle = OpenProcess(PROCESS_VM_READ | PROCESS_VM_WRITE | PROCESS_VM_OPERATION, false, proc.Id);
                setTitle("Fast Death");
            }
            catch
            {
                gameID = -1;
            }
        }

        // This pause sets the retry pace while no process is attached.
        Thread.Sleep(500);
    }

    // The window's thread owns it once it has a handle, so the title is set there.
    private static void setTitle(string title)
    {
        if (theForm.InvokeRequired)
        {
            // BeginInvoke queues the change without waiting, so the polling thread does not block
            // on the window.
            theForm.BeginInvoke((MethodInvoker)delegate { theForm.Text = title; });
        }
        else
        {
            // Before the window has a handle, InvokeRequired is false and the title is set
            // directly on the calling thread.
            theForm.Text = title;
        }
    }

    public static Byte readByte(int addressToRead)
    {
        int bytesRead = 0;
        Byte[] buffer = new Byte[1];
        // The handle is cast to int to match the imported signature, and a short read counts as a
        // failure just like a false return.
        if (ReadProcessMemory((int)processHandle, addressToRead, buffer, 1, ref bytesRead) == false || bytesRead != 1)
        {
            gameID = -1;
            CloseHandle(processHandle);
            processHandle = IntPtr.Zero;
            // A 0 returned on failure looks the same as a real zero byte, so callers check gameID
            // afterwards.
            return 0;
        }
        return buffer[0];
    }

    public static int readAddress(int addressToRead)
    {
        int bytesRead = 0;
        Byte[] buffer = new Byte[4];
        if (ReadProcessMemory((int)processHandle, addressToRead, buffer, 4, ref bytesRead) == false || bytesRead != 4)
        {
            gameID = -1;
            CloseHandle(processHandle);
            processHandle = IntPtr.Zero;
            return 0;
        }
        int returnVal = 0;
        // The bytes are assembled little-endian, so 78 56 34 12 gives 0x12345678. A top byte of
        // 0x80 or more shifts into the sign bit and gives a negative int with the same bits.
        returnVal += buffer[0];
        returnVal += buffer[1] << 8;
        returnVal += buffer[2] << 16;
        returnVal += buffer[3] << 24;
        return returnVal;
    }

    public static void writeByte(int addressToWrite, Byte data1)
    {
        int bytesWrote = 0;
        // Only a full one-byte write counts as success.
        Byte[] buffer = new Byte[1] { data1 };
        if (WriteProcessMemory((int)processHandle, addressToWrite, buffer, 1, ref bytesWrote) == false || bytesWrote != 1)
        {
            gameID = -1;
            CloseHandle(processHandle);
            processHandle = IntPtr.Zero;
        }
    }

    public static void write2Bytes(int addressToWrite, Byte data1, Byte data2)
    {
        int bytesWrote = 0;
        // data1 goes to the given address and data2 to the next byte.
        Byte[] buffer = new Byte[2] { data1, data2 };
        if (WriteProcessMemory((int)processHandle, addressToWrite, buffer, 2, ref bytesWrote) == false || bytesWrote != 2)
        {
            gameID = -1;
            CloseHandle(processHandle);
            processHandle = IntPtr.Zero;
        }
    }

    public static void writeFloat(int addressToWrite, float data)
    {
        int bytesWrote = 0;
        // BitConverter gives four bytes for a float in the machine's byte order, which matches the
        // four-byte write below.
        Byte[] buffer = BitConverter.GetBytes(data);
        if (WriteProcessMemory((int)processHandle, addressToWrite, buffer, 4, ref bytesWrote) == false || bytesWrote != 4)
        {
            gameID = -1;
            CloseHandle(processHandle);
            processHandle = IntPtr.Zero;
        }
    }

}

public partial class MyIcon
{
}
