/*
 * Holds one connection group as read from a group file, with its member packages and the values
 * the group list shows.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;

namespace AppV_DefConGroups
{
    public class CGItem
    {
        public string DisplayName;
        public string PackageId;
        public string VersionId;
        public string Version;
        /// <summary>
        /// Set when the member's VersionId in the file is "*".
        /// </summary>
        public bool AnyVersion;
        public bool IsOptional;
        /// <summary>
        /// Starts true, and only a newer package version clears it; the tooltip notes members that
        /// are cleared.
        /// </summary>
        public bool IsLatest = true;
    }
    public class CGFile
    {
        public string DisplayName { get; set; }
        public string AppConnectionGroupId { get; set; }
        public string VersionId { get; set; }
        public string Priority { get; set; }
        public int CountOfPackages { get { return Packages.Count; } }
        public ImageSource LatestImage { get; set; }
        /// <summary>
        /// Builds one line per member under a Packages: heading, e.g. "   Editor Version  2.1
        /// Update Available!".
        /// </summary>
        public String PackagesToolTip
        {
            get
            {
                string toolTip = "Packages:";
                if (Packages.Count > 0)
                {
                    foreach (CGItem item in Packages)
                    {
                        string isLatest = (item.IsLatest) ? "" : " Update Available!";
                        toolTip += "\r\n   " + item.DisplayName + " Version  " + item.Version + isLatest;
                    }
                }
                else
                    toolTip = "No packages in group???";
                return toolTip;
            }
        }
        public string FullPathName { get; set; }
        public List<CGItem> Packages = new List<CGItem>();
        public CGFile()
        {
            // Taken from the shared default at construction; ReadXML then overwrites it with the
            // file's attribute.
            this.Priority = MainWindow.R_DEFAULT_PRIO.ToString();
        }

    }
}
