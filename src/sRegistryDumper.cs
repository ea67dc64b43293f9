/*
 * Dumps one registry key and everything below it to standard output as comma-separated lines of
 * path, type and data, starting from a numeric hive choice and a subkey path given on the command
 * line. Main prints the usage text to standard error, opens the requested subkey and hands it to
 * RegistryDump. RegistryDump passes each value name of a key to GetRegValue, then recurses into
 * each subkey in turn, so output is depth-first with a key's values before its children. Read
 * failures are reported to standard error through ErrorPrint, and the walk goes on past keys or
 * values that cannot be read.
 */
using System;
using Microsoft.Win32;
using System.Diagnostics;
using System.Reflection;



namespace sRegistryDumper
{
    public class sRegistryDumper
    {
        /// <summary>
        /// Writes the program's file name and file version, then the hive numbers accepted by Main,
        /// all to standard error so they stay apart from the dump on standard output.
        /// </summary>
        private static void usage()
        {
            FileVersionInfo FileVer = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
            String commandname = Assembly.GetEntryAssembly().Location;
            // Splitting on backslash and taking the last piece leaves the bare file name, so a
            // path ending in "\bin\tool.exe" prints "tool.exe"; a path without any backslash
            // prints whole.
            System.Console.Error.WriteLine(commandname.Split('\\')[commandname.Split('\\').Length -1] + " ver " + FileVer.FileVersion);
            System.Console.Error.WriteLine("                            created by author@mail.example\n");
            System.Console.Error.WriteLine("usage: " + commandname.Split('\\')[commandname.Split('\\').Length - 1] + " <<hive>> <<RegPath>>");
            System.Console.Error.WriteLine("     hive : 0 : HKLM");
            System.Console.Error.WriteLine("            1 : HKCU");
            System.Console.Error.WriteLine("            2 : HKCR");
            System.Console.Error.WriteLine("            3 : Users");
            System.Console.Error.WriteLine("            4 : PerformanceData");
            System.Console.Error.WriteLine("            5 : CurrentConfig");
            System.Console.Error.WriteLine("            6 : DynData");
            System.Console.Error.WriteLine("      see. http://msdn.microsoft.com/ja-jp/library/microsoft.win32.registry(v=vs.80)");
            return;
        }



        /// <summary>
        /// Either argument may be null and is then skipped; the exception's ToString adds its type,
        /// message and stack trace after the caller's one-line label.
        /// </summary>
        private static void ErrorPrint(Exception e, String iStr)
        {
            if (iStr != null)
            {
                System.Console.Error.WriteLine(iStr);
            }
            if (e != null)
            {
                System.Console.Error.WriteLine(e.ToString());
            }
        }





        /// <summary>
        /// With fewer than two arguments only the usage text is shown. argv[0] must match "0" to
        /// "6" exactly, argv[1] is a path relative to that hive, and any further arguments are
        /// ignored.
        /// </summary>
        public static void Main(string[] argv)
        {
            // HiveString is used only in the header line written before the dump.
            String HiveString = "";
            // Runs before the argument count is checked, so the usage text also appears on runs
            // that go on to dump.
            usage();
            if (2 <= argv.Length)
            {
                try
                {
                    Microsoft.Win32.RegistryKey BaseKey = null;
                    // An unrecognised hive number leaves BaseKey null, and it is reported the same way
                    // as a missing key.
                    switch (argv[0])
                    {
                        case "0":
                            // OpenSubKey with one argument opens the key read-only and returns
                            // null when the path does not exist.
                            BaseKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(argv[1]);
                            HiveString = "HKLM";
                            break;
                        case "1":
                            BaseKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(argv[1]);
                            HiveString = "HKCU";
                            break;
                        case "2":
                            BaseKey = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(argv[1]);
                            HiveString = "HKCR";
                            break;
                        case "3":
                            BaseKey = Microsoft.Win32.Registry.Users.OpenSubKey(argv[1]);
                            HiveString = "Users";
                            break;
                        case "4":
                            BaseKey = Microsoft.Win32.Registry.PerformanceData.OpenSubKey(argv[1]);
                            HiveString = "PerformanceData";
                            break;
                        case "5":
                            BaseKey = Microsoft.Win32.Registry.CurrentConfig.OpenSubKey(argv[1]);
                            HiveString = "CurrentConfig";
                            break;
                        case "6":
                            BaseKey = Microsoft.Win32.Registry.DynData.OpenSubKey(argv[1]);
                            HiveString = "DynData";
                            break;
                    }
                    // Unlike the exception reports, this message goes to standard output.
                    if (BaseKey == null)
                    {
                        System.Console.WriteLine("RegistryKey is null.");
                    }
                    else
                    {
                        // The two header lines come before every line written by RegistryDump.
                        System.Console.WriteLine("\nHIVE = " + HiveString);
                        System.Console.WriteLine("BaseKey = " + argv[1] + "\n");
                        RegistryDump(BaseKey);
                    }

                }
                catch (System.Security.SecurityException e)
                {
                    // Only these three exception types are handled here; each error line begins
                    // with the requested path.
                    ErrorPrint(e, argv[1] + ",Exception,AccessDenied");
                }
                catch (System.ObjectDisposedException e)
                {
                    ErrorPrint(e, argv[1] + ",Exception,RegistryKeyClosed(ObjectDisposedException)");
                }
                catch (System.ArgumentNullException e)
                {
                    ErrorPrint(e, argv[1] + ",Exception,Error(ArgumentNullException)");
                }
            }
        }











