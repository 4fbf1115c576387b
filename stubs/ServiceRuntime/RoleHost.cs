// Stand-in for Azure's role host: `Microsoft.WindowsAzure.ServiceRuntime.exe RoleName`, run from
// the role's bin folder, starts each of the role's instances in its own process.
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace Microsoft.WindowsAzure.ServiceRuntime
{
    static class RoleHost
    {
        static void Main(string[] args)
        {
            if (Environment.GetEnvironmentVariable("RoleInstanceId") == null)
            {
                foreach (Process instance in RoleEnvironment.Roles[args[0]].Instances.Select(instance =>
                {
                    var start = new ProcessStartInfo(Process.GetCurrentProcess().MainModule.FileName,
                        "\"" + Assembly.GetEntryAssembly().Location + "\" " + args[0]) { UseShellExecute = false, RedirectStandardInput = true };
                    start.EnvironmentVariables["RoleInstanceId"] = instance.Id;
                    return Process.Start(start);
                }).ToList())
                    instance.WaitForExit();
                return;
            }
            // Standard input comes from the host and ends when the host stops.
            new Thread(() => { Console.In.ReadToEnd(); Environment.Exit(0); }) { IsBackground = true }.Start();
            Trace.Listeners.Add(new ConsoleTraceListener());
            Trace.AutoFlush = true;
            Type type = Assembly.Load(args[0]).GetTypes().Single(t => t.IsSubclassOf(typeof(RoleEntryPoint)));
            RoleEntryPoint role = (RoleEntryPoint)Activator.CreateInstance(type);
            if (role.OnStart())
                role.Run();
            role.OnStop();
        }
    }
}
