using System.ComponentModel;

namespace PhotoSyncDataSource
{
    /// <summary>
    /// One receive folder. Public properties, because the configurator's grid binds its columns
    /// to them by DataPropertyName.
    /// </summary>
    public class ReceiveFolder
    {
        public bool active { get; set; }
        public string title { get; set; }
        public string path { get; set; }
        public string subfolder { get; set; }
        public string uuid { get; set; }
    }

    /// <summary>
    /// The receive folders, as stored by PhotoSyncProperties and bound to the configurator's grid.
    /// </summary>
    public class ReceiveFoldersDataSource : BindingList<ReceiveFolder>
    {
        /// <summary>
        /// The first folder marked active, or null when none is.
        /// </summary>
        public ReceiveFolder getActiveFolder()
        {
            foreach (ReceiveFolder folder in this)
            {
                if (folder.active)
                {
                    return folder;
                }
            }
            return null;
        }
    }

    /// <summary>
    /// The subfolder templates that feed the grid's subfolder combo column.
    /// </summary>
    public class SubfolderDataSource : BindingList<string>
    {
    }
}
