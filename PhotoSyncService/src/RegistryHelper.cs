using System;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32;

namespace PhotoSyncService
{
    /// <summary>
    /// Helper over HKEY_LOCAL_MACHINE. Most members catch everything and report failure as false or
    /// null.
    /// </summary>
    class RegistryHelper
	{ 
        private RegistrySecurity rs; 

        public bool CheckRegistry(string path)
        {
            try
            {
                // A key opened only to test that it exists is closed again.
                RegistryKey regkey = Registry.LocalMachine.OpenSubKey(path);
                if(regkey == null)
                {
                    return false;
                }
                regkey.Close();
                return true;
            }
            catch
            {
                return false;
            }
        }
        
        public object ReadRegistry(string path, string key)
		{
            try
            {
                RegistryKey regKey=Registry.LocalMachine.OpenSubKey(path);
                // ToString runs before the null check, so a missing value throws
                // NullReferenceException inside the try and returns null through the catch. The
                // null branch is never reached.
                object objValue = regKey.GetValue(key).ToString(); 
                if (objValue == null) 
                {
                    return null;
                } 
                else 
                {
                    return objValue;
                }
            }
            catch (Exception)
            {
                return null;
            }
		}
        
        /// <summary>  Edits an existing key, if it doesn't exist, then it simply won't do anything </summary>   
		/// <param name="path">Path where to write</param> 
        /// <param name="key">Key to write</param>
        /// <param name="value">Value to replace key with</param>
        /// <returns>true if success, false if failed</returns>  
        public bool EditRegistry(string path, string key, object value)
        {
            try
            { 
                // Changes the key's owner and group to Administrators and turns ACL inheritance
                // back on, then stores the value as a DWord. A value that cannot be converted to a
                // DWord fails and returns false.
                RegistryKey rk = Registry.LocalMachine.OpenSubKey(path, true);  
                // Setting 
                RegistrySecurity rs = rk.GetAccessControl(AccessControlSections.Access);
                rs.SetGroup(new NTAccount("Administrators"));
                rs.SetOwner(new NTAccount("Administrators"));
                rs.SetAccessRuleProtection(false, false);
                rk.SetAccessControl(rs);
                rk.SetValue(key, value, RegistryValueKind.DWord);

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>  Write a new key, if it doesn't exist, then create it </summary>   
		/// <param name="path">Path where to write</param> 
        /// <param name="key">Key to write</param>
        /// <param name="value">Value to replace key with</param>
        /// <returns>true if success, false if failed</returns>  
        public bool WriteRegistry(string path, string key, object value)
        {
            try
            {
                // CreateSubKey opens the key if it exists and creates it if not. The key is then
                // opened again with write access.
                Registry.LocalMachine.CreateSubKey(path).Close(); 
                RegistryKey rk = Registry.LocalMachine.OpenSubKey(path, true); 
                // The value kind comes from the runtime type: a string is stored as REG_SZ, and an
                // int or a bool is stored through its string form.
                rk.SetValue(key, value);
                rk.Close();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>  Create registry path </summary>   
        /// <param name="path">Path where to write</param> 
        /// <returns>true if success, false if failed</returns>  
        public bool CreateRegistryPath(string path)
        {
            try
            {
                Registry.LocalMachine.CreateSubKey(path).Close();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool DeleteRegistry(string path)
        {
            try
            {
                // DeleteSubKey throws if the key has subkeys of its own or does not exist. Both
                // cases return false.
                Registry.LocalMachine.DeleteSubKey(path);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// Returns registry key from path.
        /// </summary>
        /// <param name="keyPath">
        /// String containing the registry hive and the
        /// subsequent path, each level delimited by a
        /// backslash. Example. "HKEY_LOCAL_MACHINE\Software"
        /// Valid hives are HKEY_CLASSES_ROOT, HKEY_CURRENT_USER,
        /// HKEY_LOCAL_MACHINE and HKEY_USERS
        /// </param>
        /// <param name="writableKey">
        /// Boolean indicating whether or not the key is
        /// requested with write access.
        /// </param>
        /// <returns>Registry key or null if not valid.</returns>
        public static RegistryKey OpenKeyFromPath(String keyPath, bool writableKey)
        {
            if (string.IsNullOrEmpty(keyPath)) { return null; }
            var regKey = keyPath.Split('\\');
            var regHive = regKey[0];
            // regPath keeps its leading backslash: "HKEY_LOCAL_MACHINE\Software" gives
            // "\Software".
            var regPath = keyPath.IndexOf('\\') == -1 ? keyPath : keyPath.Substring(keyPath.IndexOf('\\'));

            try
            {
                // A bare hive name returns the root key itself. An unknown hive returns null.
                if (regKey.Length == 1)
                {
                    if (regHive == Registry.ClassesRoot.Name)
                        return Registry.ClassesRoot;
                    if (regHive == Registry.CurrentUser.Name)
                        return Registry.CurrentUser;
                    if (regHive == Registry.LocalMachine.Name)
                        return Registry.LocalMachine;
                    if (regHive == Registry.Users.Name)
                        return Registry.Users;
                }
                else
                {
                    if (regHive == Registry.ClassesRoot.Name)
                        return Registry.ClassesRoot.OpenSubKey(regPath, writableKey);
                    if (regHive == Registry.CurrentUser.Name)
                        return Registry.CurrentUser.OpenSubKey(regPath, writableKey);
                    if (regHive == Registry.LocalMachine.Name)
                        return Registry.LocalMachine.OpenSubKey(regPath, writableKey);
                    if (regHive == Registry.Users.Name)
                        return Registry.Users.OpenSubKey(regPath, writableKey);
                }
                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Renames the specified registry sub key to a new name.
        /// </summary>
        /// <param name="parentKey">The parent registry key instance.</param>
        /// <param name="subKeyName">The old sub key name.</param>
        /// <param name="newSubKeyName">The new sub key name.</param>
        /// <returns>Success if true, fail if false</returns>
        public static bool RenameSubKey(RegistryKey parentKey, string subKeyName, string newSubKeyName)
        {
            // No rollback. If the copy throws, the exception propagates before anything is
            // deleted.
            CopyKey(parentKey, subKeyName, newSubKeyName);
            parentKey.DeleteSubKeyTree(subKeyName);
            parentKey.Flush();
            return true;
        }
               
        /// <summary>
        /// Copies a source key recursively to a target destination.
        /// </summary>
        /// <param name="parentKey">The registry parent key.</param>
        /// <param name="keyNameToCopy">The key name to copy.</param>
        /// <param name="newKeyName">The new registry key name.</param>
        /// <returns>Success if true, fail if false.</returns>
        public static bool CopyKey(RegistryKey parentKey, string keyNameToCopy, string newKeyName)
        {
            // Create new key.
            var destinationKey = parentKey.CreateSubKey(newKeyName);
            // Open source key.
            var sourceKey = parentKey.OpenSubKey(keyNameToCopy, true);

            RecurseCopyKey(sourceKey, destinationKey);
            return true;
        }

        /// <summary>
        /// Recurses through sub keys and copies the key values including the default one.
        /// </summary>
        /// <param name="sourceKey">The source key to copy.</param>
        /// <param name="destinationKey">The destination key.</param>
        private static void RecurseCopyKey(RegistryKey sourceKey, RegistryKey destinationKey)
        {
            // Copy all values.
            foreach (var valueName in sourceKey.GetValueNames())
            {
                var objValue = sourceKey.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                // Copying the kind with the value keeps DWord, MultiString and other types exact
                // instead of converting them to strings.
                var valKind = sourceKey.GetValueKind(valueName);
                destinationKey.SetValue(valueName, objValue, valKind);
            }            
            // Copy all sub keys recursively.
            foreach (string sourceSubKeyName in sourceKey.GetSubKeyNames()) 
            {
                var sourceSubKey = sourceKey.OpenSubKey(sourceSubKeyName, true);
                var destSubKey = destinationKey.CreateSubKey(sourceSubKeyName);
                RecurseCopyKey(sourceSubKey, destSubKey);
            }
            // Closes both keys after the recursion, including the ones this method opened for each
            // subkey.
            sourceKey.Close(); 
            destinationKey.Close(); 
        } 
    }
}
