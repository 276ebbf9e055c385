/*
 * Stand-in for the Windows service manager as System.ServiceProcess (Mono's own throws on Linux),
 * with the members that Uninstall calls. A service is a file in the folder $SCM_SERVICES named as
 * the service and holding its status name (Running, Stopped...). Built by stubs/build with the
 * framework assembly's name, version and public key, and loaded in its place through MONO_PATH.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

[assembly: AssemblyVersion("4.0.0.0")]

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1, StartPending = 2, StopPending = 3, Running = 4, ContinuePending = 5, PausePending = 6, Paused = 7
    }

    public class TimeoutException : SystemException
    {
        public TimeoutException(string message) : base(message) { }
    }

    public class ServiceController : IDisposable
    {
        private readonly string file;

        public ServiceController(string name)
        {
            ServiceName = name;
            file = Path.Combine(Folder, name);
        }

        private static string Folder { get { return Environment.GetEnvironmentVariable("SCM_SERVICES") ?? "."; } }

        public string ServiceName { get; private set; }

        public ServiceControllerStatus Status
        {
            get
            {
                if (!File.Exists(file)) throw new InvalidOperationException("Service " + ServiceName + " was not found on computer '.'.");
                return (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), File.ReadAllText(file).Trim());
            }
        }

        public static ServiceController[] GetServices()
        {
            if (!Directory.Exists(Folder)) return new ServiceController[0];
            return Directory.GetFiles(Folder).Select(path => new ServiceController(Path.GetFileName(path))).ToArray();
        }

        public void Stop()
        {
            if (Status == ServiceControllerStatus.Stopped) throw new InvalidOperationException("Cannot stop " + ServiceName + " service on computer '.'.");
            File.WriteAllText(file, ServiceControllerStatus.Stopped.ToString());
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            DateTime deadline = DateTime.UtcNow + timeout;
            while (Status != desiredStatus)
            {
                if (DateTime.UtcNow >= deadline) throw new TimeoutException("Time out has expired and the operation has not been completed.");
                Thread.Sleep(250);
            }
        }

        public void Dispose() { }
    }
}
