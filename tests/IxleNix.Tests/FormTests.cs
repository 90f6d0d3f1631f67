/*
 * Drives the NTP test window through its controls with xUnit, checking the query output, the saved
 * server list and the help link. Each test starts without the per-user servers file and ends by
 * disposing every open form, so neither saved history nor windows carry over between tests.
 * Helpers find controls by name, click buttons and read list items as strings. Two tests skip the
 * network and hand a built 48-byte reply straight to the form's private decoder through
 * reflection.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace IxleNix.Tests
{
	public class FormTests : IDisposable
	{
		string serversFile = Path.Combine(Application.UserAppDataPath, "servers.xml");

		public FormTests()
		{
			// Removing the saved list here makes every test start with no remembered servers
			// unless it saves some itself.
			File.Delete(serversFile);
		}

		public void Dispose()
		{
			// The forms are copied to an array first because disposing a form removes it from
			// OpenForms while the loop is running.
			foreach (Form form in Application.OpenForms.Cast<Form>().ToArray())
			{
				form.Dispose();
			}
		}

		static frmNTPtest Start()
		{
			frmNTPtest form = new frmNTPtest();
			form.Show();
			return form;
		}

		static string[] Items(Form form, string name)
		{
			Control control = form.Controls[name];
			// Only a ComboBox or a ListBox is expected here; any other control fails the cast.
			System.Collections.IList items = control is ComboBox ? (System.Collections.IList)((ComboBox)control).Items : ((ListBox)control).Items;
			return items.Cast<object>().Select(item => item.ToString()).ToArray();
		}

		static string[] Query(Form form, string server)
		{
			form.Controls["cmbAddress"].Text = server;
			((Button)form.Controls["btnQuery"]).PerformClick();
			return Items(form, "lstResults");
		}

		[Fact]
		public void Start_ShowsSavedServersFirstSelected()
		{
			Servers saved = new Servers();
			saved.AddServer("first.example");
			saved.AddServer("second.example");
			saved.SaveServers();

			frmNTPtest form = Start();

			Assert.Equal("GALNENIX NTP Test", form.Text);
			// Servers added later are listed first, so the second saved address heads the list.
			Assert.Equal(new[] { "second.example", "first.example" }, Items(form, "cmbAddress"));
			Assert.Equal(0, ((ComboBox)form.Controls["cmbAddress"]).SelectedIndex);
		}

		[Fact]
		public void Query_Localhost_ListsDecodedReply()
		{
			// This passes only when an NTP server answers on the local machine.
			string[] results = Query(Start(), "localhost");

			string today = DateTime.Now.ToString("yyyy/MM/dd");
			Assert.Equal(new[] { "Querying Time...", "Response Received", "" }, results.Take(3));
			Assert.Equal(new[] { "LI      : 0", "Version : 3", "Mode    : 4", "Stratum : 8", "Ref ID  : 127.127.1.1", "" }, results.Skip(3).Take(6));
			// Only the first 20 characters are compared: the 10-character padded label plus the
			// 10-character date, because the time of day differs from run to run.
			Assert.Equal(new[] { "Ref", "Org", "Rec", "Xmt", "Sys" }.Select(name => name.PadRight(8) + ": " + today), results.Skip(9).Take(5).Select(line => line.Substring(0, 20)));
			Assert.Matches(@"^Delay   : \d+\.\d{3}$", results[14]);
		}

		[Theory]
		[InlineData("no such host", "Could not resolve address no such host")]
		[InlineData("127.0.0.2", "Timeout Occurred")]
		[InlineData("255.255.255.255", "Timeout Occurred")]
		public void Query_NoAnswer_ReportsErrorAndIsNotRemembered(string server, string error)
		{
			frmNTPtest form = Start();

			// A name that cannot be resolved and addresses that never reply each produce two
			// result lines and add nothing to the saved list.
			Assert.Equal(new[] { "Querying Time...", error }, Query(form, server));
			Assert.Empty(Items(form, "cmbAddress"));
			Assert.False(File.Exists(serversFile));
		}

		[Fact]
		public void Query_Answered_RemembersTenNewestAcrossStarts()
		{
			Servers saved = new Servers();
			for (int i = 0; i < 10; i++)
			{
				saved.AddServer("server" + i + ".example");
			}
			saved.SaveServers();

			Query(Start(), "localhost");

			Assert.True(File.Exists(serversFile));
			// Ten saved servers plus localhost make eleven, so the oldest, server0, is dropped and
			// the rest are listed newest first.
			string[] expected = new[] { "localhost" }.Concat(Enumerable.Range(1, 9).Reverse().Select(i => "server" + i + ".example")).ToArray();
			Assert.Equal(expected, Items(Start(), "cmbAddress"));
		}

		[Fact]
		public void Servers_AddKnownAddress_MovesItToTopWithoutDuplicate()
		{
			Servers servers = new Servers();
			servers.AddServer("a");
			servers.AddServer("b");
			servers.AddServer("a");

			Assert.Equal(2, servers.Count());
			Assert.Equal("a", servers.GetServer(0).Address);
			Assert.Equal("b", servers.GetServer(1).Address);
		}

		static void PutTime(byte[] data, int offset, DateTime time)
		{
			// NTP timestamps count whole seconds from 1900-01-01 UTC; this fills only the four
			// seconds bytes and leaves the fraction bytes at the offset plus 4 untouched.
			uint seconds = (uint)(time.ToUniversalTime() - new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
			// On a little-endian machine, reversing the bytes gives the big-endian order used on
			// the wire.
			BitConverter.GetBytes(seconds).Reverse().ToArray().CopyTo(data, offset);
		}

		static string[] ListReply(byte[] data)
		{
			frmNTPtest form = new frmNTPtest();
			typeof(frmNTPtest).GetMethod("ProcessNTPdata", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(form, new object[] { data });
			return Items(form, "lstResults");
		}

		[Fact]
		public void NTPreply_ListsLeapDayAfternoonIn24HourTime()
		{
			byte[] data = new byte[48];
			PutTime(data, 40, new DateTime(2024, 2, 29, 13, 14, 15, DateTimeKind.Local));
			// The top bit of the transmit fraction is half a second, so the decoded time ends in
			// 500 milliseconds.
			data[44] = 0x80;

			Assert.Contains("Xmt     : 2024/02/29 13:14:15 500", ListReply(data));
		}

		[Fact]
		public void NTPreply_DelayLeavesOutTimeHeldByServer()
		{
			// sent 3 s ago, held by the server for 1 s: (3 - 1) / 2 = 1 s
			byte[] data = new byte[48];
			DateTime sent = DateTime.Now.AddSeconds(-3);
			PutTime(data, 24, sent);
			PutTime(data, 32, sent.AddSeconds(1));
			PutTime(data, 40, sent.AddSeconds(2));

			// Only the whole second is fixed, because the clock keeps running after the send time
			// is taken.
			Assert.Matches(@"^Delay   : 1\.\d{3}$", ListReply(data).Last());
		}

		[Fact]
		public void PickServer_ClearsResults_AndCloseClosesWindow()
		{
			frmNTPtest form = Start();
			Query(form, "localhost");

			((ComboBox)form.Controls["cmbAddress"]).SelectedIndex = 0;
			// Picking a server from the list empties the results of the previous query.
			Assert.Empty(Items(form, "lstResults"));

			((Button)form.Controls["btnExit"]).PerformClick();
			Assert.True(form.IsDisposed);
		}

		[Fact]
		public void HelpLink_OpensHelpWindow()
		{
			LinkLabel link = (LinkLabel)Start().Controls["linkHelp"];
			// OnLinkClicked is protected, so the click on the first link is raised through
			// reflection.
			typeof(LinkLabel).GetMethod("OnLinkClicked", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
				.Invoke(link, new object[] { new LinkLabelLinkClickedEventArgs(link.Links[0]) });

			Assert.Contains(Application.OpenForms.Cast<Form>(), form => form is frmHelp && form.Visible);
			// help.htm must sit next to the built assembly that contains frmHelp.
			Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(new Uri(typeof(frmHelp).Assembly.CodeBase).LocalPath), "help.htm")));
		}
	}
}
