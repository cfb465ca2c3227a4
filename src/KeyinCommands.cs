/*
 * Three keyin handlers read an optional distance from the keyin text and pass it, with a
 * direction, to ClipXS. ClipXS scales the distance from master units to UORs for the active model.
 * It then walks every named boundary group and every visible boundary in each group, looking for a
 * NamedBoundaryProperties EC instance. On the first such instance it writes ForwardDepth,
 * BackDepth or both. The caller then reports how many boundaries were matched, or shows the
 * exception message if anything threw.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Bentley.DgnPlatformNET;
using Bentley.DgnPlatformNET.DgnEC;
using Bentley.ECObjects.Instance;
using Bentley.MstnPlatformNET;

namespace XSClip
{
    internal class KeyinCommands
    {
        /// <summary>
        /// Blank or non-numeric keyin text falls back to the default below; "2.5" gives 2.5, while
        /// "abc" keeps -0.001.
        /// </summary>
        public static void Forward(string unparsed)
        {
            double distance = -0.001;
            if (!string.IsNullOrWhiteSpace(unparsed))            
            {
                // TryParse uses the current culture, so the decimal separator follows the user's
                // locale settings.
                if (double.TryParse(unparsed.Trim(), out double parsed))
                {
                    distance = parsed;
                }
            }
            try
            {
                int count = ClipXS(ClipDirection.FORWARD, distance);
                // The count is the number of boundaries found with a matching EC instance, not the
                // number of depth values actually written.
                MessageBox.Show("Forward Depth changed for " + count.ToString() + " XS Named Boundaries", XSClipAddIn.Addin.MdlTaskId, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
            catch (Exception ex)
            {
                // Any exception from ClipXS, including one raised part-way through, ends the run
                // here. Changes already written to earlier boundaries stay in place.
                MessageBox.Show("Error setting Forward Depth on XS Named Boundaries: " + ex.Message, XSClipAddIn.Addin.MdlTaskId, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Same parsing and reporting as Forward, but ClipXS writes only BackDepth.
        /// </summary>
        public static void Back(string unparsed)
        {
            double distance = -0.001;
            if (!string.IsNullOrWhiteSpace(unparsed))            
            {
                if (double.TryParse(unparsed.Trim(), out double parsed))
                {
                    distance = parsed;
                }
            }
            try
            {
                var count = ClipXS(ClipDirection.BACK, distance);
                MessageBox.Show("Back Depth changed for " + count.ToString() + " XS Named Boundaries", XSClipAddIn.Addin.MdlTaskId, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error setting Back Depth on XS Named Boundaries: " + ex.Message, XSClipAddIn.Addin.MdlTaskId, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Same parsing and reporting as Forward, but ClipXS writes both depths.
        /// </summary>
        public static void Both(string unparsed)
        {
            double distance = -0.001;
            if (!string.IsNullOrWhiteSpace(unparsed))            
            {
                if (double.TryParse(unparsed.Trim(), out double parsed))
                {
                    distance = parsed;
                }
            }
            try
            {
                var count = ClipXS(ClipDirection.BOTH, distance);
                MessageBox.Show("Forward and Back Depth changed for " + count.ToString() + " XS Named Boundaries", XSClipAddIn.Addin.MdlTaskId, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error setting Forward and/or Back Depth on XS Named Boundaries: " + ex.Message, XSClipAddIn.Addin.MdlTaskId, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private static int ClipXS(ClipDirection clipDirection, double clipDistance)
        {       
           DgnModel model = Session.Instance.GetActiveDgnModel();
            // Converts master units to UORs. For example, 2.5 with UorPerMaster 10000 gives 25000.
            var distUors = clipDistance * model.GetModelInfo().UorPerMaster;

            var xsNamedBoundaryClassName = "NamedBoundaryProperties";

            // ToList enumerates the groups fully before any EC instance is modified.
            var namedBoundaryGroups = new NamedBoundaryGroupCollection(model).ToList();

            int count = 0;
            foreach (NamedBoundaryGroup nbg in namedBoundaryGroups)
            {
                var boundaries = new NamedBoundaryCollection(model, nbg).ToList();
                foreach (NamedBoundary nb in boundaries)
                    {
                    // Hidden boundaries are skipped entirely and are not counted.
                    if (!nb.GraphicalElement.IsInvisible)
                        {
                        // SearchAllClasses returns instances of every class on the element, so the
                        // class-name check below picks out the one wanted.
                        var ecInstances = DgnECManager.Manager.GetElementProperties(nb.Element, ECQueryProcessFlags.SearchAllClasses);
                        foreach (IDgnECInstance ecObject in ecInstances)
                            {
                            if (ecObject.ClassDefinition.Name != xsNamedBoundaryClassName)
                                {
                                continue; // Not XS Named Boundary
                                }

                            if ((clipDirection == ClipDirection.FORWARD) || (clipDirection == ClipDirection.BOTH))
                                {
                                // Process Forward
                                var forwardProp = ecObject.FindPropertyValue("ForwardDepth", false, false, false);
                                // A depth is written only when the property exists, has a value
                                // and is typed double. Otherwise it is left unchanged.
                                if ((forwardProp != null) && (!forwardProp.IsNull) && (forwardProp.Type.Name == "double"))
                                    {
                                    ecObject.SetDouble("ForwardDepth", distUors);
                                    // Changes are written back to the element immediately after
                                    // each property is set.
                                    ecObject.WriteChanges();
                                    }
                                }
                            if ((clipDirection == ClipDirection.BACK) || (clipDirection == ClipDirection.BOTH))
                                {
                                // Process Back
                                var backProp = ecObject.FindPropertyValue("BackDepth", false, false, false);
                                if ((backProp != null) && (!backProp.IsNull) && (backProp.Type.Name == "double"))
                                    {
                                    ecObject.SetDouble("BackDepth", distUors);
                                    ecObject.WriteChanges();
                                    }
                                }
                                // The count goes up once per matching boundary, even if neither
                                // depth passed its checks. The break then stops any further
                                // instances on that element from being processed.
                                count++;
                                break;
                            }
                        }
                    }
                }
            return count;
            }
        }
}
