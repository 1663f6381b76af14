/*
 * Describes one program module by its type, version and file path as a serializable data contract,
 * raising a change notification whenever a property is set. The bool constructor can fill these
 * values from the running process's executable name and entry assembly version, and ToString joins
 * them with semicolons.
 */
using System;
using System.Runtime.Serialization;

namespace SharedLib.Configuration
{
    [Serializable]
    [DataContract]
    public class ApplicationModule : PropertyChangedNotificator, IApplicationModule
    {
        private string version;
        private string filename;
        private ModuleEnum moduleType;

        public ApplicationModule()
        {

        }
        /// <summary>
        /// With getinfo false the fields keep their defaults, just as with the parameterless
        /// constructor.
        /// </summary>
        public ApplicationModule(bool getinfo)
        {
            if(getinfo)
            {
                GetInfo();
            }
        }

        [DataMember]
        public ModuleEnum ModuleType
        {
            get { return moduleType; }
            set
            {
                moduleType = value;
                base.RaisePropertyChanged("ModuleType");
            }
        }
        [DataMember]
        public string ModuleVersion
        {
            get { return version; }
            set
            {
                version = value;
                base.RaisePropertyChanged("ModuleVersion");
            }
        }
        [DataMember]
        public string FileName
        {
            get { return filename; }
            set
            {
                filename = value;
                base.RaisePropertyChanged("FileName");
            }
        }


        /// <summary>
        /// These static values are read once per process, so they always describe the host process
        /// running this code.
        /// </summary>
        private readonly static string PROCESS_FULL_FILE_NAME = System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName;
        /// <summary>
        /// Lowercasing makes the name checks in GetInfo ignore case: "GizmoClient.exe" becomes
        /// "gizmoclient" and maps to ModuleEnum.Gizmo.
        /// </summary>
        private readonly static string PRCOESS_FILE_NAME_WITHOUT_EXTENSION = System.IO.Path.GetFileNameWithoutExtension(PROCESS_FULL_FILE_NAME).ToLower();
        private readonly static string ASSEMBLY_VERSION = System.Reflection.Assembly.GetEntryAssembly().GetName().Version.ToString();

        private void GetInfo()
        {
            if(PRCOESS_FILE_NAME_WITHOUT_EXTENSION == "gizmoclient")
            {
                ModuleType = ModuleEnum.Gizmo;
            }
            else if(PRCOESS_FILE_NAME_WITHOUT_EXTENSION == "serverservice" || PRCOESS_FILE_NAME_WITHOUT_EXTENSION == "gizmoservice")
            {
                ModuleType = ModuleEnum.Service;
            }
            else if(PRCOESS_FILE_NAME_WITHOUT_EXTENSION == "manager")
            {
                ModuleType = ModuleEnum.Управление;
            }
            else
            {
                ModuleType = ModuleEnum.UNKNOWN;
            }

            // Writing the fields directly skips the change notifications that the ModuleType
            // setter raises.
            version = ASSEMBLY_VERSION;
            filename = PROCESS_FULL_FILE_NAME;
        }

        public override string ToString()
        {
            // Yields "path;version;type"; a null FileName or ModuleVersion concatenates as empty
            // text.
            return FileName + ";" + ModuleVersion + ";" + ModuleType.ToString();
        }
    }
}
