/*
 * Edits connection groups: XML files listing packages, kept in a folder set in the registry or the
 * settings dialog. At start and after a settings change, one background worker reads each package
 * file's manifest under that folder into the package list, and another reads each group file.
 * Their completion handlers swap the results in on the UI thread. A third worker waits on two
 * reset events until both scans are done, then marks each group member with its version and
 * whether a newer one exists. Groups opened by Edit, Open or a command-line path fill the member
 * list, which is edited and saved back.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using ICSharpCode.SharpZipLib.Zip;
using System.Xml;
using System.ComponentModel;
using System.Threading;
using System.Windows.Media.Imaging;
using System.Reflection;
using System.Collections.ObjectModel;
using System.Security.Cryptography;
using System.Linq;

namespace AppV_DefConGroups
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {

        /// <summary>
        /// Static, so it outlives the window; the group scan replaces it wholesale on completion
        /// rather than filling it in place.
        /// </summary>
        static public ObservableCollection<CGFile> _AvailableCgFiles = new ObservableCollection<CGFile>();
        /// <summary>
        /// Folder scanned for packages and group files, and the folder Save writes to; it stays
        /// empty until set from the registry or the settings dialog.
        /// </summary>
        static public string R_UNC = "";
        /// <summary>
        /// Group file extension without a leading dot; the scan matches it at the end of a file's
        /// extension, ignoring case.
        /// </summary>
        static public string R_EXT = "AppG";
        /// <summary>
        /// Default group priority, used for new groups and whenever the priority text does not
        /// convert.
        /// </summary>
        static public int R_DEFAULT_PRIO = 10;

        /// <summary>
        /// Path handed over by App before Show; it is read once, when the first rationalize pass
        /// completes.
        /// </summary>
        public string CommandLineFileArgument;
        /// <summary>
        /// Group id set by StartNew; SaveTheFile replaces it before each write.
        /// </summary>
        private string GroupGuid;
        private ImageSource ImageUpdateAvail;
        private ImageSource ImageUpToDate;
        private ImageSource ImageNewerVersionExists;
        private ImageSource ImageBlank;
        /// <summary>
        /// One package's details read from a package file's manifest; any field may stay null when
        /// its element or attribute is absent.
        /// </summary>
        private class ExposedItem
        {
            public string FullName;
            public string PackageName;
            public string PackageId;
            public string PackageVersionId;
            public string PackageVersion;
            public ImageSource icon;
        }
        /// <summary>
        /// Indexes into RemediationWaitFors: Packages is 0 and Cgs is 1.
        /// </summary>
        enum WaitFors { Packages, Cgs };

        private BackgroundWorker BGPkg_BackgroundWorker;
        private BackgroundWorker BGCg_BackgroundWorker;
        private BackgroundWorker BGRationalize_BackgroundWorker;

        public ObservableCollection<CGFile> AvailableCgFiles { get { return _AvailableCgFiles; } }

        /// <summary>
        /// Returns a CGFile holding whatever was parsed before any error. It is null only if
        /// XmlReader.Create itself failed, and callers that set FullPathName on the result then
        /// throw. The stream is closed when the reader is.
        /// </summary>
        private CGFile ReadXML(Stream filestream)
        {
            CGFile Temp_CGFile = null;

            try
            {
                using (XmlReader reader = XmlReader.Create(filestream, new XmlReaderSettings { CloseInput = true }))
                {
                    Temp_CGFile = new CGFile();

                    while (reader.Read())
                    {
                        switch (reader.NodeType)
                        {
                            case XmlNodeType.Element:
                                // Element names are matched case-insensitively against the local
                                // name, so a prefixed element name (appv:Package) matches too.
                                switch (reader.LocalName.ToUpper())
                                {
                                    case "APPCONNECTIONGROUP":
                                        // GetAttribute yields null for a missing attribute, so
                                        // absent values end up null rather than failing.
                                        try { Temp_CGFile.AppConnectionGroupId = reader.GetAttribute("AppConnectionGroupId"); } catch { }
                                        try { Temp_CGFile.VersionId = reader.GetAttribute("VersionId"); } catch { }
                                        try { Temp_CGFile.Priority = reader.GetAttribute("Priority"); } catch { }
                                        try { Temp_CGFile.DisplayName = reader.GetAttribute("DisplayName"); } catch { }
                                        break;
                                    // Any element named Package, at any depth, becomes a member,
                                    // in document order.
                                    case "PACKAGE":
                                        CGItem Temp_CGItem = new CGItem();
                                        try { Temp_CGItem.DisplayName = reader.GetAttribute("DisplayName"); } catch { }
                                        try { Temp_CGItem.PackageId = reader.GetAttribute("PackageId"); } catch { }
                                        try
                                        {
                                            Temp_CGItem.VersionId = reader.GetAttribute("VersionId");
                                            // A missing VersionId makes Equals throw on null, and
                                            // the catch leaves AnyVersion false.
                                            if(Temp_CGItem.VersionId.Equals("*")) { Temp_CGItem.AnyVersion = true; }
                                        }
                                        catch { }
                                        // Only a value equal to true, ignoring case, sets
                                        // IsOptional; a missing attribute throws here and the
                                        // catch sets false.
                                        try { if (reader.GetAttribute("IsOptional").ToUpper().Equals("TRUE")) { Temp_CGItem.IsOptional = true; } }
                                        catch { Temp_CGItem.IsOptional = false; }
                                        Temp_CGFile.Packages.Add(Temp_CGItem);
                                        break;
                                }
                                break;
                            case XmlNodeType.Attribute:
                                break;
                        }
                    }

                }
            }
            catch { }

            return Temp_CGFile;
        }
        private void WriteXML(string folder, string filename, int prio, ObservableCollection<CurrentItem> CurList, string GroupGuid)
        {
            // Every write gets a new VersionId, while the group id comes from the caller.
            string VersionID = NewGuidString();

            string _folder = folder;
            // Builds folder\name.ext; for example, folder C:\Groups, name Editors and extension
            // AppG give C:\Groups\Editors.AppG.
            if (!folder.EndsWith(@"\")) { _folder += @"\"; }
            _folder = _folder + filename + "." + R_EXT;

            XmlTextWriter textWriter = null;
            // On failure the writer is closed and the exception rethrown, so SaveTheFile shows the
            // error and returns false.
            try
            {
                // A null encoding makes XmlTextWriter write UTF-8, and an existing file of that
                // name is replaced.
                textWriter = new XmlTextWriter(_folder, null);

                textWriter.WriteStartDocument();
                textWriter.WriteStartElement("AppConnectionGroup", "http://schemas.microsoft.com/appv/2014/virtualapplicationconnectiongroup");
                textWriter.WriteAttributeString("xmlns", "http://schemas.microsoft.com/appv/2014/virtualapplicationconnectiongroup");
                textWriter.WriteAttributeString("xmlns:appv", "http://schemas.microsoft.com/appv/2014/virtualapplicationconnectiongroup");
                textWriter.WriteAttributeString(" IgnorableNamespaces", "");
                textWriter.WriteAttributeString("DisplayName", filename);
                textWriter.WriteAttributeString("AppConnectionGroupId", GroupGuid);
                textWriter.WriteAttributeString("VersionId", VersionID);
                textWriter.WriteAttributeString("Priority", prio.ToString());

                // Packages and Package take the default namespace declared on the root.
                textWriter.WriteStartElement("Packages");
                // Members are written in list order, which the Up and Down buttons change.
                foreach (CurrentItem Item in CurList)
                {
                    textWriter.WriteStartElement("Package");
                    textWriter.WriteAttributeString("DisplayName", Item.PackageName);
                    textWriter.WriteAttributeString("PackageId", Item.PackageId);
                    textWriter.WriteAttributeString("VersionId", Item.PackageVersionId);
                    // Written as lower-case true or false, which ReadXML reads back ignoring case.
                    textWriter.WriteAttributeString("IsOptional", Item.IsOptional.ToString().ToLower());
                    textWriter.WriteEndElement();
                }
                textWriter.WriteEndElement();
                textWriter.WriteEndElement();
                textWriter.WriteEndDocument();

                textWriter.Close();
            }
            catch { if (textWriter != null) { textWriter.Close(); } throw; }
        }

        /// <summary>
        /// Clears the collection, then walks the folder tree from the base path, reporting progress
        /// between min and max. Returns false when the base folder cannot be read, for example an
        /// empty or missing path; the final report is max either way.
        /// </summary>
        private bool GenerateAvailableCgFileList(ObservableCollection<CGFile> coll, string UNC_basepath, BackgroundWorker worker, double min, double max)
        {
            bool retVal = true;
            double curr = min;
            try
            {
                // The collection is cleared even if the folder then turns out to be unreadable.
                coll.Clear();

                DirectoryInfo di = new DirectoryInfo(UNC_basepath);
                RecursiveCheckAFolderCFG(di, coll, worker, curr, max);
            }
            catch (Exception)
            {
                retVal = false;
            }
            worker.ReportProgress((int)max);
            return retVal;
        }
        /// <summary>
        /// Each folder adds one step on entry and one after each subfolder, capped at max. curr is
        /// passed by value, so steps taken inside a subfolder are not carried back. For example, if
        /// a parent with no files has reported 6, a subfolder holding three files reports 7 to 10,
        /// and the parent then continues at 7.
        /// </summary>
        private void RecursiveCheckAFolderCFG(DirectoryInfo di, ObservableCollection<CGFile> coll, BackgroundWorker worker, double curr, double max)
        {
            if (curr < max) { curr = curr + 1; }
            worker.ReportProgress((int)curr);

            double newinc = 1;
            curr = ProcessCgDI(di, coll, worker, curr, max, newinc);

            foreach (System.IO.DirectoryInfo subDI in di.EnumerateDirectories())
            {
                // A subfolder that throws, for example one whose access is denied, is skipped
                // together with the rest of its subtree; whatever it added before the throw stays
                // in the collection.
                try
                {
                    RecursiveCheckAFolderCFG(subDI, coll, worker, curr, max);
                    if (curr < max) { curr = curr + 1; }
                    worker.ReportProgress((int)curr);
                }
                catch (UnauthorizedAccessException) { }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Reads every file whose extension ends with R_EXT, ignoring case, into a CGFile and adds
        /// it. Progress rises by inc per file of any type, capped at max, and the count reached is
        /// returned.
        /// </summary>
        public double ProcessCgDI(DirectoryInfo folder, ObservableCollection<CGFile> coll, BackgroundWorker worker, double start, double max, double inc)
        {
            double count = start;
            foreach (System.IO.FileInfo fi in folder.EnumerateFiles())
            {
                // A file that cannot be opened, such as one locked by another process, is skipped
                // and the scan goes on.
                try
                {
                    if (fi.Extension.ToUpper().EndsWith(R_EXT.ToUpper()))
                    {
                        // ReadXML closes the underlying stream when its reader is disposed.
                        using (StreamReader reader = new StreamReader(fi.FullName))
                        {

                            CGFile TempCg = ReadXML(reader.BaseStream);
                            // A file that is not XML still yields a CGFile with no members,
                            // because ReadXML swallows parse errors; that file is listed anyway.
                            TempCg.FullPathName = fi.FullName;

                            coll.Add(TempCg);
                        }
                    }
                }
                catch (Exception) { }

                // Progress moves once per file, including files of other types and files that
                // failed to read.
                if (count < max)
                {
                    count = count + inc;
                    if (count > max) { count = max; }
                    worker.ReportProgress((int)count);
                }
            }
            return count;
        }

        /// <summary>
        /// Same walk as GenerateAvailableCgFileList, but it collects package files into
        /// AvailableItem entries.
        /// </summary>
        private bool GenerateAvailableList(ObservableCollection<AvailableItem> coll, string UNC_basepath, BackgroundWorker worker, double min, double max)
        {
            bool retVal = true;
            double curr = min;
            try
            {
                coll.Clear();

                DirectoryInfo di = new DirectoryInfo(UNC_basepath);
                RecursiveCheckAFolderAppV(di, coll, worker, curr, max);
            }
            catch (Exception)
            {
                retVal = false;
            }
            worker.ReportProgress((int)max);
            return retVal;
        }
        /// <summary>
        /// Steps progress the same way as RecursiveCheckAFolderCFG.
        /// </summary>
        private void RecursiveCheckAFolderAppV(DirectoryInfo di, ObservableCollection<AvailableItem> coll, BackgroundWorker worker, double curr, double max)
        {
            if (curr < max) { curr = curr + 1; }
            worker.ReportProgress((int)curr);

            double newinc = 1;
            curr = ProcessDI(di, coll, worker, curr, max, newinc);

            foreach (System.IO.DirectoryInfo subDI in di.EnumerateDirectories())
            {
                try
                {
                    RecursiveCheckAFolderAppV(subDI, coll, worker, curr, max);
                    if (curr < max) { curr = curr + 1; }
                    worker.ReportProgress((int)curr);
                }
                catch (UnauthorizedAccessException) { }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Takes files whose extension ends with APPV, ignoring case. A file whose manifest could
        /// not be read returns a null ExposedItem; the constructor call then throws and the file is
        /// left out.
        /// </summary>
        public double ProcessDI(DirectoryInfo folder, ObservableCollection<AvailableItem> coll, BackgroundWorker worker, double start, double max, double inc)
        {
            double count = start;
            foreach (System.IO.FileInfo fi in folder.EnumerateFiles())
            {
                try
                {
                    // The test uses EndsWith, so any extension ending in APPV, in any case, is
                    // taken.
                    if (fi.Extension.ToUpper().EndsWith("APPV"))
                    {
                        ExposedItem expItem = ExposeAvailableItem(fi.FullName);
                        AvailableItem Item = new AvailableItem(expItem.PackageName, expItem.PackageId, expItem.PackageVersionId, expItem.PackageVersion, expItem.icon, true, false);
                        coll.Add(Item);
                    }
                }
                catch { }


                if (count < max)
                {
                    count = count + inc;
                    if (count > max) { count = max; }
                    worker.ReportProgress((int)count);
                }
            }
            return count;
        }

        /// <summary>
        /// Opens the package as a zip and reads AppXManifest.xml from it, collecting the package
        /// id, version id, version, display name and the first icon that decodes. Returns null when
        /// the zip, the manifest entry or its compression method is unusable. Once the manifest is
        /// found, a partly filled item is returned even if parsing stops midway.
        /// </summary>
        private ExposedItem ExposeAvailableItem(string FullName)
        {
            ExposedItem Temp_ExposedItem = null;
            try
            {

                using (ZipFile zip = new ZipFile(FullName))
                {

                    try
                    {
                        ZipEntry xmlEntry = zip.GetEntry(@"AppXManifest.xml");
                        if (xmlEntry.IsCompressionMethodSupported())
                        {
                            Temp_ExposedItem = new ExposedItem();

                            Temp_ExposedItem.FullName = FullName;

                            using (Stream xmlStream = zip.GetInputStream(xmlEntry))
                            {
                                try
                                {
                                    // Created without settings, so the stream stays open until the
                                    // using block for the zip stream ends.
                                    using (XmlReader reader = XmlReader.Create(xmlStream))
                                    {

                                        while (reader.Read())
                                        {
                                            switch (reader.NodeType)
                                            {
                                                case XmlNodeType.Element:
                                                    // Unlike ReadXML, this matches the prefixed name,
                                                    // which is why there is a separate APPV:ICON case.
                                                    switch (reader.Name.ToUpper())
                                                    {
                                                        case "PACKAGE":  
                                                            // The id is looked up under the appv prefix first
                                                            // and then under auto-ns1; an empty result counts as
                                                            // missing.
                                                            try { Temp_ExposedItem.PackageId = reader.GetAttribute("appv:PackageId"); } catch { }
                                                            if (Temp_ExposedItem.PackageId == null || Temp_ExposedItem.PackageId.Length == 0)
                                                            {
                                                                try { Temp_ExposedItem.PackageId = reader.GetAttribute("auto-ns1:PackageId"); }
                                                                catch { }
                                                            }
                                                            try { Temp_ExposedItem.PackageVersionId = reader.GetAttribute("appv:VersionId"); } catch { }
                                                            if (Temp_ExposedItem.PackageVersionId == null || Temp_ExposedItem.PackageVersionId.Length == 0)
                                                            {
                                                                try { Temp_ExposedItem.PackageVersionId = reader.GetAttribute("auto-ns1:VersionId"); }
                                                                catch { }
                                                            }
                                                            break;
                                                        case "IDENTITY":
                                                            // An Identity element without attributes is left
                                                            // alone, so an earlier version string is not lost.
                                                            if (!reader.HasAttributes) { break; }
                                                            try { Temp_ExposedItem.PackageVersion = reader.GetAttribute("Version"); } catch { }
                                                            break;
                                                        case "DISPLAYNAME":
                                                            // ReadInnerXml returns the element's content and
                                                            // moves past it; each later DisplayName element
                                                            // overwrites the name, so the last one in the
                                                            // manifest is kept.
                                                            try { Temp_ExposedItem.PackageName = reader.ReadInnerXml(); } catch { }
                                                            break;                                                     
                                                        case "ICON":
                                                        case "APPV:ICON":
                                                            try
                                                            {
                                                                string iconStr = reader.ReadInnerXml();                           
                                                                // Turns the manifest's icon path into a zip entry
                                                                // name. [{AppVPackageRoot}]\App\a b.ico becomes
                                                                // Root/App/a%20b.ico. Any other token loses its
                                                                // brackets and goes under Root/VFS, so
                                                                // [{Fonts}]\x.ico becomes Root/VFS/Fonts/x.ico.
                                                                if (iconStr.StartsWith("[{AppVPackageRoot}]"))
                                                                {
                                                                    iconStr = @"Root" + iconStr.Substring(@"[{AppVPackageRoot}]".Length);
                                                                }
                                                                else
                                                                {
                                                                    iconStr = @"Root" + @"/VFS/" + iconStr.Substring(2);
                                                                    int indx = iconStr.IndexOf("}");
                                                                    iconStr = iconStr.Substring(0, indx) + iconStr.Substring(indx + 1);
                                                                    int indx2 = iconStr.IndexOf("]");
                                                                    iconStr = iconStr.Substring(0, indx2) + iconStr.Substring(indx2 + 1);
                                                                }
                                                                iconStr = iconStr.Replace('\\', '/');
                                                                // Braces and spaces are percent-encoded before the
                                                                // lookup, so {x} becomes %7Bx%7D.
                                                                iconStr = iconStr.Replace("{", "%7B");
                                                                iconStr = iconStr.Replace("}", "%7D");
                                                                iconStr = iconStr.Replace(" ", "%20");

                                                                // Only the first icon that decodes is kept; later
                                                                // Icon elements are still read but ignored.
                                                                if(Temp_ExposedItem.icon == null)
                                                                {
                                                                    try
                                                                    {
                                                                        ZipEntry iconEntry = null;
                                                                        iconEntry = zip.GetEntry(iconStr);
                                                                        if (iconEntry == null)
                                                                        {
                                                                            // not everything has files extracted the same way.
                                                                            foreach (ZipEntry zEntry in zip)
                                                                            {
                                                                                if(zEntry.Name == iconStr)
                                                                                {
                                                                                    iconEntry = zEntry;
                                                                                    break;
                                                                                }
                                                                            }
                                                                        }
                                                                        // If neither lookup finds the entry, this call
                                                                        // throws on null and the item keeps no icon.
                                                                        if (iconEntry.IsCompressionMethodSupported())
                                                                        {
                                                                            using (Stream iconStream = zip.GetInputStream(iconEntry))
                                                                            {
                                                                                Temp_ExposedItem.icon = ImageFromIconStream(iconStream);
                                                                            }
                                                                        }
                                                                    } catch {   }
                                                                }                                                        
                                                            } catch { }
                                                            break;
                                                    }
                                                    break;
                                                case XmlNodeType.Attribute:
                                                    break;
                                            }
                                        }
                                        reader.Close();
                                    }
                                }
                                catch
                                {

                                }
                                xmlStream.Close();
                            }
                        }
                    }
                    catch { }
                }
            }
            catch
            {

            }

            return Temp_ExposedItem;
        }

        /// <summary>
        /// Picks the frame with the greatest height up to 48 pixels, so frames of 16, 32, 48 and
        /// 256 give the 48 one. When no frame is 48 or less, frame 0 is returned. A null stream or
        /// a decode failure gives null.
        /// </summary>
        public ImageSource ImageFromIconStream(Stream si)
        {
            try
            {
                // OnLoad caching decodes the image at once, so the returned frame stays usable
                // after the caller closes the stream.
                if (si != null)
                {
                    /* this next bit looks at the available icon sizes, shows the largest up to 48 pixels */
                    IconBitmapDecoder decoder = new IconBitmapDecoder(si, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);

                    int x = 0;
                    double y = 0.0;

                    for (int i = 0; i < decoder.Frames.Count; i++)
                    {
                        if (decoder.Frames[i].Height > y && decoder.Frames[i].Height <= 48.0)
                        {
                            y = decoder.Frames[i].Height;
                            x = i;
                        }
                    }
                    return decoder.Frames[x];
                }
                else { return null; }
            }
            catch
            {
            }
            return null;
        }

        public ObservableCollection<AvailableItem> AvailableCollection { get { return _AvailableCollection; } }
        public ObservableCollection<CurrentItem> CurrentCollection { get { return _CurrentCollection; } }

        /// <summary>
        /// Replaced wholesale when a package scan completes; the IsAvailable flags of its entries
        /// record which packages are already in the group being edited.
        /// </summary>
        public ObservableCollection<AvailableItem> _AvailableCollection = new ObservableCollection<AvailableItem>();
        /// <summary>
        /// StartNew replaces this instance, so the list binding is pointed at the new one each time
        /// by resetting ItemsSource.
        /// </summary>
        public ObservableCollection<CurrentItem> _CurrentCollection = new ObservableCollection<CurrentItem>();

        /// <summary>
        /// Set to the display name of an opened group and cleared by StartNew.
        /// </summary>
        private string RememberedFileOpenName = "";
        /// <summary>
        /// Registry path under HKLM used on 32-bit systems; sBaseOn64 is the Wow6432Node path,
        /// chosen when PROCESSOR_ARCHITECTURE contains 64.
        /// </summary>
        private string sBase = @"Software\LorroTia\AppV_DefConGroups\Configuration";
        private string sBaseOn64 = @"Software\Wow6432Node\LorroTia\AppV_DefConGroups\Configuration";

        /// <summary>
        /// Signals for the rationalize worker, indexed by WaitFors; both start unset.
        /// </summary>
        public ManualResetEvent[] RemediationWaitFors = { new ManualResetEvent(false), new ManualResetEvent(false) };

        /// <summary>
        /// Built on the worker threads and swapped into the bound collections only in the
        /// completion handlers, which run on the UI thread.
        /// </summary>
        public ObservableCollection<AvailableItem> T_AvailableCollection = new ObservableCollection<AvailableItem>();
        public ObservableCollection<CGFile> T_AvailableCgFiles = new ObservableCollection<CGFile>();

        private SolidColorBrush GreyBrush = new SolidColorBrush(Colors.Gray);
        private SolidColorBrush BlackBrush = new SolidColorBrush(Colors.Black);

        /// <summary>
        /// Binds the package list, loads the status icons, reads the settings and starts the scans,
        /// then opens an empty group. The scans complete later, on the UI thread, after this
        /// constructor returns.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();

            L_AvailList.ItemsSource = AvailableCollection;
            L_AvailList.Items.Refresh();

            // The icons must be loaded before the scans, because their completion handlers assign
            // them.
            GetIcons();

            ReadExternals();

            StartNew();
        }
        private void ReadExternals()
        {
            GetConfigFromRegistry();
            GetAllInBackground();
        }
        /// <summary>
        /// Starts a new, empty group with a fresh group id and the default priority, with every
        /// package addable. The move, remove and update buttons are off until a member is selected.
        /// </summary>
        private void StartNew()
        {
            // A new collection each time rather than a cleared one, so the list is rebound below.
            _CurrentCollection = new ObservableCollection<CurrentItem>();

            L_CurrentList.ItemsSource = CurrentCollection;
            L_CurrentList.Items.Refresh();

            RememberedFileOpenName = "";
            FileName.Text = "";
            // Shows the current default, which can change through the settings dialog.
            Priority.Text = R_DEFAULT_PRIO.ToString();

            ButtonUp.IsEnabled = false;
            ButtonRem.IsEnabled = false;
            ButtonUpdate.IsEnabled = false;
            ButtonDown.IsEnabled = false;

            GroupGuid = NewGuidString();

            // Every package becomes addable, since the group is now empty.
            foreach (AvailableItem Item in AvailableCollection) { Item.IsAvailable = true; }
        }

        #region Registry

        /// <summary>
        /// Reads the folder, extension and default priority from HKLM. A missing key keeps the
        /// current values; a missing ContentUNC becomes an empty string, and a missing
        /// DefaultPriority converts to 0.
        /// </summary>
        public void GetConfigFromRegistry()
        {
            try
            {
                Microsoft.Win32.RegistryKey regKey = null;
                try
                {
                    // The Wow6432Node path is used whenever the architecture variable contains 64,
                    // e.g. AMD64; a missing variable throws, and then no key is opened.
                    if (Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE").Contains("64")) { regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(sBaseOn64, false); }
                    else { regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(sBase, false); }
                }
                catch { }

                if (regKey != null)
                {
                    try { R_UNC = Convert.ToString(regKey.GetValue("ContentUNC")); }
                    catch { R_UNC = ""; }

                    try
                    {
                        R_EXT = Convert.ToString(regKey.GetValue("FileExtension"));
                        // A stored ".AppG" becomes "AppG", and an empty value falls back to AppG.
                        if (R_EXT.StartsWith(".")) { R_EXT = R_EXT.Substring(1); }
                        if (R_EXT.Length == 0) { R_EXT = "AppG"; }
                    }
                    catch { R_EXT = "AppG"; }

                    try
                    {
                        R_DEFAULT_PRIO = Convert.ToInt32(regKey.GetValue("DefaultPriority"));
                        // Negative values, and values that do not convert, fall back to 10.
                        if (R_DEFAULT_PRIO < 0) { R_DEFAULT_PRIO = 10; }
                    }
                    catch { R_DEFAULT_PRIO = 10; }
                    regKey.Close();
                }
            }
            catch { }
        }
        /// <summary>
        /// Writes the three settings to HKLM, creating the key when needed. Failures to open or
        /// write are ignored, so the values then last only for this run.
        /// </summary>
        public void SetConfigToRegistry()
        {
            try
            {
                Microsoft.Win32.RegistryKey regKey = null;
                string sKey = "";
                if (Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE").Contains("64")) { sKey = sBaseOn64; }
                else { sKey = sBase; }
                // MakeRegKey may throw when the key cannot be opened for writing; regKey then
                // stays null and nothing is stored.
                try { regKey = MakeRegKey(sKey); } catch { }

                if (regKey != null)
                {
                    try { regKey.SetValue("ContentUNC", R_UNC); } catch { }
                    try { regKey.SetValue("FileExtension", R_EXT); } catch { }
                    // SetValue stores an int as a registry DWORD.
                    try { regKey.SetValue("DefaultPriority", R_DEFAULT_PRIO); } catch { }
                    regKey.Close();
                }
            }
            catch { }
        }
        /// <summary>
        /// Opens the key for writing, creating up to two missing trailing levels under an existing
        /// parent. For a key path ending "A\B\C", it creates B under A and then C under B when A
        /// exists. When A is missing too, every missing level of the path is created.
        /// </summary>
        private Microsoft.Win32.RegistryKey MakeRegKey(string skey)
        {
            // Opening the key for writing first avoids creating anything when it already exists.
            Microsoft.Win32.RegistryKey testKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(skey, true);
            if (testKey == null)
            {
                // see if this is a 2 level
                int k = skey.LastIndexOf(@"\");
                Microsoft.Win32.RegistryKey test2Key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(skey.Substring(0, k), true);

                if (test2Key == null)
                {
                    // must be a 3
                    int j = skey.Substring(0, k - 1).LastIndexOf(@"\");

                    Microsoft.Win32.RegistryKey test3Key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(skey.Substring(0, j), true);

                    if (test3Key == null) { return Microsoft.Win32.Registry.LocalMachine.CreateSubKey(skey); }
                    test2Key = test3Key.CreateSubKey(skey.Substring(j + 1, k - j - 1));
                    test3Key.Close();
                    if (test2Key != null)
                    {
                        testKey = test2Key.CreateSubKey(skey.Substring(k + 1));
                        test2Key.Close();
                    }
                }
                else
                {
                    testKey = test2Key.CreateSubKey(skey.Substring(k + 1));
                    test2Key.Close();
                }
            }

            return testKey;
        }

        #endregion


        /// <summary>
        /// Loads the four status icons from embedded resources; a missing resource gives a null
        /// stream and so a null image.
        /// </summary>
        public void GetIcons()
        {
            Assembly _assembly = Assembly.GetExecutingAssembly();
            ImageUpdateAvail = ImageFromIconStream(_assembly.GetManifestResourceStream("AppV_DefConGroups.Resources.UpdateAvail.ico"));
            ImageUpToDate = ImageFromIconStream(_assembly.GetManifestResourceStream("AppV_DefConGroups.Resources.UpToDate.ico"));
            ImageNewerVersionExists = ImageFromIconStream(_assembly.GetManifestResourceStream("AppV_DefConGroups.Resources.NewerVersionExists.ico"));
            ImageBlank = ImageFromIconStream(_assembly.GetManifestResourceStream("AppV_DefConGroups.Resources.Blank.ico"));
        }

        #region Background Operations

        /// <summary>
        /// Both events are reset before the two scans start, so the rationalize worker waits for
        /// both of them. They are reset rather than replaced, so a worker already waiting sees them
        /// set.
        /// </summary>
        private void GetAllInBackground()
        {
            for (int k = 0; k < RemediationWaitFors.Count(); k++)
            {
                RemediationWaitFors[k].Reset();
            }

            // Both scans read R_UNC and R_EXT from the statics, so the settings must be set before
            // this is called.
            GetCgInBackground();
            GetPkgInBackground();

            RunBackground_Rationalize();
        }
        private void GetCGsOnlyInBackground()
        {
            // this function only gets Cgs, used when saving a file etc
            for (int k = 0; k < RemediationWaitFors.Count(); k++)
            {
                RemediationWaitFors[k].Reset();
            }

            GetCgInBackground();
            // Only the connection-group files are rescanned here. The package list already loaded
            // stays valid, so its event is set at once and the rationalize step waits only for the
            // group scan. While the package scan still runs, its end sets the event.
            if (!BGPkg_BackgroundWorker.IsBusy) { RemediationWaitFors[(int)WaitFors.Packages].Set(); }

            RunBackground_Rationalize();
        }
        /// <summary>
        /// Starts a package scan unless one is already running, making a fresh worker so that
        /// handlers are attached once per worker. The Add button stays off until a list selection
        /// re-enables it.
        /// </summary>
        private void GetPkgInBackground()
        {
            if (BGPkg_BackgroundWorker == null) { BGPkg_BackgroundWorker = new BackgroundWorker(); }
            else
            {
                if (BGPkg_BackgroundWorker.IsBusy) { return; }
            }
            if (BGCg_BackgroundWorker == null) { BGCg_BackgroundWorker = new BackgroundWorker(); }

            NotReadyTB.Visibility = System.Windows.Visibility.Visible;
            ButtonAdd.IsEnabled = false;
            ((TextBlock)ButtonAdd.Content).Foreground = GreyBrush;


            BGPkg_BackgroundWorker = new BackgroundWorker();
            BGPkg_BackgroundWorker.WorkerSupportsCancellation = false;
            BGPkg_BackgroundWorker.WorkerReportsProgress = true;
            BGPkg_BackgroundWorker.DoWork += new DoWorkEventHandler(BGPkg_DoWork);
            BGPkg_BackgroundWorker.ProgressChanged += new ProgressChangedEventHandler(BGPkg_ProgressChanged);
            BGPkg_BackgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(BGPkg_RunWorkerCompleted);

            BGPkg_BackgroundWorker.RunWorkerAsync();
        }
        /// <summary>
        /// Runs on a worker thread and touches only the temporary collection, stepping progress
        /// from 0 to 100.
        /// </summary>
        private void BGPkg_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            BackgroundWorker worker = sender as BackgroundWorker;

            worker.ReportProgress(0);

            T_AvailableCollection = new ObservableCollection<AvailableItem>();

            GenerateAvailableList(T_AvailableCollection, R_UNC, worker, 0, 100);
            worker.ReportProgress(100);
        }
        private void BGPkg_ProgressChanged(object sender, System.ComponentModel.ProgressChangedEventArgs e)
        {
        }
        /// <summary>
        /// Swaps in the scanned list. For each entry, it shows the newer-version image when the
        /// newest entry for that package id has a different version string. Setting the Packages
        /// event then lets the rationalize worker go on.
        /// </summary>
        private void BGPkg_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // The old list and its IsAvailable marks are dropped; new entries take the
            // availability given when ProcessDI built them.
            _AvailableCollection = T_AvailableCollection;

            L_AvailList.ItemsSource = AvailableCollection;
            foreach (AvailableItem Item in _AvailableCollection)
            {
                AvailableItem newestItem = FindNewestPackageVersion(Item.PackageId);
                string newestVersion = newestItem.PackageVersion;
                if (newestVersion != Item.PackageVersion){  Item.LatestImage = ImageNewerVersionExists; } else { Item.LatestImage = ImageBlank; }               
            }
            L_AvailList.Items.Refresh();

            NotReadyTB.Visibility = System.Windows.Visibility.Hidden;
            RemediationWaitFors[(int)WaitFors.Packages].Set();
        }
        /// <summary>
        /// Creates a fresh worker on each call. Edit and Delete stay off until a group is selected
        /// again.
        /// </summary>
        private void GetCgInBackground()
        {
            NotReadyCgTB.Visibility = System.Windows.Visibility.Visible;
            ButtonEdit.IsEnabled = false;
            ((TextBlock)ButtonEdit.Content).Foreground = GreyBrush;
            ButtonDelete.IsEnabled = false;
            ((TextBlock)ButtonDelete.Content).Foreground = GreyBrush;

            BGCg_BackgroundWorker = new BackgroundWorker();
            BGCg_BackgroundWorker.WorkerSupportsCancellation = false;
            BGCg_BackgroundWorker.WorkerReportsProgress = true;
            BGCg_BackgroundWorker.DoWork += new DoWorkEventHandler(BGCg_DoWork);
            BGCg_BackgroundWorker.ProgressChanged += new ProgressChangedEventHandler(BGCg_ProgressChanged);
            BGCg_BackgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(BGCg_RunWorkerCompleted);

            BGCg_BackgroundWorker.RunWorkerAsync();
        }
        /// <summary>
        /// Fills a fresh temporary collection off the UI thread.
        /// </summary>
        private void BGCg_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            BackgroundWorker worker = sender as BackgroundWorker;

            worker.ReportProgress(0);

            T_AvailableCgFiles = new ObservableCollection<CGFile>();
            GenerateAvailableCgFileList(T_AvailableCgFiles, R_UNC, worker, 0, 100);
            worker.ReportProgress(100);
        }
        private void BGCg_ProgressChanged(object sender, System.ComponentModel.ProgressChangedEventArgs e)
        {
        }
        /// <summary>
        /// Swaps in the scanned groups and sets the Cgs event for the rationalize worker.
        /// </summary>
        private void BGCg_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            _AvailableCgFiles = T_AvailableCgFiles;

            L_AvailCFList.ItemsSource = AvailableCgFiles;
            L_AvailCFList.Items.Refresh();

            NotReadyCgTB.Visibility = System.Windows.Visibility.Hidden;

            RemediationWaitFors[(int)WaitFors.Cgs].Set();
        }

        /// <summary>
        /// Returns without starting a second pass while one is running; otherwise a fresh worker
        /// waits for the scans and then marks the groups.
        /// </summary>
        private void RunBackground_Rationalize()
        {
            if (BGRationalize_BackgroundWorker == null) { BGRationalize_BackgroundWorker = new BackgroundWorker(); }
            else { if (BGRationalize_BackgroundWorker.IsBusy) { return; } }

            BGRationalize_BackgroundWorker = new BackgroundWorker();
            BGRationalize_BackgroundWorker.WorkerSupportsCancellation = false;
            BGRationalize_BackgroundWorker.WorkerReportsProgress = true;

            BGRationalize_BackgroundWorker.DoWork += new DoWorkEventHandler(BGRationalize_DoWork);
            BGRationalize_BackgroundWorker.ProgressChanged += new ProgressChangedEventHandler(BGRationalize_ProgressChanged);
            BGRationalize_BackgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(BGRationalize_RunWorkerCompleted);

            BGRationalize_BackgroundWorker.RunWorkerAsync();
        }
        private void BGRationalize_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            BackgroundWorker worker = sender as BackgroundWorker;

            // Blocks this worker thread until both the package scan and the connection-group scan
            // have signalled. GetAllInBackground and GetCGsOnlyInBackground reset the same events
            // before each run, so the check below never reads a half-built list.
            WaitHandle.WaitAll(RemediationWaitFors);

            double step = 1;
            double progress = 0;

            // Uses integer division: with 3 groups the step is 33, so progress goes 33, 66, 99 and
            // then 100; with more than 100 groups the step is 0.
            if (_AvailableCgFiles.Count() > 0) { step = 100 / _AvailableCgFiles.Count(); }

            // Marks every member with its own version string and whether it matches the newest
            // version in the package list. A member whose version is not in the list (such as
            // "*") is passed over and keeps IsLatest true. A group gets the up-to-date image only
            // when every member matches.
            foreach (CGFile Item in _AvailableCgFiles)
            {
                bool isLatest = true;
                foreach (CGItem x in Item.Packages)
                {
                    AvailableItem aItem = FindThisPackageVersion(x.PackageId, x.VersionId);
                    if (aItem != null)
                    {
                        x.Version = aItem.PackageVersion;
                        AvailableItem newItem = FindNewestPackageVersion(x.PackageId);
                        // Versions are compared as strings, so 1.0 and 1.0.0 count as different.
                        if (newItem.PackageVersion.Equals(x.Version)) { x.IsLatest = true; } else { x.IsLatest = false; isLatest = false; }
                    }
                }

                if (isLatest) { Item.LatestImage = ImageUpToDate; } else { Item.LatestImage = ImageUpdateAvail; }

                progress = progress + step;
                worker.ReportProgress((int)progress);
            }

            worker.ReportProgress(100);
        }
        private void BGRationalize_ProgressChanged(object sender, System.ComponentModel.ProgressChangedEventArgs e)
        {
        }
        /// <summary>
        /// Runs on the UI thread after the marks are set; refreshing the list shows the new status
        /// images.
        /// </summary>
        private void BGRationalize_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            L_AvailCFList.ItemsSource = AvailableCgFiles;
            L_AvailCFList.Items.Refresh();

            // An empty argument means no path was given on the command line.
            if (CommandLineFileArgument.Length > 0)
            {
                try
                {
                    // Only a path ending in a dot plus the current extension, with matching case,
                    // is opened.
                    if (CommandLineFileArgument.EndsWith(@"." + R_EXT))
                    {

                        StreamReader reader = new StreamReader(CommandLineFileArgument);

                        // ReadXML closes the underlying stream.
                        CGFile TempCg = ReadXML(reader.BaseStream);
                        TempCg.FullPathName = CommandLineFileArgument;

                        // Strips the extension and folder to form the display name, so
                        // C:\Groups\Editors.AppG gives Editors; the DisplayName inside the file is
                        // not used.
                        string tempString = CommandLineFileArgument.Substring(0, CommandLineFileArgument.Length - (R_EXT.Length + 1));
                        if (tempString.Contains('\\'))
                        {
                            tempString = tempString.Substring(tempString.LastIndexOf(@"\") + 1);
                        }
                        TempCg.DisplayName = tempString;

                        PopulateThisCg(TempCg);
                    }
                }
                catch
                {
                }
                // Tried once: later rescans (after Save, Delete or Settings) leave the editor alone.
                CommandLineFileArgument = "";
            }

        }
        #endregion        

        #region main window

        /// <summary>
        /// Any change of selection enables Edit and Delete; with nothing selected, those handlers
        /// hit an out-of-range index, which their catch blocks absorb.
        /// </summary>
        private void listBoxAvailableCgFile_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                ButtonEdit.IsEnabled = true;
                ((TextBlock)ButtonEdit.Content).Foreground = BlackBrush;
                ButtonDelete.IsEnabled = true;
                ((TextBlock)ButtonDelete.Content).Foreground = BlackBrush;
            }
            catch
            {
            }
        }
        /// <summary>
        /// Opens the selected group for editing. Before that, each member whose version is older
        /// than the newest entry for its package, compared number by number, loses its IsLatest
        /// mark; this pass never sets the mark back to true.
        /// </summary>
        private void BEdit_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The selected index is used directly as an index into the static list bound to
                // L_AvailCFList.
                CGFile Item = _AvailableCgFiles[L_AvailCFList.SelectedIndex];
                
                foreach (CGItem Item2 in Item.Packages)
                {
                    // A member with no resolved version (null or "*") counts as the single number
                    // 0, so an entry such as 1.2 is newer.
                    int[] tempVersion = GenerateVersionInts(Item2.Version);
                    AvailableItem TestItem = FindNewestPackageVersion(Item2.PackageId);
                    if (TestItem != null)
                    {
                        int[] tempNewerVersion = GenerateVersionInts(TestItem.PackageVersion);
                        if(isThisNewer_VersionInts(tempNewerVersion, tempVersion)){ Item2.IsLatest = false;} 
                    }
                }

                ButtonEdit.IsEnabled = false;
                ((TextBlock)ButtonEdit.Content).Foreground = GreyBrush;
                ButtonDelete.IsEnabled = false;
                ((TextBlock)ButtonDelete.Content).Foreground = GreyBrush;

                PopulateThisCg(Item);
            }
            catch { }
        }
        /// <summary>
        /// Deletes the selected group's file and rescans only the groups; the editor keeps whatever
        /// it holds.
        /// </summary>
        private void BDelete_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // remove the file
                File.Delete(_AvailableCgFiles[L_AvailCFList.SelectedIndex].FullPathName);
                // go get a new list...
                ButtonEdit.IsEnabled = false;
                ButtonDelete.IsEnabled = false;
                GetCGsOnlyInBackground();
            }
            catch { }
        }
        /// <summary>
        /// Add is enabled only for an entry not already in the group; with no selection, the index
        /// lookup throws and the button is left as it was.
        /// </summary>
        private void listBoxAvailable_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                int index = (sender as ListBox).SelectedIndex;
                if (_AvailableCollection[index].IsAvailable)
                {
                    ButtonAdd.IsEnabled = true;
                    ((TextBlock)ButtonAdd.Content).Foreground = BlackBrush;
                }
                else
                {
                    ButtonAdd.IsEnabled = false;
                    ((TextBlock)ButtonAdd.Content).Foreground = GreyBrush;
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// Adds the selected package at the end of the group, with its order set to the current
        /// member count, e.g. 0 for the first. The entry is marked unavailable so it cannot be
        /// added twice. If a newer version of the package exists, the member is flagged for update.
        /// </summary>
        private void BAdd_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The list is bound to AvailableCollection, so its selected index indexes
                // _AvailableCollection directly.
                AvailableItem Item = _AvailableCollection[L_AvailList.SelectedIndex];

                if (Item.IsAvailable)
                {
                    ButtonAdd.IsEnabled = false;
                    ((TextBlock)ButtonAdd.Content).Foreground = GreyBrush;

                    Item.IsAvailable = false;
                    _AvailableCollection[L_AvailList.SelectedIndex].IsAvailable = false;

                    L_AvailList.ItemsSource = AvailableCollection;
                    L_AvailList.Items.Refresh();

                    AvailableItem newestItem = FindNewestPackageVersion(Item.PackageId);

                    CurrentItem TempItem;
                    // Only a differing version string counts, so a package with a single entry, or
                    // the newest entry itself, is marked up to date.
                    if (newestItem != null && !newestItem.PackageVersion.Equals(Item.PackageVersion))
                    {
                        TempItem = new CurrentItem(_CurrentCollection.Count, Item.PackageName, Item.PackageId, Item.PackageVersionId, Item.PackageVersion, Item.Icon, false, ImageUpdateAvail, newestItem.IsOptional);
                    }
                    else
                    {
                        TempItem = new CurrentItem(_CurrentCollection.Count, Item.PackageName, Item.PackageId, Item.PackageVersionId, Item.PackageVersion, Item.Icon, true, ImageUpToDate, false);
                    }
                    _CurrentCollection.Add(TempItem);

                    L_CurrentList.ItemsSource = CurrentCollection;
                    L_CurrentList.Items.Refresh();
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// Returns the package-list index of the first entry with this display name and package id
        /// whose version id matches, or of the first such entry when versionid is "*"; returns -1
        /// when none matches.
        /// </summary>
        private int FindAvailablePackage(string name, string pkgid, string versionid)
        {
            int rc = 0;
            foreach (AvailableItem x in AvailableCollection)
            {
                if (x.PackageName.Equals(name) && x.PackageId.Equals(pkgid))
                {
                    if (versionid.Equals("*") || x.PackageVersionId.Equals(versionid)) { return rc; }
                }
                rc = rc + 1;
            }
            return -1;
        }
        /// <summary>
        /// Returns the first entry with exactly this package id and version id, or null when there
        /// is none or the search throws.
        /// </summary>
        public AvailableItem FindThisPackageVersion(String PackageId, String PackageVersionId)
        {
            try
            {
                foreach (AvailableItem x in _AvailableCollection)
                {
                    if (x.PackageId.Equals(PackageId) && x.PackageVersionId.Equals(PackageVersionId)) { return x; }
                }
            }
            catch { }
            return null;
        }
        /// <summary>
        /// Returns the entry with the highest version for the package id, comparing
        /// GenerateVersionInts results; among equal versions, the first in list order wins. Returns
        /// null for an unknown id. If a version does not convert to numbers, the search stops there
        /// and returns the best entry found so far.
        /// </summary>
        public AvailableItem FindNewestPackageVersion(String PackageId)
        {
            AvailableItem Item = null;
            int[] newest = new int[4];

            try
            {
                foreach (AvailableItem x in _AvailableCollection)
                {
                    if (x.PackageId.Equals(PackageId))
                    {
                        if (Item == null) { Item = x; newest = GenerateVersionInts(x.PackageVersion); }
                        else
                        {
                            int[] current = GenerateVersionInts(x.PackageVersion);
                            if (isThisNewer_VersionInts(current, newest))
                            {
                                Item = x;
                                newest = current;
                            }
                        }
                    }
                }
            }
            catch { }

            return Item;
        }

        /// <summary>
        /// Up needs a member above and Down needs one below: with three members, index 0 enables
        /// only Down and index 2 only Up. Update is offered only for a member flagged as not
        /// latest.
        /// </summary>
        private void listBoxCurrent_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                int index = (sender as ListBox).SelectedIndex;
                // With nothing selected the index is -1, so the lookup throws and the buttons keep
                // their state.
                CurrentItem CurrItem = _CurrentCollection[index];

                if (_CurrentCollection.Count > 1)
                {
                    if (index > 0) { ButtonUp.IsEnabled = true; } else { ButtonUp.IsEnabled = false; }
                    if (index < _CurrentCollection.Count - 1) { ButtonDown.IsEnabled = true; } else { ButtonDown.IsEnabled = false; }
                }
                else
                {
                    ButtonUp.IsEnabled = false;
                    ButtonDown.IsEnabled = false;
                }
                ButtonRem.IsEnabled = true;

                if (CurrItem.IsLatest) { ButtonUpdate.IsEnabled = false; } else { ButtonUpdate.IsEnabled = true; }
            }
            catch
            {
            }
        }
        /// <summary>
        /// Swaps the selected member with the one above, moves their Order values by one each to
        /// match, and keeps the moved member selected. At the top, index -1 throws before anything
        /// changes.
        /// </summary>
        private void BUp_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                int index1 = L_CurrentList.SelectedIndex;

                CurrentItem Item1 = _CurrentCollection[index1];
                CurrentItem Item2 = _CurrentCollection[index1 - 1];
                Item1.Order = Item1.Order - 1;
                Item2.Order = Item2.Order + 1;
                _CurrentCollection[index1 - 1] = Item1;
                _CurrentCollection[index1] = Item2;

                L_CurrentList.ItemsSource = CurrentCollection;
                L_CurrentList.Items.Refresh();

                L_CurrentList.SelectedIndex = index1 - 1;
            }
            catch
            {
            }
        }
        /// <summary>
        /// Mirror of BUp_Click; at the bottom, the index past the end throws before anything
        /// changes.
        /// </summary>
        private void BDown_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                int index1 = L_CurrentList.SelectedIndex;

                CurrentItem Item1 = _CurrentCollection[index1];
                CurrentItem Item2 = _CurrentCollection[index1 + 1];
                Item1.Order = Item1.Order + 1;
                Item2.Order = Item2.Order - 1;
                _CurrentCollection[index1 + 1] = Item1;
                _CurrentCollection[index1] = Item2;

                L_CurrentList.ItemsSource = CurrentCollection;
                L_CurrentList.Items.Refresh();

                L_CurrentList.SelectedIndex = index1 + 1;

            }
            catch
            {
            }
        }
        /// <summary>
        /// Removes the selected member and makes its package entry addable again; afterwards move,
        /// remove and update stay off until another member is selected.
        /// </summary>
        private void BRem_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                int index1 = L_CurrentList.SelectedIndex;

                CurrentItem Item1 = _CurrentCollection[index1];
                _CurrentCollection.RemoveAt(index1);

                int cnt = 0;
                foreach (AvailableItem Item2 in _AvailableCollection)
                {
                    // The member's own entry (same package id and version id; the first entry of
                    // the package for a "*" member) is made addable again. Add is re-enabled only
                    // if that entry is the one currently selected.
                    if (Item2.PackageId.Equals(Item1.PackageId) && (Item1.PackageVersionId.Equals("*") || Item2.PackageVersionId.Equals(Item1.PackageVersionId))) { Item2.IsAvailable = true; if (cnt == L_AvailList.SelectedIndex) { ButtonAdd.IsEnabled = true; ((TextBlock)ButtonAdd.Content).Foreground = BlackBrush; } break; }
                    cnt = cnt + 1;
                }

                L_CurrentList.ItemsSource = CurrentCollection;
                L_CurrentList.Items.Refresh();

                ButtonUp.IsEnabled = false;
                ButtonDown.IsEnabled = false;
                ButtonRem.IsEnabled = false;
                ButtonUpdate.IsEnabled = false;

                L_AvailList.ItemsSource = AvailableCollection;
                L_AvailList.Items.Refresh();
            }
            catch
            {
            }
        }
        /// <summary>
        /// Moves the selected member to the newest version of its package: the entry it used
        /// becomes addable again and the newest entry is marked as taken. For example, a member at
        /// 1.0 with 2.0 in the list switches to 2.0 and frees 1.0.
        /// </summary>
        private void BUpd_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                int index1 = L_CurrentList.SelectedIndex;
                CurrentItem Item1 = _CurrentCollection[index1];
                AvailableItem Item2 = FindNewestPackageVersion(Item1.PackageId);
                string oldVersionId = Item1.PackageVersionId;

                Item1.IsLatest = true;
                Item1.LatestImage = ImageUpToDate;
                Item1.PackageVersion = Item2.PackageVersion;
                Item1.PackageVersionId = Item2.PackageVersionId;

                foreach (AvailableItem Item3 in AvailableCollection)
                {
                    // The old entry is freed before the newest is taken; when both are the same
                    // entry, the second test runs last, so the entry stays taken.
                    if (Item3.PackageId.Equals(Item1.PackageId) && Item3.PackageVersionId.Equals(oldVersionId)) { Item3.IsAvailable = true; }
                    if (Item3.PackageId.Equals(Item2.PackageId) && Item3.PackageVersionId.Equals(Item2.PackageVersionId)) { Item3.IsAvailable = false; }
                }

                ButtonRem.IsEnabled = false;
                ButtonUpdate.IsEnabled = false;

                L_CurrentList.ItemsSource = CurrentCollection;
                L_CurrentList.Items.Refresh();

                L_AvailList.ItemsSource = AvailableCollection;
                L_AvailList.Items.Refresh();
            }
            catch
            {
            }
        }
        /// <summary>
        /// The file is written first. Only once it is written does StartNew clear the editor, and
        /// only the group list is rescanned so the saved file appears in it.
        /// </summary>
        private void BSave_Click(object sender, RoutedEventArgs e)
        {
            if (!SaveTheFile()) { return; }

            //Clean Up the UI
            StartNew();
            GetCGsOnlyInBackground();
        }

        /// <summary>
        /// StartNew clears the member list and makes every package addable again first. Then only
        /// the members found in the package list are marked unavailable and added. Members
        /// missing from the package list are dropped.
        /// </summary>
        private void PopulateThisCg(CGFile cg)
        {
            StartNew();

            FileName.Text = cg.DisplayName;
            RememberedFileOpenName = FileName.Text;
            // The priority text is taken from the file as written, without conversion.
            Priority.Text = cg.Priority;

            foreach (CGItem Item in cg.Packages)
            {
                // tVersion starts as the member's Version, which the rationalize pass sets for
                // listed groups and which is null for a freshly read file.
                string tVersion = Item.Version;
                ImageSource icon = null;
                // A "*" member takes the first entry with its display name and package id, so its
                // shown version and icon come from that entry.
                int cnt = FindAvailablePackage(Item.DisplayName, Item.PackageId, Item.VersionId);
                if (cnt >= 0)
                {
                    tVersion = AvailableCollection[cnt].PackageVersion;
                    icon = AvailableCollection[cnt].Icon;
                    AvailableCollection[cnt].IsAvailable = false;
                    CurrentItem TempItem;
                    if (Item.AnyVersion)
                    {
                        // "*" members keep the "*" version id and the file's IsOptional, and are
                        // never flagged for update.
                        TempItem = new CurrentItem(_CurrentCollection.Count, Item.DisplayName, Item.PackageId, Item.VersionId, Item.Version, icon, true, ImageUpToDate, Item.IsOptional);
                    }
                    else
                    {
                        AvailableItem newestItem = FindNewestPackageVersion(Item.PackageId);
                        // An update is flagged when the member's version, taken from the entry
                        // found, differs from the newest one, so an opened file is marked as Edit
                        // marks it. Such members are written with IsOptional false.
                        if (newestItem != null && tVersion != null && !newestItem.PackageVersion.Equals(tVersion))
                        {
                            TempItem = new CurrentItem(_CurrentCollection.Count, Item.DisplayName, Item.PackageId, Item.VersionId, tVersion, icon, false, ImageUpdateAvail, false);
                        }
                        else
                        {
                            TempItem = new CurrentItem(_CurrentCollection.Count, Item.DisplayName, Item.PackageId, Item.VersionId, tVersion, icon, true, ImageUpToDate, Item.IsOptional);
                        }
                    }
                    _CurrentCollection.Add(TempItem);
                }
            }
            L_CurrentList.ItemsSource = CurrentCollection;
            L_CurrentList.Items.Refresh();

            L_AvailList.ItemsSource = AvailableCollection;
            L_AvailList.Items.Refresh();
        }
        /// <summary>
        /// Needs a file name and some priority text; priority text that does not convert falls back
        /// to R_DEFAULT_PRIO. A fresh group id replaces the one StartNew made, so each save writes
        /// a new AppConnectionGroupId, also for a group opened from a file. Returns true only when
        /// the write finished.
        /// </summary>
        private bool SaveTheFile()
        {
            bool retVal = false;
            try
            {
                if (FileName.Text.Length > 0)
                {
                    if (Priority.Text.Length > 0)
                    {
                        try
                        {
                            int pValue = R_DEFAULT_PRIO;
                            try { pValue = Convert.ToInt32(Priority.Text); } catch { }
                            GroupGuid = NewGuidString();
                            // The file goes to the configured folder under the typed name,
                            // replacing any file of that name.
                            WriteXML(R_UNC, FileName.Text, pValue, _CurrentCollection, GroupGuid);
                            retVal = true;
                        }
                        catch (Exception exc)
                        {
                            // Write failures from WriteXML end up here, so the caller sees false
                            // and keeps the editor contents.
                            MessageBox.Show("Fatal Error writing file: " + exc.Message, "AppV_DefConnGroups Error");
                        }
                    }
                    else
                    {
                        MessageBox.Show("Please enter a priority value (0 - n)", "AppV_DefConnGroups Operational Issue");
                    }
                }
                else
                {
                    MessageBox.Show("Please enter a filename.", "AppV_DefConnGroups Operational Issue");
                }
            }
            catch { }
            return retVal;
        }
        #endregion

        #region menu
        private void Menu_File(object sender, RoutedEventArgs e)
        {
        }
        private void Menu_New(object sender, RoutedEventArgs e)
        {
            StartNew();
        }
        /// <summary>
        /// Loads a chosen group file into the editor. As with a command-line path, the display name
        /// comes from the file name, not from the file's DisplayName attribute.
        /// </summary>
        private void Menu_Open(object sender, RoutedEventArgs e)
        {

            try
            {
                OpenFileDialog openFileDialog1 = new OpenFileDialog
                {
                    Filter = "AppV Config files (*." + R_EXT + ")|*." + R_EXT + "|All files (*.*)|*.*",
                    FilterIndex = 0,
                    InitialDirectory = R_UNC
                };
                if (openFileDialog1.ShowDialog().Value == true)
                {
                    // OpenFile returns a read stream, which ReadXML closes when done.
                    CGFile TempCg = ReadXML(openFileDialog1.OpenFile());
                    TempCg.FullPathName = openFileDialog1.FileName;
                    TempCg.DisplayName = Path.GetFileNameWithoutExtension(openFileDialog1.SafeFileName);

                    PopulateThisCg(TempCg);
                }
            }
            catch { }
        }
        /// <summary>
        /// Writes the file but, unlike the Save button, keeps the editor contents and does not
        /// rescan the group list.
        /// </summary>
        private void Menu_Save(object sender, RoutedEventArgs e)
        {
            SaveTheFile();
        }

        /// <summary>
        /// The dialog has already written the statics on Save; they are set again here, stored in
        /// the registry, and both lists are rescanned from the new folder. A cancelled dialog
        /// changes nothing.
        /// </summary>
        private void Menu_Settings(object sender, RoutedEventArgs e)
        {
            SettingsDFG _si = new SettingsDFG();
            if (_si.ShowDialog().Value)
            {
                R_UNC = _si.UNCPATH.Text;
                R_EXT = _si.CGEXTENSION.Text;
                // priority holds the value that ValidateInput converted.
                R_DEFAULT_PRIO = _si.priority;
                SetConfigToRegistry();
                GetAllInBackground();
            }
        }
        private void Menu_About(object sender, RoutedEventArgs e)
        {
            About _ab = new About();
            _ab.ShowDialog();
        }

        #endregion

        #region Utilities

        /// <summary>
        /// Formats the bytes of a new GUID's ToByteArray as hex in array order, with hyphens after
        /// bytes 3, 5, 7 and 9, giving the 8-4-4-4-12 pattern of 36 characters. Because ToByteArray
        /// stores the first three fields little-endian, the text differs in byte order from
        /// Guid.ToString for the same value.
        /// </summary>
        private string NewGuidString()
        {
            string retString = "";
            Guid g = Guid.NewGuid();
            byte[] bytes = g.ToByteArray();
            for (int i = 0; i < bytes.Length; i++)
            {
                retString = retString + bytes[i].ToString("x2");
                switch (i)
                {
                    case 3:
                    case 5:
                    case 7:
                    case 9:
                        retString = retString + "-";
                        break;
                }
            }
            return retString;
        }
        public int[] GenerateVersionInts(string inputstring)
        {
            int[] ret;
            if (inputstring == null || inputstring.Equals("*")) { ret = new int[1]; ret[0] = 0; }
            else
            {
                string[] parts = inputstring.Split('.');
                ret = new int[parts.Count()];
                for (int k = 0; k < parts.Count(); k++) { ret[k] = Convert.ToInt32(parts[k]); }
            }
            return ret;

        }
        /// <summary>
        /// Compares part by part over the length of thisone and returns true at the first larger
        /// part, so [1,2,10] against [1,2,9] is true and equal arrays give false. When otherone is
        /// shorter, the out-of-range read is caught and the result is false; when thisone is
        /// shorter and all its parts match, the result is also false.
        /// </summary>
        public bool isThisNewer_VersionInts(int[] thisone, int[] otherone)
        {
            try
            {
                for (int k = 0; k < thisone.Count(); k++)
                {
                    if (thisone[k] > otherone[k]) { return true; }
                    if (thisone[k] < otherone[k]) { return false; }
                }
            }
            catch { }
            return false;
        }
        #endregion
    }
}
