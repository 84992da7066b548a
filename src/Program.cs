/*
 * Backs up a Windows desktop application's user data, settings file and license code into a folder
 * under the current user's roaming application-data directory. Main finds the install folder
 * through a registry value, tried first in the native software key and then under Wow6432Node, and
 * passes it to backupOldVersion. That method goes on only if armcp.exe is in the install folder,
 * and the file version of that executable then picks which settings folder to copy. It recursively
 * copies the History and Schedule folders, then the license code, then user.config. The license
 * step reads a registry value from up to five locations, deletes it where it is found, and writes
 * it to a file in the backup folder.
 */
using System;
using System.IO;
using System.Diagnostics;
using Microsoft.Win32;


namespace Velvefen.Migration.Program
{
    class Program
    {
        static void Main(string[] args)
        {
            try
            {
                // OpenSubKey returns null rather than throwing when the path is absent, and that
                // null is what sends the search on to the Wow6432Node path.
                RegistryKey key32 = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Galsavan Technologies\\Replay Media Catcher 4", false);
                if (key32 == null)
                {
                    key32 = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Wow6432Node\\Galsavan Technologies\\Replay Media Catcher 4", false);
                }

                if (key32 != null)
                {
                    // The String.Empty default turns a missing value into an empty string, so the
                    // Length test covers both absent and blank values, and in both cases the
                    // program ends without any message. A value stored as a non-string type makes
                    // the cast throw, and the catch at the end prints its message.
                    String installDir = (string)key32.GetValue("InstallDir", String.Empty);
                    if (installDir.Length > 0)
                    {
                        Console.WriteLine(String.Format("Install folder is {0}", installDir));
                        if (Directory.Exists(installDir))
                        {
                            backupOldVersion(installDir);
                        }
                        else
                        {
                            Console.WriteLine(String.Format("Install folder does not exist"));
                        }
                    }
                }
                else
                {
                    Console.WriteLine("RMC is not installed - no registry key");
                }
            }
            catch (Exception ex)
            {
                // Exceptions that backupOldVersion's own handlers don't catch also end here, so
                // the program prints the message and returns normally.
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Recursively mirrors src into dst: dst is created when missing, each subdirectory is
        /// copied into a same-named child of dst before the files of src, and existing files are
        /// overwritten. For example, History\A\x.dat lands at backup\History\A\x.dat. Files already
        /// in dst that have no source counterpart are left in place. An I/O error stops the copy
        /// part-way and propagates to the caller.
        /// </summary>
        private static void copyDirectory( string src, string dst )
        {
            if (!Directory.Exists(dst))
            {

                Console.WriteLine(String.Format("Creating {0}", dst));
                Directory.CreateDirectory(dst);
            }

            String[] dirs = Directory.GetDirectories(src);
            foreach( String dir in dirs )
            {
                String dirName = Path.GetFileName(dir);
                copyDirectory(dir, Path.Combine(dst,dirName));
            }

            String[] files = Directory.GetFiles(src);
            foreach (String file in files)
            {
                String fileName = Path.GetFileName(file);
                Console.WriteLine(String.Format("Copying {0} to {1}", file, Path.Combine(dst, fileName)));
                File.Copy(file, Path.Combine(dst,fileName), true);
            }
        }

        private static void backupOldVersion(String installDir)
        {
            String armcpPath = Path.Combine(installDir, "armcp.exe");
            if (File.Exists(armcpPath))
            {
                // FileVersion is read from the executable's version resource and is null when the
                // file has none, in which case copyUserConfiguration can match no folder.
                FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(armcpPath);
                Console.WriteLine(String.Format("{0} version number is {1}", armcpPath, versionInfo.FileVersion));

                // Both this folder and appDataPath below come from the running account's profile,
                // so another account's data is neither read nor written.
                String backupFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"RMCBackup");
                if (!Directory.Exists(backupFolder))
                {
                    Console.WriteLine(String.Format("Creating {0}", backupFolder));
                    Directory.CreateDirectory(backupFolder);
                }

                String appDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Replay Media Catcher 4");
                if (Directory.Exists(appDataPath))
                {
                    String histFolder = Path.Combine(appDataPath, "History");
                    String schedFolder = Path.Combine(appDataPath, "Schedule");
                    if (Directory.Exists(histFolder))
                    {
                        // Each folder copy has its own catch, so a failure in History still lets
                        // Schedule, the license step and the settings steps run.
                        try
                        {
                            copyDirectory(histFolder, Path.Combine(backupFolder, "History"));
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine(ex.Message);
                        }
                    }
                    else
                    {
                        Console.WriteLine(String.Format("{0} doesnt exist", histFolder));
                    }

                    if (Directory.Exists(schedFolder))
                    {
                        try
                        {
                            copyDirectory(schedFolder, Path.Combine(backupFolder, "Schedule"));
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine(ex.Message);
                        }
                    }
                    else
                    {
                        Console.WriteLine(String.Format("{0} doesnt exist", schedFolder));
                    }
                }
                else
                {
                    Console.WriteLine(String.Format("{0} doesnt exist", appDataPath));
                }

                // Both settings calls write to the same user.config in the backup folder, so when
                // both vendor folders hold a match the second call's copy replaces the first.
                copyOldLicenseKey(backupFolder);
                copyUserConfiguration(versionInfo.FileVersion, @"Velvefen_Pty_Ltd", backupFolder);
                copyUserConfiguration(versionInfo.FileVersion, @"Velvefen_Technologies_Pty_L", backupFolder);
            }
            else
            {
                Console.WriteLine(String.Format("{0} does not exist", armcpPath));
            }
        }

        private static void copyUserConfiguration(String version, String folder, String backupFolder)
        {
            String folderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), folder);
            if (Directory.Exists(folderPath))
            {
                String[] dirs = Directory.GetDirectories(folderPath);
                foreach (String dir in dirs)
                {
                    if (Path.GetFileName(dir).StartsWith("armcp.exe"))
                    {
                        String[] versions = Directory.GetDirectories(dir);
                        foreach (String ver in versions)
                        {
                            if (Path.GetFileName(ver).Equals(version))
                            {
                                String userPath = Path.Combine(ver, "user.config");
                                if (File.Exists(userPath))
                                {
                                    try
                                    {
                                        Console.WriteLine(String.Format("copying {0} to {1}", userPath, Path.Combine(backupFolder, "user.config")));
                                        File.Copy(userPath, Path.Combine(backupFolder, "user.config"), true);
                                    }
                                    catch (Exception ex)
                                    {
                                        Console.WriteLine(ex.Message);
                                    }
                                    
                                    // The first matching version folder ends the scan of this
                                    // armcp.exe folder, whether the copy worked or not. Copy
                                    // failures are logged.
                                    break;
                                }
                                else
                                {
                                    Console.WriteLine(String.Format("{0} doesnt exist", userPath));
                                    // A matching version folder without user.config also ends this
                                    // folder's scan, so later version folders here are not
                                    // checked.
                                    break;
                                }
                            }
                        }
                    }
                    else
                    {
                        Console.WriteLine(String.Format("{0} doesnt start with armcp.exe", dir));
                    }
                }
            }
            else
            {
                Console.WriteLine(String.Format("{0} doesnt exist", folderPath));
            }
        }

