using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using DeviceSim;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VelleTor.Tests
{
	/// <summary>
	/// Runs the device stand-in with a device list and drives the VelleTor window as a user does:
	/// the window runs by Application.Run on its own STA thread, controls are set and buttons
	/// clicked through Invoke, and the message boxes it shows are found among the open forms, read
	/// and answered. Waits end on what the window shows; their limit only stops a hung test.
	/// </summary>
	public sealed class Session : IDisposable
	{
		public const string DefaultDevices = "U3 320001234 1 1.40 0.27 1.30\nUE9 270001234 2 1.50 1.75 1.70 1.10 ip=127.0.0.1\n";
		static readonly TimeSpan Limit = TimeSpan.FromMinutes(5);

		public readonly string Dir = Path.Combine(Path.GetTempPath(), "velletor-tests", Guid.NewGuid().ToString("N"));
		public readonly List<string> StatusSeen = new List<string>();
		readonly Simulator devices;
		readonly VelleTor window;
		readonly Thread ui;
		IAsyncResult lastClick;

		static Session()
		{
			Environment.SetEnvironmentVariable("VELLETOR_SIM_PORT", "52398");
		}

		public Session(string deviceList = DefaultDevices)
		{
			Directory.CreateDirectory(Dir);
			devices = new Simulator(File("devices.txt", deviceList));
			devices.Start(52398);
			ManualResetEvent shown = new ManualResetEvent(false);
			ui = new Thread(() =>
			{
				VelleTor form = new VelleTor();
				form.Shown += (s, e) => shown.Set();
				Get<TextBox>(form, "statusBox").TextChanged += (s, e) => StatusSeen.Add(((TextBox)s).Text);
				Application.Run(form);
			});
			ui.SetApartmentState(ApartmentState.STA);
			ui.Start();
			shown.WaitOne(Limit);
			window = (VelleTor)Application.OpenForms.Cast<Form>().First(f => f is VelleTor);
		}

		public string File(string name, string content)
		{
			string path = Path.Combine(Dir, name);
			System.IO.File.WriteAllText(path, content);
			return path;
		}

		public string File(string name, byte[] content)
		{
			string path = Path.Combine(Dir, name);
			System.IO.File.WriteAllBytes(path, content);
			return path;
		}

		static T Get<T>(VelleTor form, string field)
		{
			return (T)typeof(VelleTor).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
		}

		/// <summary>A field of the window: a control, or the file dialog.</summary>
		public T Field<T>(string name)
		{
			return Get<T>(window, name);
		}

		public void Do(Action action)
		{
			window.Invoke(action);
		}

		public string Text(string control)
		{
			string text = null;
			Do(() => text = Field<Control>(control).Text);
			return text;
		}

		public void Type(string control, string text)
		{
			Do(() => Field<Control>(control).Text = text);
		}

		/// <summary>Ticks or clears a radio button or check box, as a user can only while it is enabled.</summary>
		public void Check(string control, bool check)
		{
			Do(() =>
			{
				Control c = Field<Control>(control);
				Assert.True(c.Enabled, control + " is disabled");
				if (c is RadioButton)
					((RadioButton)c).Checked = check;
				else
					((CheckBox)c).Checked = check;
			});
		}

		public bool Checked(string control)
		{
			bool check = false;
			Do(() => check = ((RadioButton)Field<Control>(control)).Checked);
			return check;
		}

		public bool Enabled(string control)
		{
			bool enabled = false;
			Do(() => enabled = Field<Control>(control).Enabled);
			return enabled;
		}

		/// <summary>Chooses Ethernet with the IP address 127.0.0.ip1 (the boxes run ip4 to ip1).</summary>
		public void UseEthernet(string ip1)
		{
			Check("ethernetButton", true);
			Type("ip4TextBox", "127");
			Type("ip3TextBox", "0");
			Type("ip2TextBox", "0");
			Type("ip1TextBox", ip1);
		}

		/// <summary>Clicks without waiting, since the click may open a modal box.</summary>
		public void Click(string control)
		{
			lastClick = window.BeginInvoke((Action)(() => ((IButtonControl)Field<Control>(control)).PerformClick()));
		}

		bool Programming
		{
			get { return Get<bool>(window, "programming"); }
		}

		static Form OpenBox()
		{
			return Application.OpenForms.Cast<Form>().FirstOrDefault(f => !(f is VelleTor) && f.Visible);
		}

		static void WaitFor(Func<bool> done, string what)
		{
			DateTime end = DateTime.Now + Limit;
			while (!done())
			{
				if (DateTime.Now > end)
					throw new TimeoutException("waited for " + what);
				Thread.Sleep(50);
			}
		}

		/// <summary>Waits for the job the last click started to end, failing on a box that nobody answers.</summary>
		public void WaitDone()
		{
			Do(() => { });
			WaitFor(() =>
			{
				Form box = OpenBox();
				if (box != null)
					throw new Exception("unexpected box: " + BoxText(box));
				return !Programming;
			}, "the job to end");
			Do(() => { });
		}

		static string BoxText(Form box)
		{
			FieldInfo text = box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
			if (text != null)
				return (string)text.GetValue(box);
			StringBuilder all = new StringBuilder(box.Text);
			foreach (Control c in box.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(c.Controls.Cast<Control>())))
				all.Append("\n" + c.Text);
			return all.ToString();
		}

		/// <summary>Waits for a box, answers it with the button of that text and returns the box's text.</summary>
		public string Answer(string button, Action fill = null)
		{
			Form box = null;
			WaitFor(() => (box = OpenBox()) != null, "a box");
			string text = BoxText(box);
			if (fill != null)
				box.Invoke(fill);
			box.Invoke((Action)(() => box.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(c.Controls.Cast<Control>()))
				.OfType<Button>().First(b => b.Text.Replace("&", "") == button).PerformClick()));
			// a box the click itself opened is gone once the click has returned
			WaitFor(() => !box.Visible && (lastClick == null || lastClick.IsCompleted), "the box to close");
			return text;
		}

		/// <summary>Puts a file in the file box and clicks Program.</summary>
		public void Program(string file)
		{
			Type("fileTextBox", file);
			Click("sendButton");
		}

		/// <summary>Clicks Get Version Numbers and returns the version box once the job has ended.</summary>
		public string Versions()
		{
			Type("versionBox", "");
			Click("versionsButton");
			WaitFor(() => { string v = Text("versionBox"); return v != "" && !v.StartsWith("Getting") && !Programming; }, "the version numbers");
			return Text("versionBox");
		}

		public void Dispose()
		{
			try
			{
				Do(() => window.Close());
				if (!ui.Join(Limit))
					throw new TimeoutException("the window did not close");
			}
			finally
			{
				devices.Stop();
			}
		}
	}
}
