using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Bentley.MstnPlatformNET;
using Bentley.DgnPlatformNET;

namespace XSClip
{
    enum ClipDirection { FORWARD = 0, BACK = 1, BOTH = 2, NONE = 3 };

    [AddIn(MdlTaskID = "SetXSClipDepth")]
    public class XSClipAddIn : AddIn

    {
        public static AddIn Addin = null;

        public static string AppPath = "";

        /// <summary>
        /// The platform creates the add-in through this constructor and the static Addin field
        /// gives the keyin commands its task id.
        /// </summary>
        private XSClipAddIn(IntPtr mdlDesc) : base(mdlDesc) { Addin = this; }

        // protected method to load addin into MDL table
        protected override int Run(string[] commandLine)
        {
            // Subscribe to event that will notice when an addin is unloaded
            ReloadEvent += CONNECT_Test_ReloadEvent;
            UnloadedEvent += CONNECT_Test_UnloadedEvent;

            SetAppPath();

            // Return success or addin will be abruptly unloaded by MicroStation
            return 0;
        }

        private void CONNECT_Test_ReloadEvent(AddIn sender, AddIn.ReloadEventArgs eventArgs)
        {
        }

        private void CONNECT_Test_UnloadedEvent(AddIn sender, AddIn.UnloadedEventArgs eventArgs)
        {
        }

        public static DgnFile GetActiveDgnFile()
        {
            return Session.Instance.GetActiveDgnFile();
        }

        public static DgnModel GetActiveDgnModel()
        {
            return Session.Instance.GetActiveDgnModel();
        }

        protected override void OnUnloading(AddIn.UnloadingEventArgs eventArgs)
        {
            base.OnUnloading(eventArgs);
        }

        private static void SetAppPath()
        {
            string appPath = "";
            string assemblyCodeBase = Assembly.GetExecutingAssembly().GetName().CodeBase;
            appPath = new Uri(assemblyCodeBase).LocalPath; // The code base is a file URI
            AppPath = Path.GetDirectoryName(appPath);
        }

    }
}
