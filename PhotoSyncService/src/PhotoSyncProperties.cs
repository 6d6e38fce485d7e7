/*
 * Keeps the service's settings as values under one key of the local-machine registry and turns
 * them into typed values and folder lists. One shared instance is made on first access, and it
 * first copies any backup key made by the installer back over the live key. The typed getters open
 * the key read-only for each read and fall back to a default when the key or the value is absent;
 * the setters write through RegistryHelper. Folder lists are stored as indexed value names plus a
 * count, and the list readers rebuild them from that count with a default for each index.
 */
using System;
using System.Linq;
using Microsoft.Win32;

namespace PhotoSyncService
{
	/// <summary>
	/// The constructor is private, so the Instance property is the only way to get an object.
	/// </summary>
	public sealed class PhotoSyncProperties
	{
        /// <summary>
        /// Value names for single settings, each read and written under the settings key.
        /// </summary>
        public static string PROP_MACHINE_NAME              = "machinename";
        public static string PROP_PORT                      = "port";
        public static string PROP_IGNORE_PERMISSION_SETTINGS = "ignorepermissionsettings";
        public static string PROP_USE_RECORDING_DATE_AS_MODIFICATION_DATE = "userecordingdate";
        public static string PROP_ADDITIONAL_FOLDER_INDEX   = "additionalfolderindex";

        /// <summary>
        /// Each subfolder entry is stored as this prefix plus a zero-based index, so two entries
        /// are stored as subfolder_0 and subfolder_1, and the count is stored in subfolders.
        /// </summary>
        public static string PROP_SUBFOLDER_COUNT           = "subfolders";
        public static string PROP_SUBFOLDER_TITLE           = "subfolder_";

        /// <summary>
        /// Each receive folder uses five values that share one index, for example rf_title_0 and
        /// rf_path_0 for the first folder, while receivefoldercount holds how many indexes are in
        /// use.
        /// </summary>
        public static string PROP_RECEIVEFOLDERS_COUNT      = "receivefoldercount";
        public static string PROP_RECEIVEFOLDER_ACTIVE      = "rf_active_";
        public static string PROP_RECEIVEFOLDER_TITLE       = "rf_title_";
        public static string PROP_RECEIVEFOLDER_PATH        = "rf_path_";
        public static string PROP_RECEIVEFOLDER_SUBFOLDER   = "rf_subfolder_";
        public static string PROP_RECEIVEFOLDER_UUID        = "rf_uuid_";

        /// <summary>
        /// Lock object that guards creation of the shared instance.
        /// </summary>
        private static object syncRoot = new object();
        /// <summary>
        /// Volatile so that a thread reading it outside the lock sees a fully published object.
        /// </summary>
        private static volatile PhotoSyncProperties instance;
        private RegistryHelper regHelper;
        private string vendorPath                               = "SOFTWARE\\zalvomex GmbH";
        /// <summary>
        /// Every getter and setter in this class addresses this key, which sits below the vendor
        /// key created with it.
        /// </summary>
        private string photoSyncPath                            = "SOFTWARE\\zalvomex GmbH\\PhotoSync";

        /// <summary>
        /// Creates the vendor key before the settings key beneath it. The boolean results of
        /// CreateRegistryPath are ignored, so a failure here shows up later only as defaults on
        /// read and as values that were not written.
        /// </summary>
        private PhotoSyncProperties()
        {
            this.regHelper = new RegistryHelper();
            if(!this.regHelper.CheckRegistry(this.vendorPath))
            {
                this.regHelper.CreateRegistryPath(this.vendorPath);
            }

            if(!this.regHelper.CheckRegistry(this.photoSyncPath))
            {
                this.regHelper.CreateRegistryPath(this.photoSyncPath);
            }
        }

