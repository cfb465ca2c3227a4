// Each test runs key-ins through the host stand-in on a design file of its own, then reads back
// the file, the message boxes and what the host printed.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Bentley.MstnPlatformNET;
using Xunit;

namespace XSClip.Tests
{
    public class KeyinTests
    {
        /// <summary>
        /// One visible NamedBoundaryProperties instance in group XS with both depths 5, under 10000
        /// UORs per master, so a distance of 0.5 master units is stored as 0.5 × 10000 = 5000.
        /// </summary>
        private const string Boundary = "10000\nXS,XS-1,visible,NamedBoundaryProperties,5,5\n";

        // Gives each message box that opens during the run as "caption: text" and closes it.
        private static string Boxes(Action run)
        {
            var boxes = new StringBuilder();
            // A Windows Forms timer ticks through the message loop, and a message box runs a modal
            // loop of its own, so the ticks still fire while a box blocks run and closing the box
            // lets run carry on.
            using (var timer = new Timer { Interval = 50 })
            {
                timer.Tick += (sender, e) =>
                {
                    // Forms whose DialogResult is already set have been closed but may still be
                    // listed, so they are skipped and each box is recorded once.
                    foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.DialogResult == DialogResult.None).ToList())
                    {
                        // The caption comes from Text and the message from the form's non-public
                        // msgbox_text field, read by reflection.
                        boxes.Append(box.Text + ": " + box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box) + "\n");
                        box.Close();
                    }
                };
                timer.Start();
                run();
            }
            return boxes.ToString();
        }

        private static (int exit, string file, string boxes, string output) RunHost(string design, string keyins)
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, design);
            var output = new StringWriter();
            Console.SetIn(new StringReader(keyins));
            Console.SetOut(output);
            int exit = -1;
            // No add-in arguments are passed, so Run receives an empty command line.
            string boxes = Boxes(() => exit = Host.Main(new[] { path, typeof(XSClipAddIn).Assembly.Location }));
            string file = File.ReadAllText(path);
            File.Delete(path);
            return (exit, file, boxes, output.ToString());
        }

        [Fact]
        public void HostLoadsTheAddInAndItsKeyinsAnswer()
        {
            // Lowercase works because Host matches key-ins ignoring case; with no distance given,
            // only the caption prefix is checked.
            var run = RunHost(Boundary, "xsclip forward\n");
            Assert.Equal(0, run.exit);
            Assert.StartsWith("SetXSClipDepth: ", run.boxes);
        }

        [Theory]
        [InlineData("XSCLIP FORWARD 0.5", "5000,5", "Forward Depth changed for 1 XS Named Boundaries")]
        [InlineData("XSCLIP BACK 0.5", "5,5000", "Back Depth changed for 1 XS Named Boundaries")]
        [InlineData("XSCLIP BOTH 0.5", "5000,5000", "Forward and Back Depth changed for 1 XS Named Boundaries")]
        public void KeyinSetsItsDepths(string keyin, string depths, string message)
        {
            var run = RunHost(Boundary, keyin + "\n");
            Assert.Equal("10000\nXS,XS-1,visible,NamedBoundaryProperties," + depths + "\n", run.file);
            Assert.Equal("SetXSClipDepth: " + message + "\n", run.boxes);
        }

        // Invisible boundaries, other classes, later instances on an element and depths that hold
        // no double are left; the distance is master units times the file's UORs per master.
        [Fact]
        public void OnlyTheFirstPropertiesOfVisibleBoundariesChange()
        {
            string[] design =
            {
                "1000",
                "A,A-1,invisible,NamedBoundaryProperties,5,5",
                "A,A-2,visible,OtherClass,5,5",
                "A,A-2,visible,NamedBoundaryProperties,,far",
                "B,B-1,visible,NamedBoundaryProperties,5,5",
                "B,B-1,visible,NamedBoundaryProperties,5,5",
                ""
            };
            // The trailing empty entry makes the joined text end in a newline, as the file written
            // by Save does.
            var run = RunHost(string.Join("\n", design), "XSCLIP BOTH 2\n");
            // Only B-1's first instance changes, to 2 × 1000 = 2000 for both depths, while the
            // expected box still counts two boundaries.
            design[4] = "B,B-1,visible,NamedBoundaryProperties,2000,2000";
            Assert.Equal(string.Join("\n", design), run.file);
            Assert.Equal("SetXSClipDepth: Forward and Back Depth changed for 2 XS Named Boundaries\n", run.boxes);
        }

        [Fact]
        public void EmptyOrUnparsableDistanceKeepsTheDefault()
        {
            var run = RunHost(Boundary, "XSCLIP FORWARD\nXSCLIP BACK abc\n");
            // The first line sets only the forward depth and the second only the back depth, and
            // each falls back to the same default, stored as -10.
            Assert.Equal("10000\nXS,XS-1,visible,NamedBoundaryProperties,-10,-10\n", run.file);
        }

        [Fact]
        public void FailureIsShownInTheErrorBox()
        {
            // With no design file open the active model is null.
            string boxes = Boxes(() => Host.Keyin(Host.Load(typeof(XSClipAddIn).Assembly, new string[0]), "XSCLIP BACK 1"));
            // Host.Load is called directly and Main never runs, so no design file is open when the
            // key-in executes.
            Assert.StartsWith("SetXSClipDepth: Error setting Back Depth on XS Named Boundaries: ", boxes);
        }

        [Fact]
        public void UnmatchedLineIsAnsweredAsUnknown()
        {
            var run = RunHost(Boundary, "XSCLIP SIDEWAYS 1\n");
            // Save still rewrites the file after the unmatched line, so the text must come back
            // exactly as written.
            Assert.Equal(Boundary, run.file);
            Assert.Equal("", run.boxes);
            Assert.Equal("Unknown key-in: XSCLIP SIDEWAYS 1\n", run.output);
        }
    }
}
