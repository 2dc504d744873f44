/*
 * Shows a dependency-check window for an installer and decides the installer's exit code. The
 * constructor builds the controls and starts one background thread that runs the Java, Redis and
 * Wireshark checks in that order. Each check writes its OK or FAIL label through BeginInvoke,
 * because only the UI thread may touch the controls. The Wireshark check polls once a second until
 * tshark.exe appears, and shows a download link in the meantime. The thread then ends the process
 * with exit code 0 when Java and Redis are found, and 1 otherwise.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace TalmeTro
{
    public class MainForm : Form
    {
        private System.ComponentModel.IContainer components;
        private Label MainLabel;
        private Label JavaLabel;
        private Label JavaResultLabel;
        private Label RedisResultLabel;
        private Label RedisLabel;
        private Label WiresharkResultLabel;
        private Label WiresharkLabel;
        /// <summary>
        /// Download address opened by the information link. The worker thread writes it just after
        /// it queues the link text, and the UI thread reads it when the link is clicked.
        /// </summary>
        private string m_CurrentLinkLocation;
        private LinkLabel InformationLabel;
        private const string m_JavaRegistryKey = @"SOFTWARE\JavaSoft\Java Runtime Environment";
        /// <summary>
        /// This is a background thread, so it does not on its own keep the process running while
        /// the Wireshark loop is still waiting.
        /// </summary>
        private Thread m_CheckThread;

        public MainForm()
        {
            // The controls must exist before the thread starts, because the worker posts updates
            // to these labels.
            InitializeComponent();
            m_CheckThread = new Thread(CheckDependencyWorker);
            m_CheckThread.IsBackground = true;
            m_CheckThread.Start();
        }

        private void CheckDependencyWorker()
        {
            // UI update delay for the begin invoke
            System.Threading.Thread.Sleep(1000);
            // The order matters. CheckWireshark blocks until tshark.exe exists, so the Java and
            // Redis labels are filled in first, and the lines after it run only once Wireshark is
            // found.
            CheckJava();
            CheckRedis();
            CheckWireshark();
            // The installation goes on only when Java and Redis are installed too.
            bool dependenciesInstalled = IsJavaInstalled() && IsRedisInstalled();
            // The value above comes from fresh checks rather than the earlier results. A Java or
            // Redis install made while waiting for Wireshark therefore still gives exit code 0.
            if (dependenciesInstalled)
            {
                InformationLabel.BeginInvoke(new MethodInvoker(() =>
                {
                    InformationLabel.Text = "Installation will continue...";
                }));
                // UI update delay, so the message is seen before the exit
                System.Threading.Thread.Sleep(1000);
            }

            // Ends the whole process, form included, once every check has run; exit code 1 stops
            // the installation.
            System.Environment.Exit(dependenciesInstalled ? 0 : 1);
        }

        /// <summary>
        /// Sets the Java label once from the registry check. Nothing here retries, so the label may
        /// still read FAIL even if the exit code is later 0.
        /// </summary>
        private void CheckJava()
        {
            // Java and Redis are checked once here; a FAIL does not hold up the exit, but the exit
            // code is 1 unless both are installed by then.
            if (IsJavaInstalled())
            {
                JavaResultLabel.BeginInvoke(new MethodInvoker(() => 
                {
                    JavaResultLabel.Text = "OK";
                    JavaResultLabel.ForeColor = Color.Green;
                }));
            }
            else
            {
                JavaResultLabel.BeginInvoke(new MethodInvoker(() =>
                {
                    JavaResultLabel.Text = "FAIL";
                    JavaResultLabel.ForeColor = Color.Red;
                }));
            }
        }

        private void CheckRedis()
        {
            if (IsRedisInstalled())
            {
                RedisResultLabel.BeginInvoke(new MethodInvoker(() =>
                {
                    RedisResultLabel.Text = "OK";
                    RedisResultLabel.ForeColor = Color.Green;
                }));
            }
            else
            {
                RedisResultLabel.BeginInvoke(new MethodInvoker(() =>
                {
                    RedisResultLabel.Text = "FAIL";
                    RedisResultLabel.ForeColor = Color.Red;
                }));
            }
        }

        private void CheckWireshark()
        {
            // Makes sure the information text is queued only on the first failed poll, not every
            // second.
            bool firstIteration = true;
            // Initial value, set to fail until ok
            WiresharkResultLabel.BeginInvoke(new MethodInvoker(() =>
            {
                WiresharkResultLabel.Text = "FAIL";
                WiresharkResultLabel.ForeColor = Color.Red;
            }));
            // Polls once a second with no timeout. While tshark.exe is missing, the worker never
            // reaches the exit.
            while (!IsWiresharkInstalled())
            {
                if (firstIteration)
                {
                    firstIteration = false;
                    InformationLabel.BeginInvoke(new MethodInvoker(() =>
                    {
                        InformationLabel.Text = "Please install the 64-bit version of Wireshark (with tshark) before installing this product from here. The installation will automatically continue when all dependencies are OK.";
                        // The link covers the first "here" in the text, four characters long.
                        // Today that is the one in "from here", so rewording the text before it
                        // can move the link.
                        InformationLabel.LinkArea = new LinkArea(InformationLabel.Text.IndexOf("here"), 4);
                    }));
                    m_CurrentLinkLocation = "https://www.wireshark.org/download.html";
                }
                System.Threading.Thread.Sleep(1000);
            }
         
            WiresharkResultLabel.BeginInvoke(new MethodInvoker(() =>
            {
                WiresharkResultLabel.Text = "OK";
                WiresharkResultLabel.ForeColor = Color.Green;
            }));
        }

        /// <summary>
        /// OpenSubKey returns null when the key is missing, and a using block on a null reference
        /// is allowed. Only the key's presence is tested, not any value under it.
        /// </summary>
        private bool IsJavaInstalled()
        {
            using (RegistryKey javaKey = Registry.LocalMachine.OpenSubKey(m_JavaRegistryKey))
            {
                return (javaKey != null);
            }
        }

        private bool IsRedisInstalled()
        {
            // Only this fixed path under the Program Files folder is tested, so a Redis install
            // anywhere else counts as missing.
            return File.Exists(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + 
                "\\Redis\\redis-service.exe");
        }

        private bool IsWiresharkInstalled()
        {
            return File.Exists(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) +
                "\\Wireshark\\tshark.exe");
        }

        private void InformationLabel_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            try
            {
                InformationLabel.LinkVisited = true;
                // Any failure to start the address, including a missing one, shows a message box
                // instead of throwing out of the click handler.
                System.Diagnostics.Process.Start(m_CurrentLinkLocation);
            }
            catch (Exception)
            {
                MessageBox.Show("Unable to open link - Please contact Evnovex");
            }
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // components is disposed only when disposing is true, while the base call always runs.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.MainLabel = new System.Windows.Forms.Label();
            this.JavaLabel = new System.Windows.Forms.Label();
            this.JavaResultLabel = new System.Windows.Forms.Label();
            this.RedisResultLabel = new System.Windows.Forms.Label();
            this.RedisLabel = new System.Windows.Forms.Label();
            this.WiresharkResultLabel = new System.Windows.Forms.Label();
            this.WiresharkLabel = new System.Windows.Forms.Label();
            this.InformationLabel = new System.Windows.Forms.LinkLabel();
            this.SuspendLayout();
            // 
            // MainLabel
            // 
            this.MainLabel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.MainLabel.AutoSize = true;
            this.MainLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 26F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.MainLabel.Location = new System.Drawing.Point(12, 9);
            this.MainLabel.Name = "MainLabel";
            this.MainLabel.Size = new System.Drawing.Size(319, 39);
            this.MainLabel.TabIndex = 0;
            this.MainLabel.Text = "Dependency Check";
            // 
            // JavaLabel
            // 
            this.JavaLabel.AutoSize = true;
            this.JavaLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 14F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.JavaLabel.Location = new System.Drawing.Point(15, 69);
            this.JavaLabel.Name = "JavaLabel";
            this.JavaLabel.Size = new System.Drawing.Size(53, 24);
            this.JavaLabel.TabIndex = 1;
            this.JavaLabel.Text = "Java:";
            // 
            // JavaResultLabel
            // 
            this.JavaResultLabel.AutoSize = true;
            this.JavaResultLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 14F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.JavaResultLabel.Location = new System.Drawing.Point(283, 69);
            this.JavaResultLabel.Name = "JavaResultLabel";
            this.JavaResultLabel.Size = new System.Drawing.Size(0, 24);
            this.JavaResultLabel.TabIndex = 2;
            // 
            // RedisResultLabel
            // 
            this.RedisResultLabel.AutoSize = true;
            this.RedisResultLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 14F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.RedisResultLabel.Location = new System.Drawing.Point(283, 93);
            this.RedisResultLabel.Name = "RedisResultLabel";
            this.RedisResultLabel.Size = new System.Drawing.Size(0, 24);
            this.RedisResultLabel.TabIndex = 5;
            // 
            // RedisLabel
            // 
            this.RedisLabel.AutoSize = true;
            this.RedisLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 14F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.RedisLabel.Location = new System.Drawing.Point(15, 93);
            this.RedisLabel.Name = "RedisLabel";
            this.RedisLabel.Size = new System.Drawing.Size(63, 24);
            this.RedisLabel.TabIndex = 4;
            this.RedisLabel.Text = "Redis:";
            // 
            // WiresharkResultLabel
            // 
            this.WiresharkResultLabel.AutoSize = true;
            this.WiresharkResultLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 14F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.WiresharkResultLabel.Location = new System.Drawing.Point(283, 117);
            this.WiresharkResultLabel.Name = "WiresharkResultLabel";
            this.WiresharkResultLabel.Size = new System.Drawing.Size(0, 24);
            this.WiresharkResultLabel.TabIndex = 8;
            // 
            // WiresharkLabel
            // 
            this.WiresharkLabel.AutoSize = true;
            this.WiresharkLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 14F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.WiresharkLabel.Location = new System.Drawing.Point(15, 117);
            this.WiresharkLabel.Name = "WiresharkLabel";
            this.WiresharkLabel.Size = new System.Drawing.Size(99, 24);
            this.WiresharkLabel.TabIndex = 7;
            this.WiresharkLabel.Text = "Wireshark:";
            // 
            // InformationLabel
            // 
            this.InformationLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.InformationLabel.Location = new System.Drawing.Point(19, 159);
            this.InformationLabel.Name = "InformationLabel";
            this.InformationLabel.Size = new System.Drawing.Size(359, 115);
            this.InformationLabel.TabIndex = 9;
            this.InformationLabel.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.InformationLabel_LinkClicked);
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoSize = true;
            this.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.ClientSize = new System.Drawing.Size(390, 283);
            this.Controls.Add(this.InformationLabel);
            this.Controls.Add(this.WiresharkResultLabel);
            this.Controls.Add(this.WiresharkLabel);
            this.Controls.Add(this.RedisResultLabel);
            this.Controls.Add(this.RedisLabel);
            this.Controls.Add(this.JavaResultLabel);
            this.Controls.Add(this.JavaLabel);
            this.Controls.Add(this.MainLabel);
            this.Name = "MainForm";
            this.Text = "TalmeTro";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
