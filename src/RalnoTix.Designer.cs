using System;
using System.Linq;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Principal;
using System.ServiceProcess;
using Microsoft.Win32;
using System.Diagnostics.Eventing.Reader;

namespace RalnoTix
{
    public class RalnoTix : ServiceBase
    {
        private const int ERROR_FILE_NOT_FOUND = 2;
        private const int ERROR_ACCESS_DENIED = 5;
        private const string machineRoot = "HKEY_LOCAL_MACHINE";
        private const string subkey = @"SOFTWARE\Example Vendor\RalnoTix";
        private const string keyName = @"HKEY_LOCAL_MACHINE\SOFTWARE\Example Vendor\RalnoTix";
        private const string kusariPathKeyName = "KusariPath";
        private const string kusariFileKeyName = "KusariFile";
        private const string kusariLogKeyName = "KusariLog";
        private const string kusariArgsKeyName = "KusariArgs";
        private const string kusariPathOption = "-kusaripath";
        private const string kusariFileOption = "-file";
        private const string kusariLogOption = "-log";
        private const string kusariServiceOption = " /SERVICE";
        private const string licenceServerName = "naglmd";
        private const string naglmdDefault = "naglmd.exe";
        private const string zentaraLicDefault = "naglmd.ctl";
        private const string zentaraLogDefault = "naglmdlog.txt";
        
        private System.ComponentModel.IContainer components = null;

        public EventLog ZENTARALog1;
        private Process naglmdProcess;
        private string kusariPath;
        private string kusariFile;
        private string kusariLog;
        private string strAppDir;
        private bool stopService;

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.ZENTARALog1 = new System.Diagnostics.EventLog();
            ((System.ComponentModel.ISupportInitialize)(this.ZENTARALog1)).BeginInit();
            // 
            // ZENTARALog1
            //             
            this.ZENTARALog1.Log = "ZENTARA";
            this.ZENTARALog1.Source = licenceServerName;

            AutoLog = false;
            this.ServiceName = "RalnoTix";
            ((System.ComponentModel.ISupportInitialize)(this.ZENTARALog1)).EndInit();
            
        }

        public RalnoTix()
        {
            InitializeComponent();
            AppDomain.CurrentDomain.UnhandledException += new 
                UnhandledExceptionEventHandler(MdgUEPolicy);
            naglmdProcess = new Process();
            strAppDir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName);
            kusariPath = "\""+strAppDir +"\\naglmd.exe\"";
            stopService = false;
            InitialiseZentaraLog(); 
        }

        protected override void OnStart(string[] args)
        {
            int i = 0;
            string[] tempArgs = new string[args.Length];
            string arg = null;
            try
            {
                if (args.Length > 0)
                {
                    for (int j = 0; j < args.Length; j++)
                    {
                        if (String.Compare(args[j], kusariPathOption) == 0)
                        {
                            kusariPath = args[j + 1];
                            j++;
                        }
                        else if (String.Compare(args[j], kusariFileOption) == 0 || String.Compare(args[j], kusariLogOption) == 0)
                        {
                            tempArgs[i] = args[j];
                            tempArgs[++i] = "\"" + args[j + 1] + "\"";
                            i++;
                            j++;
                        }
                    }
                    arg = String.Join(" ", tempArgs);
                    if (String.IsNullOrWhiteSpace(arg))
                        throw new ArgumentNullException();
                    Registry.SetValue(keyName, kusariPathKeyName, kusariPath, RegistryValueKind.String);
                    Registry.SetValue(keyName, kusariArgsKeyName, arg, RegistryValueKind.String);
                }
                else if (Registry.GetValue(keyName, kusariPathKeyName, null) != null)
                {
                    kusariPath = (String)(Registry.GetValue(keyName, kusariPathKeyName, ""));
                    arg = (String)(Registry.GetValue(keyName, kusariArgsKeyName, ""));
                }
                else
                {
                    kusariPath = "\"" + strAppDir +"\\naglmd.exe\"";
                    if (File.Exists(strAppDir + "\\naglmd.ctl"))
                    {
                        kusariFile = "\"" + strAppDir + "\\naglmd.ctl\"";
                        kusariLog = "\"" + strAppDir + "\\naglmdlog.txt\"";
                        arg = kusariFileOption + " " + kusariFile + " " + kusariLogOption + " " + kusariLog;
                    }
                    else
                    {
                        ZENTARALog1.WriteEntry("?Server configuration file (naglmd.ctl) does not exist.", EventLogEntryType.Error);
                        stopService = true;
                    }
                }
                arg += kusariServiceOption;
                if (!stopService && !alreadyRunning())
                {
                    startLicenceServer(arg);
                }
                else
                {
                    stopService = true;
                }
            }
            catch (Exception e) when (e is ArgumentNullException || e is IndexOutOfRangeException)
            {
                ZENTARALog1.WriteEntry("?Kusari start arguments are incorrect or missing, please check.", EventLogEntryType.Error);
                stopService = true;
            }
            catch (System.ComponentModel.Win32Exception we)
            {
                if (we.NativeErrorCode == ERROR_FILE_NOT_FOUND)
                {
                    ZENTARALog1.WriteEntry("?" + we.Message + ". Please check the path. " + kusariPath, EventLogEntryType.Error);
                    stopService = true;
                }
                else if (we.NativeErrorCode == ERROR_ACCESS_DENIED)
                {
                    ZENTARALog1.WriteEntry("?" + we.Message + ". You do not have permission to access this file. " + kusariPath, EventLogEntryType.Error);
                    stopService = true;
                }
                else
                {
                    ZENTARALog1.WriteEntry("?" + we.Message + ". " + kusariPath, EventLogEntryType.Error);
                    stopService = true;
                }
            }
            finally
            {
                if (stopService)
                {
                    this.Stop();
                }
            }
        }

        protected override void OnStop()
        {
            try
            {
                if (!stopService && !naglmdProcess.HasExited)
                {
                    naglmdProcess.Kill();
                    ZENTARALog1.WriteEntry("ZENTARA Kusari licence server (naglmd) has stopped.", EventLogEntryType.Information);
                }
            }
            finally
            {
                naglmdProcess.Close();
            }
        }

        public bool alreadyRunning()
        {
            Process[] procs = Process.GetProcessesByName(licenceServerName);
            if (procs.Length != 0)
            {
                ZENTARALog1.WriteEntry("?Licence server (naglmd) is already running.", EventLogEntryType.Error);
                return true;
            }
            return false;
        }

        public void startLicenceServer(string args)
        {
            naglmdProcess.StartInfo.FileName = kusariPath.Trim('"');
            naglmdProcess.StartInfo.Arguments = args;
            naglmdProcess.Start();
            if (naglmdProcess.HasExited)
            {
                ZENTARALog1.WriteEntry("?ZENTARA Kusari licence server was unable to start, please check the naglmd log for more information.", EventLogEntryType.Error);
            }
            else
            {
                ZENTARALog1.WriteEntry("ZENTARA Kusari licence server has started.", EventLogEntryType.Information);
            }
        }

        private void InitialiseZentaraLog()
        {
            if (!System.Diagnostics.EventLog.SourceExists(licenceServerName))
            {
                System.Diagnostics.EventLog.CreateEventSource(licenceServerName, "ZENTARA");
            }
        }

        private void MdgUEPolicy(object sender, UnhandledExceptionEventArgs e)
        {
            Exception ex = (e.ExceptionObject as Exception);
            ZENTARALog1.WriteEntry("?Error: Please contact ZENTARA support with the following information: \n" + ex.ToString(), EventLogEntryType.Error);
            Environment.Exit(1);
        }
    }
}
