/*
 * Queries a user-chosen NTP server over UDP and shows the decoded reply in a Windows Forms window,
 * keeping a short most-recent list of server addresses on disk. Clicking Query Time resolves the
 * address to an IPv4 endpoint, stamps the current UTC time into a 48-byte client request, and
 * sends it on one UDP socket bound when the form is built. It then waits up to three seconds for a
 * reply. The reply's header fields and four timestamps are decoded, turned from seconds since 1900
 * into local DateTime values by a calendar counted from 2000, and listed with a round-trip delay.
 * A successful query moves the address to the front of Servers, which is serialized to servers.xml
 * in the user's application data folder and reloaded when the form opens.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Collections.Generic;

namespace IxleNix
{
    /// <summary>
    /// Holds one server address; XmlSerializer needs the public parameterless constructor and the
    /// public read-write Address property to round-trip it through servers.xml.
    /// </summary>
    [Serializable()]
    public class Server
    {
        private string _address;

        public Server()
        {
            _address = "";
        }

        public Server(string address)
        {
            _address = address;
        }

        public string Address
        {
            get { return _address; }
            set { _address = value; }
        }
    }

	/// <summary>
	/// All network work runs on the UI thread, so the window is blocked while a query waits, apart
	/// from the explicit DoEvents calls.
	/// </summary>
	public class frmNTPtest : System.Windows.Forms.Form
	{
		private System.Windows.Forms.ComboBox cmbAddress;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Button btnQuery;
		private System.Windows.Forms.ListBox lstResults;
		private System.Windows.Forms.Button btnExit;
		private System.Windows.Forms.LinkLabel linkHelp;
        private System.Windows.Forms.ListBox lstErrors;
		private System.ComponentModel.IContainer components = null;

		/// <summary>
		/// Replaced wholesale by LoadServers when servers.xml can be read; otherwise it stays this
		/// empty list.
		/// </summary>
		private Servers _servers = new Servers();

		/// <summary>
		/// Created and bound once in the constructor and reused by every query, so all replies
		/// arrive on the same local port.
		/// </summary>
		Socket _socket;

		/// <summary>
		/// Index 0 holds February in a leap year (29 days, reached through LEAP_YEAR_MONTH);
		/// indexes 1 to 12 are January to December, so a month's 1-based number is its index.
		/// </summary>
		uint[] SecondsPerMonth = new uint[13] { 29 * 24 * 3600, 31 * 24 * 3600, 28 * 24 * 3600,
			                                    31 * 24 * 3600, 30 * 24 * 3600, 31 * 24 * 3600,
                                                30 * 24 * 3600, 31 * 24 * 3600, 31 * 24 * 3600,
                                                30 * 24 * 3600, 31 * 24 * 3600, 30 * 24 * 3600,
												31 * 24 * 3600 };
		uint[] DaysPerMonth = new uint[13]    { 29, 31, 28, 31, 30, 31, 30, 31, 31, 30, 31, 30, 31};
		uint SecondsPerYear = 365 * 24 * 3600;
		uint SecondsPerLeapYear = 366 * 24 * 3600;
		uint SecondsPerDay = 24 * 3600;
		uint SecondsPerHour = 3600;
		uint SecondsPerMinute = 60;
		/// <summary>
		/// Seconds from 1900-01-01 to 2000-01-01: 36524 days times 86400; the calendar code counts
		/// years from 2000 on top of this.
		/// </summary>
		uint SecondsOn2000 = 3155673600U;
		uint LEAP_YEAR_MONTH = 0;
  
		/// <summary>
		/// The socket must exist before any query, and servers must be loaded before
		/// PopulateServers copies them into the combo box; selecting index 0 raises
		/// SelectedIndexChanged, which clears the results list.
		/// </summary>
		public frmNTPtest()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			CreateBindNTPsocket();

			LoadServers();
			PopulateServers();

			if (_servers.Count() > 0)
			{
				cmbAddress.SelectedIndex = 0;
			}
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmNTPtest));
			this.cmbAddress = new System.Windows.Forms.ComboBox();
			this.label1 = new System.Windows.Forms.Label();
			this.btnQuery = new System.Windows.Forms.Button();
			this.lstResults = new System.Windows.Forms.ListBox();
			this.btnExit = new System.Windows.Forms.Button();
			this.linkHelp = new System.Windows.Forms.LinkLabel();
            this.lstErrors = new System.Windows.Forms.ListBox();
			this.SuspendLayout();
			// 
			// cmbAddress
			// 
			this.cmbAddress.FormattingEnabled = true;
			this.cmbAddress.Location = new System.Drawing.Point(75, 12);
			this.cmbAddress.Name = "cmbAddress";
			this.cmbAddress.Size = new System.Drawing.Size(130, 21);
			this.cmbAddress.TabIndex = 0;
			this.cmbAddress.SelectedIndexChanged += new System.EventHandler(this.cmbAddress_SelectedIndexChanged);
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(3, 15);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(66, 13);
			this.label1.TabIndex = 1;
			this.label1.Text = "NTP Server:";
			// 
			// btnQuery
			// 
			this.btnQuery.Location = new System.Drawing.Point(211, 12);
			this.btnQuery.Name = "btnQuery";
			this.btnQuery.Size = new System.Drawing.Size(71, 21);
			this.btnQuery.TabIndex = 2;
			this.btnQuery.Text = "Query Time";
			this.btnQuery.UseVisualStyleBackColor = true;
			this.btnQuery.Click += new System.EventHandler(this.btnQuery_Click);
			// 
			// lstResults
			// 
			this.lstResults.Font = new System.Drawing.Font("Courier New", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.lstResults.FormattingEnabled = true;
			this.lstResults.ItemHeight = 14;
			this.lstResults.Location = new System.Drawing.Point(6, 47);
			this.lstResults.Name = "lstResults";
			this.lstResults.Size = new System.Drawing.Size(335, 228);
			this.lstResults.TabIndex = 3;
			// 
			// btnExit
			// 
			this.btnExit.Location = new System.Drawing.Point(113, 281);
			this.btnExit.Name = "btnExit";
			this.btnExit.Size = new System.Drawing.Size(67, 21);
			this.btnExit.TabIndex = 4;
			this.btnExit.Text = "Close";
			this.btnExit.UseVisualStyleBackColor = true;
			this.btnExit.Click += new System.EventHandler(this.btnExit_Click);
			// 
			// linkHelp
			// 
			this.linkHelp.AutoSize = true;
			this.linkHelp.Location = new System.Drawing.Point(307, 16);
			this.linkHelp.Name = "linkHelp";
			this.linkHelp.Size = new System.Drawing.Size(29, 13);
			this.linkHelp.TabIndex = 5;
			this.linkHelp.TabStop = true;
			this.linkHelp.Text = "Help";
			this.linkHelp.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkHelp_LinkClicked);
			// 
			// lstErrors
			// 
			this.lstErrors.Font = new System.Drawing.Font("Courier New", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.lstErrors.FormattingEnabled = true;
			this.lstErrors.ItemHeight = 14;
			this.lstErrors.Location = new System.Drawing.Point(380, 47);
			this.lstErrors.Name = "lstErrors";
			this.lstErrors.Size = new System.Drawing.Size(335, 228);
			this.lstErrors.TabIndex = 6;
			// 
			// frmNTPtest
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(349, 316);
			this.Controls.Add(this.lstErrors);
			this.Controls.Add(this.linkHelp);
			this.Controls.Add(this.btnExit);
			this.Controls.Add(this.lstResults);
			this.Controls.Add(this.btnQuery);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.cmbAddress);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.Name = "frmNTPtest";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "GALNENIX NTP Test";
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion

		private void btnExit_Click(object sender, System.EventArgs e)
		{
			this.Close();
		}

		/// <summary>
		/// Returns true only when a reply arrived; resolution failures and receive timeouts add a
		/// line to lstResults and return false, which keeps btnQuery_Click from remembering the
		/// address.
		/// </summary>
		public bool GetNTPtime(string Server)
		{
			byte[] data = new byte[48];  //The NTP packet is 48 bytes long
			byte[] received = new byte[1024];  //the amount of data to receive back from the server

			data[0] = 0xB;  //LI = 0 (no warning), VN = 1, Mode = 3 (client)

			IPAddress[] addresslist;
			try
			{
				// Only IPv4 addresses are kept because the socket is InterNetwork; a lookup that
				// throws SocketException is handled like one that finds nothing.
				addresslist = Array.FindAll(Dns.GetHostAddresses(Server), a => a.AddressFamily == AddressFamily.InterNetwork);
			}
			catch (SocketException)
			{
				addresslist = new IPAddress[0];
			}

			if (addresslist.Length == 0)
			{
				lstResults.Items.Add("Could not resolve address " + Server);
				return false;
			}

			IPAddress addr = addresslist[0];
			IPEndPoint ep = new IPEndPoint(addr, 123); //A NTP Server is normally on UDP Port 123

			byte[] timeData = new byte[8];
			// The request's transmit timestamp (bytes 40 to 47) is the local UTC time; an NTP
			// server copies it into the reply's originate field, which ProcessNTPdata reads back
			// as orgTime.
			getLocalNTPtime(ref timeData);

			System.Array.Copy(timeData, 0, data, 40, 8);

			// This value, binary 00 011 011, is what goes on the wire.
			data[0] = 0x1B; // LI = 0, VN = 3, Mode = 3

			// On expiry Receive throws SocketException, which is reported below as a timeout.
			_socket.ReceiveTimeout = 3000;

			try
			{
				_socket.SendTo(data, ep);
				// Takes the first datagram reaching the bound port, up to 1024 bytes; only the
				// first 48 are decoded.
				_socket.Receive(received);
				lstResults.Items.Add("Response Received");
				lstResults.Items.Add("");
				ProcessNTPdata(received);
			}
			catch (SocketException)
			{
				lstResults.Items.Add("Timeout Occurred");
				return false;
			}

			return true;
		}

		private void ProcessNTPdata(byte[] data)
		{
			byte[] timeData = new byte[8];
			getLocalNTPtime(ref timeData);

			// Each timestamp is 8 big-endian bytes, 4 of seconds since 1900 and 4 of binary
			// fraction: reference at 16, originate at 24, receive at 32, transmit at 40.
			ulong refTime = getTotalMilliSecondsFromNTP(data, 16);
			ulong orgTime = getTotalMilliSecondsFromNTP(data, 24);
			ulong recTime = getTotalMilliSecondsFromNTP(data, 32);
			ulong xmtTime = getTotalMilliSecondsFromNTP(data, 40);
			ulong sysTime = getTotalMilliSecondsFromNTP(timeData, 0);

			// Round trip minus the server's hold time, halved. Example: org 1000, rec 1500, xmt
			// 1510, sys 1210 gives ((1210-1000)-(1510-1500))/2 = 100 ms.
			uint delay = (uint)(((sysTime - orgTime) - (xmtTime - recTime)) / 2);

			// For a timestamp on or before 2000, getTimeFromNTPinfo returns false and leaves the
			// default DateTime, so that line shows 0001/01/01.
			DateTime serverRefTime = new DateTime();
			getTimeFromNTPinfo(ref serverRefTime, refTime);
			DateTime serverOrgTime = new DateTime();
			getTimeFromNTPinfo(ref serverOrgTime, orgTime);
			DateTime serverRecTime = new DateTime();
			getTimeFromNTPinfo(ref serverRecTime, recTime);
			DateTime serverXmtTime = new DateTime();
			getTimeFromNTPinfo(ref serverXmtTime, xmtTime);
			DateTime localSysTime = new DateTime();
			getTimeFromNTPinfo(ref localSysTime, sysTime);

			string dateFormat = "yyyy/MM/dd HH:mm:ss fff";

			// Delay 1234 becomes 1 and 234, printed "1.234"; D3 pads 5 ms to "0.005".
			Int32 delaySeconds = (int)(delay / 1000);
			Int32 delayMilliSeconds = (int)(delay % 1000);

			lstResults.Items.Add("LI      : " + GetLeapIndicator(data).ToString());
			lstResults.Items.Add("Version : " + GetVersion(data).ToString());
			lstResults.Items.Add("Mode    : " + GetMode(data).ToString());
			lstResults.Items.Add("Stratum : " + GetStratum(data).ToString());
			lstResults.Items.Add("Ref ID  : " + GetRefID(data));
			lstResults.Items.Add("");
			lstResults.Items.Add("Ref     : " + serverRefTime.ToString(dateFormat));
			lstResults.Items.Add("Org     : " + serverOrgTime.ToString(dateFormat));
			lstResults.Items.Add("Rec     : " + serverRecTime.ToString(dateFormat));
			lstResults.Items.Add("Xmt     : " + serverXmtTime.ToString(dateFormat));
			lstResults.Items.Add("Sys     : " + localSysTime.ToString(dateFormat));
			lstResults.Items.Add("Delay   : " + delaySeconds.ToString() + "." + delayMilliSeconds.ToString("D3"));
		}

		/// <summary>
		/// Leap indicator warns of an imminent leap second and is the two most
		/// significant bits of the first byte received from the NTP server.
		/// Bit values are as follows:
		/// 0   no warning
		/// 1   last minute has 61 seconds
		/// 2   last minute has 59 seconds
		/// 3   unknown (clock not synchronized)
		/// </summary>
		/// <param name="data"></param>
		/// <returns></returns>
		private int GetLeapIndicator(byte[] data)
		{
			// Example: a first byte of 0x1C (00 011 100) gives LI 0, version 3 and mode 4.
			int leap = data[0] >> 6 & 0x3;
			return leap;
		}

		/// <summary>
		/// Version Number is a three-bit integer indicating the
		/// NTP/SNTP version number.
		/// </summary>
		/// <param name="data"></param>
		/// <returns></returns>
		private int GetVersion(byte[] data)
		{
			int version = data[0] >> 3 & 0x7;
			return version;
		}

		/// <summary>
		/// Mode is a three-bit integer indicating the mode, with values defined as follows:
		/// Mode    Meaning
		/// 0       reserved
		/// 1       symmetric active
		/// 2       symmetric passive
		/// 3       client
		/// 4       server
		/// 5       broadcast
		/// 6       NTP control message
		/// 7       reserved for private use
		/// </summary>
		/// <param name="data"></param>
		/// <returns></returns>
		private int GetMode(byte[] data)
		{
			int mode = data[0] & 0x7;
			return mode;
		}

		/// <summary>
		/// Stratum is a eight-bit unsigned integer indicating the
		/// stratum level of the local clock, with values defined as follows:
		/// 
		///  Stratum  Meaning
		/// 0        kiss-o'-death message
		/// 1        primary reference (e.g., synchronized by radio clock)
		/// 2-15     secondary reference (via NTP or SNTP)
		/// 16-255   reserved
		/// </summary>
		/// <param name="data"></param>
		/// <returns></returns>
		private int GetStratum(byte[] data)
		{
			int stratum = data[1];
			return stratum;
		}

		/// <summary>
		/// Reference ID, shown as four dot-separated decimal bytes.
		/// </summary>
		/// <param name="data"></param>
		/// <returns></returns>
		private string GetRefID(byte[] data)
		{
			string refIDstring;

			// The four raw bytes 12 to 15 are printed as decimals whatever the stratum.
			refIDstring = data[12].ToString() + "." + data[13].ToString() + "." + data[14].ToString() + "." + data[15].ToString();
			return refIDstring;
		}

		private void CreateBindNTPsocket()
		{
			// Port 0 lets the system choose a free local port; binding here fixes it for all later
			// queries.
			_socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
			IPEndPoint ep = new IPEndPoint(IPAddress.Any, 0);
			_socket.Bind(ep);
		}

		/// <summary>
		/// DoEvents lets the cleared list and disabled button repaint before GetNTPtime blocks the
		/// UI thread; the button stays disabled until the query ends.
		/// </summary>
		private void btnQuery_Click(object sender, System.EventArgs e)
		{
			btnQuery.Enabled = false;
			lstResults.Items.Clear();
			Application.DoEvents();
			System.Threading.Thread.Sleep(250);
			
			lstResults.Items.Add("Querying Time...");
			Application.DoEvents();

			// Only a server that answered is added to the list, saved and re-listed in the combo
			// box.
			if (GetNTPtime(cmbAddress.Text) == true)
			{
				_servers.AddServer(cmbAddress.Text);
				_servers.SaveServers();
				this.PopulateServers();
			}

			btnQuery.Enabled = true;
		}

		private void PopulateServers()
		{
			cmbAddress.Items.Clear();
			for (int i = 0; i < _servers.Count(); i++)
			{
				cmbAddress.Items.Add(_servers.GetServer(i).Address);
			}
		}

		/// <summary>
		/// A missing or unreadable servers.xml is ignored, leaving _servers as it was.
		/// </summary>
		public void LoadServers()
		{
			try
			{
				string path = System.IO.Path.Combine(Application.UserAppDataPath, "servers.xml");
				System.Xml.Serialization.XmlSerializer reader =
					new System.Xml.Serialization.XmlSerializer(typeof(Servers));

				System.IO.TextReader textReader = new System.IO.StreamReader(path);
				_servers = (Servers)reader.Deserialize(textReader);
				textReader.Close();
			}
			catch (Exception)
			{
			}
		}

		private void cmbAddress_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			lstResults.Items.Clear();
		}

		/// <summary>
		/// Counts seconds from 2000 for the current UTC time with its own calendar, then writes
		/// seconds and fraction big-endian; exceptions are swallowed.
		/// </summary>
		private void getLocalNTPtime(ref byte[] NTPtime)
		{
			try
			{
				int i = 0;
				uint ntpFrac = 0;
				uint ntpSeconds = SecondsOn2000;
				DateTime dt = DateTime.Now.ToUniversalTime();
				int dtYear = dt.Year - 2000;


				// Each pass adds one whole year before the current one: pass i covers year 1999+i,
				// leap when i % 4 == 1. For 2005, passes 1 and 5 (2000, 2004) add 366 days, passes
				// 2 to 4 add 365.
				for (i = 1; i <= dtYear; i++)
				{
					if ((i % 4) == 1)
						ntpSeconds += SecondsPerLeapYear;
					else
						ntpSeconds += SecondsPerYear;
				}

				// Adds whole months before the current one; February uses the 29-day entry at
				// index 0 when dtYear % 4 == 0. For March 2005 this adds 31 plus 28 days.
				for (i = 1; i < dt.Month; i++)
				{
					/* For leap year, add extra time */
					if ((i == 0x02) && ((dtYear % 4) == 0))
					{
						ntpSeconds += SecondsPerMonth[LEAP_YEAR_MONTH];
						continue;
					}
					ntpSeconds += SecondsPerMonth[i];
				}

				ntpSeconds += SecondsPerDay * (uint)(dt.Day - 1);
				ntpSeconds += SecondsPerHour * (uint)dt.Hour;
				ntpSeconds += (uint)dt.Minute * SecondsPerMinute;
				ntpSeconds += (uint)dt.Second;

				// Scales milliseconds to a 32-bit fraction; 250 ms gives 1073741823, bytes 3F FF
				// FF FF.
				ntpFrac = (uint)((dt.Millisecond / 1000.0) * 4294967295.0);

				// Most significant byte first; 16777216, 65536 and 256 are 2^24, 2^16 and 2^8.
				NTPtime[0] = (byte)(ntpSeconds / 16777216);
				uint rest = ntpSeconds % 16777216;
				NTPtime[1] = (byte)(rest / 65536);
				rest = rest % 65536;
				NTPtime[2] = (byte)(rest / 256);
				NTPtime[3] = (byte)(rest % 256);

				NTPtime[4] = (byte)(ntpFrac / 16777216);
				rest = ntpFrac % 16777216;
				NTPtime[5] = (byte)(rest / 65536);
				rest = rest % 65536;
				NTPtime[6] = (byte)(rest / 256);
				NTPtime[7] = (byte)(rest % 256);
			}
			catch (Exception)
			{
			}
		}

		private ulong getTotalMilliSecondsFromNTP(byte[] ntpData, int offset)
		{
			uint secondsSinceJanOne1900 = getSecondsFromNTP(ntpData, offset);
			uint milliSeconds = getMilliSecondsFromNTP(ntpData, offset + 4);

			// ulong because seconds near 3.9e9 times 1000 would overflow uint.
			ulong totalMilli = (1000 * (ulong)secondsSinceJanOne1900) + milliSeconds;

			return totalMilli;
		}

		private uint getSecondsFromNTP(byte[] ntpData, int offset)
		{
			uint timeSinceJanOne1900 = (uint)16777216 * ntpData[offset];
			timeSinceJanOne1900 += (uint)65536 * ntpData[offset + 1];
			timeSinceJanOne1900 += (uint)256 * ntpData[offset + 2];
			timeSinceJanOne1900 += ntpData[offset + 3];

			return timeSinceJanOne1900;
		}

		private uint getMilliSecondsFromNTP(byte[] ntpData, int offset)
		{
			uint fraction = (uint)16777216 * ntpData[offset];
			fraction += (uint)65536 * ntpData[offset + 1];
			fraction += (uint)256 * ntpData[offset + 2];
			fraction += ntpData[offset + 3];

			// Truncates toward zero; a fraction of 0x80000000 gives 500.
			uint milliSeconds = (uint)((fraction / 4294967295.0) * 1000);

			return milliSeconds;
		}

		/// <summary>
		/// Reverses getLocalNTPtime's calendar: strips whole years from 2000, then months, then
		/// splits the rest into day, hour, minute and second; returns false and leaves time
		/// untouched for values on or before 2000-01-01.
		/// </summary>
		private bool getTimeFromNTPinfo(ref DateTime time, ulong NTPtimeInMilliSeconds)
		{
			/* Initial epoch date and time components */
			UInt32 yr2000 = 0;
			UInt32 mth = 1;
			UInt32 days = 1;
			UInt32 hrs = 0;
			UInt32 mins = 0;

			UInt32 totalSeconds = (uint)(NTPtimeInMilliSeconds / 1000);
			UInt32 milliSeconds = (uint)(NTPtimeInMilliSeconds % 1000);

			// can't process dates before 2000
			if (totalSeconds <= SecondsOn2000)
				return false;

			totalSeconds -= SecondsOn2000;

			/* Years */
			for (yr2000 = 0; ; yr2000++)
			{
				// Years with yr2000 % 4 == 0 count as leap; the loop stops at the first year
				// longer than the remainder. Example: exactly 366 days past 2000 removes year 0
				// and stops at yr2000 1, giving 2001.
				if ((yr2000 % 4) == 0)
				{
					if (totalSeconds >= SecondsPerLeapYear)
					{
						totalSeconds -= SecondsPerLeapYear;
						continue;
					}
					else
					{
						break;
					}
				}

				if (totalSeconds >= SecondsPerYear)
				{
					totalSeconds -= SecondsPerYear;
				}
				else
				{
					break;
				}
			}

			// Stops at the first month longer than the remainder, so mth is 1-based; in the
			// example above the remainder 0 stays in January.
			for (mth = 1; ; mth++)
			{
				/* For leap year, add extra time */
				if ((mth == 2) && ((yr2000 % 4 == 0)))
				{
					if (totalSeconds >= SecondsPerMonth[LEAP_YEAR_MONTH])
					{
						totalSeconds -= SecondsPerMonth[LEAP_YEAR_MONTH];
					}
					else
					{
						break;
					}
				}
				else
				{
					if (totalSeconds >= SecondsPerMonth[mth])
					{
						totalSeconds -= SecondsPerMonth[mth];
					}
					else
					{
						break;
					}
				}
			}

			// Days are 1-based; a remainder of 90061 seconds gives day 2, then 1 hour, 1 minute
			// and 1 second.
			days = ((totalSeconds / SecondsPerDay) + 1);

			totalSeconds %= SecondsPerDay;

			hrs = totalSeconds / SecondsPerHour;

			totalSeconds %= SecondsPerHour;

			mins = totalSeconds / SecondsPerMinute;
			totalSeconds %= SecondsPerMinute;

			DateTime dt = new DateTime((int)(yr2000 + 2000),
									   (int)mth,
									   (int)days,
									   (int)hrs,
									   (int)mins,
									   (int)totalSeconds,
									  (int)milliSeconds);
			// The constructed value has Unspecified kind, which ToLocalTime treats as UTC, so
			// displayed times are in the machine's zone.
			time = dt.ToLocalTime();
			return true;
		}

		private void linkHelp_LinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
		{
			frmHelp frm = new frmHelp();

			// help.htm is looked up in the directory part of the assembly's CodeBase.
			string assyLocation = Assembly.GetExecutingAssembly().CodeBase;
			string path = System.IO.Path.GetDirectoryName(assyLocation);
			frm.SetURL(path + @"\help.htm");
			frm.Show();
		}

	}

    [Serializable()]
    public class Servers
    {
        /// <summary>
        /// Public so XmlSerializer writes it; the newest address is first.
        /// </summary>
        public List<Server> _servers = new List<Server>();

        public Servers()
        {

        }

        public int Count()
        {
            return _servers.Count;
        }

        public Server GetServer(int index)
        {
            return _servers[index];
        }

        /// <summary>
        /// An address already stored moves to the front; a new one goes to the front after the last
        /// entry is dropped when ten are held. Example: [a,b,c] plus b gives [b,a,c].
        /// </summary>
        public void AddServer(string address)
        {
            // stores only the 10 most recent addresses
            int index = _servers.FindIndex(delegate(Server x) { return x.Address == address; });

            if (index == -1)
            {
                if (_servers.Count >= 10)
                {
                    _servers.RemoveAt(_servers.Count - 1); // remove oldest item
                }
            }
            else
            {
                _servers.RemoveAt(index); // remove existing index
            }

            _servers.Insert(0, new Server(address));
        }

        /// <summary>
        /// Rewrites servers.xml with the whole list; write errors are ignored, so changes may then
        /// live only in memory.
        /// </summary>
        public void SaveServers()
        {
            try
            {
                string path = System.IO.Path.Combine(Application.UserAppDataPath, "servers.xml");
                System.Xml.Serialization.XmlSerializer writer =
                    new System.Xml.Serialization.XmlSerializer(typeof(Servers));

                System.IO.TextWriter textWriter = new System.IO.StreamWriter(path);
                writer.Serialize(textWriter, this);
                textWriter.Close();
            }
            catch (Exception)
            {
            }
        }
    }

}
