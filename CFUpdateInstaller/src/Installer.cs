/*
 * Applies downloaded update archives from a borderless full-screen form, then exits and launches a
 * fixed executable by name. The form's Load handler picks the user and the display language. It
 * collects the zip files in the UpdateDownloads folder, orders them by the four-part version in
 * their names and hands each one to applyUpdate. applyUpdate extracts one archive into UpdateTemp
 * and follows its update.xml in this order: pre-commands, XML edits, file copies, then
 * post-commands, with replacePaths expanding folder tokens. The _requireReboot field carries the
 * archive's reboot flag from applyUpdate back to the Load loop. Progress and errors are appended
 * to update.log through the two writeLog overloads.
 */
using System;
using System.Drawing;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using System.IO;
using System.Xml;
using System.Threading;
using System.Diagnostics;
using ICSharpCode.SharpZipLib.Zip;


 
namespace CFUpdateInstaller
{
	/// <summary>
	/// Runs the whole update inside its Load event, so the work happens on the UI thread;
	/// Application.DoEvents calls let each label change repaint between blocking steps.
	/// </summary>
	public class Installer : System.Windows.Forms.Form
	{
		/// <summary>
		/// The only control; it shows each status message and is centred on screen by
		/// Installer_Load.
		/// </summary>
		private System.Windows.Forms.Label lblMain;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;
        /// <summary>
        /// Set by applyUpdate from the REBOOT attribute of each archive's update.xml and read by
        /// Installer_Load right after each applyUpdate call.
        /// </summary>
        private bool _requireReboot;
		public Installer()
		{
            _requireReboot = false;

			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}


