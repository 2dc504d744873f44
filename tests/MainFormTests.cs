/*
 * Drives MainForm inside this process and reads its result labels and hint link. Each test fakes a
 * different set of installs through files in a fresh working folder and keys in a Mono registry
 * kept under a temporary root. ShowForm sets the working folder before the form is built, then
 * pumps messages until the hint appears, so assertions run only after the form's worker is done.
 * The last test starts the program as a child process with its own folder and registry path,
 * because creating tshark.exe would end whichever process is watching for it.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace TalmeTro.Tests
{
    // One class, so the tests run one at a time: the working folder and the registry are the process's own.
    public class MainFormTests
    {
        private const string JavaKey = @"SOFTWARE\JavaSoft\Java Runtime Environment";
        /// <summary>
        /// A new GUID per run keeps fake files and registry keys apart from any earlier or parallel
        /// run.
        /// </summary>
        private static readonly string Root = Path.Combine(Path.GetTempPath(), "talmetro-tests-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Runs before any member of the class is used, so the registry path is set before a test
        /// first touches Registry.LocalMachine.
        /// </summary>
        static MainFormTests()
        {
            // Mono keeps Registry.LocalMachine in files under this folder.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
        }

        // Under Mono ProgramFiles is "", so the form looks for "\Redis\redis-service.exe" and
        // "\Wireshark\tshark.exe" as file names in the working folder. No form in this process may
        // ever see tshark.exe: it would end the test run.
        private static string NewFolder()
        {
            // Each call makes a new folder, so no test sees another test's fake executables.
            string folder = Path.Combine(Root, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        private static MainForm ShowForm(string folder)
        {
            // This must come before the constructor, since the form resolves its relative file
            // names against the working folder.
            Environment.CurrentDirectory = folder;
            var form = new MainForm();
            form.Show();
            // The hint is the worker's last change to the form; after it the form may be closed.
            WaitFor(() => form.Controls["InformationLabel"].Text.Length > 0);
            return form;
        }

        private static void WaitFor(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            // Application.DoEvents lets queued UI work reach the form between polls, and a check
            // still false after 30 seconds fails the test.
            while (!condition())
            {
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(30), "timed out");
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        private static void AssertResult(MainForm form, string name, string text, Color color)
        {
            Assert.Equal(text, form.Controls[name].Text);
            Assert.Equal(color, form.Controls[name].ForeColor);
        }

        [Fact]
        public void NothingInstalled_AllFailInRed_AndTheHintLinksHere()
        {
            // Passing false means a missing key is not an error, and the Java check starts from no
            // key whatever ran before.
            Registry.LocalMachine.DeleteSubKeyTree(JavaKey, false);
            using (MainForm form = ShowForm(NewFolder()))
            {
                AssertResult(form, "JavaResultLabel", "FAIL", Color.Red);
                AssertResult(form, "RedisResultLabel", "FAIL", Color.Red);
                AssertResult(form, "WiresharkResultLabel", "FAIL", Color.Red);
                var link = (LinkLabel)form.Controls["InformationLabel"];
                Assert.StartsWith("Please install the 64-bit version of Wireshark (with tshark)", link.Text);
                // Only the word "here" inside the hint is the clickable area.
                Assert.Equal("here", link.Text.Substring(link.LinkArea.Start, link.LinkArea.Length));
            }
        }

        [Fact]
        public void JavaKeyAndRedisFilePresent_ShowOkInGreen_WiresharkStillFails()
        {
            string folder = NewFolder();
            File.Create(Path.Combine(folder, @"\Redis\redis-service.exe")).Dispose();
            // An empty key with no values is all this test gives the form for Java, and it expects
            // OK from that alone.
            Registry.LocalMachine.CreateSubKey(JavaKey).Close();
            try
            {
                using (MainForm form = ShowForm(folder))
                {
                    AssertResult(form, "JavaResultLabel", "OK", Color.Green);
                    AssertResult(form, "RedisResultLabel", "OK", Color.Green);
                    AssertResult(form, "WiresharkResultLabel", "FAIL", Color.Red);
                }
            }
            finally
            {
                // Removing the key in finally stops a later test from seeing Java even when an
                // assertion fails.
                Registry.LocalMachine.DeleteSubKeyTree(JavaKey, false);
            }
        }

        [Fact]
        public void LinkClicked_MarksItVisited_AndShowsTheMessageBoxWhenTheAddressCannotOpen()
        {
            using (MainForm form = ShowForm(NewFolder()))
            {
                var link = (LinkLabel)form.Controls["InformationLabel"];
                Form messageBox = null;
                string message = null;
                // The message box is modal; this timer ticks inside its loop and closes it.
                var timer = new System.Windows.Forms.Timer { Interval = 200 };
                timer.Tick += (sender, e) =>
                {
                    foreach (Form open in Application.OpenForms)
                    {
                        if (open != form) messageBox = open;
                    }
                    if (messageBox != null)
                    {
                        timer.Stop();
                        // Mono's message box keeps its text in this field.
                        message = (string)messageBox.GetType()
                            .GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(messageBox);
                        messageBox.Close();
                    }
                };
                timer.Start();
                // OnLinkClicked is protected, so reflection raises the click. The call blocks in
                // the modal box until the timer closes it.
                typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(link, new object[] { new LinkLabelLinkClickedEventArgs(link.Links[0]) });
                timer.Dispose();
                Assert.True(link.LinkVisited);
                Assert.Equal("Unable to open link - Please contact Evnovex", message);
            }
        }

        [Fact]
        public void Program_RunsUntilTsharkExists_ThenExitsWithZeroOnlyWhenJavaAndRedisAreInstalled()
        {
            Assert.Equal(1, RunUntilTsharkExists(NewFolder()));
            string folder = NewFolder();
            File.Create(Path.Combine(folder, @"\Redis\redis-service.exe")).Dispose();
            // The key is laid out as folders in the child's registry path, so this process's own
            // registry is left untouched.
            Directory.CreateDirectory(Path.Combine(folder, "registry", "LocalMachine", "software", "javasoft", "java runtime environment"));
            Assert.Equal(0, RunUntilTsharkExists(folder));
        }

        private static int RunUntilTsharkExists(string folder)
        {
            // UseShellExecute must be false for EnvironmentVariables to apply to the child.
            var start = new ProcessStartInfo("mono", "\"" + typeof(MainForm).Assembly.Location + "\"")
            {
                WorkingDirectory = folder,
                UseShellExecute = false
            };
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(folder, "registry");
            using (Process program = Process.Start(start))
            {
                try
                {
                    // The child must still be running after 3 seconds, which shows that it waits
                    // while tshark.exe is absent.
                    Assert.False(program.WaitForExit(3000));
                    // tshark.exe appears only in the child's folder, never in this process's
                    // working folder.
                    File.Create(Path.Combine(folder, @"\Wireshark\tshark.exe")).Dispose();
                    Assert.True(program.WaitForExit(30000));
                    return program.ExitCode;
                }
                finally
                {
                    // Kills a child left running after a failed assertion, so it does not outlive
                    // the test.
                    if (!program.HasExited) program.Kill();
                }
            }
        }
    }
}
