// Stand-in for the SolidWorks API interop assemblies (sldworks, swconst, swpublished) and for
// SolidWorksTools, which are not to be had here. It holds only the types and members that MileTia
// calls; the GUIDs and enum values are this stand-in's own.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace SolidWorks.Interop.swpublished
{
    [ComImport, Guid("648B0619-B83D-42AF-9C9E-EA376A8B8C6E"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ISwAddin
    {
        bool ConnectToSW(object ThisSW, int Cookie);
        bool DisconnectFromSW();
    }
}

namespace SolidWorks.Interop.sldworks
{
    [ComImport, Guid("71FBC758-EF12-48FE-BEA2-7A9165AD8778"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ISldWorks
    {
        bool SetAddinCallbackInfo(int ModuleHandle, object AddinCallbacks, int Cookie);
        ICommandManager GetCommandManager(int Cookie);
        string GetUserPreferenceStringValue(int UserPreferenceValue);
        IModelDoc2 IActiveDoc2 { get; }
    }

    [ComImport, Guid("2A7E35B1-C33E-4DDD-9A65-1CCF40D06273"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ICommandManager
    {
        bool GetGroupDataFromRegistry(int UserID, out object IDs);
        ICommandGroup CreateCommandGroup2(int UserID, string Title, string ToolTip, string Hint, int Position, bool IgnorePreviousVersion, ref int Errors);
        bool RemoveCommandGroup(int UserID);
        CommandTab GetCommandTab(int DocType, string Name);
        CommandTab AddCommandTab(int DocType, string Name);
    }

    [ComImport, Guid("1D7B77C5-2AB1-43FF-A9E5-FDC7443B1F33"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ICommandGroup
    {
        string LargeIconList { get; set; }
        string SmallIconList { get; set; }
        string LargeMainIcon { get; set; }
        string SmallMainIcon { get; set; }
        bool HasToolbar { get; set; }
        bool HasMenu { get; set; }
        int AddCommandItem2(string Name, int Position, string HintString, string ToolTip, int ImageListIndex, string CallbackFunction, string EnableMethod, int UserID, int MenuTBOption);
        bool Activate();
        int get_CommandID(int Index);
    }

    [ComImport, Guid("0CE83CBA-2AA2-4639-AA00-23D7DE59328C"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface CommandTab
    {
        CommandTabBox AddCommandTabBox();
    }

    [ComImport, Guid("F5D7E85C-7B74-4690-8E5B-3B29F03119A6"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface CommandTabBox
    {
        bool AddCommands(object CommandIDs, object TextDisplayStyles);
    }

    [ComImport, Guid("5D122A0B-69A9-4434-90BC-C50A39B7D7C7"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IModelDoc2
    {
        int GetType();
        int SaveAs3(string NewName, int SaveAsVersion, int Options);
    }
}

namespace SolidWorks.Interop.swconst
{
    public enum swDocumentTypes_e
    {
        swDocPART = 1,
        swDocASSEMBLY = 2,
        swDocDRAWING = 3
    }

    [Flags]
    public enum swCommandItemType_e
    {
        swMenuItem = 1,
        swToolbarItem = 2
    }

    public enum swCommandTabButtonTextDisplayStyle_e
    {
        swCommandTabButton_TextBelow = 1
    }

    public enum swUserPreferenceStringValue_e
    {
        swDefaultTemplatePart = 1
    }

    [Flags]
    public enum swSaveAsOptions_e
    {
        swSaveAsOptions_Silent = 1,
        swSaveAsOptions_Copy = 2,
        swSaveAsOptions_AvoidRebuildOnSave = 4
    }
}

namespace SolidWorksTools
{
    [AttributeUsage(AttributeTargets.Class)]
    public class SwAddinAttribute : Attribute
    {
        public string Description { get; set; }
        public string Title { get; set; }
        public bool LoadAtStartup { get; set; }
    }
}

namespace SolidWorksTools.File
{
    /// <summary>
    /// Writes embedded bitmaps out to files in the temp folder, where the host reads them, and
    /// deletes those files again on Dispose.
    /// </summary>
    public class BitmapHandler : IDisposable
    {
        List<string> m_files = new List<string>();

        public string CreateFileFromResourceBitmap(string fileName, Assembly assembly)
        {
            string path = Path.Combine(Path.GetTempPath(), fileName);
            using (Stream resource = assembly.GetManifestResourceStream(fileName))
            using (FileStream file = System.IO.File.Create(path))
            {
                resource.CopyTo(file);
            }
            m_files.Add(path);
            return path;
        }

        public void Dispose()
        {
            foreach (string path in m_files)
            {
                System.IO.File.Delete(path);
            }
            m_files.Clear();
        }
    }
}