        /// <summary>
        /// Returns the RegCode string under hive\location and removes that value, reading through a
        /// read-only handle and deleting through a second, writable one. The result is String.Empty
        /// when the key is missing or a read fails, and null when the key exists without RegCode,
        /// which is why callers test for both. A failed delete is only logged, so the code is still
        /// returned and the value stays in place. Both handles are closed in the finally block.
        /// </summary>
        private static String loadKeyAndDelete( RegistryKey hive, String location )
        {
            String oldKey = String.Empty;
            RegistryKey oldRegistry = null;
            RegistryKey oldRegistry2 = null;
            try
            {
                Console.WriteLine(String.Format("Loading license from {0}\\{1}", hive.ToString(), location));
                oldRegistry = hive.OpenSubKey(location);
                if (oldRegistry == null)
                {
                    Console.WriteLine(String.Format("{0}\\{1} doesnt exist - returned null.", hive.ToString(), location));
                }
                else
                {
                    // A RegCode stored as a non-string type makes this cast throw before the
                    // assignment, so oldKey keeps String.Empty and the outer catch logs the
                    // message.
                    oldKey = (String)oldRegistry.GetValue("RegCode", null);
                    if (oldKey == null)
                    {
                        Console.WriteLine(String.Format("{0}\\{1}\\{2} doesnt exist - returned null.", hive.ToString(), location, "RegCode"));
                    }
                    else
                    {
                        try
                        {
                            // If the writable open is refused it throws, and if the key has gone
                            // it returns null and the next call throws; either way the inner catch
                            // logs it and the code read above is still returned.
                            oldRegistry2 = hive.OpenSubKey(location, true);
                            oldRegistry2.DeleteValue("RegCode");
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine(String.Format("Error deleting registry key {0}.", e.Message));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
            finally
            {
                if (oldRegistry != null)
                {
                    oldRegistry.Close();
                }
                if (oldRegistry2 != null)
                {
                    oldRegistry2.Close();
                }
            }
            return oldKey;
        }

        /// <summary>
        /// Does nothing when the license file already exists in the common application-data folder.
        /// Otherwise it tries the five registry locations in order and stops at the first that
        /// yields a non-empty code. Because loadKeyAndDelete deletes what it reads, only that
        /// location loses its value, and later locations are never opened. Locations that are tried
        /// but hold nothing are left unchanged.
        /// </summary>
        private static void copyOldLicenseKey(String backupFolder)
        {
            String newLicenseCodeFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Galsavan\Replay Media Catcher 4\galsavan-rmc4.lic");
            if (File.Exists(newLicenseCodeFile))
            {
                Console.WriteLine("New license code file exists. No need to backup.");
                return;
            }
            
            // This is where the regcode is for the 32-Bit version of RMC 4.
            String oldKey = loadKeyAndDelete(Microsoft.Win32.Registry.LocalMachine, @"SOFTWARE\Galsavan Technologies\Replay Media Catcher 4");

            // Null means the key had no RegCode, and empty means the key was missing or the read
            // failed; both count as not found, so the search moves on.
            if (oldKey == null || oldKey.Length == 0) 
            {
                // This is where the regcode is for the 64-Bit version of RMC 4.
                oldKey = loadKeyAndDelete(Microsoft.Win32.Registry.LocalMachine, @"SOFTWARE\Wow6432Node\Galsavan Technologies\Replay Media Catcher 4");

                if (oldKey == null || oldKey.Length == 0)
                {
                    // This is where the regcode is virtualised on 64-Bit Vista and Windows 7 machines on the machine with HKEY_LOCAL_MACHINE
                    oldKey = loadKeyAndDelete(Microsoft.Win32.Registry.ClassesRoot, @"VirtualStore\MACHINE\SOFTWARE\Wow6432Node\Galsavan Technologies\Replay Media Catcher 4");

                    if (oldKey == null || oldKey.Length == 0)
                    {
                        // This is where the regcode should be virtualised on 32-Bit Vista and Windows 7 machines on the machine with HKEY_LOCAL_MACHINE
                        // Because it is being retrieved from a virtualised location for HKEY_LOCAL_MACHINE and Vista virtulisation isnt consistent.
                        oldKey = loadKeyAndDelete(Microsoft.Win32.Registry.CurrentUser, @"SOFTWARE\Replay Media Catcher 4");

                        if (oldKey == null || oldKey.Length == 0)
                        {
                            // This is where the regcode should be virtualised on 64-Bit Vista and Windows 7 machines on the machine with HKEY_LOCAL_MACHINE
                            // Because it is being retrieved from a virtualised location for HKEY_LOCAL_MACHINE and Vista virtulisation isnt consistent.
                            oldKey = loadKeyAndDelete(Microsoft.Win32.Registry.CurrentUser, @"Software\Classes\VirtualStore\MACHINE\SOFTWARE\Replay Media Catcher 4");

                            if (oldKey == null || oldKey.Length == 0)
                            {
                                // This is where the regcode should be virtualised on 64-Bit Vista and Windows 7 machines on the machine with HKEY_LOCAL_MACHINE
                                // Because it is being retrieved from a virtualised location for HKEY_LOCAL_MACHINE and Vista virtulisation isnt consistent.
                                oldKey = loadKeyAndDelete(Microsoft.Win32.Registry.CurrentUser, @"Software\Classes\VirtualStore\MACHINE\SOFTWARE\Wow6432Node\Replay Media Catcher 4");
                            }
                        }
                    }
                }
            }


            // With no code found in any location, no license file is written to the backup folder.
            if (oldKey != null && oldKey.Length > 0)
            {
                Console.WriteLine("Writing regcode to galsavan-rmc4.lic");
                // The code is written as the file's only text, replacing any file left by an
                // earlier run.
                File.WriteAllText(Path.Combine(backupFolder, "galsavan-rmc4.lic"), oldKey);
            }
        }
    }
}