        private void Installer_Load(object sender, EventArgs e)
        {
            try
            {
                // Covers the primary screen and centres the 424×184 label; on a 1920×1080 screen
                // the label lands at (748, 448).
                this.Bounds = new System.Drawing.Rectangle( 0, 0, Screen.PrimaryScreen.Bounds.Width, Screen.PrimaryScreen.Bounds.Height);
                lblMain.Bounds = new System.Drawing.Rectangle((Screen.PrimaryScreen.Bounds.Width - 424) / 2, (Screen.PrimaryScreen.Bounds.Height - 184) / 2, 424, 184);

                // get user
                DirectoryInfo di = new DirectoryInfo(CFTools.AppDataPathBase);
                // Each *.cfuser file's name without its extension becomes the current user, so
                // when there are several files the last one enumerated wins.
                foreach (FileInfo uIf in di.GetFiles("*.cfuser"))
                {
                    CFTools.CurrentUser = uIf.Name.Replace(".cfuser", "");
                }
                // If no file set a user and the value is still empty, the logged-on user name is
                // used.
                if (CFTools.CurrentUser == "")
                {
                    CFTools.CurrentUser = Environment.UserName;
                }
                // The form is shown and pumped before the slow work so that the black screen
                // appears at once.
                this.Visible = true; 
                Application.DoEvents();

                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.XmlResolver = null;
                // A missing or malformed config.xml is only logged; xmlDoc stays empty and the
                // language lookup below falls back.
                try
                {
                    xmlDoc.Load(CFTools.AppDataPath + Path.DirectorySeparatorChar + "System" + Path.DirectorySeparatorChar + "config.xml");
                }
                catch
                {
                    writeLog("ERROR", "LOAD CONFIG.XML", "config.xml not found or not well-formed.");
                }
                XmlDocument languageDoc = new XmlDocument();
                languageDoc.XmlResolver = null;
                string sLang;
                // On an empty config the node is null and ?. yields null, so the path becomes
                // "Languages" + separator + ".xml". That file does not exist, so English.xml is
                // loaded.
                sLang = xmlDoc.SelectSingleNode("/APPCONFIG/APPLANG")?.InnerText;
                if (System.IO.File.Exists(Application.StartupPath + Path.DirectorySeparatorChar + "Languages" + Path.DirectorySeparatorChar + sLang + ".xml"))
                {
                    languageDoc.Load(Application.StartupPath + Path.DirectorySeparatorChar + "Languages" + Path.DirectorySeparatorChar + sLang + ".xml");
                }
                else
                {
                    languageDoc.Load(Application.StartupPath + Path.DirectorySeparatorChar + "Languages" + Path.DirectorySeparatorChar + "English.xml");
                }

                // ==============================
                // GET FILE LIST
                // ==============================
                String[] AppFiles = System.IO.Directory.GetFiles(CFTools.AppDataPath + Path.DirectorySeparatorChar + "UpdateDownloads", "*.zip");
                SortedList slSortedFiles = new SortedList();
                if (AppFiles.Length > 0)
                {

                    foreach (String AFile in AppFiles)
                    {
                        if (System.IO.File.Exists(AFile))
                        {
                            FileInfo File = new FileInfo(AFile);
                            Version sortvalue = new Version();
                            string updateName = Path.GetFileNameWithoutExtension(File.Name);
                            string[] updnamearr = updateName.Split(new char[] { '-' });
                            string updateversion = updnamearr.Length > 1 ? updnamearr[1] : "";
                            string[] updateversionarr = updateversion.Split(new char[] { '.' });

                            // Names without exactly four dot-separated parts are skipped, and this
                            // loop never applies or deletes them.
                            if (updateversionarr.Length == 4)
                            {
                                try
                                {
                                    sortvalue = new Version(updateversionarr[0].Trim() + "." + updateversionarr[1].Trim() + "." + updateversionarr[2].Trim() + "." + updateversionarr[3].Trim());
                                }
                                catch
                                {
                                    // An unparsable version falls back to 0.0, so that file sorts
                                    // first.
                                    sortvalue = new Version();
                                }
                                // Only the first file per version is kept; a second file with the
                                // same version, or a second unparsable one, stays in the folder.
                                if (!slSortedFiles.Contains(sortvalue))
                                {
                                    slSortedFiles.Add(sortvalue, File);
                                }
                            }
                        }
                    }

                    lblMain.Text = languageDoc.SelectSingleNode("/APPLANG/DIALOGTEXT/INSTALLINGUPDATES").InnerText;
                    Application.DoEvents();
                    // Holds the installing message on screen for five seconds before the first
                    // update starts.
                    Thread.Sleep(5000);
                    foreach (FileInfo File in slSortedFiles.Values)
                    {
                        string filename = File.Name;
                        // applyUpdate logs and swallows its own exceptions, so this loop always
                        // reaches the log line and moves on to the next file.
                        applyUpdate(filename);
                        writeLog("UPDATE", filename, "Completed");

                        // Stops after the first update that asks for a reboot, so later archives
                        // remain unapplied in UpdateDownloads.
                        if (this._requireReboot)
                        {
                            // REBOOT SYSTEM
                            string sRestart = languageDoc.SelectSingleNode("/APPLANG/DIALOGTEXT/UPDATERESTART").InnerText;
                            string sButton = languageDoc.SelectSingleNode("/APPLANG/BUTTONS/RESTART").InnerText;
                            MessageBox.Show(sRestart, sButton, MessageBoxButtons.OK, MessageBoxIcon.Information);
                            // Calls syscontrols.controller.ExitWindows with the Reboot option; the
                            // return skips the exit and relaunch below.
                            syscontrols.controller.ExitWindows(syscontrols.RestartOptions.Reboot, true);
                            return;
                        }


                    }
                    // After the last update the restart text is shown for one second before the
                    // exit.
                    lblMain.Text = languageDoc.SelectSingleNode("/APPLANG/DIALOGTEXT/RESTARTINGAPPLICATION").InnerText;
                    Application.DoEvents();
                    Thread.Sleep(1000);
                }
                else
                {
                    // With no zip files the form waits, shows the no-update text and then falls
                    // through to the same exit and relaunch path.
                    Thread.Sleep(2000);
                    lblMain.Text = languageDoc.SelectSingleNode("/APPLANG/DIALOGTEXT/NOUPDATE").InnerText;
                    Application.DoEvents();
                    Thread.Sleep(1000);
                    writeLog("UPDATE", "CHECK", "No updates found");
                }

                writeLog("UPDATE", "COMPLETE", "Update complete");
            }
            catch (Exception e2)
            {
                // Any failure, such as a missing language text node, is logged, and the form still
                // exits and relaunches.
                writeLog("FORMLOAD", e2);
            }
            // Exit asks the message loop to end but does not stop this method, so the launch below
            // still runs.
            Application.Exit();

            // Starts the executable by bare name; a failure to start is ignored.
            try { Process.Start("valleza.exe"); }
            catch { }
            return;
        }