        /// <summary>
        /// Two separate try blocks mean a failure while listing value names does not stop the walk
        /// into subkeys. Each value line has the form "keyname\valuename,type,data".
        /// </summary>
        public static void RegistryDump(Microsoft.Win32.RegistryKey iRegistryKey)
        {
            String[] ValueNames;
            long i, j;
            try
            {
                ValueNames = iRegistryKey.GetValueNames();
                j = ValueNames.Length;
                for (i = 0 ; i < j ; i++ )
                {
                    GetRegValue(iRegistryKey, ValueNames[i]);
                }
            }
            catch (System.NullReferenceException e)
            {
                // A null key, which the recursive call receives when OpenSubKey returned null,
                // fails at GetValueNames; the null-conditional keeps the label from throwing
                // again, so the line starts with an empty name, ",Exception,AccessDenied(...)".
                ErrorPrint(e, iRegistryKey?.Name + ",Exception,AccessDenied(NullReferenceException - GetValueNames)");
            }
            catch (System.Security.SecurityException e)
            {
                ErrorPrint(e, iRegistryKey.Name + ",Exception,AccessDenied(SecurityException - GetValueNames)");
            }
            catch (System.UnauthorizedAccessException e)
            {
                // Labels from this handler and the next two put a backslash after the key name;
                // the two above do not.
                ErrorPrint(e, iRegistryKey.Name + "\\,Exception,AccessDenied(UnauthorizedAccessException - GetValueNames)");
            }
            catch (System.ObjectDisposedException e)
            {
                ErrorPrint(e, iRegistryKey.Name + "\\,Exception,RegistryKeyClosed(ObjectDisposedException - GetValueNames)");
            }
            catch (System.IO.IOException e)
            {
                ErrorPrint(e, iRegistryKey.Name + "\\,Exception,RegistryValue Deleted(IOException - GetValueNames)");
            }





            try
            {
                // The subkey names are a snapshot; a key removed after this call is met later as a
                // null from OpenSubKey.
                String[] SubKeys = iRegistryKey.GetSubKeyNames();
                j = SubKeys.Length;
                for (i = 0 ; i < j ; i++ )
                {
                    try
                    {
                        // OpenSubKey returns null when the subkey is gone or cannot be opened; the
                        // recursive call then fails inside its own try blocks and reports
                        // NullReferenceException as access denied.
                        // Recursion depth follows key nesting depth. Each child key is closed
                        // once its walk ends.
                        using (Microsoft.Win32.RegistryKey iRegistryKeyChild = iRegistryKey.OpenSubKey(SubKeys[i]))
                        {
                            RegistryDump(iRegistryKeyChild);
                        }
                    }
                    catch (System.Security.SecurityException e)
                    {
                        // These per-child handlers let the loop go on with the next sibling after
                        // one child fails to open.
                        ErrorPrint(e, iRegistryKey.Name + "\\" + SubKeys[i] + ",Exception,AccessDenied");
                    }
                    catch (System.ObjectDisposedException e)
                    {
                        ErrorPrint(e, iRegistryKey.Name + "\\" + SubKeys[i] + ",Exception,RegistryKeyClosed(ObjectDisposedException)");
                    }
                    catch (System.ArgumentNullException e)
                    {
                        ErrorPrint(e, iRegistryKey.Name + "\\" + SubKeys[i] + ",Exception,Error(ArgumentNullException)");
                    }
                }
            }
            catch (System.NullReferenceException e)
            {
                // A null key throws here as well as at GetValueNames, so one unopenable child
                // yields two error lines, one from each block.
                ErrorPrint(e, iRegistryKey?.Name + ",Exception,AccessDenied(NullReferenceException - GetSubKeyNames)");
            }
            catch (System.Security.SecurityException e)
            {
                ErrorPrint(e, iRegistryKey.Name + ",Exception,AccessDenied(SecurityException - GetSubKeyNames)");
            }
            catch (System.UnauthorizedAccessException e)
            {
                ErrorPrint(e, iRegistryKey.Name + "\\,Exception,AccessDenied(UnauthorizedAccessException - GetSubKeyNames)");
            }
            catch (System.ObjectDisposedException e)
            {
                ErrorPrint(e, iRegistryKey.Name + "\\,Exception,RegistryKeyClosed(ObjectDisposedException - GetSubKeyNames)");
            }
            catch (System.IO.IOException e)
            {
                ErrorPrint(e, iRegistryKey.Name + "\\,Exception,RegistryValue Deleted(IOException - GetSubKeyNames)");
            }



            return;
        }
        /// <summary>
        /// Writes one line per value, or a header plus one line per element for multi-strings. A
        /// kind that has no case in the switch produces no output.
        /// </summary>
        public static void GetRegValue(Microsoft.Win32.RegistryKey iRegistryKey, String iValueName)
        {
            try
            {
                // For expand-string values GetValue returns the text with environment variables
                // already expanded, so the expand_string line shows the expanded form.
                object o = iRegistryKey.GetValue(iValueName);
                RegistryValueKind kind = iRegistryKey.GetValueKind(iValueName);
                if (o == null)
                {
                    // This line carries no key or value name and goes to standard output rather
                    // than standard error.
                    System.Console.WriteLine(",Exception,Microsoft.Win32.RegistryKey.GetValue() returned null.");
                }
                else
                {
                    switch (kind)
                    {
                        case RegistryValueKind.String:
                            {
                                System.Console.WriteLine(iRegistryKey.Name + "\\" + iValueName + ",string," + ((String)o));
                                return;
                            }
                        case RegistryValueKind.ExpandString:
                            {
                                System.Console.WriteLine(iRegistryKey.Name + "\\" + iValueName + ",expand_string," + ((String)o)); return;
                            }
                        case RegistryValueKind.MultiString:
                            {
                                System.Console.WriteLine(iRegistryKey.Name + "\\" + iValueName + ",multi_string,");
                                // Each element goes on its own line as ",,index,text"; for
                                // {"a","b"} the lines are ",,0,a" and ",,1,b". An empty array
                                // leaves only the header line.
                                String[] MultiString = (String[])o;
                                for (int j = 0; j < MultiString.Length; j++)
                                {
                                    System.Console.Write(",,");
                                    System.Console.Write(j);
                                    System.Console.WriteLine("," + MultiString[j]);
                                }
                                return;
                            }
                        case RegistryValueKind.Binary:
                            {
                                // Each byte is written as a space and two lowercase hex digits; an
                                // empty array gives the prefix followed directly by the newline.
                                byte[] Bytes = (byte[])o;
                                System.Console.Write(iRegistryKey.Name + "\\" + iValueName + ",binary,");
                                for (int k = 0; k < Bytes.Length; k++)
                                {
                                    System.Console.Write(" ");
                                    // Convert.ToString(b, 16) drops the leading zero, so without
                                    // this pad 0x0A would print as "a"; bytes {0x0A, 0xFF} print
                                    // as " 0a ff".
                                    if (Bytes[k] < 16) { System.Console.Write("0"); }
                                    System.Console.Write(Convert.ToString(Bytes[k], 16));
                                }
                                System.Console.Write("\n");
                                return;
                            }
                        case RegistryValueKind.DWord:
                            {
                                System.Console.Write(iRegistryKey.Name + "\\" + iValueName + ",dword,");
                                try
                                {
                                    // The value comes back as a signed 32-bit number; casting to
                                    // uint in the default unchecked context reinterprets the bits,
                                    // so -1 prints as 4294967295.
                                    System.Console.WriteLine((uint)Convert.ToInt32(o));
                                    return;
                                }
                                catch (System.OverflowException e)
                                {
                                    ErrorPrint(e, "UInt32 Max Value?(0xffffffff)(System.OverflowException)");
                                    return;
                                }
                            }
                        case RegistryValueKind.QWord:
                            {
                                System.Console.Write(iRegistryKey.Name + "\\" + iValueName + ",qword,");
                                try
                                {
                                    // Same reinterpretation for 64 bits: a stored -1 prints as
                                    // 18446744073709551615.
                                    System.Console.WriteLine((ulong)Convert.ToInt64(o));
                                    return;
                                }
                                catch (System.OverflowException e)
                                {
                                    ErrorPrint(e, "UInt64 Max Value?(0xffffffffffffffff)(System.OverflowException)");
                                    return;
                                }
                            }
                        case RegistryValueKind.Unknown:
                            {
                                // Prints whatever ToString returns for the object GetValue gave
                                // back.
                                System.Console.WriteLine(iRegistryKey.Name + "\\" + iValueName + ",unknown," + o.ToString());
                                return;
                            }
                    }
                }        //if (o!=null)
            }        //try() end
            catch (System.Security.SecurityException e)
            {
                ErrorPrint(e, iRegistryKey.Name + "\\" + iValueName + ",Exception,AccessDenied(SecurityException)");
            }
            catch (System.UnauthorizedAccessException e)
            {
                ErrorPrint(e, iRegistryKey.Name + "\\" + iValueName + ",Exception,AccessDenied(UnauthorizedAccessException)");
            }
            catch (System.ObjectDisposedException e)
            {
                ErrorPrint(e, iRegistryKey.Name + "\\" + iValueName + ",Exception,RegistryKeyClosed(ObjectDisposedException)");
            }
            catch (System.IO.IOException e)
            {
                // An IOException here is labelled as a deleted value; RegistryDump then continues
                // with the next value name.
                ErrorPrint(e, iRegistryKey.Name + "\\" + iValueName + ",Exception,RegistryValue Deleted(IOException)");
            }
        }
    }
}
