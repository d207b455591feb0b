namespace Jallavik.Client.DatabaseAddinCommons
{
    using System;
    using System.Windows.Forms;
    using ECtiClientDatabaseLib;
    using Microsoft.Win32;

    /// <summary>
    /// The client's object model as the add-ins see it: the client's settings in the registry
    /// under its base key, in the current user's or the machine's hive.
    /// </summary>
    public static class PCObjectModel
    {
        public const string ClientRegistryKey = @"Software\JALLAVIK\UCServer4\Client";

        public enum RegistryHive
        {
            CurrentUser = 0,
            LocalMachine = 1,
        }

        /// <summary>
        /// Null when the key or the value is missing.
        /// </summary>
        public static string GetRegistryString(string valueName)
        {
            using (var key = Registry.CurrentUser.OpenSubKey(ClientRegistryKey))
            {
                return key?.GetValue(valueName) as string;
            }
        }

        /// <summary>
        /// Reads a DWORD from the given hive; with searchOtherHive a value missing there is looked
        /// up in the other hive before defaultValue is returned.
        /// </summary>
        public static int GetRegistryDWORD(string valueName, int defaultValue, bool searchOtherHive, RegistryHive hive, int reserved)
        {
            var hives = searchOtherHive ? new[] { hive, (RegistryHive)(1 - (int)hive) } : new[] { hive };
            foreach (var h in hives)
            {
                using (var key = (h == RegistryHive.LocalMachine ? Registry.LocalMachine : Registry.CurrentUser).OpenSubKey(ClientRegistryKey))
                {
                    var value = key?.GetValue(valueName);
                    if (value != null)
                        return (int)value;
                }
            }
            return defaultValue;
        }

        /// <summary>
        /// The signed-in client user's e-mail address (client setting "UserEMail"); null with a
        /// message in error when the client has none.
        /// </summary>
        public static string GetCurrentUserEmail(out string error)
        {
            var email = GetRegistryString("UserEMail");
            error = string.IsNullOrEmpty(email) ? "no e-mail address set for the current user" : null;
            return error == null ? email : null;
        }

        /// <summary>
        /// The client's folder chooser over an add-in's folder navigator: its root folders with their
        /// child folders, each level loaded as the level above is expanded. On OK the chosen folder's
        /// entry and store id are written back; a root folder can be chosen only when rootFoldersSelectable
        /// is set.
        /// </summary>
        public static void OpenFolderChooser(ICOMDatabaseFolderNavigator navigator, int hWndParent, ref string folderEntryID, ref string folderStoreID, int folderType, bool rootFoldersSelectable)
        {
            using (var form = new Form() { Text = "Select folder", StartPosition = FormStartPosition.CenterScreen })
            {
                var tree = new TreeView() { Dock = DockStyle.Fill };
                var ok = new Button() { Text = "OK", DialogResult = DialogResult.OK, Dock = DockStyle.Bottom };
                var cancel = new Button() { Text = "Cancel", DialogResult = DialogResult.Cancel, Dock = DockStyle.Bottom };
                form.Controls.AddRange(new Control[] { tree, ok, cancel });
                form.AcceptButton = ok;
                form.CancelButton = cancel;
                // A folder's children are loaded when its parent is expanded, so that it shows whether it has any.
                tree.BeforeExpand += (s, e) =>
                {
                    foreach (TreeNode child in e.Node.Nodes)
                        if (child.Nodes.Count == 0)
                            AddChildFolders(navigator, child);
                };
                AddFolders(tree.Nodes, navigator.GetRootFolders());
                foreach (TreeNode root in tree.Nodes)
                    AddChildFolders(navigator, root);
                if (tree.Nodes.Count > 0)
                    tree.SelectedNode = tree.Nodes[0];
                // Read while the tree still has its window: without one it answers the selection made before it was shown.
                TreeNode selected = null;
                form.FormClosing += (s, e) => selected = tree.SelectedNode;
                if (form.ShowDialog() == DialogResult.OK && selected != null && (rootFoldersSelectable || selected.Parent != null))
                {
                    var chosen = (Tuple<string, string>)selected.Tag;
                    folderEntryID = chosen.Item1;
                    folderStoreID = chosen.Item2;
                }
            }
        }

        private static void AddChildFolders(ICOMDatabaseFolderNavigator navigator, TreeNode node)
        {
            var folder = (Tuple<string, string>)node.Tag;
            try
            {
                AddFolders(node.Nodes, navigator.GetChildFolders(folder.Item1, folder.Item2));
            }
            catch (Exception)
            {
                // An add-in without child folders offers its root folders only.
            }
        }

        /// <summary>
        /// Adds the folders of an [n,2] array of entry id and store id, one folder a row.
        /// </summary>
        private static void AddFolders(TreeNodeCollection nodes, object folders)
        {
            var a = (Array)folders;
            for (int i = 0; i < a.GetLength(0); i++)
            {
                var folder = Tuple.Create((string)a.GetValue(i, 0), (string)a.GetValue(i, 1));
                nodes.Add(new TreeNode(folder.Item1 == folder.Item2 ? folder.Item1 : folder.Item1 + " (" + folder.Item2 + ")") { Tag = folder });
            }
        }
    }
}
