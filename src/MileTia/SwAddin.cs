/*
 * Lets SolidWorks load this class as an add-in and offers three commands that hand their work to
 * the shared CRenteNo launcher. COM registration writes the registry keys SolidWorks reads to list
 * and start the add-in, and unregistration deletes them. ConnectToSW stores the application and
 * command manager, then AddCommandMgr builds one command group and adds a command tab for parts,
 * assemblies and drawings; each command names a public method here as its callback.
 * DisconnectFromSW removes that group and releases both COM objects, so the callbacks only work
 * between connect and disconnect. ExportDWF saves a silent copy of the active document to the temp
 * folder and passes that path to the external exporter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Reflection;
using System.IO;
using System.Windows.Forms;
using System.Security;
using System.Security.AccessControl;
using Microsoft.Win32; // the registry


using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using SolidWorks.Interop.swpublished;
using SolidWorksTools;
using SolidWorksTools.File;


using RenteNo;


namespace MileTia
{
    [SwAddinAttribute(Description = "AlnoNor Solidworks DWF Exporter", Title = "MileTia", LoadAtStartup = true)]
    [ComVisible(true)]
    [Guid("BF3CE918-0ACF-4751-AA9F-8CEB4E13EFC0")]
    public class SwAddin : ISwAddin
    {
        #region Local Variables

        /// <summary>
        /// One group ID serves the registry lookup, the creation and the removal of the command
        /// group, so all three address the same group.
        /// </summary>
        public const int mainCmdGroupID = 3;
        /// <summary>
        /// User IDs of the three commands; AddCommandMgr compares this set with the set SolidWorks
        /// stored for the group to decide whether the saved layout is stale.
        /// </summary>
        public const int mainItemID1 = 0;
        public const int mainItemID2 = 1;
        public const int mainItemID3 = 2;


        /// <summary>
        /// Set in ConnectToSW and released and nulled in DisconnectFromSW; the callbacks use them
        /// without a null check.
        /// </summary>
        ISldWorks iSwApp;
        ICommandManager iCmdMgr;

        /// <summary>
        /// Cookie SolidWorks passes on connect; it identifies this add-in when callbacks are
        /// registered and when the command manager is requested.
        /// </summary>
        int addinID;

        /// <summary>
        /// Created on first use in AddCommandMgr and disposed in RemoveCommandMgr; it supplies the
        /// icon images for the command group.
        /// </summary>
        BitmapHandler iBmp;

        public ISldWorks SwApp
        {
            get { return iSwApp; }
        }

        public ICommandManager CmdMgr
        {
            get { return iCmdMgr; }
        }
        #endregion

        #region SolidWorks Registration
        /// <summary>
        /// Runs during COM registration with the registered type. It reads the SwAddinAttribute
        /// from SwAddin by reflection, writes Description and Title under the machine-wide Addins
        /// key, and writes the startup flag under the per-user AddInsStartup key. Both key names
        /// embed t.GUID, the value of the Guid attribute, in braces.
        /// </summary>
        [ComRegisterFunction]
        public static void RegisterFunction(Type t)
        {
            #region Get Custom Attribute: SwAddinAttribute

            // If no SwAddinAttribute is found this stays null. The first use of SWattr then throws
            // NullReferenceException after the machine-wide key has already been created, and the
            // first handler reports it.
            SwAddinAttribute SWattr = null;
            Type type = typeof(SwAddin);

            foreach (System.Attribute attr in type.GetCustomAttributes(false))
            {
                if (attr is SwAddinAttribute)
                {
                    SWattr = attr as SwAddinAttribute;
                    break;
                }
            }

            #endregion

            try
            {
                RegistryKey hklm = Registry.LocalMachine;
                RegistryKey hkcu = Registry.CurrentUser;

                string keyname = "SOFTWARE\\SolidWorks\\Addins\\{" + t.GUID.ToString() + "}";
                RegistryKey addinkey = hklm.CreateSubKey(keyname);
                addinkey.SetValue(null, 0);

                addinkey.SetValue("Description", SWattr.Description);
                addinkey.SetValue("Title", SWattr.Title);
                addinkey.Close();

                keyname = "Software\\SolidWorks\\AddInsStartup\\{" + t.GUID.ToString() + "}";
                addinkey = hkcu.CreateSubKey(keyname);
                // Convert.ToInt32 turns the flag into a DWORD, so LoadAtStartup = true is stored
                // as 1 and false as 0.
                addinkey.SetValue(null, Convert.ToInt32(SWattr.LoadAtStartup), RegistryValueKind.DWord);
                addinkey.Close();
            }
            catch (NullReferenceException nl)
            {
                Console.WriteLine("There was a problem registering this dll: SWattr is null. \n\"" + nl.Message + "\"");
                System.Windows.Forms.MessageBox.Show("There was a problem registering this dll: SWattr is null.\n\"" + nl.Message + "\"");
            }

            catch (Exception e)
            {
                Console.WriteLine(e.Message);

                System.Windows.Forms.MessageBox.Show("There was a problem registering the function: \n\"" + e.Message + "\"");
            }
        }

        /// <summary>
        /// Deletes the two keys that RegisterFunction created. DeleteSubKey throws when a key is
        /// missing, so if the machine-wide key is already gone the per-user key is left in place
        /// and the error is shown.
        /// </summary>
        [ComUnregisterFunction]
        public static void UnregisterFunction(Type t)
        {
            try
            {
                RegistryKey hklm = Registry.LocalMachine;
                RegistryKey hkcu = Registry.CurrentUser;

                string keyname = "SOFTWARE\\SolidWorks\\Addins\\{" + t.GUID.ToString() + "}";
                hklm.DeleteSubKey(keyname);

                keyname = "Software\\SolidWorks\\AddInsStartup\\{" + t.GUID.ToString() + "}";
                hkcu.DeleteSubKey(keyname);
            }
            catch (NullReferenceException nl)
            {
                Console.WriteLine("There was a problem unregistering this dll: " + nl.Message);
                System.Windows.Forms.MessageBox.Show("There was a problem unregistering this dll: \n\"" + nl.Message + "\"");
            }
            catch (Exception e)
            {
                Console.WriteLine("There was a problem unregistering this dll: " + e.Message);
                System.Windows.Forms.MessageBox.Show("There was a problem unregistering this dll: \n\"" + e.Message + "\"");
            }
        }

        #endregion

        #region ISwAddin Implementation

        /// <summary>
        /// Points the shared CRenteNo at the registry value that holds the exporter's executable
        /// path. COM creates this object before ConnectToSW, so the location is set before any
        /// command can run; without it every launch finds no executable and does nothing.
        /// </summary>
        public SwAddin()
        {
            CRenteNo.getInstance().SetRegistryKeyLocation(@"Software\AlnoNor\AlnoNor DWF From SolidWorks 2019",
            "ExeFileName"
            );

        }

        /// <summary>
        /// SetAddinCallbackInfo registers this object, so the callback names given to
        /// AddCommandItem2 resolve to its public methods. iCmdMgr must be assigned before
        /// AddCommandMgr runs, because that method uses it throughout. Returning true reports a
        /// successful load.
        /// </summary>
        public bool ConnectToSW(object ThisSW, int cookie)
        {
            iSwApp = (ISldWorks)ThisSW;
            addinID = cookie;

            //Setup callbacks
            iSwApp.SetAddinCallbackInfo(0, this, addinID);

            //Setup command manager
            iCmdMgr = iSwApp.GetCommandManager(cookie);
            AddCommandMgr();

            return true;
        }

        /// <summary>
        /// The group is removed while iCmdMgr is still valid, and only then are both COM references
        /// released.
        /// </summary>
        public bool DisconnectFromSW()
        {
            RemoveCommandMgr();
            System.Runtime.InteropServices.Marshal.ReleaseComObject(iCmdMgr);
            iCmdMgr = null;
            System.Runtime.InteropServices.Marshal.ReleaseComObject(iSwApp);
            iSwApp = null;
            //The addin _must_ call GC.Collect() here in order to retrieve all managed code pointers 
            GC.Collect();
            GC.WaitForPendingFinalizers();

            // A second collect and wait picks up objects that could only be freed after the first
            // round's finalizers had run.
            GC.Collect();
            GC.WaitForPendingFinalizers();

            return true;
        }
        #endregion

        #region UI Methods
        /// <summary>
        /// Builds the command group, its three commands and a tab for each document type. If
        /// SolidWorks has group data stored from an earlier session and its IDs differ from
        /// knownIDs, ignorePreviousVersion makes CreateCommandGroup2 discard the saved layout. For
        /// example, stored {0, 1} against known {0, 1, 2} differ in count, so the group is rebuilt.
        /// </summary>
        public void AddCommandMgr()
        {
            if (iBmp == null)
            {
                iBmp = new BitmapHandler();
            }
            Assembly thisAssembly;
            int cmdGroupErr = 0;
            bool ignorePreviousVersion = false;

            object registryIDs;
            //Get our ID from the registry
            bool getDataResult = iCmdMgr.GetGroupDataFromRegistry(mainCmdGroupID, out registryIDs);

            int[] knownIDs = new int[] { mainItemID1, mainItemID2, mainItemID3 };

            if (getDataResult)
            {
                if (!CompareIDs((int[])registryIDs, knownIDs))//If the IDs don't match, reset the commandGroup
                {
                    ignorePreviousVersion = true;
                }
            }


            string title = "AlnoNor DWF Exporter" ;
            string toolTip = "AlnoNor DWF Exporter" ;


            int[] docTypes = new int[] { (int)swDocumentTypes_e.swDocASSEMBLY,
                                            (int)swDocumentTypes_e.swDocPART,
                                            (int)swDocumentTypes_e.swDocDRAWING

        };
            ICommandGroup cmdGroup;
            thisAssembly = System.Reflection.Assembly.GetAssembly(this.GetType());


            // Position -1 and an empty hint are passed; any error code is written to cmdGroupErr.
            cmdGroup = iCmdMgr.CreateCommandGroup2(mainCmdGroupID, title, toolTip, "", -1, ignorePreviousVersion, ref cmdGroupErr);
            cmdGroup.LargeIconList = iBmp.CreateFileFromResourceBitmap("MileTia.ToolbarLarge.bmp", thisAssembly);
            cmdGroup.SmallIconList = iBmp.CreateFileFromResourceBitmap("MileTia.ToolbarSmall.bmp", thisAssembly);
            cmdGroup.LargeMainIcon = iBmp.CreateFileFromResourceBitmap("MileTia.MainIconLarge.bmp", thisAssembly);
            cmdGroup.SmallMainIcon = iBmp.CreateFileFromResourceBitmap("MileTia.MainIconSmall.bmp", thisAssembly);


            int cmdIndex0, cmdIndex1, cmdIndex2;
            // The flags are combined so that each command appears both in the menu and on the
            // toolbar.
            int menuToolbarOption = (int)(swCommandItemType_e.swMenuItem | swCommandItemType_e.swToolbarItem);
            // The arguments are: name, position -1, hint, tooltip, image index into the icon lists
            // (0, 1, 2), the callback method name, an empty enable-method name, the user ID and
            // the item options. The callback string must match a public method of this class. The
            // returned index is needed later to look up the runtime command ID.
            cmdIndex0 = cmdGroup.AddCommandItem2("Export to DWF", -1, "Export current model to DWF",
               "Export to DWF", 0, "ExportDWF", "", mainItemID1, menuToolbarOption);
            cmdIndex1 = cmdGroup.AddCommandItem2("Register", -1, "Register AlnoNor DWF Exporter",
               "Register", 1, "RegisterPlugin", "", mainItemID2, menuToolbarOption);
            cmdIndex2 = cmdGroup.AddCommandItem2("About", -1, "About AlnoNor DWF Exporter",
               "About", 2, "AboutPlugin", "", mainItemID3, menuToolbarOption);

            cmdGroup.HasToolbar = true;
            cmdGroup.HasMenu = true;
            // Activate runs after all items are added and HasToolbar and HasMenu are set, so the
            // group appears with its commands.
            cmdGroup.Activate();

            bool bResult;

            foreach (int type in docTypes)
            {
                CommandTab cmdTab;

                // A tab is built only when none with this title exists for the document type, so
                // reconnecting does not add duplicate tabs. An existing tab keeps the buttons it
                // already had.
                cmdTab = iCmdMgr.GetCommandTab(type, title);

                if (cmdTab == null)
                {
                    cmdTab = iCmdMgr.AddCommandTab(type, title);

                    CommandTabBox cmdBox = cmdTab.AddCommandTabBox();

                    int[] cmdIDs = new int[3];
                    int[] TextDisplayStyles = new int[3];


                    // Tab boxes take runtime command IDs, not the indexes that AddCommandItem2
                    // returned.
                    cmdIDs[0] = cmdGroup.get_CommandID(cmdIndex0);
                    TextDisplayStyles[0] =
                       (int)swCommandTabButtonTextDisplayStyle_e.swCommandTabButton_TextBelow;


                    cmdIDs[1] = cmdGroup.get_CommandID(cmdIndex1);
                    TextDisplayStyles[1] =
                       (int)swCommandTabButtonTextDisplayStyle_e.swCommandTabButton_TextBelow;

                    cmdIDs[2] = cmdGroup.get_CommandID(cmdIndex2);
                    TextDisplayStyles[2] =
                       (int)swCommandTabButtonTextDisplayStyle_e.swCommandTabButton_TextBelow;


                    bResult = cmdBox.AddCommands(cmdIDs, TextDisplayStyles);
                }
            }
            thisAssembly = null;
        }

        /// <summary>
        /// Frees the icon handler and then removes the group that has the same ID used at creation.
        /// </summary>
        public void RemoveCommandMgr()
        {
            iBmp.Dispose();
            iCmdMgr.RemoveCommandGroup(mainCmdGroupID);
        }

        /// <summary>
        /// Copies both arrays into lists so that sorting leaves the callers' arrays untouched. The
        /// comparison then ignores order but counts duplicates: {2, 0, 1} matches {0, 1, 2}, and
        /// {0, 0, 1} does not match {0, 1, 2}.
        /// </summary>
        public bool CompareIDs(int[] storedIDs, int[] addinIDs)
        {
            List<int> storedList = new List<int>(storedIDs);
            List<int> addinList = new List<int>(addinIDs);

            addinList.Sort();
            storedList.Sort();

            if (addinList.Count != storedList.Count)
            {
                return false;
            }
            else
            {

                for (int i = 0; i < addinList.Count; i++)
                {
                    if (addinList[i] != storedList[i])
                    {
                        return false;
                    }
                }
            }

            return true;
        }
        #endregion

        #region UI Callbacks

        /// <summary>
        /// Returns a file name only; the caller prepends the temp path.
        /// </summary>
        public string GetTempFileName(string baseName, string fileExt)
        {

            return CRenteNo.getInstance().GetValidTempFileName(baseName, fileExt);
        }

        /// <summary>
        /// Runs from the Export to DWF command. The part template preference is checked for every
        /// document type, not only for parts. When there is no active document the method returns
        /// without a message.
        /// </summary>
        public void ExportDWF()
        {
            string partTemplate = iSwApp.GetUserPreferenceStringValue((int)swUserPreferenceStringValue_e.swDefaultTemplatePart);

            if ((partTemplate != null) && partTemplate != "")
            {
                IModelDoc2 swModel = iSwApp.IActiveDoc2;
                if (swModel == null)
                {
                    return;
                }

                // Any document type other than the three below leaves this empty, and the temp
                // name then ends in a bare dot, such as "AlnoNorSldWrks.".
                string fileExtention = "" ;
                int docType = swModel.GetType();


                // Each document type that has the export tab sets its own extension.
                switch (docType)
                {
                    case (int)swDocumentTypes_e.swDocPART:
                        {
                            fileExtention = "sldprt";
                            break;
                        }
                    case (int)swDocumentTypes_e.swDocASSEMBLY:
                        {
                            fileExtention = "sldasm";
                            break;
                        }
                    case (int)swDocumentTypes_e.swDocDRAWING:
                        {
                            fileExtention = "slddrw";
                            break;
                        }
                }


                string sTempFileName = GetTempFileName("AlnoNorSldWrks", fileExtention);

                // Path.GetTempPath ends with a directory separator, so plain concatenation gives a
                // valid full path.
                string longFileName = System.IO.Path.GetTempPath() + sTempFileName;

                // Silent suppresses dialogs, and Copy writes a copy while the open document keeps
                // its own name and path. A nonzero return is an error code, and then the exporter
                // is not started.
                if (swModel.SaveAs3(longFileName, 0, (int)(swSaveAsOptions_e.swSaveAsOptions_Silent | swSaveAsOptions_e.swSaveAsOptions_Copy | swSaveAsOptions_e.swSaveAsOptions_AvoidRebuildOnSave)) != 0)
                {
                    MessageBox.Show("The model could not be saved to " + longFileName + " for export.");
                    return;
                }
                // The launcher quotes the path, starts the exporter and returns without waiting
                // for it to finish, so the temp copy stays on disk.
                CRenteNo.getInstance().CallExportFile(longFileName);

            }
            else
            {
                MessageBox.Show("There is no part template available. " +
                "Please check your options and make sure there is a part template selected, " +
                "or select a new part template.");

            }
        }

        /// <summary>
        /// Has no effect when the executable path cannot be resolved, because the launcher then
        /// returns quietly.
        /// </summary>
        public void RegisterPlugin()
        {
            CRenteNo.getInstance().CallRegister();
        }

        public void AboutPlugin()
        {
              CRenteNo.getInstance().CallAbout();
        }

        #endregion
    }
}
