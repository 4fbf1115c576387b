// Stand-in for Azure's role runtime, with what the roles use, read from
// src/GIS/ServiceConfiguration.cscfg; a process's instance id is in the variable RoleInstanceId.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.WindowsAzure.ServiceRuntime
{
    public abstract class RoleEntryPoint
    {
        public virtual bool OnStart() { return true; }
        public virtual void Run() { }
        public virtual void OnStop() { }
    }

    public class Role
    {
        public List<RoleInstance> Instances;
        internal Dictionary<string, string> settings;
    }

    public class RoleInstance
    {
        public string Id;
        public Role Role;
    }

    public class LocalResource
    {
        public string RootPath;
    }

    public abstract class RoleEnvironmentChange { }

    public class RoleEnvironmentConfigurationSettingChange : RoleEnvironmentChange
    {
        public string ConfigurationSettingName;
    }

    public class RoleEnvironmentChangedEventArgs : EventArgs
    {
        public IEnumerable<RoleEnvironmentChange> Changes;
    }

    public static class RoleEnvironment
    {
        // The configuration does not change while the service runs.
#pragma warning disable 67
        public static event EventHandler<RoleEnvironmentChangedEventArgs> Changed;
#pragma warning restore 67

        internal static readonly Dictionary<string, Role> Roles = ReadConfiguration();

        public static RoleInstance CurrentRoleInstance
        {
            get
            {
                string id = Environment.GetEnvironmentVariable("RoleInstanceId");
                return Roles[id.Substring(0, id.LastIndexOf("_IN_"))].Instances.Single(i => i.Id == id);
            }
        }

        /// <summary>
        /// An unknown name throws KeyNotFoundException in this stub, where Azure's throws
        /// RoleEnvironmentException.
        /// </summary>
        public static string GetConfigurationSettingValue(string name)
        {
            return CurrentRoleInstance.Role.settings[name];
        }

        /// <summary>
        /// Any name gives a folder under the temp path here, created on the call; Azure's gives
        /// only resources the service definition declares.
        /// </summary>
        public static LocalResource GetLocalResource(string name)
        {
            string path = Path.Combine(Path.GetTempPath(), CurrentRoleInstance.Id, name);
            Directory.CreateDirectory(path);
            return new LocalResource { RootPath = path };
        }

        // The configuration is looked for upwards from the program's folder.
        static Dictionary<string, Role> ReadConfiguration()
        {
            DirectoryInfo dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            string file;
            while (!File.Exists(file = Path.Combine(dir.FullName, "src/GIS/ServiceConfiguration.cscfg")))
                dir = dir.Parent;
            var roles = new Dictionary<string, Role>();
            foreach (XElement element in XDocument.Load(file).Root.Elements())
            {
                string name = (string)element.Attribute("name");
                Role role = new Role();
                role.Instances = Enumerable.Range(0, (int)element.Elements().Single(e => e.Name.LocalName == "Instances").Attribute("count"))
                    .Select(i => new RoleInstance { Id = name + "_IN_" + i, Role = role }).ToList();
                role.settings = element.Descendants().Where(e => e.Attribute("value") != null)
                    .ToDictionary(e => (string)e.Attribute("name"), e => (string)e.Attribute("value"));
                roles.Add(name, role);
            }
            return roles;
        }
    }
}
