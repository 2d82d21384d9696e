using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

/// <summary>
/// The one run of Main that all the tests share: its table's Add throws on a second run.
/// </summary>
public class ProgramRun
{
    public ProgramRun()
    {
        new Thread(SA2FastDeath.Main) { IsBackground = true }.Start();
        JobTests.until(() => SA2FastDeath.theForm != null && SA2FastDeath.theForm.Visible);
    }
}

/// <summary>
/// The game stand-in from stubs/, fed one line at a time; each line answers "x y z v".
/// </summary>
public class Game : IDisposable
{
    private Process process = Process.Start(new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/sonic2app"))
    {
        UseShellExecute = false,
        RedirectStandardInput = true,
        RedirectStandardOutput = true
    });

    public string send(string line)
    {
        process.StandardInput.WriteLine(line);
        return process.StandardOutput.ReadLine();
    }

    // Ends the game, then waits until the tool has seen it go.
    public void Dispose()
    {
        process.Kill();
        process.WaitForExit();
        process.Dispose();
        JobTests.until(() => SA2FastDeath.theForm.Text == "Searching");
    }
}

public class JobTests : IClassFixture<ProgramRun>
{
    internal static void until(Func<bool> condition)
    {
        for (int i = 0; i < 200 && !condition(); i++)
        {
            Thread.Sleep(50);
        }
        Assert.True(condition());
    }

    private static Game attachedGame()
    {
        Game game = new Game();
        until(() => SA2FastDeath.theForm.Text == "Fast Death");
        return game;
    }

    [Fact]
    public void startsAndAttachesAgainAfterTheGameEnds()
    {
        until(() => SA2FastDeath.theForm.Text == "Searching");
        Form form = SA2FastDeath.theForm;
        // The placeholder icon is see-through; the default one is opaque.
        Assert.Equal(0, form.Icon.ToBitmap().GetPixel(8, 8).A);
        Assert.Single(form.Controls);
        Assert.Equal("Click or press Dpad-Right\nto die instantly", form.Controls[0].Text);

        attachedGame().Dispose();
        using (attachedGame())
        {
        }
    }

    [Fact]
    public void buttonMovesThePlayerToTheLevelsPoint()
    {
        using (Game game = attachedGame())
        {
            Action click = () => SA2FastDeath.theForm.Invoke((Action)((Button)SA2FastDeath.theForm.Controls[0]).PerformClick);
            game.send("level 4");
            click();
            Assert.Equal("0 -2320 0 1", game.send(""));
            game.send("level 7");
            click();
            Assert.Equal("-439 -95 -30 0", game.send(""));
            game.send("level 1");
            click();
            Assert.Equal("-439 -95 -30 0", game.send(""));
        }
    }

    [Fact]
    public void dpadRightWhilePlayingMovesThePlayer()
    {
        using (Game game = attachedGame())
        {
            game.send("level 5");
            game.send("buttons 2");
            until(() => game.send("") == "0 -1565 0 1");

            // With the poll seen running, level 4's point must not be reached.
            game.send("level 4");
            game.send("buttons 1");
            Thread.Sleep(300);
            game.send("state 3");
            game.send("buttons 2");
            Thread.Sleep(300);
            Assert.Equal("0 -1565 0 1", game.send(""));
        }
    }
}
