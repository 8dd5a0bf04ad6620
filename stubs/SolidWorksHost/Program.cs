// Stand-in for SolidWorks, the CAD system that hosts MileTia, and for regasm's part in installing an
// add-in; neither is to be had here. It draws and models nothing: it registers and unregisters an
// add-in, loads the add-ins set to start, hands each a COM application object, opens a model file,
// runs the add-ins' commands by name as a user's clicks would, and unloads them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using SolidWorks.Interop.swpublished;

namespace SolidWorksHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 2 && (args[0] == "register" || args[0] == "unregister"))
            {
                Register(args[1], args[0] == "register");
                return 0;
            }
            int first = (args.Length > 1 && args[0] == "--template") ? 2 : 0;
            if (args.Length <= first)
            {
                Console.WriteLine("usage: SolidWorksHost register|unregister <add-in dll>");
                Console.WriteLine("       SolidWorksHost [--template <part template>] <model file> [\"<command name>\" ...]");
                return 1;
            }
            Application app = new Application(first == 2 ? args[1] : "");
            app.LoadAddins();
            app.Open(args[first]);
            for (int i = first + 1; i < args.Length; i++)
            {
                app.RunCommand(args[i]);
            }
            app.UnloadAddins();
            return 0;
        }

        /// <summary>
        /// regasm /codebase's part: records the assembly of each add-in class under its CLSID and
        /// calls the class's registration function, or the other way round.
        /// </summary>
        public static void Register(string assemblyPath, bool register)
        {
            Assembly assembly = Assembly.LoadFrom(Path.GetFullPath(assemblyPath));
            Type function = register ? typeof(ComRegisterFunctionAttribute) : typeof(ComUnregisterFunctionAttribute);
            foreach (Type t in assembly.GetExportedTypes().Where(t => typeof(ISwAddin).IsAssignableFrom(t)))
            {
                string clsid = "CLSID\\{" + t.GUID + "}";
                if (register)
                {
                    using (RegistryKey key = Registry.ClassesRoot.CreateSubKey(clsid + "\\InprocServer32"))
                    {
                        key.SetValue("Class", t.FullName);
                        key.SetValue("CodeBase", assembly.Location);
                    }
                }
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Where(m => m.IsDefined(function)))
                {
                    m.Invoke(null, new object[] { t });
                }
                if (!register)
                {
                    Registry.ClassesRoot.DeleteSubKeyTree(clsid, false);
                }
            }
        }
    }

    /// <summary>
    /// The application object handed to the add-ins.
    /// </summary>
    public class Application : ISldWorks
    {
        const string AddinsKey = "SOFTWARE\\SolidWorks\\Addins";
        string m_partTemplate;
        int m_nextCookie = 1;
        public ModelDoc ActiveDoc;
        public Dictionary<int, ISwAddin> Addins = new Dictionary<int, ISwAddin>();
        public Dictionary<int, object> Callbacks = new Dictionary<int, object>();
        public Dictionary<int, CommandManager> CommandManagers = new Dictionary<int, CommandManager>();
        public List<Tab> Tabs = new List<Tab>();

        public Application(string partTemplate)
        {
            m_partTemplate = partTemplate;
        }

        public void LoadAddins()
        {
            using (RegistryKey addins = Registry.LocalMachine.OpenSubKey(AddinsKey))
            {
                foreach (string clsid in addins == null ? new string[0] : addins.GetSubKeyNames())
                {
                    object startup = Registry.GetValue("HKEY_CURRENT_USER\\Software\\SolidWorks\\AddInsStartup\\" + clsid, "", null);
                    if (!(startup is int) || (int)startup != 1)
                    {
                        continue;
                    }
                    using (RegistryKey addin = addins.OpenSubKey(clsid))
                    using (RegistryKey server = Registry.ClassesRoot.OpenSubKey("CLSID\\" + clsid + "\\InprocServer32"))
                    {
                        Console.WriteLine("add-in " + addin.GetValue("Title") + ": " + addin.GetValue("Description"));
                        Type type = Assembly.LoadFrom((string)server.GetValue("CodeBase")).GetType((string)server.GetValue("Class"));
                        Load((ISwAddin)Activator.CreateInstance(type));
                    }
                }
            }
        }

        /// <summary>
        /// Connects one add-in, handing it this object as a real COM object, and prints what it made.
        /// </summary>
        public int Load(ISwAddin addin)
        {
            int cookie = m_nextCookie++;
            Addins[cookie] = addin;
            addin.ConnectToSW(ComObject.Wrap(this), cookie);
            foreach (CommandGroup group in CommandManagers[cookie].Groups.Values)
            {
                Console.WriteLine("command group " + group.UserID + " \"" + group.Title + "\": " + string.Join(", ", group.Items.Select(i => i.Name)));
            }
            foreach (Tab tab in Tabs)
            {
                Console.WriteLine("tab \"" + tab.Name + "\" for document type " + tab.DocType + ": commands " + string.Join(", ", tab.Boxes.SelectMany(b => b.CommandIDs)));
            }
            return cookie;
        }

        public void UnloadAddins()
        {
            foreach (ISwAddin addin in Addins.Values)
            {
                Console.WriteLine("unloaded: " + addin.DisconnectFromSW());
            }
            Addins.Clear();
        }

        public void Open(string fileName)
        {
            ActiveDoc = new ModelDoc(Path.GetFullPath(fileName));
        }

        /// <summary>
        /// A click on a command item: its callback is called on the add-in's callback object.
        /// </summary>
        public void RunCommand(string name)
        {
            foreach (KeyValuePair<int, CommandManager> manager in CommandManagers)
            {
                foreach (CommandItem item in manager.Value.Groups.Values.SelectMany(g => g.Items).Where(i => i.Name == name))
                {
                    Console.WriteLine("command " + name);
                    object callbacks = Callbacks[manager.Key];
                    callbacks.GetType().GetMethod(item.CallbackFunction).Invoke(callbacks, null);
                }
            }
        }

        public bool SetAddinCallbackInfo(int ModuleHandle, object AddinCallbacks, int Cookie)
        {
            Callbacks[Cookie] = AddinCallbacks;
            return true;
        }

        public ICommandManager GetCommandManager(int Cookie)
        {
            if (!CommandManagers.ContainsKey(Cookie))
            {
                CommandManagers[Cookie] = new CommandManager(this);
            }
            return (ICommandManager)ComObject.Wrap(CommandManagers[Cookie]);
        }

        public string GetUserPreferenceStringValue(int UserPreferenceValue)
        {
            // Only the default part template is answered, and any other preference gives an empty
            // string, whereas SolidWorks answers the user's setting.
            return UserPreferenceValue == (int)swUserPreferenceStringValue_e.swDefaultTemplatePart ? m_partTemplate : "";
        }

        public IModelDoc2 IActiveDoc2
        {
            get { return ActiveDoc; }
        }
    }

    /// <summary>
    /// Keeps the command groups of one add-in; the item IDs of each group are saved in the registry
    /// when it is activated, and read back on the next run.
    /// </summary>
    public class CommandManager : ICommandManager
    {
        public const string GroupsKey = "HKEY_CURRENT_USER\\Software\\SolidWorks\\CommandGroups";
        Application m_app;
        int m_nextCommandID = 1;
        public Dictionary<int, CommandGroup> Groups = new Dictionary<int, CommandGroup>();

        public CommandManager(Application app)
        {
            m_app = app;
        }

        public bool GetGroupDataFromRegistry(int UserID, out object IDs)
        {
            string saved = (string)Registry.GetValue(GroupsKey, UserID.ToString(), null);
            IDs = saved == null ? null : saved.Split(',').Select(int.Parse).ToArray();
            return saved != null;
        }

        public ICommandGroup CreateCommandGroup2(int UserID, string Title, string ToolTip, string Hint, int Position, bool IgnorePreviousVersion, ref int Errors)
        {
            // ToolTip, Hint and Position are dropped and Errors is always 0, whereas SolidWorks
            // reports a failed creation through Errors.
            CommandGroup group = new CommandGroup { UserID = UserID, Title = Title, IgnorePreviousVersion = IgnorePreviousVersion, Manager = this };
            Groups[UserID] = group;
            Errors = 0;
            return group;
        }

        public bool RemoveCommandGroup(int UserID)
        {
            return Groups.Remove(UserID);
        }

        public CommandTab GetCommandTab(int DocType, string Name)
        {
            return m_app.Tabs.FirstOrDefault(t => t.DocType == DocType && t.Name == Name);
        }

        public CommandTab AddCommandTab(int DocType, string Name)
        {
            Tab tab = new Tab { DocType = DocType, Name = Name };
            m_app.Tabs.Add(tab);
            return tab;
        }

        internal int NewCommandID()
        {
            return m_nextCommandID++;
        }
    }

    public class CommandItem
    {
        public string Name;
        public string CallbackFunction;
        public int UserID;
        public int CommandID;
    }

    public class CommandGroup : ICommandGroup
    {
        public int UserID;
        public string Title;
        public bool IgnorePreviousVersion;
        public bool Active;
        internal CommandManager Manager;
        public List<CommandItem> Items = new List<CommandItem>();

        public string LargeIconList { get; set; }
        public string SmallIconList { get; set; }
        public string LargeMainIcon { get; set; }
        public string SmallMainIcon { get; set; }
        public bool HasToolbar { get; set; }
        public bool HasMenu { get; set; }

        public int AddCommandItem2(string Name, int Position, string HintString, string ToolTip, int ImageListIndex, string CallbackFunction, string EnableMethod, int UserID, int MenuTBOption)
        {
            Items.Add(new CommandItem { Name = Name, CallbackFunction = CallbackFunction, UserID = UserID, CommandID = Manager.NewCommandID() });
            return Items.Count - 1;
        }

        public bool Activate()
        {
            Registry.SetValue(CommandManager.GroupsKey, UserID.ToString(), string.Join(",", Items.Select(i => i.UserID)));
            Active = true;
            return true;
        }

        public int get_CommandID(int Index)
        {
            return Items[Index].CommandID;
        }
    }

    public class Tab : CommandTab
    {
        public int DocType;
        public string Name;
        public List<TabBox> Boxes = new List<TabBox>();

        public CommandTabBox AddCommandTabBox()
        {
            TabBox box = new TabBox();
            Boxes.Add(box);
            return box;
        }
    }

    public class TabBox : CommandTabBox
    {
        public int[] CommandIDs = new int[0];
        public int[] TextDisplayStyles = new int[0];

        public bool AddCommands(object CommandIDs, object TextDisplayStyles)
        {
            this.CommandIDs = this.CommandIDs.Concat((int[])CommandIDs).ToArray();
            this.TextDisplayStyles = this.TextDisplayStyles.Concat((int[])TextDisplayStyles).ToArray();
            return true;
        }
    }

    /// <summary>
    /// The open model: its type comes from the file's extension, and a save writes a copy of it.
    /// </summary>
    public class ModelDoc : IModelDoc2
    {
        public string PathName;

        public ModelDoc(string pathName)
        {
            PathName = pathName;
        }

        public new int GetType()
        {
            // SolidWorks reports the type of the loaded document; here the type is read from the
            // extension, and any other extension gives 0.
            switch (Path.GetExtension(PathName).ToLower())
            {
                case ".sldprt": return (int)swDocumentTypes_e.swDocPART;
                case ".sldasm": return (int)swDocumentTypes_e.swDocASSEMBLY;
                case ".slddrw": return (int)swDocumentTypes_e.swDocDRAWING;
            }
            return 0;
        }

        /// <summary>
        /// As in SolidWorks, a failed save answers a non-zero error code, not an exception.
        /// </summary>
        public int SaveAs3(string NewName, int SaveAsVersion, int Options)
        {
            try
            {
                // SaveAsVersion and Options are ignored and the file is copied byte for byte,
                // whereas SolidWorks writes the model in the format that the new name's extension
                // calls for.
                File.Copy(PathName, NewName, true);
            }
            catch (Exception)
            {
                return 1;
            }
            return 0;
        }
    }

    [ComImport, Guid("163873D2-6EC3-4B31-A0E0-E16DD93069C3")]
    class ComWrapper
    {
    }

    /// <summary>
    /// Makes a managed object a real COM object, as SolidWorks' own objects are: a small native
    /// IUnknown whose QueryInterface hands on to the COM callable wrapper of the object, wrapped in a
    /// runtime callable wrapper. Calls through it go through COM marshalling, and
    /// Marshal.ReleaseComObject accepts it.
    /// </summary>
    static class ComObject
    {
        delegate int QueryInterfaceFunction(IntPtr self, ref Guid iid, out IntPtr result);
        delegate int CountFunction(IntPtr self);

        static readonly Guid IID_IUnknown = new Guid("00000000-0000-0000-C000-000000000046");
        static QueryInterfaceFunction s_queryInterface = QueryInterface;
        static CountFunction s_count = self => 1;
        static IntPtr s_vtable;
        static Dictionary<IntPtr, object> s_objects = new Dictionary<IntPtr, object>();

        public static object Wrap(object target)
        {
            if (s_vtable == IntPtr.Zero)
            {
                s_vtable = Marshal.AllocHGlobal(3 * IntPtr.Size);
                Marshal.WriteIntPtr(s_vtable, 0, Marshal.GetFunctionPointerForDelegate(s_queryInterface));
                Marshal.WriteIntPtr(s_vtable, IntPtr.Size, Marshal.GetFunctionPointerForDelegate(s_count));
                Marshal.WriteIntPtr(s_vtable, 2 * IntPtr.Size, Marshal.GetFunctionPointerForDelegate(s_count));
            }
            IntPtr self = Marshal.AllocHGlobal(IntPtr.Size);
            Marshal.WriteIntPtr(self, s_vtable);
            s_objects[self] = target;
            return Marshal.GetTypedObjectForIUnknown(self, typeof(ComWrapper));
        }

        static int QueryInterface(IntPtr self, ref Guid iid, out IntPtr result)
        {
            if (iid == IID_IUnknown)
            {
                result = self;
                return 0;
            }
            IntPtr unknown = Marshal.GetIUnknownForObject(s_objects[self]);
            IntPtr itf;
            int hr = Marshal.QueryInterface(unknown, ref iid, out itf);
            Marshal.Release(unknown);
            result = IntPtr.Zero;
            if (hr == 0)
            {
                // A copy, so that the runtime sees a foreign COM object and not its own wrapper.
                result = Marshal.AllocHGlobal(2 * IntPtr.Size);
                Marshal.WriteIntPtr(result, 0, Marshal.ReadIntPtr(itf, 0));
                Marshal.WriteIntPtr(result, IntPtr.Size, Marshal.ReadIntPtr(itf, IntPtr.Size));
            }
            return hr;
        }
    }
}
