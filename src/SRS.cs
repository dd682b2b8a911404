/*
 * Presents a small dialog for choosing one of four screen orientations, previews each choice with
 * an image, and applies it through the native wrapper when the form closes. At construction it
 * checks the installed display driver; a bad or missing driver triggers cleanup, a message and no
 * message loop. The radio-button handlers keep the shared CurrentMode field and the preview in
 * step, and SRS_Closed hands that field to MakeRotation. Uninstall deletes the registry keys and
 * moves the installed files into the temp folder.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.Runtime.InteropServices ;

namespace Rotator
{
	public class SRS : System.Windows.Forms.Form
	{	
		public const int ERROR_SUCCESS =						0 ;

		/// <summary>
		/// DMDO_DEFAULT and DMDO_0 share the value 0. GetCurrentMode sends 0, and any value not
		/// listed here, to its default portrait branch.
		/// </summary>
		public enum DISPLAY_MODE{
			DMDO_DEFAULT =												(0),
			DMDO_0  =															(0),
			DMDO_90 =															(1),
			DMDO_180=															(2),
			DMDO_270 =														(4),
		}
		[Flags()]
		public enum KeyType:uint{
			None =			0x0000,
			String =		0x0001,
			Dword =			0x0004}

		[Flags()]
		public enum KeyAccess:uint{
			None =							0x0000, 
			QueryValue =				0x0001,
			SetValue=						0x0002,
			CreateSubKey =			0x0004,
			EnumerateSubKeys =  0x0008,
			Notify =						0x0010,
			CreateLink =				0x0020 }

		[DllImport(@"SRSWrapper.dll")] 
		public static extern DISPLAY_MODE MakeRotation(bool IsDisplayTest, DISPLAY_MODE DisplayMode);
	
		[DllImport(@"coredll.dll")] 
		public static extern int RegDeleteKey(UIntPtr hkey,string subkeyName);

		[DllImport(@"coredll.dll")]
		public static extern int RegOpenKeyEx(UIntPtr hkey, string lpSubKey, 
			UInt32 ulOptions, KeyAccess samDesired, ref UIntPtr phkResult);

		[DllImport(@"coredll.dll")]
		public static extern int RegCloseKey(UIntPtr hkey);
	
		[DllImport(@"coredll.dll")] 
		public static extern int RegSetValueEx(UIntPtr hkey,string lpValueName,    
			UInt32 Reserved,KeyType dwType,byte[] lpData,UInt32 cbData);

		private System.Windows.Forms.RadioButton rbPort;
		private System.Windows.Forms.RadioButton rbRight;
		private System.Windows.Forms.RadioButton rbLeft;
		private System.Windows.Forms.Button btnUninstall;
		private System.Windows.Forms.Button btnOk;
		private System.Windows.Forms.RadioButton rbTop;
		private System.Windows.Forms.ImageList iList;
		private System.Windows.Forms.PictureBox pBox;
		/// <summary>
		/// Written only by the radio handlers and read once, on close. It starts at DMDO_0, so
		/// closing before any handler has run applies portrait.
		/// </summary>
		DISPLAY_MODE	CurrentMode	= DISPLAY_MODE.DMDO_0;
		/// <summary>
		/// Cleared only by CheckDriver. The constructor and Main read it to skip the wrapper call
		/// and the message loop.
		/// </summary>
		bool	ProperInstall	= true;
        public static UIntPtr HKLM = (UIntPtr)0x80000002; // HKEY_LOCAL_MACHINE

		public SRS()
		{
			InitializeComponent();
			// The driver check runs before the current mode is read, so a bad install is reported
			// and the wrapper, which it may have moved away, is not called.
			CheckDriver();
			if(ProperInstall)
				GetCurrentMode();
		}

		protected override void Dispose( bool disposing )
		{
			base.Dispose( disposing );
		}
	
		private void InitializeComponent()
		{
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(Rotator.SRS));
			this.rbPort = new System.Windows.Forms.RadioButton();
			this.rbRight = new System.Windows.Forms.RadioButton();
			this.rbLeft = new System.Windows.Forms.RadioButton();
			this.btnUninstall = new System.Windows.Forms.Button();
			this.btnOk = new System.Windows.Forms.Button();
			this.rbTop = new System.Windows.Forms.RadioButton();
			this.iList = new System.Windows.Forms.ImageList();
			this.pBox = new System.Windows.Forms.PictureBox();
			// 
			// rbPort
			// 
			this.rbPort.Location = new System.Drawing.Point(8, 0);
			this.rbPort.Size = new System.Drawing.Size(128, 32);
			this.rbPort.Text = "Portrait (Default)";
			this.rbPort.CheckedChanged += new System.EventHandler(this.rbPort_CheckedChanged);
			// 
			// rbRight
			// 
			this.rbRight.Location = new System.Drawing.Point(8, 48);
			this.rbRight.Size = new System.Drawing.Size(136, 32);
			this.rbRight.Text = "Landscape (Right)";
			this.rbRight.CheckedChanged += new System.EventHandler(this.rbRight_CheckedChanged);
			// 
			// rbLeft
			// 
			this.rbLeft.Location = new System.Drawing.Point(8, 72);
			this.rbLeft.Size = new System.Drawing.Size(136, 32);
			this.rbLeft.Text = "Landscape (Left)";
			this.rbLeft.CheckedChanged += new System.EventHandler(this.rbLeft_CheckedChanged);
			// 
			// btnUninstall
			// 
			this.btnUninstall.Location = new System.Drawing.Point(72, 176);
			this.btnUninstall.Size = new System.Drawing.Size(96, 24);
			this.btnUninstall.Text = "Uninstall";
			this.btnUninstall.Click += new System.EventHandler(this.btnUninstall_Click);
			// 
			// btnOk
			// 
			this.btnOk.Location = new System.Drawing.Point(64, 120);
			this.btnOk.Size = new System.Drawing.Size(112, 24);
			this.btnOk.Text = "Apply Settings";
			this.btnOk.Click += new System.EventHandler(this.btnOk_Click);
			// 
			// rbTop
			// 
			this.rbTop.Location = new System.Drawing.Point(8, 24);
			this.rbTop.Size = new System.Drawing.Size(136, 32);
			this.rbTop.Text = "Portrait (Reversed)";
			this.rbTop.CheckedChanged += new System.EventHandler(this.rbTop_CheckedChanged);
			// 
			// iList
			// 
			this.iList.Images.Add(((System.Drawing.Image)(resources.GetObject("resource"))));
			this.iList.Images.Add(((System.Drawing.Image)(resources.GetObject("resource1"))));
			this.iList.Images.Add(((System.Drawing.Image)(resources.GetObject("resource2"))));
			this.iList.Images.Add(((System.Drawing.Image)(resources.GetObject("resource3"))));
			this.iList.ImageSize = new System.Drawing.Size(52, 52);
			// 
			// pBox
			// 
			this.pBox.Location = new System.Drawing.Point(168, 16);
			this.pBox.Size = new System.Drawing.Size(52, 52);
			// 
			// SRS
			// 
			this.ClientSize = new System.Drawing.Size(240, 205);
			this.Controls.Add(this.pBox);
			this.Controls.Add(this.rbTop);
			this.Controls.Add(this.btnOk);
			this.Controls.Add(this.btnUninstall);
			this.Controls.Add(this.rbLeft);
			this.Controls.Add(this.rbRight);
			this.Controls.Add(this.rbPort);
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Text = "Display Settings";
			this.Closed += new System.EventHandler(this.SRS_Closed);
		}
	
		static void Main() 
		{
			SRS form = new SRS();
			if(form.ProperInstall) // Application.Exit has no effect before the message loop runs
				Application.Run(form);
		}

		private void GetCurrentMode(){
			// Passing false asks the wrapper for the current rotation, and the second argument
			// does not matter here. Setting Checked below raises that button's CheckedChanged,
			// which copies the same mode into CurrentMode. Closing without a change therefore
			// reapplies the mode the device already has.
			DISPLAY_MODE	CurRotation = MakeRotation(false, DISPLAY_MODE.DMDO_0);
			switch(CurRotation){
				case DISPLAY_MODE.DMDO_90:
					pBox.Image = iList.Images[1];
					rbRight.Checked = true;
					break;
				case DISPLAY_MODE.DMDO_270:
					pBox.Image = iList.Images[0];
					rbLeft.Checked = true;
					break;
				case DISPLAY_MODE.DMDO_180:
					pBox.Image = iList.Images[3];
					rbTop.Checked = true;
					break;
				default:
					pBox.Image = iList.Images[2];
					rbPort.Checked = true;
					break;
			}
		}

		/// <summary>
		/// The four handlers must use the same image indices as GetCurrentMode: 0 left, 1 right, 2
		/// portrait, 3 reversed. Each acts only on the button that became checked, so the event
		/// raised when the old button unchecks changes nothing.
		/// </summary>
		private void rbPort_CheckedChanged(object sender, System.EventArgs e)
		{
			if(((RadioButton)sender).Checked){
				this.CurrentMode = DISPLAY_MODE.DMDO_0;
				pBox.Image = iList.Images[2];
			}
		}

		private void rbRight_CheckedChanged(object sender, System.EventArgs e)
		{
			if(((RadioButton)sender).Checked){
				this.CurrentMode = DISPLAY_MODE.DMDO_90;
				pBox.Image = iList.Images[1];
			}
		}

		private void rbLeft_CheckedChanged(object sender, System.EventArgs e)
		{
			if(((RadioButton)sender).Checked){
				this.CurrentMode = DISPLAY_MODE.DMDO_270;
				pBox.Image = iList.Images[0];
			}
		}

		private void rbTop_CheckedChanged(object sender, System.EventArgs e)
		{
			if(((RadioButton)sender).Checked){
				this.CurrentMode = DISPLAY_MODE.DMDO_180;
				pBox.Image = iList.Images[3];
			}
		}

		private void btnUninstall_Click(object sender, System.EventArgs e)
		{
			if(MessageBox.Show("Proceed with SRS removal?",":: SRS ::",MessageBoxButtons.YesNo,MessageBoxIcon.Question,MessageBoxDefaultButton.Button2) == DialogResult.Yes){
				MakeClean();
				MessageBox.Show("SRS will be deactivated on next soft-reset\nIf you had ClearType patch, \nyou need to re-install it",":: SRS ::",MessageBoxButtons.OK,MessageBoxIcon.Information,MessageBoxDefaultButton.Button1);
				Application.Exit();
			}
		}
		/// <summary>
		/// Failed registry deletions are ignored because the return codes are discarded. Each file
		/// has its own try, so one failure does not stop the others.
		/// </summary>
		private void MakeClean(){
			RegDeleteKey(SRS.HKLM,"SOFTWARE\\Apps\\XD: SRS2k3SE");
			RegDeleteKey(SRS.HKLM,@"SOFTWARE\Microsoft\Today\Items\SRS");
			RegDeleteKey(SRS.HKLM,@"Services\ScreenRotate");
			RegDeleteKey(SRS.HKLM,@"ControlPanel\SRS");
			try{
				try{
					// The old temp copy is deleted first because File.Move throws when the
					// destination already exists.
					File.Delete(@"\temp\tmp000.me");
					File.Move(@"\windows\ace_ddi.dll", @"\temp\tmp000.me");
				}
				catch(System.Exception){}
				try{
					File.Delete(@"\temp\tmp001.me");
					File.Move(@"\windows\ScreenRotateService.dll", @"\temp\tmp001.me");
				}
				catch(System.Exception){}
				try{
					File.Delete(@"\temp\tmp002.me");
					File.Move(@"\windows\SRSWrapper.dll", @"\temp\tmp002.me");
				}
				catch(System.Exception){}
				try{
					File.Delete(@"\temp\tmp003.me");
					File.Move(@"\windows\SRS.cpl", @"\temp\tmp003.me");
				}
				catch(System.Exception){}
				try{
					File.Delete(@"\temp\tmp004.me");
					File.Move(@"\windows\Rotator.exe", @"\temp\tmp004.me");	
				}
				catch(System.Exception){}
				try{
					File.Delete(@"\temp\tmp005.me");
					File.Move(@"\windows\SRSKeys.exe", @"\temp\tmp005.me");
				}
				catch(System.Exception){}
				try{
					File.Delete(@"\temp\tmp006.me");
					File.Move(@"\windows\cprog.exe", @"\temp\tmp006.me");
				}
				catch(System.Exception){}
				try{
					File.Delete(@"\Windows\Startup\SRSKeys.lnk");
				}
				catch(System.Exception){}
			}
			catch(System.Exception){}
		}


		private void btnOk_Click(object sender, System.EventArgs e)
		{
			// Closing raises Closed, and SRS_Closed is where the selected mode is actually
			// applied.
			this.Close();
		}

		private void CheckDriver(){
			try{
				// Any failure to open the driver, such as a missing file, also reaches the catch
				// below.
				FileStream fs = File.OpenRead(@"\windows\ace_ddi.dll");
				if(fs.Length != 307712){ // Not the original driver
					fs.Close();
					MakeClean();			  // delete all and retrieve original state
					// Throwing here sends the size mismatch through the same report-and-exit path
					// as an open failure.
					throw(new System.Exception());
				}
				fs.Close();
			}
			catch(System.Exception){
				MessageBox.Show("Please do soft-reset and re-install SRS","Improper SRS Installation");
				ProperInstall = false;
				Application.Exit();
			}
		    }

		private void SRS_Closed(object sender, System.EventArgs e)
		{
			try{
				// Passing true applies the mode. Any exception from the native call, such as a
				// missing wrapper after uninstall, is swallowed so the form still closes.
				MakeRotation(true, this.CurrentMode);
			}
			catch(System.Exception){}
		}
	}  	
}
