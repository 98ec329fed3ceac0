/*
 * Drives the form end to end with xUnit. Each test gets a new Form1 whose pen lines come through
 * an anonymous pipe set as Console.In. It clicks buttons, ticks radio options and writes pen
 * lines, then waits on the form's log for the messages expected. Expect reads only the log added
 * after each action and pumps the message loop while it waits, so driver callbacks posted to the
 * UI thread can run. Tests run one at a time because Console.In and the synchronization context
 * are shared by the whole process.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Cathexis.IDBlue;
using RFID_test;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class Form1Tests : IDisposable
{
	readonly StreamWriter pen;
	readonly Form1 form;

	public Form1Tests()
	{
		// The pen is played through the program's standard input, as a user would.
		AnonymousPipeServerStream server = new AnonymousPipeServerStream(PipeDirection.Out);
		Console.SetIn(new StreamReader(new AnonymousPipeClientStream(PipeDirection.In, server.ClientSafePipeHandle)));
		pen = new StreamWriter(server) { AutoFlush = true };
		// Set before Form1 is built, so driver callbacks posted to this context come back on the
		// test thread and run inside Application.DoEvents.
		SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
		form = new Form1();
		form.Show();
	}

	public void Dispose()
	{
		form.Dispose();
		pen.Dispose();
	}

	string Log => form.Controls["console"].Text;

	Control Find(string name) => form.Controls[name];

	/// <summary>Does the action and returns the log it adds once that holds the expected text.</summary>
	string Expect(Action action, string expected)
	{
		// Only log text added after this mark counts, so a message left by an earlier step cannot
		// satisfy the wait.
		int mark = Log.Length;
		action();
		// Waits at most 5 seconds, pumping messages every 10 ms; after a timeout the Assert below
		// fails and shows the text that was seen.
		DateTime until = DateTime.Now.AddSeconds(5);
		while (!Log.Substring(mark).Contains(expected) && DateTime.Now < until)
		{
			Application.DoEvents();
			Thread.Sleep(10);
		}
		Assert.Contains(expected, Log.Substring(mark));
		return Log.Substring(mark);
	}

	string Pen(string line, string expected) => Expect(() => pen.WriteLine(line), expected);

	string Click(string button, string expected) => Expect(((Button)Find(button)).PerformClick, expected);

	void ConnectInDataMode()
	{
		Click("connectButton", "Device activated");
		Click("goButton", "Button pressed / reaktive");
	}

	void Choose(string option) => ((RadioButton)Find(option)).Checked = true;

	string WriteThenRead(string text)
	{
		Choose("write");
		Find("writeBox").Text = text;
		Pen("press", "ASYNC Button press received");
		Choose("read");
		return Pen("press", "Read data: ");
	}

	[Fact]
	public void LoadsDriverOnStart()
	{
		Assert.Contains("driver successfully loaded.", Log);
	}

	[Fact]
	public void ConnectTogglesAndFailsWithPenOff()
	{
		Click("connectButton", "Device activated");
		Assert.Equal("Disconnect", Find("connectButton").Text);
		Click("connectButton", "Disconnecting from device 00:11:22:33:44:55");
		Assert.Equal("Connect", Find("connectButton").Text);

		pen.WriteLine("off");
		Click("connectButton", "Connect Failed");
	}

	[Fact]
	public void IdModeReportsEachTag()
	{
		Click("connectButton", "Device activated");
		Click("scanButton", "Ready to scan...");
		// Not awaited. One reader thread posts pipe lines in the order they were written, so this
		// tag is in the field before the next press is played.
		pen.WriteLine("tag E2001");
		Pen("press", "Received async tag ID: E2001");
		pen.WriteLine("tag E2002");
		Pen("press", "Received async tag ID: E2002");
	}

	[Fact]
	public void DataModeReadsBackWhatItWrote()
	{
		ConnectInDataMode();
		pen.WriteLine("tag T1");
		string text = "A text of 25 blocks, longer than one list of twelve, crossing the 16-block read chunk.";
		Assert.Contains("Read data: \"" + text + "\"", WriteThenRead(text));
	}

	[Fact]
	public void ClearedTagReadsBackEmpty()
	{
		ConnectInDataMode();
		pen.WriteLine("tag T1");
		WriteThenRead("hello");
		Choose("clear");
		Pen("press", "Cleared tag");
		Choose("read");
		Pen("press", "Read data: \"\"");
	}

	[Fact]
	public void ReadOptionDisablesTheTextBox()
	{
		Choose("read");
		Assert.False(Find("writeBox").Enabled);
		Choose("write");
		Assert.True(Find("writeBox").Enabled);
	}

	[Fact]
	public void FailedWritesLeaveTheTagAsItWas()
	{
		ConnectInDataMode();
		Find("writeBox").Text = "lost";
		// No tag is held to the pen yet, so this press must not log a write.
		Assert.DoesNotContain("Wrote", Pen("press", "ASYNC Button press received"));

		pen.WriteLine("tag T1");
		WriteThenRead("kept");
		Choose("write");
		// 33 blocks of 4 bytes is one block more than the 32-block tag, so the write fails. The
		// read below checks that "kept" is still on the tag.
		Find("writeBox").Text = new string('x', 33 * 4);
		Pen("press", "Error writing to tag!");
		Choose("read");
		Pen("press", "Read data: \"kept\"");
	}

	[Fact]
	public void ClosingDisconnectsTheDriver()
	{
		Click("connectButton", "Device activated");
		// The driver is private, so it is read by reflection. The console control is also taken
		// before Close, so its text can still be checked after the form has closed.
		IDBlueNET driver = (IDBlueNET)typeof(Form1).GetField("_driver", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
		Control console = Find("console");
		form.Close();
		Assert.False(driver.IsConnected);
		Assert.Contains("Disconnecting from device 00:11:22:33:44:55", console.Text);
	}
}
