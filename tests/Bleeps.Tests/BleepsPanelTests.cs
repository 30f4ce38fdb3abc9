/*
 * Drives a BleepsPanel as a user would: typing into its message box, pressing Enter through a key
 * message, and removing a queued line from the chat, with the queue callbacks wired as MainForm
 * wires them. A second test moves the transmit frequency next to a station and checks that
 * TxHzChanged reports the new value.
 */
using ShackAssistant.Forms;
using ShackAssistant.Helpers;
using Xunit;

namespace Bleeps.Tests;

public class BleepsPanelTests
{
    /// <summary>
    /// Lists every descendant of a control, each one before its own children.
    /// </summary>
    static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => All(x).Prepend(x));

    [Fact]
    public void TypedMessageGoesOutInWireFormWaitsInTheChatAndCanBeTakenOut()
    {
        TestEnv.Init();
        var panel = new BleepsPanel(new AppSettings());
        var queue = new List<string>();
        int removed = -1;
        // As MainForm wires it: a send joins the queue, which shows as waiting lines.
        panel.SendRequested = text => { queue.Add(text); panel.SetQueued([.. queue]); };
        panel.RemoveQueued = i => { removed = i; queue.RemoveAt(i); panel.SetQueued([.. queue]); };

        // The message box is the one TextBox not inside a spin control, since a NumericUpDown
        // carries its own inner TextBox.
        TextBox box = All(panel).OfType<TextBox>().Single(t => t.Parent is not UpDownBase);
        // Types one character at a time, so the panel can turn a finished code into its emoji as
        // the code arrives.
        void Type(string s) { foreach (char c in s) box.AppendText(c.ToString()); }
        void Enter()
        {
            // Enter is delivered as a key-down message through PreProcessMessage, as a real key
            // press would be.
            var m = Message.Create(box.Handle, 0x100 /* WM_KEYDOWN */, (IntPtr)Keys.Enter, IntPtr.Zero);
            box.PreProcessMessage(ref m);
        }
        // The chat's content height: the waiting lines take room in it.
        int Lines() => panel.Chat.Controls.OfType<VScrollBar>().Single().Maximum;

        Type("hi :smile:");
        Assert.Equal("hi 🙂", box.Text);
        Enter();
        Enter();                                           // empty: nothing goes
        Type("73 :heart:");
        Enter();
        // The box shows emoji, but the queue gets the wire forms: the smile as ":)" and the heart
        // as "<3".
        Assert.Equal(["hi :)", "73 <3"], queue);
        Assert.Equal("", box.Text);

        int two = Lines();
        panel.Chat.RemoveWaiting(1);                       // the waiting line's "Remove from the queue"
        Assert.Equal(1, removed);
        Assert.Equal(["hi :)"], queue);
        // One waiting line fewer must shrink the content height without emptying it.
        Assert.InRange(Lines(), 1, two - 1);
    }

    [Fact]
    public void TxNextToAStationPutsOurCentre100HzAboveIt()
    {
        TestEnv.Init();
        var panel = new BleepsPanel(new AppSettings());
        double? changed = null;
        panel.TxHzChanged = hz => changed = hz;

        panel.Chat.TxNear(1200);                           // the station's centre

        // Our centre lands 100 Hz above the station, at 1300 Hz; TxHz is that value minus the
        // speed's CenterOffset, rounded.
        Assert.Equal(Math.Round(1300 - panel.Speed.CenterOffset), panel.TxHz);
        Assert.Equal(panel.TxHz, changed);
    }
}