        /// <summary>
        /// Applies one archive from UpdateDownloads in a fixed order: fresh UpdateTemp, extract,
        /// delete the zip, read update.xml, pre-commands, XML edits, file copies, post-commands,
        /// then remove UpdateTemp. Most stages return early when they throw, which skips the later
        /// stages; the outer catch logs anything else, with the archive name.
        /// </summary>
        private void applyUpdate(string zipfilename)
        {
            try
            {
                // UpdateTemp is wiped first so that files left by a previous archive cannot be
                // copied as part of this one.
                if (Directory.Exists(Path.Combine(CFTools.AppDataPath, "UpdateTemp")))
                {
                    Directory.Delete(Path.Combine(CFTools.AppDataPath, "UpdateTemp"), true);
                }
                Directory.CreateDirectory(Path.Combine(CFTools.AppDataPath, "UpdateTemp"));

                String zipfile = CFTools.AppDataPath + Path.DirectorySeparatorChar + "UpdateDownloads" + Path.DirectorySeparatorChar + zipfilename;

                if (File.Exists(zipfile))
                {
                    //extract downloaded zip
                    if (!unZipFile(zipfile, Path.Combine(CFTools.AppDataPath, "UpdateTemp")))
                    {
                        // A failed extraction returns before the zip is deleted, so the zip stays
                        // in UpdateDownloads.
                        return;
                    }
                    if (File.Exists(zipfile))
                    {
                        // The archive is deleted only after a successful extraction.
                        File.Delete(zipfile);
                    }
                    writeLog("UPDATE", "EXTRACTZIP", "Zip archive " + zipfilename + " extracted successfully");

                    //open update.xml
                    XmlDocument xmldoc = null;
                    if (File.Exists(CFTools.AppDataPath + Path.DirectorySeparatorChar + "UpdateTemp" + Path.DirectorySeparatorChar + "update.xml"))
                    {
                        try
                        {
                            xmldoc = new XmlDocument();
                            xmldoc.XmlResolver = null;
                            // A load failure is only logged; the empty document then makes the
                            // REBOOT lookup throw, which resets the flag to false.
                            try
                            {
                                xmldoc.Load(CFTools.AppDataPath + Path.DirectorySeparatorChar + "UpdateTemp" + Path.DirectorySeparatorChar + "update.xml");
                            }
                            catch
                            {
                                writeLog("ERROR", "LOAD UPDATE.XML", "update.xml not found or not well-formed.");
                            }
                            try
                            {
                                // Reads the REBOOT attribute of the root UPDATE element.
                                // bool.Parse accepts only true or false in any casing, so any
                                // other value or a missing attribute gives false.
                                this._requireReboot = bool.Parse(xmldoc.SelectSingleNode("/UPDATE/@REBOOT").Value);
                            }
                            catch
                            {
                                this._requireReboot = false;
                            }

                            //execute any pre-commands
                            XmlNodeList preCmds;
                            // Pre-commands run in document order, and each one is awaited, before
                            // any XML edit or file copy.
                            preCmds = xmldoc.SelectNodes("/UPDATE/PRECOMMANDS/COMMAND");
                            foreach (XmlNode cmd in preCmds)
                            {
                                startCmdProcess(cmd);
                            }


                        }
                        catch (Exception e)
                        {
                            // An exception here abandons the update before any file is touched and
                            // leaves UpdateTemp in place.
                            writeLog("EXCEPTION\tPRECOMMANDS", e);
                            return;
                        }
                    }
                    writeLog("UPDATE", "PRECOMMANDS", "Pre commands complete");

                    //do the xml commands
                    if (xmldoc != null)
                    {
                        try
                        {
                            XmlNodeList commands;
                            // Each COMMAND edits one XML file; startXMLProcess logs its own
                            // errors, so one bad command does not stop the rest.
                            commands = xmldoc.SelectNodes("/UPDATE/XMLCOMMANDS/COMMAND");
                            foreach (XmlNode cmd in commands)
                            {
                                startXMLProcess(cmd);
                            }

                        }
                        catch (Exception e)
                        {
                            writeLog("POSTCOMMANDS", e);
                            return;
                        }
                    }
                    writeLog("UPDATE", "XMLCOMMANDS", "XML commands complete");

                    //copy files
                    XmlNodeList updatelist;
                    updatelist = xmldoc.SelectNodes("/UPDATE/UPDATELOCATIONS/LOCATION");
                    foreach (XmlNode location in updatelist)
                    {
                        try
                        {
                            // FILELOCATION is a path relative to UpdateTemp; FILECOPYLOCATION is a
                            // destination that may contain tokens, which replacePaths expands.
                            string filelocation = location.SelectSingleNode("FILELOCATION").InnerText;
                            string copylocation = location.SelectSingleNode("FILECOPYLOCATION").InnerText;

                            // Backslashes in the archive path become the platform separator, so
                            // update.xml can always write paths with backslashes.
                            filelocation = filelocation.Replace('\\', Path.DirectorySeparatorChar);
                            copylocation = replacePaths(copylocation);

                            string path = Path.GetDirectoryName(copylocation);
                            // Creates the destination folder tree when it is missing; File.Copy
                            // below overwrites any existing target.
                            if (path != "" && !Directory.Exists(path))
                            {
                                Directory.CreateDirectory(path);
                            }
                            try
                            {
                                File.Copy(CFTools.AppDataPath + Path.DirectorySeparatorChar + "UpdateTemp" + Path.DirectorySeparatorChar + filelocation, copylocation, true);
                            }
                            catch (Exception e)
                            {
                                // A single failed copy is logged, and the loop moves on to the
                                // next location.
                                writeLog("COPYFILES", e);
                            }
                        }
                        catch (Exception e)
                        {
                            // A malformed LOCATION, such as one missing FILELOCATION, throws here
                            // and aborts the update, skipping the post-commands and the UpdateTemp
                            // cleanup.
                            writeLog("COPYFILES", e);
                            return;
                        }
                    }
                    writeLog("UPDATE", "COPYFILES", "File copy complete");

                    //execute any post-commands
                    if (xmldoc != null)
                    {
                        try
                        {
                            XmlNodeList postCmds;
                            // Post-commands run only after the files are in place.
                            postCmds = xmldoc.SelectNodes("/UPDATE/POSTCOMMANDS/COMMAND");
                            foreach (XmlNode cmd in postCmds)
                            {
                                startCmdProcess(cmd);
                            }
                        }
                        catch (Exception e)
                        {
                            writeLog("POSTCOMMANDS", e);
                            return;
                        }
                    }
                    writeLog("UPDATE", "POSTCOMMANDS", "Post commands complete");

                    // Removes the extracted files once every stage has run; an early return leaves
                    // them until the next applyUpdate clears them.
                    if (Directory.Exists(Path.Combine(CFTools.AppDataPath, "UpdateTemp")))
                    {
                        Directory.Delete(Path.Combine(CFTools.AppDataPath, "UpdateTemp"), true);
                    }

                }
            }
            catch (Exception e)
            {
                writeLog("applyUpdate()" + zipfilename, e);
            }
            return;
        }