        #region Public Method
        /// <summary>
        /// Double-checked locking: the outer test skips the lock once the instance exists, and the
        /// inner test stops a thread that waited on the lock from building a second instance.
        /// </summary>
        public static PhotoSyncProperties Instance
        {
            get 
            {
                if (instance == null) 
                {
                    lock (syncRoot) 
                    {
                        if (instance == null)
                        {
                             instance = new PhotoSyncProperties();
                        }
                        // Restoring happens inside the lock, so a caller that found no instance
                        // waits until the backup has been copied back before any setting is read.
                        instance.restoreRegistry();
                    }
                }

                return instance;
            }
        }

        /// <summary>
        /// Copies the backup key made by the installer back over the live key, then deletes the
        /// backup so later calls find nothing to restore. Values in the live key that are missing
        /// from the backup stay in place. Both steps swallow every exception; a failed copy keeps
        /// the backup for the next start.
        /// </summary>
        protected void restoreRegistry()
        {
            RegistryHelper regHelper = new RegistryHelper();
            try
            {
                if(regHelper.CheckRegistry(@"Software\zalvomex GmbH_backup"))
                {
                    using (RegistryKey software = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software", true))
                    {
                        RegistryHelper.CopyKey(software, "zalvomex GmbH_backup", "zalvomex GmbH");
                    }
                }
            }
            catch (Exception)
            {
                return;
            }

            try
            {
                using (RegistryKey objSoftware = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software", true))
                {
                    if(objSoftware != null)
                    {
                        objSoftware.DeleteSubKeyTree("zalvomex GmbH_backup");
                    }
                }
            }
            catch (Exception)
            {
                
            }
        }

        public int getReceiveFolderCount()
        {
            // With no stored count, one folder is assumed, and receiveFolders fills it with its
            // defaults.
            return this.getInt32Value(PhotoSyncProperties.PROP_RECEIVEFOLDERS_COUNT, 1);
        }

        public int getAdditionalFolderIndex()
        {
            return this.getInt32Value(PhotoSyncProperties.PROP_ADDITIONAL_FOLDER_INDEX, 0);
        }

        public bool getIgnorePermissionSettings()
        {
            return this.getBooleanValue(PhotoSyncProperties.PROP_IGNORE_PERMISSION_SETTINGS, false);
        }

        public bool getUseRecordingDate()
        {
            return this.getBooleanValue(PhotoSyncProperties.PROP_USE_RECORDING_DATE_AS_MODIFICATION_DATE, false);
        }

        public int getSubfolderCount()
        {
            // The default of two matches the two per-index defaults that subfolders supplies.
            return this.getInt32Value(PhotoSyncProperties.PROP_SUBFOLDER_COUNT, 2);
        }

        public void setReceiveFolders(PhotoSyncDataSource.ReceiveFoldersDataSource folders)
        {
            //delete old folders
            int folderCount = this.getReceiveFolderCount();
            // The old count comes from the stored value, so entries are removed by the indexes
            // written last time, not by the length of the new list.
            if(folderCount > 0)
            {
                for(int i=0;i<folderCount;i++)
                {
                    this.deleteKey(PhotoSyncProperties.PROP_RECEIVEFOLDER_ACTIVE+i.ToString());
                    this.deleteKey(PhotoSyncProperties.PROP_RECEIVEFOLDER_TITLE+i.ToString());
                    this.deleteKey(PhotoSyncProperties.PROP_RECEIVEFOLDER_SUBFOLDER+i.ToString());
                    this.deleteKey(PhotoSyncProperties.PROP_RECEIVEFOLDER_UUID+i.ToString());
                    this.deleteKey(PhotoSyncProperties.PROP_RECEIVEFOLDER_PATH+i.ToString());
                }
                this.deleteKey(PhotoSyncProperties.PROP_RECEIVEFOLDERS_COUNT);
            }

            folderCount = folders.Count;
            // For an empty list, neither entries nor a count are written. Otherwise the count is
            // written only after all entries.
            if(folderCount > 0)
            {
                for(int i=0;i<folderCount;i++)
                {
                    PhotoSyncDataSource.ReceiveFolder folder = folders[i];
                    // setBooleanValue passes the bool to RegistryKey.SetValue, which stores its
                    // text form, "True" or "False", and Convert.ToBoolean in getBooleanValue reads
                    // that back.
                    this.setBooleanValue(PhotoSyncProperties.PROP_RECEIVEFOLDER_ACTIVE+i.ToString(), folder.active);
                    this.setStringValue(PhotoSyncProperties.PROP_RECEIVEFOLDER_TITLE+i.ToString(), folder.title); 
                    this.setStringValue(PhotoSyncProperties.PROP_RECEIVEFOLDER_PATH+i.ToString(), folder.path); 
                    this.setStringValue(PhotoSyncProperties.PROP_RECEIVEFOLDER_SUBFOLDER+i.ToString(), folder.subfolder);
                    this.setStringValue(PhotoSyncProperties.PROP_RECEIVEFOLDER_UUID+i.ToString(), folder.uuid);
                }
                this.setInt32Value(PhotoSyncProperties.PROP_RECEIVEFOLDERS_COUNT, folders.Count);
            }
        }

        public PhotoSyncDataSource.SubfolderDataSource subfolders()
        {
            PhotoSyncDataSource.SubfolderDataSource folders = new PhotoSyncDataSource.SubfolderDataSource();
            int subfolderCount = this.getSubfolderCount();

            if(subfolderCount > 0)
            {
                // With no stored values, subfolderCount is 2 and the list is "" at index 0 and
                // "%Y-%M-%D" at index 1. Stored counts above 2 give an empty-string default for
                // the extra indexes.
                for(int i=0;i<subfolderCount;i++)
                {
                    string defaultValue = "";

                    if(i == 1)
                    {
                        defaultValue = "%Y-%M-%D";
                    }

                    string storedValue = this.getStringValue(PhotoSyncProperties.PROP_SUBFOLDER_TITLE+i.ToString(), defaultValue);
                    folders.Add(storedValue);
                }
            }

            return folders;
        }

        public void setSubfolders(PhotoSyncDataSource.SubfolderDataSource subfolders)
        {
            //delete old subfolders
            int subfolderCount = this.getSubfolderCount();
            if(subfolderCount > 0)
            {
                for(int i=0;i<subfolderCount;i++)
                {
                    this.deleteKey(PhotoSyncProperties.PROP_SUBFOLDER_TITLE+i.ToString());
                }
                this.deleteKey(PhotoSyncProperties.PROP_SUBFOLDER_COUNT);
            } 
            
            subfolderCount = subfolders.Count;
            // As in setReceiveFolders, an empty list writes neither entries nor a count.
            if(subfolderCount > 0)
            {
                for(int i=0;i<subfolderCount;i++)
                {
                    string folder = subfolders[i];
                    this.setStringValue(PhotoSyncProperties.PROP_SUBFOLDER_TITLE+i.ToString(), folder); 
                }
                this.setInt32Value(PhotoSyncProperties.PROP_SUBFOLDER_COUNT, subfolders.Count);
            }
        }

        public PhotoSyncDataSource.ReceiveFoldersDataSource receiveFolders()
        {
            PhotoSyncDataSource.ReceiveFoldersDataSource folders = new PhotoSyncDataSource.ReceiveFoldersDataSource();
            // With no stored values, the result is one active folder titled "Folder 1", with path
            // C:\ and an empty subfolder. Titles count from 1 while indexes count from 0.
            int folderCount = this.getReceiveFolderCount();
            if(folderCount > 0)
            {
                for(int i=0;i<folderCount;i++)
                {
                    PhotoSyncDataSource.ReceiveFolder folder = new PhotoSyncDataSource.ReceiveFolder();
                    folder.active = this.getBooleanValue(PhotoSyncProperties.PROP_RECEIVEFOLDER_ACTIVE+i.ToString(), true); 
                    folder.title = this.getStringValue(PhotoSyncProperties.PROP_RECEIVEFOLDER_TITLE+i.ToString(), "Folder "+(i+1));
                    folder.path = this.getStringValue(PhotoSyncProperties.PROP_RECEIVEFOLDER_PATH+i.ToString(), "C:\\");
                    folder.subfolder = this.getStringValue(PhotoSyncProperties.PROP_RECEIVEFOLDER_SUBFOLDER+i.ToString(), "");
                    // A missing uuid gets a new random GUID, stored at once so that later reads
                    // give the same one.
                    folder.uuid = this.getStringValue(PhotoSyncProperties.PROP_RECEIVEFOLDER_UUID+i.ToString(), null);
                    if(folder.uuid == null)
                    {
                        folder.uuid = System.Guid.NewGuid().ToString();
                        this.setStringValue(PhotoSyncProperties.PROP_RECEIVEFOLDER_UUID+i.ToString(), folder.uuid);
                    }
                    folders.Add(folder);
                }
            }
            return folders;
        }

        public ushort port()
        {
            // The stored int is cast to ushort without a range check. In the default unchecked
            // context, a stored 70000 becomes 4464.
            return (ushort)this.getInt32Value(PhotoSyncProperties.PROP_PORT, 35722);
        }

        public string machineName()
        {
            // With no stored name, the computer name from Environment.MachineName is used.
            return this.getStringValue(PhotoSyncProperties.PROP_MACHINE_NAME, Environment.MachineName);
        }

        public string getStringValue(string key, string defaultValue)
        {
            // Opened read-only and closed after the read. Returns the default when the key or the
            // value is missing.
            RegistryKey regKey = Registry.LocalMachine.OpenSubKey(this.photoSyncPath);
            if(regKey != null)
            {
                // GetValue returns the given default itself when the value is missing, so a null
                // default comes back as null.
                object objValue = regKey.GetValue(key, defaultValue);
                regKey.Close();
                if(objValue != null)
                {
                    // Non-string values, such as a DWORD, are returned in their text form.
                    return System.Convert.ToString(objValue);
                }
            }
            return defaultValue;
        }

        /// <summary>
        /// When Convert.ToBoolean fails, for example on the string "yes", the result is the
        /// default.
        /// </summary>
        public bool getBooleanValue(string key, bool defaultValue)
        {
            try
            {
                RegistryKey regKey = Registry.LocalMachine.OpenSubKey(this.photoSyncPath);
                if(regKey != null)
                {
                    object objValue = regKey.GetValue(key, defaultValue);
                    regKey.Close();
                    if(objValue != null)
                    {
                        // A DWORD value reads as true when it is nonzero.
                        return System.Convert.ToBoolean(objValue);
                    }
                }
                return defaultValue;
            }
            catch(Exception)
            {
                return defaultValue;
            }
        }

        public int getInt32Value(string key, int defaultValue)
        {
            RegistryKey regKey = Registry.LocalMachine.OpenSubKey(this.photoSyncPath);
            
            if(regKey != null)
            {
                // Unlike getBooleanValue, this method has no catch, so a stored string that is not
                // a number makes Convert.ToInt32 throw to the caller.
                object objValue = regKey.GetValue(key, defaultValue);
                regKey.Close();
                if(objValue != null)
                {
                    return System.Convert.ToInt32(objValue);
                }
            }
            return defaultValue;
        }

        public void setStringValue(string key, string value)
        {
            // WriteRegistry creates the key if needed and returns false instead of throwing on
            // failure; that result is not checked here.
            this.regHelper.WriteRegistry(this.photoSyncPath, key, value);
        }

        public void setBooleanValue(string key, bool value)
        {
            this.regHelper.WriteRegistry(this.photoSyncPath, key, value);
        }

        public void setInt32Value(string key, int value)
        {
            // An int passed to SetValue is stored as a DWORD, which getInt32Value reads back
            // directly.
            this.regHelper.WriteRegistry(this.photoSyncPath, key, value);
        }

        public void deleteKey(string key)
        {
            // The name is joined to the settings path as a path segment and passed to
            // DeleteRegistry, which returns false on failure; that result is ignored.
            this.regHelper.DeleteRegistry(this.photoSyncPath+"\\"+key);
        }

        #endregion
    }
}
