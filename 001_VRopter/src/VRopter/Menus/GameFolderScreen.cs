using System;
using System.Collections.Generic;
using System.IO;

namespace VRopter.Menus
{
    /// <summary>
    /// The drives a folder browse starts from, and how each is named in a list; the file picker
    /// walks from them.
    /// </summary>
    public static class GameFolderScreen
    {
        public static IEnumerable<string> LogicalDrives() => Environment.GetLogicalDrives();

        /// <summary>"C:" for "C:\", with the volume's label when it has one: "C: [Games]".</summary>
        public static string DriveLabel(string drive)
        {
            string name = drive.TrimEnd('\\', '/');
            if (name.Length == 0) name = drive;
            try
            {
                var info = new DriveInfo(drive);
                string label = info.IsReady ? info.VolumeLabel : "";
                if (label.Length > 0 && label != drive && label != name) return name + " [" + label + "]";
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException)
            {
            }
            return name;
        }
    }
}