        /// <summary>
        /// Sets the text of the node at XPATH in XMLFILE to TEXT and saves the file, creating
        /// missing elements along the path first. Missing XMLFILE, XPATH or TEXT elements default
        /// to empty strings, and a target file that does not exist is skipped without a log entry.
        /// </summary>
        private void startXMLProcess(XmlNode cmd)
        {
            if (cmd != null)
            {
                try
                {

                    string XMLFILE = cmd.SelectSingleNode("XMLFILE") != null ? cmd.SelectSingleNode("XMLFILE").InnerText : "";
                    string XPATH = cmd.SelectSingleNode("XPATH") != null ? cmd.SelectSingleNode("XPATH").InnerText : "";
                    string TEXT = cmd.SelectSingleNode("TEXT") != null ? cmd.SelectSingleNode("TEXT").InnerText : "";

                    XMLFILE = replacePaths(XMLFILE);

                    if (File.Exists(XMLFILE))
                    {
                        XmlDocument xDoc = new XmlDocument();
                        xDoc.XmlResolver = null;
                        xDoc.Load(XMLFILE);

                        if (xDoc.SelectSingleNode(XPATH) == null)
                        {
                            // Walks XPATH one '/'-separated segment at a time. Any segment not
                            // found under the path built so far is created as an element and
                            // appended to the previous segment's node, or to the document element
                            // for the first segment. Segments are used as element names, so this
                            // walk handles only plain element names.
                            String currentpath = "";
                            foreach (String node in XPATH.Split(new char[] { '/' }))
                            {
                                if (xDoc.SelectSingleNode(currentpath + "/" + node) == null)
                                {
                                    XmlNode newNode = xDoc.CreateElement(node);
                                    if (currentpath != "")
                                    {
                                        xDoc.SelectSingleNode(currentpath).AppendChild(newNode);
                                    }
                                    else
                                    {
                                        xDoc.DocumentElement.AppendChild(newNode);
                                    }
                                }
                                currentpath = currentpath + "/" + node;

                            }
                            xDoc.SelectSingleNode(XPATH).InnerText = TEXT;
                        }
                        else if (xDoc.SelectSingleNode(XPATH) != null)
                        {
                            xDoc.SelectSingleNode(XPATH).InnerText = TEXT;
                        }
                        // Saves over the original file, also when the node already existed and
                        // only its text changed.
                        xDoc.Save(XMLFILE);
                    }

                }
                catch (Exception e)
                {
                    writeLog("XMLCOMMANDS", e);
                }
            }

        }

