/*
 * Runs the service end to end under mono-service in a throwaway temp folder and checks what it
 * leaves behind: the naglmd log file, the local event log and the registry values file. Service
 * copies the built executables into that folder and starts mono-service with environment variables
 * that point the event log and registry into it. Its Dispose kills the processes and deletes the
 * folder. Tests poll with Wait instead of sleeping for fixed times, and Stop must only be called
 * on a process that is expected to settle into running.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using Xunit;

namespace RalnoTix.Tests
{
    /// <summary>
    /// The service as a user runs it: mono-service --debug in a fresh folder with its own event log and registry.
    /// </summary>
    sealed class Service : IDisposable
    {
        /// <summary>
        /// Swaps the path segment to reach the service's build output, e.g. .../tests/bin/Debug/
        /// becomes .../src/bin/Debug/; this only works with forward slashes, and a path without
        /// "/tests/bin/" is left unchanged.
        /// </summary>
        static readonly string built = AppDomain.CurrentDomain.BaseDirectory.Replace("/tests/bin/", "/src/bin/");
        /// <summary>
        /// A random name under the temp folder, so each Service instance gets its own directory; it
        /// is created in the constructor and deleted in Dispose.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        public string StandIn => Path.Combine(Dir, "naglmd.exe");
        /// <summary>
        /// Counts calls to Start so that each mono-service run in the same folder gets its own lock
        /// file: 1.lock, then 2.lock, and so on.
        /// </summary>
        private int starts;

        public Service()
        {
            Directory.CreateDirectory(Dir);
            File.Copy(Path.Combine(built, "RalnoTix.exe"), Path.Combine(Dir, "RalnoTix.exe"));
            File.Copy(Path.Combine(built, "naglmd.exe"), StandIn);
        }

        public Process Start(string args, string options = "")
        {
            // Options go before RalnoTix.exe because they are mono-service switches such as -n:,
            // while args after the exe reach the service.
            var info = new ProcessStartInfo("mono-service", $"--debug -l:{Dir}/{++starts}.lock {options} RalnoTix.exe {args}")
            {
                UseShellExecute = false,
                WorkingDirectory = Dir
            };
            // Event log and registry live inside Dir, so Events and Registry read only this run's
            // data, and Dispose removes them.
            info.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + Dir + "/events";
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Dir + "/registry";
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            return Process.Start(info);
        }

        public static void Stop(Process service)
        {
            // mono-service catches SIGTERM (bit 14 of SigCgt) only after OnStart has returned.
            Assert.True(Wait(() => (Convert.ToUInt64(File.ReadLines($"/proc/{service.Id}/status")
                .First(line => line.StartsWith("SigCgt:")).Substring(7).Trim(), 16) & 0x4000) != 0));
            Run("kill", "-TERM " + service.Id);
            Assert.True(service.WaitForExit(20000));
            // Exit code 0 shows that the service shut down cleanly on SIGTERM.
            Assert.Equal(0, service.ExitCode);
        }

        // mono-service keeps a service that has stopped itself until it is killed.
        public void StopsWith(string error, string args)
        {
            // Waits for the error text in the event log, then kills the process the same way as a
            // normal stop.
            var service = Start(args);
            Assert.True(Wait(() => Events.Contains(error)));
            Stop(service);
        }

        public static int Run(string file, string args, string dir = "")
        {
            // An empty dir leaves WorkingDirectory unset, so the child runs in the test's current
            // directory.
            using (var run = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, WorkingDirectory = dir }))
            {
                // Blocks with no timeout, so a command that hangs stalls the test.
                run.WaitForExit();
                return run.ExitCode;
            }
        }

        /// <summary>
        /// Returns "" for a file that doesn't exist yet, so Wait predicates can call Contains
        /// before the service has written it.
        /// </summary>
        public string Read(string file) => File.Exists(Path.Combine(Dir, file)) ? File.ReadAllText(Path.Combine(Dir, file)) : "";

        /// <summary>
        /// Joins every *.log under the ZENTARA source folder and gives "" until that folder exists,
        /// so polling never throws.
        /// </summary>
        public string Events => Directory.Exists(Dir + "/events/ZENTARA")
            ? string.Join("\n", Directory.GetFiles(Dir + "/events/ZENTARA", "*.log").Select(File.ReadAllText)).Replace("\0", "") : "";

        /// <summary>
        /// Searches Dir at any depth, so the values file is found wherever under the registry path
        /// the service's key ends up.
        /// </summary>
        public string Registry => string.Join("\n", Directory.GetFiles(Dir, "values.xml", SearchOption.AllDirectories).Select(File.ReadAllText));

        public static bool Wait(Func<bool> done)
        {
            // Up to 200 tries 100 ms apart, about 20 seconds, stopping early once done is true.
            for (int i = 0; i < 200 && !done(); i++)
                Thread.Sleep(100);
            // One last check, so the result reflects the state after the final sleep.
            return done();
        }

        public void Dispose()
        {
            // The stand-ins first, so that the services that started them reap them, then the services.
            Run("pkill", "-KILL -f " + StandIn);
            // GetProcessesByName counts every naglmd on the machine, not just this folder's.
            Wait(() => Process.GetProcessesByName("naglmd").Length == 0);
            // Matches the mono-service command lines, which contain Dir through the -l lock path.
            Run("pkill", "-KILL -f " + Dir);
            Directory.Delete(Dir, true);
        }
    }

    public class ServiceTests
    {
        private const string Started = "ZENTARA Kusari licence server has started.";

        [Fact]
        public void StartWithArgumentsRunsTheLicenceServerAndRemembersItsSettings()
        {
            using (var service = new Service())
            {
                service.Start($"-kusaripath {service.StandIn} -file A.ctl -log A.log");
                // A.log mentioning A.ctl shows that the -file and -log arguments reached naglmd.
                Assert.True(Service.Wait(() => service.Read("A.log").Contains("A.ctl")));
                Assert.True(Service.Wait(() => service.Events.Contains(Started)));
                Assert.True(Service.Wait(() => service.Registry.Contains(service.StandIn) && service.Registry.Contains("KusariArgs")));
            }
        }

        [Fact]
        public void StartWithoutArgumentsStartsTheRememberedLicenceServer()
        {
            using (var service = new Service())
            {
                var first = service.Start($"-kusaripath {service.StandIn} -file A.ctl -log A.log");
                Assert.True(Service.Wait(() => service.Registry.Contains("KusariArgs")));
                // A.log is deleted next, so a fresh one can only come from the second run.
                Service.Stop(first);
                File.Delete(Path.Combine(service.Dir, "A.log"));
                // No arguments, so naglmd can only start from the settings saved in the registry.
                service.Start("");
                Assert.True(Service.Wait(() => service.Read("A.log").Contains("A.ctl")));
            }
        }

        [Fact]
        public void StopKillsTheLicenceServer()
        {
            using (var service = new Service())
            {
                var running = service.Start($"-kusaripath {service.StandIn} -file A.ctl -log A.log");
                Assert.True(Service.Wait(() => service.Events.Contains(Started)));
                Service.Stop(running);
                // The service's stop must also end the naglmd it started.
                Assert.True(Service.Wait(() => Process.GetProcessesByName("naglmd").Length == 0));
                Assert.Contains("ZENTARA Kusari licence server (naglmd) has stopped.", service.Events);
            }
        }

        [Fact]
        public void MistakesEndTheServiceWithAnError()
        {
            using (var service = new Service())
            {
                // A bare file name without -kusaripath is rejected.
                service.StopsWith("?Kusari start arguments are incorrect or missing, please check.", "A.ctl");
                service.StopsWith(". Please check the path. missing/naglmd.exe", "-kusaripath missing/naglmd.exe -file A.ctl -log A.log");

                service.Start($"-kusaripath {service.StandIn} -file A.ctl -log A.log");
                Assert.True(Service.Wait(() => service.Events.Contains(Started)));
                // The first service's naglmd is still running; only the second service is stopped
                // here, and Dispose kills the first.
                service.StopsWith("?Licence server (naglmd) is already running.", $"-kusaripath {service.StandIn} -file B.ctl -log B.log");
            }
        }

        [Fact]
        public void StartWithNothingRememberedUsesTheFilesBesideTheService()
        {
            using (var service = new Service())
            {
                // An empty naglmd.ctl is enough; the defaults are naglmd.ctl and naglmdlog.txt in
                // the service's folder.
                File.WriteAllText(Path.Combine(service.Dir, "naglmd.ctl"), "");
                service.Start("");
                Assert.True(Service.Wait(() => service.Read("naglmdlog.txt").Contains("naglmd.ctl")));
                Assert.True(Service.Wait(() => service.Events.Contains(Started)));
            }
        }

        [Fact]
        public void StartWithNothingRememberedNeedsTheConfigurationBesideTheService()
        {
            using (var service = new Service())
            {
                service.StopsWith("?Server configuration file (naglmd.ctl) does not exist.", "");
            }
        }

        [Fact]
        public void InstallerInstallsTheServiceUnderItsOwnName()
        {
            using (var service = new Service())
            {
                const string installUtil = "/usr/lib/mono/4.5/installutil.exe";
                Assert.Equal(0, Service.Run("mono", installUtil + " RalnoTix.exe", service.Dir));
                // The name comes from ProjectInstaller, so -n: matches the name installutil
                // registered.
                string name = new ProjectInstaller().Installers.OfType<ServiceInstaller>().Single().ServiceName;
                service.Start($"-kusaripath {service.StandIn} -file A.ctl -log A.log", "-n:" + name);
                Assert.True(Service.Wait(() => service.Events.Contains(Started)));
                // Uninstalls so the service's registration does not outlive the test folder.
                Assert.Equal(0, Service.Run("mono", installUtil + " /u RalnoTix.exe", service.Dir));
            }
        }
    }
}
