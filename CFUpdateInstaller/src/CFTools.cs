/*
 * Builds the folder paths the installer works with: a per-user data folder, a shared "All" folder
 * and a "Default" folder under one common base, plus an install folder under the all-users
 * profile. The base is the machine-wide application data folder with a fixed two-level subpath,
 * unless the override string is non-empty. The data paths are recomputed on every read, so setting
 * CurrentUser changes AppDataPath right away. The startup path is read once and then cached.
 */
using System;
using System.Windows;
using System.Windows.Forms;
using System.IO;

namespace CFUpdateInstaller
{
    public class CFTools
    {
        private static String appDataPathOverride = "";
        private static String _StartupPath = null;
        private static string _currentuser = "User1";

        public static string StartupPath
        {
            get
            {
                // Filled on first read only, and the same string is returned after that.
                if (_StartupPath == null)
                {
                    _StartupPath = System.Windows.Forms.Application.StartupPath;
                }
                return _StartupPath;
            }
        }	// read-only property

        public static String CurrentUser
        {
            get
            {
                return _currentuser;
            }
            set
            {
                _currentuser = value;
            }
        }

        /// <summary>
        /// Splits only on the platform's main separator, so on Windows "a/b\c" gives ["a/b", "c"].
        /// </summary>
        public static String[] PathSplit(String path)
        {
            return path.Split(System.IO.Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// Folds left with Path.Combine, so ("x", "y", "z") gives "x\y\z" on Windows. A rooted
        /// later argument discards what came before it, so ("a", "C:\b") gives "C:\b".
        /// </summary>
        public static String CombinePath(params String[] args)
        {
            if (args.Length == 0)
            {
                return String.Empty;
            }
            else
            {
                String combined = args[0];
                for (int i = 1; i < args.Length; i++)
                {
                    combined = System.IO.Path.Combine(combined, args[i]);
                }
                return combined;
            }
        }


        public static String DefaultDataPath
        {
            get
            {
                // unified data in Common AllUsers Application Data Valleza folder

                return System.IO.Path.Combine(AppDataPathBase, "Default");
            }
        }

        public static String CFInstallPath
        {
            get
            {
                return System.IO.Path.Combine(Environment.GetEnvironmentVariable("ALLUSERSPROFILE"), "CFInstall");
            }
        }

        public static String AppDataPathBase
        {
            get
            {
                // A non-empty override replaces the whole base, and AppDataPath, AppDataPathGlobal
                // and DefaultDataPath all follow it.
                if (appDataPathOverride != "") return appDataPathOverride;

                return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) +
                    System.IO.Path.DirectorySeparatorChar + "Valleza" + System.IO.Path.DirectorySeparatorChar + "Valleza Auto";
            }
        }


        public static String AppDataPath
        {
            get
            {
                // With CurrentUser left at "User1", this is the base followed by "\User1".
                return AppDataPathBase + System.IO.Path.DirectorySeparatorChar + CurrentUser;
            }
        }


        public static String AppDataPathGlobal
        {
            get
            {
                return AppDataPathBase + System.IO.Path.DirectorySeparatorChar + "All";
            }
        }

    }
}