        /// <summary>
        /// Runs one COMMAND's EXEPATH with PARAMS in WORKINGDIR and blocks until the process exits,
        /// so commands run one after another. A missing EXEPATH skips the command; start errors are
        /// logged, and any other error is ignored.
        /// </summary>
        private void startCmdProcess(XmlNode cmd)
        {
            if (cmd != null)
            {
                try
                {

                    string strExePath = cmd.SelectSingleNode("EXEPATH") != null ? cmd.SelectSingleNode("EXEPATH").InnerText : "";
                    string strParam = cmd.SelectSingleNode("PARAMS") != null ? cmd.SelectSingleNode("PARAMS").InnerText : "";
                    string strWorkingDir = cmd.SelectSingleNode("WORKINGDIR") != null ? cmd.SelectSingleNode("WORKINGDIR").InnerText : "";

                    // WORKINGDIR may use the same folder tokens as copy destinations.
                    strWorkingDir = replacePaths(strWorkingDir);

                    if (strExePath.Length > 0)
                    {
                        // Only the file-name part of EXEPATH becomes FileName, so any folder given
                        // in EXEPATH is not part of the start call.
                        Process exe = new Process();
                        try
                        {
                            // start the process
                            exe.StartInfo.FileName = Path.GetFileName(strExePath);
                            exe.StartInfo.Arguments = strParam;
                            exe.StartInfo.WorkingDirectory = strWorkingDir;
                            exe.Start();
                            // Blocks the UI thread until the command finishes; the log line is
                            // written only after that.
                            exe.WaitForExit();
                            writeLog("UPDATE", "STARTPROCESS", "Started: " + exe.StartInfo.FileName + " " + exe.StartInfo.Arguments);
                        }
                        catch (Exception ex)
                        {
                            writeLog("Starting Process: " + exe.StartInfo.FileName + " " + exe.StartInfo.Arguments, ex);
                        }
                    }
                }
                catch 
                {
                }
            }
        }

        /// <summary>
        /// Appends a tab-separated entry of timestamp, type, section and text to update.log in
        /// CFTools.AppDataPath. Any I/O error is swallowed, so logging never interrupts an update.
        /// </summary>
        private void writeLog(string entrytype, string section, string entrytext)
        {
            try
            {
                string newline = Environment.NewLine;
                char tab = '\t';
                string newentry = DateTime.Now.ToString() + tab + entrytype + tab + section + tab + entrytext + tab + newline;
                // FileMode.Append creates the log when it is absent and writes at its end.
                FileStream fs = new FileStream(CFTools.AppDataPath + Path.DirectorySeparatorChar + "update.log", FileMode.Append);
                StreamWriter w = new StreamWriter(fs);
                w.WriteLine(newentry);
                // Closing the writer flushes it and closes the underlying FileStream.
                w.Close();
            }
            catch
            {
                return;
            }
        }

        /// <summary>
        /// Exception variant: writes the timestamp, the word EXCEPTION and the full exception text,
        /// which includes the stack trace.
        /// </summary>
        private void writeLog(string section, Exception e)
        {
            try
            {
                string newline = Environment.NewLine;
                char tab = '\t';
                string newentry = DateTime.Now.ToString() + tab + "EXCEPTION" + tab + e.ToString() + newline;
                FileStream fs = new FileStream(CFTools.AppDataPath + Path.DirectorySeparatorChar + "update.log", FileMode.Append);
                StreamWriter w = new StreamWriter(fs);
                w.WriteLine(newentry);
                w.Close();
            }
            catch
            {
                return;
            }
        }

        /// <summary>
        /// Turns a path from update.xml into a real path. Backslashes become the platform separator
        /// first, then each bracketed token is replaced by CFTools.StartupPath, CFTools.AppDataPath
        /// or the matching Environment special folder. For example, "[CFAPPDATA]\System\config.xml"
        /// becomes AppDataPath + separator + "System" + separator + "config.xml". Unknown tokens
        /// stay as written, and a null input throws inside, so "" is returned.
        /// </summary>
        public string replacePaths(string filepath)
        {
            try
            {
                // This is done before substitution so that separators inside the inserted folders
                // are left unchanged.
                filepath = filepath.Replace('\\', Path.DirectorySeparatorChar);
                filepath = filepath.Replace("[CFAPPDIR]", CFTools.StartupPath);
                filepath = filepath.Replace("[CFAPPDATA]", CFTools.AppDataPath);
                filepath = filepath.Replace("[APPLICATIONDATA]", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
                filepath = filepath.Replace("[COMMONAPPLICATIONDATA]", Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
                filepath = filepath.Replace("[COMMONPROGRAMFILES]", Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles));
                filepath = filepath.Replace("[COOKIES]", Environment.GetFolderPath(Environment.SpecialFolder.Cookies));
                // The closing bracket keeps "[DESKTOP]" from matching inside "[DESKTOPDIRECTORY]",
                // so the order of these replacements does not matter.
                filepath = filepath.Replace("[DESKTOP]", Environment.GetFolderPath(Environment.SpecialFolder.Desktop));
                filepath = filepath.Replace("[DESKTOPDIRECTORY]", Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
                filepath = filepath.Replace("[FAVORITES]", Environment.GetFolderPath(Environment.SpecialFolder.Favorites));
                filepath = filepath.Replace("[HISTORY]", Environment.GetFolderPath(Environment.SpecialFolder.History));
                filepath = filepath.Replace("[INTERNETCACHE]", Environment.GetFolderPath(Environment.SpecialFolder.InternetCache));
                filepath = filepath.Replace("[LOCALAPPLICATIONDATA]", Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
                filepath = filepath.Replace("[MYCOMPUTER]", Environment.GetFolderPath(Environment.SpecialFolder.MyComputer));
                // [MYDOCUMENTS] and [PERSONAL] both map to SpecialFolder.Personal.
                filepath = filepath.Replace("[MYDOCUMENTS]", Environment.GetFolderPath(Environment.SpecialFolder.Personal));
                filepath = filepath.Replace("[MYMUSIC]", Environment.GetFolderPath(Environment.SpecialFolder.MyMusic));
                filepath = filepath.Replace("[MYPICTURES]", Environment.GetFolderPath(Environment.SpecialFolder.MyPictures));
                filepath = filepath.Replace("[PERSONAL]", Environment.GetFolderPath(Environment.SpecialFolder.Personal));
                filepath = filepath.Replace("[PROGRAMFILES]", Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));
                filepath = filepath.Replace("[PROGRAMS]", Environment.GetFolderPath(Environment.SpecialFolder.Programs));
                filepath = filepath.Replace("[RECENT]", Environment.GetFolderPath(Environment.SpecialFolder.Recent));
                filepath = filepath.Replace("[SENDTO]", Environment.GetFolderPath(Environment.SpecialFolder.SendTo));
                filepath = filepath.Replace("[STARTMENU]", Environment.GetFolderPath(Environment.SpecialFolder.StartMenu));
                filepath = filepath.Replace("[STARTUP]", Environment.GetFolderPath(Environment.SpecialFolder.Startup));
                filepath = filepath.Replace("[SYSTEM]", Environment.GetFolderPath(Environment.SpecialFolder.System));
                filepath = filepath.Replace("[TEMPLATES]", Environment.GetFolderPath(Environment.SpecialFolder.Templates));
                return filepath;
            }
            catch
            {
            }
            return "";
        }

        /// <summary>
        /// Extracts the zip's file and folder entries under outputdir. Entries whose resolved path
        /// falls outside outputdir are skipped, as are files that already exist. Returns false only
        /// when an exception occurs, after logging its stack trace; a missing zip returns true with
        /// nothing extracted.
        /// </summary>
        public bool unZipFile(string filepath, string outputdir)
        {
            bool result = true;
            try
            {

                if (File.Exists(filepath))
                {
                    string relativepath = outputdir;

                    using (ZipInputStream s = new ZipInputStream(File.OpenRead(filepath)))
                    {
                        ZipEntry theEntry;
                        while ((theEntry = s.GetNextEntry()) != null)
                        {
                            if (theEntry.IsFile)
                            {
                                if (theEntry.Name != "")
                                {
                                    // Entry names may contain subfolders, so the parent folders
                                    // are created before the file.
                                    string path = relativepath + Path.DirectorySeparatorChar + theEntry.Name;
                                    // isInsideFolder rejects names such as "../x.dll" that would
                                    // resolve outside outputdir.
                                    if (isInsideFolder(relativepath, path) && !File.Exists(path))
                                    {
                                        Directory.CreateDirectory(Path.GetDirectoryName(path));
                                        using (FileStream streamWriter = File.Create(path))
                                        {

                                            int size = 2048;
                                            byte[] data = new byte[2048];
                                            while (true)
                                            {
                                                // ZipInputStream.Read returns the current entry's
                                                // data and then 0 at its end, so this loop copies
                                                // exactly one entry in 2048-byte chunks.
                                                size = s.Read(data, 0, data.Length);
                                                if (size > 0)
                                                {
                                                    streamWriter.Write(data, 0, size);
                                                }
                                                else
                                                {
                                                    break;
                                                }
                                            }
                                            streamWriter.Close();
                                        }
                                    }


                                }
                            }
                            else if (theEntry.IsDirectory)
                            {
                                string path = relativepath + Path.DirectorySeparatorChar + theEntry.Name;
                                if (isInsideFolder(relativepath, path) && !Directory.Exists(path))
                                {
                                    Directory.CreateDirectory(path);
                                }
                            }
                        }

                        s.Close();
                    }
                }
            }
            catch (Exception e)
            {
                writeLog("ERROR", "UNZIP FILE", e.StackTrace);
                return false;
            }
            return result;
        }

        /// <summary>
        /// Resolves both paths and checks, ignoring case, that path lies under basedir. The base
        /// gets exactly one trailing separator, so with basedir "data/UpdateTemp" a path resolving
        /// to "data/UpdateTempX/a" fails the prefix test. So does "data/UpdateTemp/../a", which
        /// resolves to "data/a".
        /// </summary>
        private static bool isInsideFolder(string basedir, string path)
        {
            string baseFull = Path.GetFullPath(basedir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(path);
            return full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
        }

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// Designer components are disposed only on explicit disposal; the base class handles
			// the form's own resources.
			if( disposing )
			{
				if (components != null) 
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
            System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(Installer));
            this.lblMain = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // lblMain
            // 
            this.lblMain.Font = new System.Drawing.Font("Arial", 20.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblMain.ForeColor = System.Drawing.Color.White;
            this.lblMain.Location = new System.Drawing.Point(24, 24);
            this.lblMain.Name = "lblMain";
            this.lblMain.Size = new System.Drawing.Size(424, 184);
            this.lblMain.TabIndex = 0;
            this.lblMain.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // Installer
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(9, 20);
            this.BackColor = System.Drawing.Color.Black;
            this.ClientSize = new System.Drawing.Size(472, 229);
            this.Controls.Add(this.lblMain);
            this.Font = new System.Drawing.Font("Century Gothic", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "Installer";
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Updating Valleza";
            this.TopMost = true;
            this.Load += new System.EventHandler(this.Installer_Load);
            this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main() 
		{
			// Runs the form's message loop; all the update work starts from its Load event.
			Application.Run(new Installer());
		}
	}
}
